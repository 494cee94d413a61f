/*
 * Decides, for Modbus slave connectors, whether a parameter-set update needs follow-up conversion,
 * and performs that conversion later when the device manager reports the device as updated.
 * StartUpdateParameters stores the packed-config flag and the config version, and
 * EndUpdateParameters reads both again and compares them with the stored values. A threshold
 * crossing queues a PendingConnectorUpdate and subscribes OnDeviceUpdated once. That handler runs
 * the queued conversions on a modifiable copy of the device object and commits or discards it.
 * Start must run before End on the same instance, because the two share the stored fields.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.DeviceEditorModbus.New;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Diagram;
using PELTELOR.ElreVia.Core.Params;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.Application;
using PELTELOR.ElreVia.Core.Components;


namespace PELTELOR.ElreVia.DeviceEditorModbus
{
	/// <summary>
	/// updates parameters of configuration in situations where programming interface has changed
	/// </summary>
	[TypeGuidAttribute("{20834719-DB82-4775-A4FC-1BDE00042E7B}")]
	internal class ModbusSlaveUpdate : IUpdateDeviceParametersFactory
	{
		/// <summary>
		/// True only for serial or TCP Modbus slave module types whose connector role is Slave;
		/// deviceObject is not consulted.
		/// </summary>
		public bool GetMatch(IDeviceObject deviceObject, IConnector connector)
		{
			return (connector.ModuleType == ModbusConstants.MODBUSSLAVE_TYPE 
				|| connector.ModuleType == ModbusConstants.MODBUS_TCP_SLAVE_TYPE)
				&& connector.ConnectorRole == ConnectorRole.Slave;
		}

		public void StartUpdateParameters(IDeviceObject deviceObject, IConnector connector)
		{
			// These values are compared later in EndUpdateParameters; if End runs without a
			// preceding Start, it compares against the defaults false and 0 or against the
			// previous call's values.
			packedConfig = CheckPackedConfig(connector);
			configVersion = GetConfigVersion(connector);
		}

		public void EndUpdateParameters(IDeviceObject deviceObject, IConnector connector)
		{
			// Project handle, object guid and connector id let OnDeviceUpdated and
			// PerformPendingUpdate find this connector again later.
			PendingConnectorUpdate deviceUpdate = new PendingConnectorUpdate();
			deviceUpdate.objectGuid = deviceObject.MetaObject.ObjectGuid;
			deviceUpdate.projectHandle = deviceObject.MetaObject.ProjectHandle;
			deviceUpdate.connectorID = connector.ConnectorId;

			// update channel config?
			if (!packedConfig && CheckPackedConfig(connector))
			{
				// in this case parameter set has been updated with default values from configmodule
				deviceUpdate.updateChannelConfig = true;
			}

			// update channel IO parameters?
            uint newConfigVersion = GetConfigVersion(connector);
            // Acts only on a crossing. For example, an old version below 3510 and a new one at or
            // above it sets the flag, while an old version already at or above 3510 does not. The
            // two checks are independent, so an upgrade from below 3510 to 3530 or higher sets
            // both IO flags.
            if (configVersion < ChannelData.ConfigVersion3510
	            && newConfigVersion >= ChannelData.ConfigVersion3510)
            { 
				// in this case we need to convert existing IO channels into the new format
				deviceUpdate.updateChannelIO = true;
			}

			if (configVersion < ChannelData.ConfigVersion3530
				&& newConfigVersion >= ChannelData.ConfigVersion3530)
			{
				// Set when the version crosses 3530; the work itself is done by UpdateChannelIO2.
				deviceUpdate.updateChannelIO2 = true;
			}

			// application update after closing this editor
			if (deviceUpdate.updateChannelIO || deviceUpdate.updateChannelIO2 || deviceUpdate.updateChannelConfig)
			{
				// The update is only queued here. The flag ensures the DeviceUpdated handler is
				// registered once per instance, however many connectors are queued.
				pendingUpdates.Add(deviceUpdate);
				if (!_attachedToDeviceMgr)
				{
					APEnvironment.DeviceMgr.DeviceUpdated += OnDeviceUpdated;
					_attachedToDeviceMgr = true;
				}
			}
		}

		/// <summary>
		/// Evaluates to false only when the new parameter's Id is 8000, and to true for every other
		/// Id, 8001 included.
		/// </summary>
		public bool MergeParameter(IParameterSet paramset, IParameter oldparam, IParameter newparam)
		{
			return newparam.Id != 8000L 
				|| newparam.Id == 8001L;
		}

		public bool AddParameter(IParameterSet paramset, IParameter newparam)
		{
			// Every new parameter is accepted.
			return true;
		}

		#region private methods

		static private bool CheckPackedConfig(IConnector con)
		{
			// Packed-config flag, stored as boolean parameter 8000 in the connector's host
			// parameter set.
			return new ParameterSetAdapter(con.HostParameterSet as IParameterSet2).ReadBool(8000L);
		}

		private uint GetConfigVersion(IConnector con)
		{
			// Config version, stored as parameter 0x70001000 and compared against the
			// ChannelData.ConfigVersion thresholds.
			return new ParameterSetAdapter(con.HostParameterSet as IParameterSet2).ReadNumber<uint>(0x70001000L);
		}

		/// <summary>
		/// Matches pending entries by project handle and object guid only, so entries for every
		/// connector of the updated device run in one call.
		/// </summary>
		private void OnDeviceUpdated(object sender, DeviceEventArgs e)
		{
			PendingConnectorUpdate device = new PendingConnectorUpdate();
            device.projectHandle = e.ProjectHandle;
            device.objectGuid = e.ObjectGuid;
            // FindAll returns a separate list, so removing entries from pendingUpdates inside the
            // loop does not disturb this enumeration.
            List<PendingConnectorUpdate> updates = pendingUpdates.FindAll(device.Match);
            foreach (PendingConnectorUpdate u in updates)
            {
	            try
	            {
		            PerformPendingUpdate(u);
	            }
	            catch (Exception)
	            {
		            // Any exception, including a MappingConversionException from the channel
		            // conversion, is reported and not rethrown, so the remaining entries still
		            // run.
		            APEnvironment.MessageService.Error($@"Failed to perform update of Modbus Slave !", "ErrorUpdateFailed");
	            }

	            // Removed whether or not the update succeeded, so a failed entry is not retried on
	            // a later DeviceUpdated event.
	            pendingUpdates.Remove(u);
            }
		}

		/// <summary>
		/// Steps run in the fixed order config, register IO, bit IO on the connector whose id
		/// matches. The finally block always releases a modifiable object and passes committed to
		/// SetObject, so a throwing step leaves the changes uncommitted.
		/// </summary>
		private void PerformPendingUpdate(PendingConnectorUpdate update)
		{
            IMetaObject deviceObj = null;
            bool committed = false;
            try
            {
                deviceObj = APEnvironment.ObjectMgr.GetObjectToModify(update.projectHandle, update.objectGuid);
                if (deviceObj != null && deviceObj.IsToModify)
                {
	                foreach (IConnector con in (deviceObj.Object as IDeviceObject).Connectors)
	                {
		                if (con.ConnectorId == update.connectorID)
		                {
			                if (update.updateChannelConfig)
				                UpdateChannelConfig(con);

			                if (update.updateChannelIO)
			                    UpdateChannelIO(con);

			                if (update.updateChannelIO2)
				                UpdateChannelIO2(con);

			                // Reached only if every enabled step returned normally. If no
			                // connector matches, committed stays false.
			                committed = true;
		                }
	                }
                }
            }
            finally
            {
                if (deviceObj != null && deviceObj.IsToModify)
		            APEnvironment.ObjectMgr.SetObject(deviceObj, committed, null);
            }
		}

		private void UpdateChannelConfig(IConnector con)
		{
			ChannelMappingConverter.Update(con);
			ConfigController.SetConfigUpdated(con);
		}

		// IO channels have changed -> update existing channels
		private void UpdateChannelIO(IConnector con)
		{
			// For each channel that is not bit-mapped, the read side and the write side are each
			// converted the same way. The existing per-register mappings are captured and checked,
			// the old channel parameters are deleted, and a new parameter is created that receives
			// the captured mapping.
			ChannelData chans = new ChannelData();
			List<ModbusChannelItem> loaded = chans.LoadSlaveChannels(con);
			PresetFactory presetBuilder = PresetFactory.Create(con, true);
			foreach (ModbusChannelItem item in loaded)
			{
				bool isBitMapped = ChannelDataBase.IsBitMapping(item.usFunctionCode);

				if (item.IsReadAccess && !isBitMapped)
				{
					// Must happen before DeleteIOChannels, which removes the parameters this
					// mapping is read from.
					RegisterIOMapping mapping = GetRegisterMapping(con, item, AccessType.READ);

					if (!chans.CheckMapping(mapping))
					{
						// Aborts the whole conversion; channels converted earlier in this loop are
						// then not committed, because PerformPendingUpdate passes committed =
						// false.
						throw new MappingConversionException();
					}

					DeleteIOChannels(con, item, AccessType.READ);   // IO channel in old version have different param ID
					IParameter param = chans.CreateInputParameter(con, item, presetBuilder);
					chans.ApplyMapping(param, mapping);
				}
				
				if (item.IsWriteAccess && !isBitMapped)
				{
					RegisterIOMapping mapping = GetRegisterMapping(con, item, AccessType.WRITE);

					if (!chans.CheckMapping(mapping))
					{
						throw new MappingConversionException();
					}

					DeleteIOChannels(con, item, AccessType.WRITE);  // IO channel in old version have different param ID
					IParameter param = chans.CreateOutputParameter(con, item, presetBuilder);
					chans.ApplyMapping(param, mapping);
				}
			}
		}

		/// <summary>
		/// Same traversal and CheckMapping tests as UpdateChannelIO, but it changes no parameters;
		/// it throws on the first mapping that fails.
		/// </summary>
		internal static void CheckUpdateChannelIO(IConnector con)
		{
			ChannelData chans = new ChannelData();
			List<ModbusChannelItem> loaded = chans.LoadSlaveChannels(con);
			PresetFactory presetBuilder = PresetFactory.Create(con, true);
			foreach (ModbusChannelItem item in loaded)
			{
				bool isBitMapped = ChannelDataBase.IsBitMapping(item.usFunctionCode);

				if (item.IsReadAccess && !isBitMapped)
				{
					RegisterIOMapping mapping = GetRegisterMapping(con, item, AccessType.READ);

					if (!chans.CheckMapping(mapping))
					{
						throw new MappingConversionException();
					}
				}
				
				if (item.IsWriteAccess && !isBitMapped)
				{
					RegisterIOMapping mapping = GetRegisterMapping(con, item, AccessType.WRITE);

					if (!chans.CheckMapping(mapping))
					{
						throw new MappingConversionException();
					}
				}
			}
		}

		// create additional single bit IO mapping
		private void UpdateChannelIO2(IConnector con)
		{
			// Handles only bit-mapped function codes. GetBitMapping collects and removes the old
			// one-per-bit parameters before the new parameter is created, and unlike the register
			// path, no CheckMapping is made.
			ChannelData chans = new ChannelData();
			List<ModbusChannelItem> loaded = chans.LoadSlaveChannels(con);
			PresetFactory presetBuilder = PresetFactory.Create(con, true);
			foreach (ModbusChannelItem item in loaded)
			{
				bool isBitMapped = ChannelDataBase.IsBitMapping(item.usFunctionCode);

				if (item.IsReadAccess)
				{
					if (isBitMapped)
					{
						RegisterIOMapping mapping = GetBitMapping(con, item, AccessType.READ);
						IParameter param = chans.CreateInputParameter(con, item, presetBuilder);
						chans.ApplyMapping(param, mapping);
					}
				}
				
				if (item.IsWriteAccess)
				{
					if (isBitMapped)
					{
						RegisterIOMapping mapping = GetBitMapping(con, item, AccessType.WRITE);
						IParameter param = chans.CreateOutputParameter(con, item, presetBuilder);
						chans.ApplyMapping(param, mapping);
					}
				}
			}
		}

		/// <summary>
		/// Builds one register entry plus 16 bit entries per register. For example, read length 3
		/// and read offset 10 yield ids for registers 10, 11 and 12. Ids with no parameter leave
		/// null entries. Each parameter that is found is read as having at least 16 sub-elements.
		/// </summary>
		private static RegisterIOMapping GetRegisterMapping(IConnector con, ModbusChannelItem item, AccessType accessType)
		{
			ParamIDInfo pInfo = new ParamIDInfo(item.uiParamID);
			RegisterIOMapping mapping = new RegisterIOMapping();
			mapping.bitSize = 16;
			mapping.registerCount = accessType == AccessType.READ ? item.usReadLength : item.usWriteLength;
			mapping.registerMapping = new IIoMapping[mapping.registerCount];
			mapping.bitMapping = new IIoMapping[mapping.registerCount, 16];

			for (ushort i = 0; i < mapping.registerCount; ++i)
			{
				long id = accessType == AccessType.READ
					? pInfo.CreateReadID(item.usFunctionCode, (ushort) (i + item.usReadOffset))
					: pInfo.CreateWriteID(item.usFunctionCode, (ushort) (i + item.usWriteOffset));
				IParameter ioChan = con.HostParameterSet.GetParameter(id);
				if (ioChan != null)
				{
					mapping.registerMapping[i] = ioChan.IoMapping;

					for (int j = 0; j < 16; j++)
					{
						mapping.bitMapping[i, j] = ioChan.SubElements[j].IoMapping;
					}
				}
			}

			return mapping;
		}

		/// <summary>
		/// Computes the same ids as GetRegisterMapping for the same access type, so it removes
		/// exactly the parameters whose mappings were captured; absent ids are skipped.
		/// </summary>
		private static void DeleteIOChannels(IConnector con, ModbusChannelItem item, AccessType accessType)
		{
			ParamIDInfo pInfo = new ParamIDInfo(item.uiParamID);
			// write and read length may differ for holding registers
			ushort registerCount = accessType == AccessType.READ ? item.usReadLength : item.usWriteLength;
			for (ushort i = 0; i < registerCount; ++i)
			{
				long id = accessType == AccessType.READ
					? pInfo.CreateReadID(item.usFunctionCode, (ushort) (i + item.usReadOffset))
					: pInfo.CreateWriteID(item.usFunctionCode, (ushort) (i + item.usWriteOffset));
				if (con.HostParameterSet.GetParameter(id) != null)
					con.HostParameterSet.RemoveParameter(id);
			}
		}

		/// <summary>
		/// Packs one old parameter per bit into bytes of 8. For example, channel length 10 gives
		/// (10+7)/8 = 2 bytes, and bit i = 9 lands at [1, 1]. registerMapping stays empty, and each
		/// old parameter is removed right after its mapping is read.
		/// </summary>
		private RegisterIOMapping GetBitMapping(IConnector con, ModbusChannelItem item, AccessType accessType)
		{
			ParamIDInfo pInfo = new ParamIDInfo(item.uiParamID);
			RegisterIOMapping mapping = new RegisterIOMapping();
			mapping.bitSize = 8;
			int iChannelLength = accessType == AccessType.READ ? item.usReadLength : item.usWriteLength;
			int iByteLength = (iChannelLength + 7)/8;
			mapping.registerCount = iByteLength;
			mapping.registerMapping = new IIoMapping[0];
			mapping.bitMapping = new IIoMapping[iByteLength, 8];

			for (ushort i = 0; i < iChannelLength; ++i)
			{
				long id = accessType == AccessType.READ
					? pInfo.CreateReadID(item.usFunctionCode, (ushort) (i + item.usReadOffset))
					: pInfo.CreateWriteID(item.usFunctionCode, (ushort) (i + item.usWriteOffset));
				IParameter ioChan = con.HostParameterSet.GetParameter(id);
				if (ioChan != null)
				{
					mapping.bitMapping[i / 8, i % 8] = ioChan.IoMapping;
					con.HostParameterSet.RemoveParameter(id);
				}
			}

			return mapping;
		}

		#endregion private methods

		#region fields

		/// <summary>
		/// Filled by EndUpdateParameters and drained by OnDeviceUpdated.
		/// </summary>
		private readonly List<PendingConnectorUpdate> pendingUpdates = new List<PendingConnectorUpdate>();
        private bool packedConfig = false;
        private uint configVersion = 0;

        /// <summary>
        /// Records one connector's pending work until the device manager reports its device as
        /// updated.
        /// </summary>
        private class PendingConnectorUpdate
        {
            internal Int32 projectHandle;
            internal Guid objectGuid;
            internal int connectorID;
            internal bool updateChannelConfig;
            internal bool updateChannelIO;
            internal bool updateChannelIO2;

            /// <summary>
            /// Ignores connectorID and the flags, so it selects every entry for the same device.
            /// </summary>
            internal bool Match(PendingConnectorUpdate other)
            {
                return this.projectHandle == other.projectHandle && this.objectGuid == other.objectGuid;
            }
        }

        /// <summary>
        /// Stays true once set, keeping the DeviceUpdated subscription single.
        /// </summary>
        private bool _attachedToDeviceMgr = false;

		#endregion fields
	}


	/// <summary>
	/// Thrown when a captured register mapping fails ChannelData.CheckMapping; it carries no extra
	/// data.
	/// </summary>
	public class MappingConversionException : Exception
	{

	}
}
