/*
 * Shows a logger entry only if it comes from the Modbus TCP component and its error ID carries the
 * stored instance byte and an odd class byte.
 */
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.Core.Online;

namespace PELTELOR.ElreVia.DeviceEditorModbus.EditorPages
{
	public class LoggerPageFilter : ILoggerPageFilter
	{
        internal LoggerPageFilter(uint driverInstance)
        {
            _driverInstance = driverInstance;
        }

		#region ILoggerPageFilter Members

		public bool ShowLoggerEntry(ILoggerEntries loggerEntry)
		{
            if (loggerEntry.CmpID == LoggerComponentIds.CMPID_ModbusTCP)
            {
                // The top byte is the class and the next byte is the instance: 0x03020000 gives
                // class 3 and instance 2, so that entry passes for instance 2.
                byte errorClass = ((byte)(loggerEntry.ErrorID >> 3 * 8));
                if (((loggerEntry.ErrorID >> 2 * 8) & 0xFF) == _driverInstance
                     && errorClass > 0)
                {
                    return (errorClass & 1) > 0;
                }
            }
            return false;
		}

		#endregion
        private readonly uint _driverInstance;

    }
}
