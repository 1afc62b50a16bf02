/*
 * Pairs a ModbusRegister with a typed result; T needs a parameterless constructor.
 */
namespace Fenmelin.Modbus
{
    public class ModbusRegisterResult<T> where T : new()
    {
        public ModbusRegister register;
        public T result;

        public ModbusRegisterResult(ModbusRegister r, T value)
        {
            this.register = r;
            this.result = value;
        }
    }
}
