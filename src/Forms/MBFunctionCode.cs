using System.Windows.Forms;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Forms
{
    /// <summary>
    /// This class contains the possible values of Function Codes
    /// </summary>
    public enum MBFunctionCode
    {
        /// <summary>
        /// Values are the Modbus function codes sent on the wire, so they must not be renumbered.
        /// </summary>
        ReadCoils = 1,
        ReadDiscreteInputs = 2,
        ReadHoldingRegisters = 3,
        ReadInputRegisters = 4,
        WriteSingleCoil = 5,
        WriteSingleRegister = 6,
        WriteMultipleCoils = 15,
        WriteMultipleRegisters = 16,
        ReadWriteMultipleRegisters = 23
    }
}
