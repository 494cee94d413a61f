/*
 * Checks Modbus master and slave configuration in the primary project before each compile, and
 * keeps slave function-block settings in step with project edits. At initialization it subscribes
 * to compile, project-switch, library-load and device-update events. It also creates two device
 * buffers listing TCP and serial masters, which the compile, device and project-change handlers
 * consult. Before a compile, masters sharing the compiled application's top-level device are
 * checked for packed mapping support, channel limits, duplicate serial addresses and ASCII data
 * bits; findings collect in compileErrors and go to the device manager's message storage.
 * Structure changes below a Modbus master drive ProcessChanges, which updates function blocks
 * inside one compound undo action, while device updates that cross ConfigVersion3510 convert
 * channel I/O or are canceled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using PELTELOR.ElreVia;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.DeviceEditor.Export;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Extensions;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreViaUndoManager.ObjectUndo;

using PELTELOR.ElreVia.OnlineHelper;
using PELTELOR.ElreVia.Engine;
using PELTELOR.ElreVia.PLCInterface;
using PELTELOR.ElreVia.LanguageModel;
using PELTELOR.ElreVia.MidLevelInterface;
using PELTELOR.ElreVia.DeviceIdentification;
using PELTELOR.ElreVia.DeviceEditorModbus.New;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    /// <summary>
    /// Implementing R/W TCPMaster ssupport.
    /// </summary>
    [TypeGuid("{7DA87E4A-A170-4631-B52E-D187F6CC404F}")]
    [SystemInterface("PELTELOR.ElreVia.DeviceEditorModbus.IConfigController")]
    internal partial class ConfigController : IConfigController, ISystemInstanceRequiresInitialization
    {
        #region Var
        /// <summary>
        /// Keys this controller's entries in the device manager's message storage, so OnCompile
        /// clears and adds only its own messages; the value matches the TypeGuid attribute on the
        /// class.
        /// </summary>
        private readonly Guid TypeGuid = new Guid("{7DA87E4A-A170-4631-B52E-D187F6CC404F}");
        /// <summary>
        /// Created with CheckIsTCPMaster as its filter; everywhere else its DeviceGuids are treated
        /// as the set of TCP masters, and the serial buffer below plays the same role for serial
        /// masters.
        /// </summary>
        private IDeviceManagerBuffer tcpMasterBuffer;           // Buffer for tcp masters
        private IDeviceManagerBuffer serialMasterBuffer;        // Buffer for serial masters
        /// <summary>
        /// Set by DeviceMgr_DeviceUpdated when a device two levels below a TCP master is updated;
        /// ProcessChanges clears it, and for a Redo change it runs the master-side updates only
        /// while it is set.
        /// </summary>
        private Boolean _bDeviceUpdated;
        private Boolean inMasterUpdate = false;
        /// <summary>
        /// Shared with the static-free checks through the LibCheck property; TryGetMaxChannels
        /// supplies channel limits, and its LoadedProjects list is cleared when no primary project
        /// remains.
        /// </summary>
        private LibCheck _libCheck = new LibCheck();
        /// <summary>
        /// Replaced at every compile with the compiled application's guid, then used to clear and
        /// add messages and to look up channel limits.
        /// </summary>
        private Guid applicationGuid = Guid.Empty;
        #endregion

        #region ISystemInstanceRequiresInitialization Implementations
        /// <summary>
        /// Only the compile and device handlers read the buffers. Both buffers exist once this
        /// method returns, so events that arrive later can use them.
        /// </summary>
        public void OnAllSystemInstancesAvailable()
        {
            APEnvironment.LanguageModelMgr.BeforeCompile += new CompileEventHandler(OnCompile);
            // CheckIsTCPMaster is the filter; a device counts as a TCP master as soon as it has
            // one master-role TCP connector.
            tcpMasterBuffer = APEnvironment.DeviceMgr.CreateDeviceBuffer(CheckIsTCPMaster);
            serialMasterBuffer = APEnvironment.DeviceMgr.CreateDeviceBuffer(CheckIsSerialMaster);

            // OnPrimaryProjectSwitched moves the ProjectChanged subscription to each new primary
            // project's structure.
            APEnvironment.Engine.Projects.AfterPrimaryProjectSwitched += new PrimaryProjectSwitchedEventHandler(OnPrimaryProjectSwitched);
            ((ILanguageModelManager10)APEnvironment.LanguageModelMgr).AfterLazyLibraryLoad += new EventHandler(LibCheck.AfterLazyLibraryLoad);

            // OnDeviceUpdating may cancel an update when channel conversion fails;
            // DeviceMgr_DeviceUpdated only records updates below TCP masters for ProcessChanges.
            APEnvironment.DeviceMgr.DeviceUpdating += new DeviceCancelEventHandler(OnDeviceUpdating);
            APEnvironment.DeviceMgr.DeviceUpdated += new DeviceEventHandler(DeviceMgr_DeviceUpdated);
        }

        /// <summary>
        /// Sets _bDeviceUpdated only when the updated device is in the primary project, still
        /// exists, and its parent's parent is in the TCP master buffer, which is the same
        /// grandparent test ProcessChanges applies.
        /// </summary>
        void DeviceMgr_DeviceUpdated(object sender, DeviceEventArgs e)
        {
            // The existence test comes first, so the stub lookup below runs only for an object
            // that is still present.
            if (PrimaryProjectHandle != e.ProjectHandle || !APEnvironment.ObjectMgr.ExistsObject(e.ProjectHandle, e.ObjectGuid))
                return;
            IMetaObjectStub deviceStub = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, e.ObjectGuid);
            // A top-level device has no parent and so no grandparent to compare with the master
            // buffer.
            if (deviceStub.ParentObjectGuid == Guid.Empty)
                return;

            IMetaObjectStub parentStub = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, deviceStub.ParentObjectGuid);
            // The grandparent is the ParentObjectGuid of the parent stub, not of the updated
            // device itself.
            if (!tcpMasterBuffer.DeviceGuids.Contains(parentStub.ParentObjectGuid))
                return;
            _bDeviceUpdated = true;
        }

        internal LibCheck LibCheck
        {
            get { return _libCheck; }
            set { _libCheck = value; }
        }


        #endregion
        #region TCP - Stuff    
        /// <summary>
        /// Check if device is TCP Master.
        /// </summary>
        /// <param name="deviceInfo"></param>
        /// <returns></returns>
        private Boolean CheckIsTCPMaster(IDeviceManagerInfo deviceInfo)
        {
            // One matching master-role connector is enough; a device with several still just
            // returns true.
            IList<IConnector> con = deviceInfo.FindConnectors(ModbusConstants.MODBUS_TCP_MASTER_TYPE, ConnectorRole.Master);
            return con.Count > 0;
        }

        /// <summary>
        /// Check if device is serial Master.
        /// </summary>
        /// <param name="deviceInfo"></param>
        /// <returns></returns>
        private Boolean CheckIsSerialMaster(IDeviceManagerInfo deviceInfo)
        {
            IList<IConnector> con = deviceInfo.FindConnectors(ModbusConstants.MODBUSMASTER_TYPE, ConnectorRole.Master);
            return con.Count > 0;
        }

        private Boolean InMasterUpdate
        {
            get { return inMasterUpdate; }
            set { inMasterUpdate = value; }
        }

        /// <summary>
        /// Check if master supports packed data.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="moduleType"></param>
        /// <returns></returns>
        private bool CheckPackedConfig(IDeviceManagerInfo info, int moduleType)
        {
            // Only the first slave connector of the given type decides; a child device with no
            // such connector counts as not supporting packed mapping and is reported as an error
            // by a packed master.
            IList<IConnector> conList = info.FindConnectors(moduleType, ConnectorRole.Slave);
            if (conList.Count > 0)
                return CheckPackedConfig(conList[0]);
            return false;
        }

        /// <summary>
        /// Check if device supports packed data.
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        private Boolean CheckConnector(IConnector con)
        {
            // Accepts only slave-role connectors of either Modbus slave type that also implement
            // IConnector5; UpdateSlave converts exactly these.
            if (con.ModuleType == ModbusConstants.MODBUS_TCP_SLAVE_TYPE || con.ModuleType == ModbusConstants.MODBUSSLAVE_TYPE)
                if (con.ConnectorRole == ConnectorRole.Slave)
                    return (con as IConnector5) != null;
            return false;
        }

        /// <summary>
        /// Check if packed data is supported.
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        private static bool CheckPackedConfig(IConnector con)
        {
            // Parameter 8000 is read from the connector's host parameter set; the compile checks
            // read the same id on master connectors as their isPacked flag.
            ParameterSetAdapter pa = new ParameterSetAdapter(con.HostParameterSet as IParameterSet2);
            return pa.ReadBool(8000L);
        }

        /// <summary>
        /// Check if connector supports only legacy config.
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        internal static bool CheckLegacyConfig(IConnector con)
        {
            // Simply the negation of CheckPackedConfig on the same parameter.
            return !CheckPackedConfig(con);
        }

        /// <summary>
        /// Writes the string "true" into parameter 8001 when the connector has it; a connector
        /// without that parameter is left unchanged.
        /// </summary>
        public static void SetConfigUpdated(IConnector con)
        {
            IParameter configUpdated = con.HostParameterSet.GetParameter(8001L);
            if (configUpdated != null)
                configUpdated.Value = "true";
        }

        /// <summary>
        /// Yields the device only when both the stub's type and the loaded object are device
        /// objects; any other object, or one that cannot be read, gives null.
        /// </summary>
        public static IDeviceObject GetDevice(ObjectModifiedEventArgs e)
        {
            IMetaObjectStub metaObj = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, e.ObjectGuid);
            if (typeof(IDeviceObject).IsAssignableFrom(metaObj.ObjectType))
            {
                IMetaObject objectToRead = APEnvironment.ObjectMgr.GetObjectToRead(e.ProjectHandle, e.ObjectGuid);
                if (objectToRead != null && typeof(IDeviceObject).IsAssignableFrom(objectToRead.Object.GetType()))
                    return objectToRead.Object as IDeviceObject;
            }
            return null;
        }

        /// <summary>
        /// Converts channel mapping on each qualifying slave connector of the device and marks it
        /// updated, returning true when at least one connector was converted. The finally block
        /// hands an object opened for modification back through SetObject with the modified flag,
        /// even when a conversion throws and the exception propagates.
        /// </summary>
        internal Boolean UpdateSlave(Int32 nProjectHandle, Guid guidDevice)
        {
            IMetaObject metaObj = null;
            Boolean bModified = false;
            try
            {
                metaObj = APEnvironment.ObjectMgr.GetObjectToModify(nProjectHandle, guidDevice);
                // A null result, or an object not opened for modification, means nothing is
                // converted and false is returned.
                if (metaObj != null && metaObj.IsToModify)
                {
                    IDeviceObject devObj = metaObj.Object as IDeviceObject;
                    foreach (IConnector con in devObj.Connectors)
                    {
                        if (CheckConnector(con))
                        {
                            // Conversion comes first, so the updated flag is written only after
                            // ChannelMappingConverter.Update returns without throwing.
                            ChannelMappingConverter.Update(con);
                            SetConfigUpdated(con);

                            bModified = true;
                        }
                    }
                }
            }
            finally
            {
                if (metaObj != null && metaObj.IsToModify)
                    APEnvironment.ObjectMgr.SetObject(metaObj, bModified);
            }
            return bModified;
        }

        void OnCompile(object sender, CompileEventArgs e)
        {
            try
            {

                IProject primaryProj = APEnvironment.Engine.Projects.PrimaryProject;
                if (primaryProj == null)
                    return;

                // GetPLCGuid walks the application's parent chain; an application placed under a
                // PLC device yields that device's guid, which each master must share to be
                // checked.
                Guid PLC_Guid = GetPLCGuid(primaryProj.Handle, e.ApplicationGuid);
                if (!APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 0, 0))
                    return;
                applicationGuid = e.ApplicationGuid;
                // The list is reused between compiles, so clearing it keeps findings from an
                // earlier compile out of this one.
                compileErrors.Clear();

                if (APEnvironment.Engine.Projects.PrimaryProject == null)
                    return;
                Int32 primaryProjectHandle = APEnvironment.Engine.Projects.PrimaryProject.Handle;
                IDeviceManagerMessageStorage dmMessageStorage = APEnvironment.DeviceMgr as IDeviceManagerMessageStorage;
                if (dmMessageStorage != null)
                {
                    // Removes this controller's earlier messages for this application before the
                    // new ones are added at the end.
                    dmMessageStorage.ClearMessages(applicationGuid, TypeGuid);

                    //  TCP  Masters
                    // ------------------------------
                    foreach (Guid oneMasterGuid in tcpMasterBuffer.DeviceGuids)
                    {
                        IDeviceManagerInfo masterInfo = APEnvironment.DeviceMgr.CreateInfo(primaryProjectHandle, oneMasterGuid);
                        // A master whose top-level device differs from the application's is
                        // skipped as belonging to another PLC.
                        if (GetPLCGuid(masterInfo) == PLC_Guid)
                        {
                            CheckMasterConfig(masterInfo, ModbusConstants.MODBUS_TCP_MASTER_TYPE, ModbusConstants.MODBUS_TCP_SLAVE_TYPE, applicationGuid);
                        }
                    }

                    //  Serial  Masters
                    // ------------------------------
                    foreach (Guid oneMasterGuid in serialMasterBuffer.DeviceGuids)
                    {
                        IDeviceManagerInfo masterInfo = APEnvironment.DeviceMgr.CreateInfo(primaryProjectHandle, oneMasterGuid);
                        if (GetPLCGuid(masterInfo) == PLC_Guid)
                        {
                            Boolean addressCheck = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 1, 0);
                            CheckSerialMasterConfig(masterInfo, ModbusConstants.MODBUSMASTER_TYPE, ModbusConstants.MODBUSSLAVE_TYPE, addressCheck, applicationGuid);
                        }
                    }
                    // Each message is stored under its master's guid, so the finding is attached
                    // to that master.
                    foreach (ModbusMessage mm in compileErrors)
                        dmMessageStorage.AddMessage(applicationGuid, mm.MasterGuid, TypeGuid, mm);
                }
            }
            catch
            {
                APEnvironment.MessageService.Error("Error validating config !", "Exception");
            }
        }

        private Guid GetPLCGuid(IDeviceManagerInfo masterInfo)
        {
            // Passes the device's project handle and guid to the overload below.
            return GetPLCGuid(masterInfo.ProjectHandle, masterInfo.ObjectGuid);
        }

        private Guid GetPLCGuid(int projectHandle, Guid objectGuid)
        {
            // Guid.Empty results when the guid is empty or the object does not exist.
            IMetaObjectStub hostStub = GetHostStub(projectHandle, objectGuid);
            if (hostStub != null)
                return hostStub.ObjectGuid;
            return Guid.Empty;
        }

        //common
        // ------------------------------
        internal static IMetaObjectStub GetHostStub(int nProjectHandle, Guid ObjectGuid)
        {
            // Follows ParentObjectGuid links until a stub with an empty parent is reached and
            // returns that stub. For example, a master under a PLC device resolves to the PLC's
            // stub. An empty or unknown guid gives null.
            if (ObjectGuid != Guid.Empty && APEnvironment.ObjectMgr.ExistsObject(nProjectHandle, ObjectGuid))
            {
                IMetaObjectStub hostStub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, ObjectGuid);
                while (hostStub.ParentObjectGuid != Guid.Empty)
                    hostStub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, hostStub.ParentObjectGuid);
                return hostStub;
            }
            return null;
        }

        /// <summary>
        /// For each TCP master connector whose parameter 8000 is true, every child device must
        /// support packed mapping. When LibCheck supplies a channel limit, each slave connector's
        /// channel count is also compared to it. Connectors that are not packed get no checks, and
        /// errors name the master as owner and the child device as the object.
        /// </summary>
        private void CheckMasterConfig(IDeviceManagerInfo master, Int32 masterType, Int32 slaveType, Guid appGuid)
        {
            IList<IConnector> masterConList = master.FindConnectors(masterType, ConnectorRole.Master);
            if (masterConList.Count <= 0)
                return;

            foreach (IConnector mastercon in masterConList)
            {
                #region Packed - Check
                ParameterSetAdapter pa = new ParameterSetAdapter(mastercon.HostParameterSet as IParameterSet2);
                Boolean isPacked = pa.ReadBool(8000L);

                if (isPacked)
                {
                    // The shared LibCheck is reached through APEnvironment.ConfigController rather
                    // than this instance's field.
                    LibCheck libCheck = APEnvironment.ConfigController.LibCheck;
                    uint maxChannels;
                    ILibManItem4 masterInterface;
                    int version;
                    // When no limit is found, hasMaxChannels is false and channel counting is
                    // skipped for every child.
                    Boolean hasMaxChannels = libCheck.TryGetMaxChannels(master.ProjectHandle, appGuid, mastercon as IConnector2, out maxChannels, out masterInterface, out version);
                    // count channels and test
                    foreach (IDeviceManagerInfo deviceInfo in APEnvironment.DeviceMgr.GetChildDevices(mastercon))
                    {
                        if (!CheckPackedConfig(deviceInfo, slaveType))
                        {
                            // bad config => panic
                            String text = String.Format("{0} does not support extended IO-Mapping. Please Update Device !", deviceInfo.Object.MetaObject.Name);
                            compileErrors.Add(new ModbusMessage(master.ObjectGuid, text, Severity.Error, deviceInfo.ObjectGuid));
                        }

                        if (hasMaxChannels)
                        {
                            IList<IConnector> conList = deviceInfo.FindConnectors(slaveType, ConnectorRole.Slave);
                            foreach (IConnector con in conList)
                            {
                                List<ModbusChannelItem> channelList = ChannelDataBase.Create(con).LoadSlaveChannels(con);
                                // With maxChannels 16, a slave whose LoadSlaveChannels returns 17
                                // items adds one error, while exactly 16 passes; one device can
                                // receive both the packed and the channel error.
                                if (channelList.Count > maxChannels)
                                {
                                    String text = String.Format("{0}: Max. number of Channels ({1}) exceeded !", deviceInfo.Object.MetaObject.Name, maxChannels);
                                    compileErrors.Add(new ModbusMessage(master.ObjectGuid, text, Severity.Error, deviceInfo.ObjectGuid));
                                }
                            }
                        }
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// When the master's transmission value contains the ASCII mode name, each connector of the
        /// master device's parent whose data-bits value parses to a number other than 7 adds a
        /// warning. A parent with two such connectors therefore produces two warnings.
        /// </summary>
        private void CheckComDataBits(IConnector mastercon)
        {
            IDataElement transmissionParam = mastercon.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_TRANSMISSION);
            // A missing parameter, or an empty result after StripHighCommas, ends the check.
            string trans = ModbusHelper.StripHighCommas(transmissionParam?.Value);
            if (string.IsNullOrEmpty(trans))
                return;
            // The master device's metadata supplies the parent guid to read and both guids
            // attached to any warning.
            IMetaObject corresMeta = mastercon?.GetDeviceObject()?.MetaObject;
            if (corresMeta == null)
                return;

            // The mode is detected by a substring match against the name of Transmission.ASCII.
            if (trans.Contains(Transmission.ASCII.ToString()))
            {
                //check DataBits of slaves

                IDeviceObject parent = APEnvironment.ObjectMgr.GetObjectToRead(corresMeta.ProjectHandle, corresMeta.ParentObjectGuid)?.Object as IDeviceObject;
                if (parent == null)
                    return; //should not happen

                foreach (IConnector con in parent.Connectors)
                {
                    trans = con.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_DATABITS)?.Value;
                    if (!string.IsNullOrEmpty(trans))
                    {
                        // "8" parses and warns, "7" parses and passes, and a value that does not
                        // parse is ignored.
                        if (ushort.TryParse(trans, out ushort dataBits))
                        {
                            if (dataBits != 7)
                            {
                                String text = strings.WarningModbusASCII;
                                // The warning's owner is the master device and its object is the
                                // master's parent.
                                compileErrors.Add(new ModbusMessage(corresMeta.ObjectGuid, text, Severity.Warning, corresMeta.ParentObjectGuid));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors CheckMasterConfig for serial masters and adds two checks: a data-bits check on
        /// each master connector, and duplicate slave-address detection when checkAddress is set.
        /// The data-bits check runs before the parameter 8010 test, so it still happens for the
        /// connector at which that test ends the method.
        /// </summary>
        private void CheckSerialMasterConfig(IDeviceManagerInfo master, Int32 masterType, Int32 slaveType, bool checkAddress, Guid appGuid)
        {
            IList<IConnector> masterConList = master.FindConnectors(masterType, ConnectorRole.Master);
            if (masterConList.Count <= 0)
                return;

            foreach (IConnector mastercon in masterConList)
            {
                CheckComDataBits(mastercon); //check for ModbusASCII using the wrong databits (puts out warning)

                ParameterSetAdapter pa = new ParameterSetAdapter(mastercon.HostParameterSet as IParameterSet2);
                Boolean isPacked = pa.ReadBool(8000L);
                // A true parameter 8010 returns from the whole method, so any later master
                // connectors of this device are not checked either.
                if (pa.ReadBool(8010L))
                    return;

                // An unpacked connector still gets address and channel checks here whenever
                // checkAddress is true.
                if (isPacked || checkAddress)
                {
                    LibCheck libCheck = APEnvironment.ConfigController.LibCheck;
                    uint maxChannels;
                    ILibManItem4 masterInterface;
                    int version;
                    Boolean hasMaxChannels = libCheck.TryGetMaxChannels(master.ProjectHandle, appGuid, mastercon as IConnector2, out maxChannels, out masterInterface, out version);

                    // count channels and test
                    List<ushort> addressList = new List<ushort>();
                    // Addresses are collected across all child devices of one master connector,
                    // and a new list is started for each master connector.
                    foreach (IDeviceManagerInfo deviceInfo in APEnvironment.DeviceMgr.GetChildDevices(mastercon))
                    {
                        if (isPacked && !CheckPackedConfig(deviceInfo, slaveType))
                        {
                            // bad config => panic
                            String text = String.Format("{0} does not support extended IO-Mapping. Please Update Device !", deviceInfo.Object.MetaObject.Name);
                            compileErrors.Add(new ModbusMessage(master.ObjectGuid, text, Severity.Error, deviceInfo.ObjectGuid));
                        }

                        IList<IConnector> conList = deviceInfo.FindConnectors(slaveType, ConnectorRole.Slave);

                        foreach (IConnector con in conList)
                        {
                            IParameter addr = con.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_SLAVEADDRESS);
                            if (checkAddress && addr != null)
                            {
                                ushort address = 0;
                                // Addresses that do not parse as ushort are neither stored nor
                                // reported. Slaves with addresses 1, 2 and 1 give one warning for
                                // the third; a fourth slave with address 1 would warn again.
                                if (ConvertIEC.TryParseNumeric<ushort>(addr.Value, out address))
                                {
                                    if (addressList.Contains(address))
                                    {
                                        String text = String.Format("Duplicate Modbus address {0} !", address);
                                        compileErrors.Add(new ModbusMessage(master.ObjectGuid, text, Severity.Warning, deviceInfo.ObjectGuid));
                                    }
                                    else
                                        addressList.Add(address);
                                }
                            }

                            // Unlike the TCP check, the channel limit applies here whether or not
                            // the connector is packed.
                            if (hasMaxChannels)
                            {

                                List<ModbusChannelItem> channelList = ChannelDataBase.Create(con).LoadSlaveChannels(con);
                                if (channelList.Count > maxChannels)
                                {
                                    String text = String.Format("{0}: Max. number of Channels ({1}) exceeded !", deviceInfo.Object.MetaObject.Name, maxChannels);
                                    compileErrors.Add(new ModbusMessage(master.ObjectGuid, text, Severity.Error, deviceInfo.ObjectGuid));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Before a primary-project device is updated, and only when at least one master exists,
        /// finds the device's used Modbus slave connector and compares config versions. A current
        /// version below ConfigVersion3510 with a target at or above it triggers channel I/O
        /// conversion. A MappingConversionException cancels the update with a localized message,
        /// and other exceptions are not caught here.
        /// </summary>
        internal void OnDeviceUpdating(object sender, DeviceCancelEventArgs e)
        {
            Guid deviceGuid = e.ObjectGuid;
            Int32 nProjectHandle = e.ProjectHandle;
            if (PrimaryProjectHandle != nProjectHandle)
                return;
            // Reads the buffers through the registered controller instance.
            if (APEnvironment.ConfigController.tcpMasterBuffer.DeviceGuids.Count <= 0 && APEnvironment.ConfigController.serialMasterBuffer.DeviceGuids.Count <= 0)
                return;

            IDeviceManagerInfo slave = APEnvironment.DeviceMgr.CreateInfo(nProjectHandle, deviceGuid);
            IConnector childCon = GetModbusSlaveChildConnector(slave);
            if (childCon == null)
                return;

            UInt32 configVersion = GetConfigVersion(childCon);
            // A target of 0, for example when the new description cannot be found, never reaches
            // ConfigVersion3510, so no conversion runs.
            UInt32 targetConfigVersion = GetTargetConfigVersion(e);
            if (configVersion < ChannelData.ConfigVersion3510 && targetConfigVersion >= ChannelData.ConfigVersion3510)
            {
                try
                {
                    ModbusSlaveUpdate.CheckUpdateChannelIO(childCon);
                }
                catch (MappingConversionException)
                {
                    e.Cancel(new Exception(strings.MappingConversionException));
                }
            }
        }

        /// <summary>
        /// TCP slave connectors are searched before serial ones; the first whose slot adapter holds
        /// a module wins, and null means the device has neither.
        /// </summary>
        private IConnector GetModbusSlaveChildConnector(IDeviceManagerInfo slave)
        {
            IList<IConnector> conList = slave.FindConnectors(ModbusConstants.MODBUS_TCP_SLAVE_TYPE, ConnectorRole.Slave);
            foreach (IConnector con in conList)
                if (CheckChildConnectorUsed(con))
                    return con;

            conList = slave.FindConnectors(ModbusConstants.MODBUSSLAVE_TYPE, ConnectorRole.Slave);
            foreach (IConnector con in conList)
                if (CheckChildConnectorUsed(con))
                    return con;
            return null;
        }

        /// <summary>
        /// True when any adapter is a slot adapter whose first module guid is non-empty; an adapter
        /// with an empty Modules array is passed over.
        /// </summary>
        internal static bool CheckChildConnectorUsed(IConnector con)
        {
            foreach (IAdapter adapter in con.Adapters)
                if (adapter is ISlotAdapter && adapter.Modules.Length > 0 && adapter.Modules[0] != Guid.Empty)
                    return true;
            return false;
        }

        private UInt32 GetConfigVersion(IConnector con)
        {
            ParameterSetAdapter pa = new ParameterSetAdapter(con.HostParameterSet as IParameterSet2);
            // Parameter 0x70001000 is read as an unsigned number; OnDeviceUpdating compares this
            // current value with the target description's value.
            return pa.ReadNumber<uint>(0x70001000L);
        }

        /// <summary>
        /// The config version (parameter 0x70001000) of the Modbus slave connector in the
        /// description the device is updated to; 0 when that description has none.
        /// </summary>
        private UInt32 GetTargetConfigVersion(DeviceCancelEventArgs e)
        {
            IDeviceObject newDevice = APEnvironment.DeviceRepository.GetDevice(e.NewDeviceIdentification);
            if (newDevice == null)
                return 0;
            // Both slave types are tested in one condition, so whichever matching connector comes
            // first in the description decides the version.
            foreach (IConnector con in newDevice.Connectors)
                if ((con.ModuleType == ModbusConstants.MODBUS_TCP_SLAVE_TYPE || con.ModuleType == ModbusConstants.MODBUSSLAVE_TYPE)
                    && con.ConnectorRole == ConnectorRole.Slave)
                    return GetConfigVersion(con);
            return 0;
        }

        private static Int32 PrimaryProjectHandle
        {
            // Read afresh on every access, so it always reflects the current primary project.
            get { return APEnvironment.Engine.Projects.PrimaryProject.Handle; }
        }

        #endregion

        #region Event Handler
        /// <summary>
        /// Detaches ProjectChanged from the previous structure before attaching it to the new
        /// project's structure, so only one project is watched; when no project remains, LibCheck's
        /// LoadedProjects list is cleared.
        /// </summary>
        private void OnPrimaryProjectSwitched(IProject oldProject, IProject newProject)
        {
            if (ps != null)
            {
                ps.Changed -= ProjectChanged;
                ps = null;
            }
            if (newProject != null)
            {
                projectHandle = newProject.Handle;
                ps = APEnvironment.ObjectMgr.GetProjectStructure(newProject.Handle);
                ps.Changed += ProjectChanged;
            }

            if (newProject == null)
                LibCheck.LoadedProjects.Clear();
        }

        private IProjectStructure ps;
        private int projectHandle;

        /// <summary>
        /// Filled by the checks during OnCompile, copied to message storage at its end, and cleared
        /// at the start of the next compile.
        /// </summary>
        private readonly List<ModbusMessage> compileErrors = new List<ModbusMessage>();

        /// <summary>
        /// True while ProcessChanges holds an open compound undo action; ProjectChanged returns
        /// early while it is set, so edits made by UpdateFB do not start another pass.
        /// </summary>
        private Boolean transActionStarted;

        /// <summary>
        /// Changes made by undo or redo transactions are ignored when the arguments expose a
        /// TransactionContext. Any exception from processing becomes one error message rather than
        /// propagating out of the structure event.
        /// </summary>
        private void ProjectChanged(object sender, PSChangedEventArgs e)
        {
            // filter
            if ((e as PSChangedEventArgs3) != null)
                if ((e as PSChangedEventArgs3).TransactionContext == TransactionContext.Redo ||
                     (e as PSChangedEventArgs3).TransactionContext == TransactionContext.Undo)
                    return;

            if (transActionStarted)
                return;
            if (APEnvironment.Engine.Projects.PrimaryProject != null)
            {
                Int32 primaryProjectHandle = APEnvironment.Engine.Projects.PrimaryProject.Handle;
                // The project-handle test applies only to explicit connectors; non-delete changes
                // to device objects pass in any project.
                IPSChange[] changes = Array.FindAll(e.Changes, delegate (IPSChange match)
                {
                    return match.Action != PSChangeAction.Delete && (typeof(IDeviceObject).IsAssignableFrom(match.AffectedNode.ObjectType) ||
                        (typeof(IExplicitConnector).IsAssignableFrom(match.AffectedNode.ObjectType) && match.AffectedNode.ProjectHandle == primaryProjectHandle));
                });
                try
                {
                    if (changes.Length != 0)
                        ProcessChanges(primaryProjectHandle, changes);
                }
                catch (Exception ex)
                {
                    APEnvironment.MessageService.Error("Error adjusting config: " + ex.Message, "Exception.AdjustConfig");
                }
            }
        }

        /// <summary>
        /// Handles only Insert, Undo and Redo changes whose node has a parent. A node directly
        /// under a TCP master gets its TCP slave connectors' blocks updated. A node two levels
        /// under a TCP master, or directly under a serial master, gets its child connector's block
        /// from the master's parameter 9010. The first real update opens one "Modbus Update"
        /// compound action shared by all later ones.
        /// </summary>
        private void ProcessChanges(int projectHandle, IPSChange[] changes)
        {
            IUndoManager undoMgr = null;
            try
            {
                foreach (IPSChange change in changes)
                {
                    switch (change.Action)
                    {
                        case PSChangeAction.Undo:
                        case PSChangeAction.Redo:
                        case PSChangeAction.Insert:
                            {
                                IPSNode parent = change.AffectedNode.ParentNode;
                                if (parent == null)
                                    continue;
                                if (parent != null && tcpMasterBuffer.DeviceGuids.Contains(parent.ObjectGuid))
                                {
                                    IDeviceManagerInfo slaveDevice = APEnvironment.DeviceMgr.CreateInfo(projectHandle, change.AffectedNode.ObjectGuid);
                                    foreach (IConnector con in slaveDevice.FindConnectors(ModbusConstants.MODBUS_TCP_SLAVE_TYPE, ConnectorRole.Slave))
                                    {
                                        ParameterSetAdapter pa = new ParameterSetAdapter(con.HostParameterSet as IParameterSet2);
                                        // Slave connectors without parameter 9105 are skipped; its
                                        // value chooses between the two block type sets below.
                                        if (!pa.ReadBool(9105L).Exists)
                                            continue;
                                        Boolean writeAccess = pa.ReadBool(9105L);

                                        FBInstance fbInstance = new FBInstance();
                                        IRequiredLib4 driverLib = GetDriverLib(con);
                                        // A slave connector without a required library cannot
                                        // supply the block, so it is skipped.
                                        if (driverLib == null)
                                            continue;
                                        String deviceName = slaveDevice.Object.MetaObject.Name;

                                        // A true 9105 value selects "ModbusTCPSlaveR" with
                                        // "ModbusTCPSlaveR_Diag"; false selects the plain names.
                                        // Both use "Initialize".
                                        if (writeAccess)
                                        {
                                            fbInstance.instanceType = "ModbusTCPSlaveR";
                                            fbInstance.instanceTypeDiag = "ModbusTCPSlaveR_Diag";
                                            fbInstance.initMethodName = "Initialize";
                                        }
                                        else
                                        {
                                            fbInstance.instanceType = "ModbusTCPSlave";
                                            fbInstance.instanceTypeDiag = "ModbusTCPSlave_Diag";
                                            fbInstance.initMethodName = "Initialize";
                                        }

                                        // UpdateFB runs only when CheckFB reports a mismatch, and
                                        // it repeats the check on the object opened for
                                        // modification.
                                        if (!ConfigManager.CheckFB(con as IConnector2, driverLib, fbInstance, deviceName))
                                        {
                                            // The undo manager is fetched and the compound action
                                            // begun only at the first needed update, so a pass
                                            // without updates begins no compound action.
                                            if (undoMgr == null)
                                            {
                                                undoMgr = APEnvironment.ObjectMgr.GetUndoManager(projectHandle);
                                                undoMgr.BeginCompoundAction("Modbus Update");
                                                transActionStarted = true;
                                            }
                                            UpdateFB(projectHandle, slaveDevice.ObjectGuid, driverLib, fbInstance, deviceName);
                                        }
                                    }
                                }

                                // For a redo, the master-side updates below run only when
                                // DeviceMgr_DeviceUpdated has set the flag since it was last
                                // cleared; reaching the next line clears it for every other change
                                // too.
                                if (change.Action == PSChangeAction.Redo && !_bDeviceUpdated)
                                    continue;
                                _bDeviceUpdated = false;

                                IPSNode grandParent = parent.ParentNode;
                                if (grandParent != null && tcpMasterBuffer.DeviceGuids.Contains(grandParent.ObjectGuid))
                                {
                                    IDeviceManagerInfo masterDevice = APEnvironment.DeviceMgr.CreateInfo(projectHandle, grandParent.ObjectGuid);
                                    foreach (IConnector con in masterDevice.FindConnectors(ModbusConstants.MODBUS_TCP_MASTER_TYPE, ConnectorRole.Master))
                                    {
                                        ParameterSetAdapter pa = new ParameterSetAdapter(con.HostParameterSet as IParameterSet2);
                                        // The struct's FBType, FBDiagType and InitMethodName
                                        // fields describe the block each child needs; master
                                        // connectors without it are skipped.
                                        StructParameter mappingFBParam = pa.ReadStruct(9010L);
                                        if (!mappingFBParam.Exists)
                                            continue;

                                        FBInstance fbInstance = new FBInstance();
                                        fbInstance.instanceType = mappingFBParam.ReadString("FBType");
                                        fbInstance.instanceTypeDiag = mappingFBParam.ReadString("FBDiagType");
                                        fbInstance.initMethodName = mappingFBParam.ReadString("InitMethodName");
                                        // The driver library comes from the master connector,
                                        // while the block is checked on the changed device's child
                                        // connector.
                                        IRequiredLib4 driverLib = GetDriverLib(con);
                                        if (driverLib == null)
                                            continue;
                                        // The changed node itself supplies the connector; without
                                        // a used Modbus slave connector nothing is done for this
                                        // master connector.
                                        IDeviceManagerInfo masterOrSlave = APEnvironment.DeviceMgr.CreateInfo(projectHandle, change.AffectedNode.ObjectGuid);
                                        IConnector childCon = GetModbusSlaveChildConnector(masterOrSlave);
                                        if (childCon == null)
                                            continue;
                                        String deviceName = masterOrSlave.Object.MetaObject.Name;
                                        if (!ConfigManager.CheckFB(childCon as IConnector2, driverLib, fbInstance, deviceName))
                                        {
                                            if (undoMgr == null)
                                            {
                                                undoMgr = APEnvironment.ObjectMgr.GetUndoManager(projectHandle);
                                                undoMgr.BeginCompoundAction("Modbus Update");
                                                transActionStarted = true;
                                            }
                                            UpdateFB(projectHandle, masterOrSlave.ObjectGuid, driverLib, fbInstance, deviceName);
                                        }
                                    }
                                }

                                // Serial masters are matched against the direct parent, not the
                                // grandparent, and this check is also subject to the redo gating
                                // above.
                                if (serialMasterBuffer.DeviceGuids.Contains(parent.ObjectGuid))
                                {
                                    IDeviceManagerInfo masterDevice = APEnvironment.DeviceMgr.CreateInfo(projectHandle, parent.ObjectGuid);
                                    foreach (IConnector con in masterDevice.FindConnectors(ModbusConstants.MODBUSMASTER_TYPE, ConnectorRole.Master))
                                    {
                                        ParameterSetAdapter pa = new ParameterSetAdapter(con.HostParameterSet as IParameterSet2);
                                        StructParameter mappingFBParam = pa.ReadStruct(9010L);
                                        if (!mappingFBParam.Exists)
                                            continue;

                                        FBInstance fbInstance = new FBInstance();
                                        fbInstance.instanceType = mappingFBParam.ReadString("FBType");
                                        fbInstance.instanceTypeDiag = mappingFBParam.ReadString("FBDiagType");
                                        fbInstance.initMethodName = mappingFBParam.ReadString("InitMethodName");
                                        IRequiredLib4 driverLib = GetDriverLib(con);
                                        if (driverLib == null)
                                            continue;
                                        IDeviceManagerInfo masterOrSlave = APEnvironment.DeviceMgr.CreateInfo(projectHandle, change.AffectedNode.ObjectGuid);
                                        IConnector childCon = GetModbusSlaveChildConnector(masterOrSlave);
                                        if (childCon == null)
                                            continue;
                                        String deviceName = masterOrSlave.Object.MetaObject.Name;
                                        if (!ConfigManager.CheckFB(childCon as IConnector2, driverLib, fbInstance, deviceName))
                                        {
                                            if (undoMgr == null)
                                            {
                                                undoMgr = APEnvironment.ObjectMgr.GetUndoManager(projectHandle);
                                                undoMgr.BeginCompoundAction("Modbus Update");
                                                transActionStarted = true;
                                            }
                                            UpdateFB(projectHandle, masterOrSlave.ObjectGuid, driverLib, fbInstance, deviceName);
                                        }
                                    }
                                }
                            }
                            break;
                        default:
                            continue;
                    }
                }
            }
            finally
            {
                // Runs even when an update throws, so the flag cannot stay set and any compound
                // action begun above is ended.
                transActionStarted = false;
                undoMgr?.EndCompoundAction();
            }
        }

        /// <summary>
        /// Reopens the device for modification and finds its used Modbus slave connector again. It
        /// rewrites the block only when CheckFB still reports a mismatch; SetObject in the finally
        /// block returns the object and passes whether anything changed.
        /// </summary>
        private void UpdateFB(int projectHandle, Guid objectGuid, IRequiredLib4 requiredLib, FBInstance fb, string deviceName)
        {
            IMetaObject metaObj = null;
            Boolean bModified = false;
            try
            {
                metaObj = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, objectGuid);
                IDeviceManagerInfo masterOrSlave = APEnvironment.DeviceMgr.CreateInfo(metaObj.Object);
                IConnector2 childCon = GetModbusSlaveChildConnector(masterOrSlave) as IConnector2;
                if (childCon != null)
                {
                    if (!ConfigManager.CheckFB(childCon, requiredLib, fb, deviceName))
                    {
                        ConfigManager.UpdateFB(childCon, requiredLib, fb, deviceName);
                        bModified = true;
                    }
                }
            }
            finally
            {
                if (metaObj != null)
                    APEnvironment.ObjectMgr.SetObject(metaObj, bModified);
            }
        }

        private static IRequiredLib4 GetDriverLib(IConnector con)
        {
            // The direct cast requires the connector to implement IConnector2; the first required
            // library is returned, and null results when the driver info is not IDriverInfo8, the
            // list is empty, or the first entry is not IRequiredLib4.
            IDriverInfo8 driverInfo = ((IConnector2)con).DriverInfo as IDriverInfo8;
            if (driverInfo != null)
            {
                IRequiredLibsList libs = driverInfo.RequiredLibs;
                if (libs.Count > 0)
                    return libs[0] as IRequiredLib4;
            }
            return null;
        }
        #endregion
    }
}
