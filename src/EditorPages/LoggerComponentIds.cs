/*
 * Declares the unsigned component ID constants for the Modbus serial and TCP variants.
 */
using PELTELOR.ElreVia.Controls;
using PELTELOR.ElreVia.Controls.PropertyEditors;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceIdentification;

namespace PELTELOR.ElreVia.DeviceEditorModbus.EditorPages
{
    public static class LoggerComponentIds
    {
        public const uint CMPID_ModbusSerial = 4120u;
        public const uint CMPID_ModbusTCP = 4121u;
    }
}
