/*
 * Builds a logger page filter for a connector that is a Modbus TCP master module in the Master
 * role, keyed by the logical address the connector reports as an IIoProvider.
 */
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Core.Online;

namespace PELTELOR.ElreVia.DeviceEditorModbus.EditorPages
{
	/// <summary>
	/// Implements a factory for creation of a specific logger entry filter.
	/// </summary>
	[TypeGuid("{19A662C9-434D-425C-AACA-FB480361B6CB}")]
	public class LoggerPageFactory : ILoggerPageFilterFactory
	{
		#region ILoggerPageFilterFactory Members

		public ILoggerPageFilter CreateLoggerPageFilter(IConnector connector)
		{
			uint logicalAddress = 0u;
			uint moduleAddress = 0u;
			if (connector.ModuleType == ModbusConstants.MODBUS_TCP_MASTER_TYPE 
				&& connector.ConnectorRole == ConnectorRole.Master)
			{
				(connector as IIoProvider).GetModuleAddress(out moduleAddress, out logicalAddress);

				return new LoggerPageFilter(logicalAddress);
			}
			// Any other connector gets no filter, so callers must handle null.
			return null;
		}


		#endregion
	}
}
