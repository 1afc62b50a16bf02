/*
 * Connects an RTU client as unit 1 on the port named by the first argument at 9600 baud, 8N1. It
 * then writes a float and a ushort, reads both back, reads one discrete input, and disconnects.
 * Without an argument, args[0] throws before anything is opened.
 */
using System;
using Fenmelin.Modbus;

namespace ModbusExample
{
    // Usage: ModbusExample.exe PORT
    class Program
    {
        static void Main(string[] args)
        {
            var client = new ModbusRTUClient(1, args[0], 9600, ModbusRTUClient.RtuDataFormat.EightN1);
            string error = client.Connect(1);
            // Connect returns an empty string on success and error text otherwise.
            Console.WriteLine("Connect: " + (error == "" ? "connected" : error));
            if (!client.IsConnected())
                return;

            // A float spans two registers, 100 and 101, so the ushort goes at 102 to avoid
            // overlapping it.
            Console.WriteLine("Write float 3.75 to 100: " + client.WriteRegister<float>(100, 3.75f));
            Console.WriteLine("Write ushort 512 to 102: " + client.WriteRegister<ushort>(102, 512));
            // ReadRegister returns an array, so the values are joined for printing.
            Console.WriteLine("Read float at 100: " + string.Join(", ", client.ReadRegister<float>(100)));
            Console.WriteLine("Read ushort at 102: " + string.Join(", ", client.ReadRegister<ushort>(102)));
            Console.WriteLine("Read discrete input 0: " + client.ReadDiscreteInput(0));

            client.Disconnect();
            Console.WriteLine("Disconnected");
        }
    }
}
