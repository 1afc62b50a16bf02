/*
 * Base type exposing a public list of ModbusRegister definitions to derived classes.
 */
namespace Fenmelin.Modbus
{
    using System.Collections.Generic;

    public abstract class ModbusRegisters
    {
        public List<ModbusRegister> Registers;
    }
}
