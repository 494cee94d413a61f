/*
 * Sorts Modbus function codes by direction: read, write, both, or single-item write. GetAccessType
 * combines the read and write checks into one AccessType. ReadWriteMultipleRegisters is in both
 * switches, so it is the only code that yields READWRITE. Any code in neither switch, including
 * values outside the listed cases, yields NONE.
 */
using PELTELOR.ElreVia.DeviceEditorModbus.Forms;

namespace PELTELOR.ElreVia.DeviceEditorModbus.New
{
    public static class FCAccess 
    {
        public static bool CheckReadAccess(MBFunctionCode functionCode)
        {           
            switch (functionCode)
            {
                case MBFunctionCode.ReadCoils:
                case MBFunctionCode.ReadDiscreteInputs:
                case MBFunctionCode.ReadHoldingRegisters:
                case MBFunctionCode.ReadInputRegisters:
                case MBFunctionCode.ReadWriteMultipleRegisters:
                    return true;
                default:
                    return false;              
            }
        }

        public static bool CheckWriteAccess(MBFunctionCode functionCode)
        {
            switch (functionCode)
            {
                case MBFunctionCode.WriteSingleCoil:
                case MBFunctionCode.WriteSingleRegister:
                case MBFunctionCode.WriteMultipleCoils:
                case MBFunctionCode.WriteMultipleRegisters:
                case MBFunctionCode.ReadWriteMultipleRegisters:
                    return true;
                default:
                    return false;              
            }
        }

        /// <summary>
        /// True only for the two single-item writes, which under the Modbus standard always write
        /// exactly one coil or one register; all multi-item and read codes give false.
        /// </summary>
        public static bool CheckFixedWriteLength(MBFunctionCode functionCode)        
        {
            switch (functionCode)
            {
                case MBFunctionCode.WriteSingleCoil:
                case MBFunctionCode.WriteSingleRegister:
                    return true;
                default:
                    return false;
            }
        }

        public static AccessType GetAccessType(MBFunctionCode functionCode)
        {
            bool bRead = FCAccess.CheckReadAccess(functionCode);
            bool bWrite = FCAccess.CheckWriteAccess(functionCode);

            // Example: ReadWriteMultipleRegisters sets both flags and gives READWRITE, ReadCoils
            // gives READ, WriteMultipleCoils gives WRITE, and an unlisted code gives NONE.
            if (bRead && bWrite)
                return AccessType.READWRITE;
            else if (bRead && !bWrite)
                return AccessType.READ;
            else if (!bRead && bWrite)
                return AccessType.WRITE;
            else
                return AccessType.NONE;
        }       
    }
}
