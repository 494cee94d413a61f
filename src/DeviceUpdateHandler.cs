/*
 * Validates Modbus configuration before each compile and reports the problems it finds as a
 * language model. RegisterObjectEvents must run first, because it sets deviceManager, hooks
 * BeforeCompile and creates two device buffers: one holds devices with a Modbus TCP master host
 * connector, the other devices with a serial master host connector. OnCompile checks only masters
 * whose topmost ancestor object matches the compiled application's. For each such master it checks
 * parameter 8000 on the master and its slaves, and for serial masters it also checks for duplicate
 * slave addresses; messages are collected in compileErrors per child device. UpdateSlave is a
 * separate path that converts channel mappings on Modbus slave connectors and marks them as
 * updated.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
	[SystemInterface("PELTELOR.ElreVia.DeviceEditorModbus.IDeviceUpdateHandler")]
	[TypeGuid("{7DA87E4A-A170-4631-B52E-D187F6CC404F}")]
	internal class DeviceUpdateHandler : DeviceObjectManager2, ILanguageModelProvider
	{
		/// <summary>
		/// Set on each compile that passes the version check and passed with compileErrors to
		/// GetLanguageModel.
		/// </summary>
		private Guid applicationGuid = Guid.Empty;
		/// <summary>
		/// Keyed by child device guid; the indexer assignments overwrite, so each device keeps only
		/// the last message written for it.
		/// </summary>
		private Dictionary<Guid, string> compileErrors = new Dictionary<Guid, string>();
		private static List<Guid> slavesForUpdate = new List<Guid>();
		private IDeviceManager deviceManager = null;
		/// <summary>
		/// Filled through the CheckIsTCPMaster predicate; OnCompile walks its DeviceGuids.
		/// </summary>
		private IDeviceManagerBuffer tcpMasterBuffer = null;
		private IDeviceManagerBuffer serialMasterBuffer = null;

		protected override void RegisterObjectEvents(IObjectManager6 objectManager)
		{
			deviceManager = ComponentManager.Singleton.InstanceFactory.GetSystemInstance(typeof(IDeviceManager).FullName) as IDeviceManager;

			SystemInstances.LanguageModelMgr.BeforeCompile += new CompileEventHandler(OnCompile);
			tcpMasterBuffer = deviceManager.CreateDeviceBuffer(CheckIsTCPMaster);
			serialMasterBuffer = deviceManager.CreateDeviceBuffer(CheckIsSerialMaster);
		}

		/// <summary>
		/// True when the device has at least one host connector of the Modbus TCP master module
		/// type.
		/// </summary>
		private bool CheckIsTCPMaster(IDeviceManagerInfo deviceInfo)
		{
			return deviceInfo.FindConnectors(ModbusConstants.MODBUS_TCP_MASTER_TYPE, ConnectorRole.Host).Count > 0;
		}

		private bool CheckIsSerialMaster(IDeviceManagerInfo deviceInfo)
		{
			return deviceInfo.FindConnectors(ModbusConstants.MODBUSMASTER_TYPE, ConnectorRole.Host).Count > 0;
		}

		/// <summary>
		/// Returns the 8000 flag of the first leaf connector of moduleType only, because the loop
		/// returns on its first pass; a device with no such leaf gives false, which the callers
		/// report as an error.
		/// </summary>
		private bool CheckPackedConfig(IDeviceManagerInfo info, int moduleType)
		{
			IList<IConnector> slaves = info.FindConnectors(moduleType, ConnectorRole.Leaf);
			foreach (IConnector child in slaves)
			{
				return CheckPackedConfig(child);
			}
			return false;
		}

        /// <summary>
        /// True only for a leaf connector of the TCP or serial slave module type that also
        /// implements IConnector5; UpdateSlave converts only these.
        /// </summary>
        private bool CheckConnector(IConnector con)
        {
            if ( 
                (con.ModuleType == ModbusConstants.MODBUS_TCP_SLAVE_TYPE || 
                 con.ModuleType == ModbusConstants.MODBUSSLAVE_TYPE) && 
                (con.ConnectorRole == ConnectorRole.Leaf) &&
                (con is IConnector5)
               )
            {
                return true;
            }
            return false;
        }

		/// <summary>
		/// Reads the boolean parameter with ID 8000 from the connector's host parameter set; the
		/// master checks read the same ID on master connectors.
		/// </summary>
		private static bool CheckPackedConfig(IConnector con)
		{
			ParameterSetAdapter adapter = new ParameterSetAdapter(con.HostParameterSet as IParameterSet2);
			bool packedConfig = (bool)adapter.ReadBool(8000L);
			return packedConfig;
		}

		internal static bool CheckLegacyConfig(IConnector con)
		{
			return !CheckPackedConfig(con);
		}

		/// <summary>
		/// Sets parameter 8001 to the string "true" if it exists; a missing parameter is skipped
		/// without error.
		/// </summary>
		public static void SetConfigUpdated(IConnector con)
		{
            IParameter updateParam = con.HostParameterSet.GetParameter(8001L);
			if (updateParam != null)
			{
				((IDataElement)updateParam).Value = "true";
			}
		}

		/// <summary>
		/// Returns a device only if both the stub's type and the loaded object implement
		/// IDeviceObject; otherwise returns null.
		/// </summary>
		public static IDeviceObject GetDevice(ObjectModifiedEventArgs e)
		{
			IMetaObjectStub stub = SystemInstances.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, e.ObjectGuid);
			if (typeof(IDeviceObject).IsAssignableFrom(stub.ObjectType))
			{
				IMetaObject metaObject = SystemInstances.ObjectMgr.GetObjectToRead(e.ProjectHandle, e.ObjectGuid);
				if (metaObject != null && typeof(IDeviceObject).IsAssignableFrom(metaObject.Object.GetType()))
				{
					return metaObject.Object as IDeviceObject;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns false on every path; whether a connector changed is passed only to SetObject as
		/// the modified flag.
		/// </summary>
		internal bool UpdateSlave(int nProjectHandle, Guid guidDevice)
		{
			IMetaObject metaObject = null;
			bool modified = false;
			try
			{
				metaObject = SystemInstances.ObjectMgr.GetObjectToModify(nProjectHandle, guidDevice);
				if (metaObject != null && metaObject.IsToModify)
				{
					IDeviceObject device = metaObject.Object as IDeviceObject;
					foreach (IConnector con in device.Connectors)
					{
						if (CheckConnector(con))
						{
							// Conversion runs before the flag is set, so a throwing conversion
							// leaves parameter 8001 untouched for that connector.
							New.ChannelMappingConverter.Update(con);
							SetConfigUpdated(con);
							modified = true;
						}
					}
				}
			}
			finally
			{
				// Runs even when a conversion throws, so an object that was opened for
				// modification is always handed back through SetObject.
				if (metaObject != null && metaObject.IsToModify)
				{
					SystemInstances.ObjectMgr.SetObject(metaObject, modified, null);
				}
			}
			return false;
		}

		// check validity of modbus configuration for compiled application
		private void OnCompile(object sender, CompileEventArgs e)
		{
			try
			{
				IProject pProject = SystemInstances.Engine.Projects.PrimaryProject;
				if (pProject == null)
				{
					return;
				}
				// Guid of the topmost ancestor of the compiled application; below, a master is
				// checked only if its own topmost ancestor has the same guid.
				Guid plcGuid = GetPLCGuid(pProject.Handle, e.ApplicationGuid);

				ICompilerVersionManager cvm = ComponentManager.Singleton.InstanceFactory.GetSystemInstance(typeof(ICompilerVersionManager).FullName) as ICompilerVersionManager;
				if (cvm == null)
				{
					return;
				}
				// only compiler version 3.4 and above 
				if (cvm.CompilerVersionToUse() >= new Version(3, 4, 0, 0))
				{
					applicationGuid = e.ApplicationGuid;
					// Errors from an earlier compile are dropped here; with a compiler below 3.4
					// this is never reached, so the earlier errors and language model stay as they
					// were.
					compileErrors.Clear();

					if (SystemInstances.Engine.Projects.PrimaryProject != null)
					{
						int primaryProjectHandle = SystemInstances.Engine.Projects.PrimaryProject.Handle;
						foreach (Guid guidDevice in tcpMasterBuffer.DeviceGuids)
						{
							IDeviceManagerInfo masterInfo = deviceManager.CreateInfo(primaryProjectHandle, guidDevice);
							if (GetPLCGuid(masterInfo) == plcGuid)
							{
								int masterType = ModbusConstants.MODBUS_TCP_MASTER_TYPE;
								int slaveType = ModbusConstants.MODBUS_TCP_SLAVE_TYPE;
								CheckMasterConfig(masterInfo, masterType, slaveType);
							}
						}

						foreach (Guid guidDevice in serialMasterBuffer.DeviceGuids)
						{
							IDeviceManagerInfo masterInfo = deviceManager.CreateInfo(primaryProjectHandle, guidDevice);
							if (GetPLCGuid(masterInfo) == plcGuid)
							{
								int masterType = ModbusConstants.MODBUSMASTER_TYPE;
								int slaveType = ModbusConstants.MODBUSSLAVE_TYPE;
								bool checkAddress = cvm.CompilerVersionToUse() >= new Version(3, 4, 1, 0);
								CheckSerialMasterConfig(masterInfo, masterType, slaveType, checkAddress);
							}
						}
						// With errors, this object registers itself as the language model
						// provider; with none, the Modbus error model of the primary project is
						// removed.
						if (compileErrors.Count > 0)
						{
							SystemInstances.LanguageModelMgr.PutLanguageModel(this, true);
						}
						else
						{
							SystemInstances.LanguageModelMgr.RemoveLanguageModelOfObject(primaryProjectHandle, CompileErrorXML.ModbusErrorGuid);
						}
					}
				}
			}
			catch
			{
				// Any exception ends validation at that point with one generic message;
				// compileErrors may then be partly filled, and the language model is neither put
				// nor removed.
				SystemInstances.Engine.MessageService.Error("Error validating config !");
			}
		}

		private Guid GetPLCGuid(IDeviceManagerInfo masterInfo)
		{
			return this.GetPLCGuid(masterInfo.ProjectHandle, masterInfo.ObjectGuid);
		}

		/// <summary>
		/// Gives Guid.Empty when GetHostStub finds no object for the guid.
		/// </summary>
		private Guid GetPLCGuid(int projectHandle, Guid objectGuid)
		{
			IMetaObjectStub stub = GetHostStub(projectHandle, objectGuid);
			if (stub != null)
			{
				return stub.ObjectGuid;
			}
			return Guid.Empty;
		}

		/// <summary>
		/// Follows ParentObjectGuid upward until it is empty and returns the topmost stub; returns
		/// null for an empty or nonexistent guid.
		/// </summary>
		internal static IMetaObjectStub GetHostStub(int nProjectHandle, Guid ObjectGuid)
		{
			if (ObjectGuid != Guid.Empty && SystemInstances.ObjectMgr.ExistsObject(nProjectHandle, ObjectGuid))
			{
				IMetaObjectStub stub = SystemInstances.ObjectMgr.GetMetaObjectStub(nProjectHandle, ObjectGuid);
				while (stub.ParentObjectGuid != Guid.Empty)
				{
					stub = SystemInstances.ObjectMgr.GetMetaObjectStub(nProjectHandle, stub.ParentObjectGuid);
				}
				return stub;
			}
			return null;
		}

		/// <summary>
		/// For each master host connector with 8000 set, every child device must show 8000 set on
		/// its first slave leaf connector, or it gets an "update device" message.
		/// </summary>
		private void CheckMasterConfig(IDeviceManagerInfo info, int masterType, int slaveType)
		{
			IList<IConnector> children = info.FindConnectors(masterType, ConnectorRole.Host);
			foreach (IConnector child in children)
			{
				ParameterSetAdapter adapter = new ParameterSetAdapter(child.HostParameterSet as IParameterSet2);
				bool packedConfig = (bool)adapter.ReadBool(8000L);
				if (packedConfig)
				{
					foreach (IDeviceManagerInfo childInfo in deviceManager.GetChildDevices(child))
					{
						if (!this.CheckPackedConfig(childInfo, slaveType))
						{
							string message = string.Format("{0} does not support extended IO-Mapping. Please Update Device !", childInfo.Object.MetaObject.Name);
							this.compileErrors[childInfo.ObjectGuid] = message;
						}
					}
				}
			}
		}

		private void CheckSerialMasterConfig(IDeviceManagerInfo info, int masterType, int slaveType, bool checkAddress)
		{
			IList<IConnector> children = info.FindConnectors(masterType, ConnectorRole.Host);
			foreach (IConnector child in children)
			{
				ParameterSetAdapter adapter = new ParameterSetAdapter(child.HostParameterSet as IParameterSet2);
				bool packedConfig = (bool)adapter.ReadBool(8000L);
				// A set 8010 on any master connector returns from the whole method, so that
				// connector and all connectors after it are skipped.
				bool checkSlaveAddress = (bool)adapter.ReadBool(8010L);
				if (checkSlaveAddress)
				{
					return;
				}
				if (packedConfig || checkAddress)
				{
					// One list per master connector, so the same address under two different
					// masters is not reported.
					List<ushort> slaveAdresses = new List<ushort>();
					foreach (IDeviceManagerInfo childInfo in deviceManager.GetChildDevices(child))
					{
						if (packedConfig)
						{
							if(!this.CheckPackedConfig(childInfo, slaveType))
							{
							    string message = string.Format("{0} does not support extended IO-Mapping. Please Update Device !", childInfo.Object.MetaObject.Name);
							    this.compileErrors[childInfo.ObjectGuid] = message;
						    }
						}
						if (checkAddress)
						{
							IList<IConnector> slaves = childInfo.FindConnectors(slaveType, ConnectorRole.Leaf);
							foreach (IConnector slave in slaves)
							{
								IParameter Param = slave.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_SLAVEADDRESS);
								if (Param != null)
								{
									ushort adr = 0;
                                    // Values that fail to parse are skipped. If two slaves both
                                    // have address 5, the second gets "Duplicate Modbus address 5
                                    // !" under its device guid, which replaces any packed-config
                                    // message for that device.
                                    if(ConvertIEC.TryParseNumeric(((IDataElement)Param).Value, out adr))
                                    {
										if (slaveAdresses.Contains(adr))
                                        {
                                            string message = string.Format("Duplicate Modbus address {0} !", adr);
                                            this.compileErrors[childInfo.ObjectGuid] = message;						        
                                        }
                                        else
                                        {
										    slaveAdresses.Add(adr);
                                        }
                                    }
								}
							}
						}
					}
				}
			}
		}

		#region ILanguageModelProvider Member

		/// <summary>
		/// Builds the model from applicationGuid and compileErrors as the last OnCompile left them.
		/// </summary>
		public string GetLanguageModel()
		{
			return CompileErrorXML.CreateLanguageModel(this.applicationGuid, this.compileErrors);
		}

		#endregion
	}
}
