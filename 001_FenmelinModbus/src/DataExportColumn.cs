/*
 * Declares two enums with explicit values 0 to 4: one for how a register is exported and one for
 * its datalog role.
 */
using System.Xml.Serialization;

namespace Fenmelin.Modbus
{
    public enum RegisterExportType
    {
        Network = 0,
        PartTypeSpecific = 1,
        DeviceSpecific = 2,
        CustomerSpecific = 3,
        HiddenImportOnly = 4

    }

    public enum RegisterDatalogType
    {
        Header = 0,
        Data = 1,
        HeaderAndData = 2,
        NotChannel1 = 3,
        NA = 4

    }

}
