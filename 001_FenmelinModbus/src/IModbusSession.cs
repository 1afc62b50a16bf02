/*
 * Contract for a session: serial port, address, baud rate and data format settings, a write-only
 * status, and connect, disconnect and update events.
 */
using System;

namespace Fenmelin.Modbus
    {
    public interface IModbusSession
    {
        string ComPortString { get; set; }
        int ModbusAddress { get; set; }
        int BaudRate { get; set; }
        int DataFormat { get; set; }
        string ModbusSessionStatus { set; }

        event EventHandler<EventArgs> Connect;
        event EventHandler<EventArgs> Disconnect;
        event EventHandler<ModbusEventArgs> UpdateModbus;
    }
}
