/*
 * Modbus function codes 0x01 to 0x17 plus three extra values; ReadRegister and WriteRegister read
 * ReadError, WriteError and Timeout in replies as failure markers.
 */
namespace Fenmelin.Modbus
{
    public enum FunctionCode
    {
        ReadCoil = 0x01,
        ReadDiscreteInput = 0x02,
        ReadHoldingRegisters = 0x03,
        ReadInputRegister = 0x04,
        WriteSingleCoil = 0x05,
        WriteSingleRegister = 0x06,
        Diagnostic = 0x08,
        WriteMultipleCoils = 0x0F,
        WriteMultipleRegisters = 0x10,
        MastWriteRegister = 0x16,
        ReadWriteMultipleRegisters = 0x17,

        ReadError = 0x53,
        WriteError = 0x5A,
        Timeout = 0x63
    }
}
