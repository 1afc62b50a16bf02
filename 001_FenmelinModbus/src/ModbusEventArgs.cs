/*
 * Event data carrying a map from int keys to float values to update.
 */
namespace Fenmelin.Modbus
{
    using System.Collections.Generic;

    public class ModbusEventArgs : System.EventArgs
    {
        public Dictionary<int, float> dataValuesToUpdate { get; set; }
    }
}
