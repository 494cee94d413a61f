/*
 * Reads and writes Modbus serial-port, master and slave settings held as connector host
 * parameters, and defines the plain data classes the editors fill from them. ModbusHelper starts
 * at a device, walks up the project tree to the nearest ancestor whose type matches the port or
 * master type, and copies matching connector parameters into one shared ModbusMasterParams
 * instance, so port and master values end up in the same object. The save methods take a connector
 * id, fetch that connector from an editor frame, and replace each parameter that already exists.
 * Slave presets are read from a run of consecutive parameter ids. ModbusPresetData stores presets
 * as XML in a connector custom item.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Runtime.InteropServices;

using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceEditorModbus.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.LanguageModel;

using PELTELOR.ElreVia.TargetSettings;
using PELTELOR.ElreVia.DeviceIdentification;

using PELTELOR.ElreVia.Core.IndependentLanguageService;
using PELTELOR.ElreVia.DeviceEditorModbus.New;
using PELTELOR.ElreVia.Core.Paths;
using PELTELOR.ElreVia.Core.ProjectModel;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceEditor.Util;


namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    #region ModbusHelper

    /// <summary>
    /// Holds one master and one slave parameter object for its whole lifetime; every Load call
    /// writes into these same instances and returns them, so earlier results change when a later
    /// load runs.
    /// </summary>
    public class ModbusHelper
    {
        #region Private members

        /// <summary>
        /// Set only by the IDeviceObject constructor, where the cast throws InvalidCastException if
        /// the object is not an IDeviceObject4; GetSerialParameters uses it as the start of its
        /// parent search.
        /// </summary>
        private readonly IDeviceObject4 _device;
        /// <summary>
        /// Not readonly because GetSerialParameters assigns the return value of each loader back to
        /// it, and that value is null when a loader fails.
        /// </summary>
        ModbusMasterParams _masterparams = new ModbusMasterParams();
        readonly ModbusSlaveParams _slaveparams = new ModbusSlaveParams();

        #endregion

        #region Construction

        public ModbusHelper()
        { }

        public ModbusHelper(IDeviceObject device)
        { _device = (IDeviceObject4)device; }

        public ModbusHelper(bool xDummy) {}

        #endregion

        #region Public manipulation functions
        /// <summary>
        /// With bGetPortAndMaster true, loads master settings from the nearest master-type ancestor
        /// and then port settings from the nearest port-type ancestor; with false, loads port
        /// settings only. Both steps write into the shared _masterparams, so the caller gets baud
        /// rate and parity together with timeouts in one object. Fields that no parameter supplies
        /// keep their class defaults or values from an earlier call.
        /// </summary>
        public ModbusMasterParams GetSerialParameters(bool bGetPortAndMaster)
        {
            IDeviceObject dev;
            if (bGetPortAndMaster)
                dev = this.GetParentDevice(_device, true, ModbusConstants.MODBUSMASTER_TYPE);
            else
                dev = this.GetParentDevice(_device, true, ModbusConstants.MODBUSPORT_TYPE);

            if (dev != null)
            {
                foreach (IConnector conn in dev.Connectors)
                {
                    // Connector types are matched to the request: port connectors count only in
                    // port-only mode, and master connectors only in combined mode.
                    if (conn.ModuleType == ModbusConstants.MODBUSPORT_TYPE && !bGetPortAndMaster)
                    {
                        if (conn.HostParameterSet.Count > 0) _masterparams = this.LoadPortParameters(conn);
                    }
                    else if (conn.ModuleType == ModbusConstants.MODBUSMASTER_TYPE & bGetPortAndMaster)
                    {
                        if (conn.HostParameterSet.Count > 0) _masterparams = this.LoadMasterParameters(conn);
                    }
                }
            }
            // The port is searched for separately because the master ancestor found above is a
            // different device from the port ancestor.
            if (bGetPortAndMaster)
            {
                dev = this.GetParentDevice(_device, true, ModbusConstants.MODBUSPORT_TYPE);
                if (dev != null)
                {
                    foreach (IConnector conn in dev.Connectors)
                    {
                        if (conn.ModuleType == ModbusConstants.MODBUSPORT_TYPE && conn.HostParameterSet.Count > 0) 
                            _masterparams = this.LoadPortParameters(conn);
                    }
                }
            }
            return _masterparams;
        }

        /// <summary>
        /// Returns true only when the connector exists, holds the parameter, and that parameter's
        /// access right lacks the Write flag; a missing connector or a missing parameter both give
        /// false.
        /// </summary>
        public bool ModbusMasterParamIsReadOnly(IConnector conn, long paramId)
        {
            if(conn == null)
                return false;

            return conn.HostParameterSet.Contains(paramId) &&
                (conn.HostParameterSet.GetParameter(paramId).GetAccessRight(false) & AccessRight.Write) == 0;
        }

        /// <summary>
        /// Copies every port parameter that is present into _masterparams and leaves absent ones
        /// unchanged. A non-numeric or out-of-range number such as "70000" makes Convert.ToUInt16
        /// throw. The catch then shows an error and returns null, but fields assigned before the
        /// failure stay changed on the shared object.
        /// </summary>
        public ModbusMasterParams LoadPortParameters(IConnector conn)
        {
            if (conn == null) return null;

            try
            {
                var parameterAdapter = new ParameterSetAdapter(conn.HostParameterSet as IParameterSet2);

                // The baud rate is read through the adapter without a Contains check, unlike the
                // fields below.
                _masterparams.baudrate = parameterAdapter.ReadNumber<uint>(ModbusConstants.PARAM_ID_BAUDRATE);

                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_MEDIUM))
                {
                    // Medium and parity are stored quoted, so StripHighCommas turns 'RS485' into
                    // RS485 before it is kept.
                    string stValue = StripHighCommas(conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_MEDIUM).Value);
                    _masterparams.stMedium = stValue;
                }
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_PARITY))
                {
                    string stValue = StripHighCommas(conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_PARITY).Value);
                    _masterparams.stParity = stValue;
                }
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_DATABITS))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_DATABITS).Value;
                    _masterparams.usDataBits = Convert.ToUInt16(stValue);
                }
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_STOPBITS))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_STOPBITS).Value;
                    _masterparams.usStopBits = Convert.ToUInt16(stValue);
                }
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_COMPORT))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_COMPORT).Value;
                    _masterparams.usComPort = Convert.ToUInt16(stValue);
                }
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_POLARIZATION))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_POLARIZATION).Value;
                    // The match is a case-sensitive substring test: "TRUE" enables polarization,
                    // while "true" or an empty value disables it.
                    if (stValue.Contains("TRUE"))
                        _masterparams.bPolarizationEnabled = true;
                    else
                        _masterparams.bPolarizationEnabled = false;
                }
                return _masterparams;
            }
            catch
            {
                APEnvironment.MessageService.Error(strings.ErrorLoadingParameters + " (Port Parameters)", "ErrorLoadingParameters");
                return null;
            }
        }

        /// <summary>
        /// Fills the master-protocol fields of _masterparams the same way LoadPortParameters fills
        /// the port fields, with the same null-on-failure and partial-update behaviour.
        /// </summary>
        public ModbusMasterParams LoadMasterParameters(IConnector conn)
        {
            if (conn == null) return null;

            try
            {

                ParameterSetAdapter parameters = new ParameterSetAdapter(conn.HostParameterSet as IParameterSet2);

                _masterparams.ASCIIsupported = (bool)parameters.ReadBool(ModbusConstants.PARAM_ID_ASCII_SUPPORTED);

                _masterparams.AutoReconnect = (bool)parameters.ReadBool(ModbusConstants.PARAM_ID_RTU_AUTO_RESTART);
                // Records whether the auto-restart parameter exists at all, so
                // SaveMasterParameters writes it back only when the device defines it.
                _masterparams.AutoReconnectEnabled = parameters.ReadBool(ModbusConstants.PARAM_ID_RTU_AUTO_RESTART).Exists;

                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_TRANSMISSION))
                {
                    string stValue = StripHighCommas(conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_TRANSMISSION).Value);
                    _masterparams.stTransmission = stValue;
                }
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_RESPONSETIMEOUT))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_RESPONSETIMEOUT).Value;
                    _masterparams.usResponseTimeOut = Convert.ToUInt16(stValue);
                }
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_TIMEBETWEENFRAMES))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_TIMEBETWEENFRAMES).Value;
                    _masterparams.usTimeBetweenFrames = Convert.ToUInt16(stValue);
                }
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_FUNCTIONSUPPORT))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_FUNCTIONSUPPORT).Value;
                    // Any value without the substring "FALSE", an empty one included, turns
                    // extended function codes on.
                    if (stValue.Contains("FALSE"))
                        _masterparams.bUseExtendedFunctionCodes = false;
                    else
                        _masterparams.bUseExtendedFunctionCodes = true;
                }
                return _masterparams;
            }
            catch
            {
                APEnvironment.MessageService.Error(strings.ErrorLoadingParameters + " (Master Parameters)", "ErrorLoadingParameters");
                return null;
            }
        }

        /// <summary>
        /// Writes port settings into the connector with the given id, taken from the editor frame
        /// with true as its second argument; if the frame returns no connector, nothing is written.
        /// The baud rate goes through the adapter, while parity and bit counts go through
        /// SaveSingleParameter, so each of those is written only if it already exists. A failure is
        /// shown as an information message and is not thrown.
        /// </summary>
        public void SavePortParameters(IConnectorEditorFrame connframe, IConnector conn, ModbusMasterParams masterparams)
        {
            IParameterSet2 paramset = null;

            conn = connframe.GetConnector(conn.ConnectorId, true);
            if (conn == null)
            {
                return;
            }

            try
            {
                paramset = (IParameterSet2)conn.HostParameterSet;

                ParameterSetAdapter parameters = new ParameterSetAdapter(conn.HostParameterSet as IParameterSet2);
                parameters.Write(ModbusConstants.PARAM_ID_BAUDRATE, (object)masterparams.baudrate);

                SaveSingleParameter(paramset, ModbusConstants.PARAM_ID_PARITY, ModbusConstants.PARAM_NAME_PARITY, ModbusConstants.PARAM_TYPE_LOCAL_PARITY, WrapInHighCommas(masterparams.stParity));
                // Numbers are written as base-10 text, so 8 data bits become "8", which matches
                // what LoadPortParameters parses.
                SaveSingleParameter(paramset, ModbusConstants.PARAM_ID_DATABITS, ModbusConstants.PARAM_NAME_DATABITS, ModbusConstants.PARAM_TYPE_BYTE_UNSIGNED_NUMERIC, Convert.ToString(masterparams.usDataBits, 10));
                SaveSingleParameter(paramset, ModbusConstants.PARAM_ID_STOPBITS, ModbusConstants.PARAM_NAME_STOPBITS, ModbusConstants.PARAM_TYPE_BYTE_UNSIGNED_NUMERIC, Convert.ToString(masterparams.usStopBits, 10));
                SaveSingleParameter(paramset, ModbusConstants.PARAM_ID_COMPORT, ModbusConstants.PARAM_NAME_COMPORT, ModbusConstants.PARAM_TYPE_BYTE_UNSIGNED_NUMERIC, Convert.ToString(masterparams.usComPort));
            }
            catch
            {
                APEnvironment.MessageService.Information(strings.ErrorSavingParameters + " (Port Parameters)", "ErrorSavingParameters");
            }
        }

        /// <summary>
        /// Writes response timeout, frame gap and the quoted transmission mode to the frame's copy
        /// of the connector. Auto-restart is written only when the loaded parameters showed that it
        /// exists.
        /// </summary>
        public void SaveMasterParameters(IConnectorEditorFrame connframe, IConnector conn, ModbusMasterParams masterparams)
        {
            IParameterSet2 paramset = null;

            conn = connframe.GetConnector(conn.ConnectorId, true);
            if (conn == null)
            {
                return;
            }

            try
            {
                paramset = (IParameterSet2)conn.HostParameterSet;
                SaveSingleParameter(paramset, ModbusConstants.PARAM_ID_RESPONSETIMEOUT, ModbusConstants.PARAM_NAME_RESPONSETIMEOUT, ModbusConstants.PARAM_TYPE_DWORD, Convert.ToString(masterparams.usResponseTimeOut, 10));
                SaveSingleParameter(paramset, ModbusConstants.PARAM_ID_TIMEBETWEENFRAMES, ModbusConstants.PARAM_NAME_TIMEBETWEENFRAMES, ModbusConstants.PARAM_TYPE_DWORD, Convert.ToString(masterparams.usTimeBetweenFrames, 10));
                SaveSingleParameter(paramset, ModbusConstants.PARAM_ID_TRANSMISSION, ModbusConstants.PARAM_NAME_TRANSMISSION, ModbusConstants.PARAM_TYPE_STRING, WrapInHighCommas(masterparams.stTransmission));

                if (masterparams.AutoReconnectEnabled)
                {
                    ParameterSetAdapter parameters = new ParameterSetAdapter(paramset);
                    parameters.Write(ModbusConstants.PARAM_ID_RTU_AUTO_RESTART, masterparams.AutoReconnect);
                }
            }
            catch
            {
                APEnvironment.MessageService.Information(strings.ErrorSavingParameters + " (Master Parameters)", "ErrorSavingParameters");
            }
        }

        /// <summary>
        /// Replaces an existing parameter with a new one that has the same id, name and type,
        /// read/write rights for both access kinds, no channel, and the given text value. Ids that
        /// are not already in the set are skipped, so this never adds a setting the device
        /// description lacks.
        /// </summary>
        public void SaveSingleParameter(IParameterSet paramset, long lParamID, string stName, string stParamType, string stValue)
        {
            if (paramset.Contains(lParamID))
            {
                IParameter param = paramset.GetParameter(lParamID);
                // The old parameter is removed before AddParameter so the same id is not added
                // twice.
                paramset.RemoveParameter(lParamID);
                param = null;
                if (param == null)
                    param = paramset.AddParameter(lParamID, stName, AccessRight.Read | AccessRight.Write, AccessRight.Read | AccessRight.Write, ChannelType.None, stParamType);
                if (param != null)
                    param.Value = stValue;
            }
        }

        /// <summary>
        /// Builds the preset list from consecutive parameter ids starting at
        /// PARAM_ID_NUMBEROFPRESETS and stops at the first id that is missing. If the host set
        /// lacks the first id, the device parameter set is used instead. The loop also stops after
        /// cnt 899, so at most 900 presets are read. Entries whose value does not parse are
        /// reported and skipped, and the loop goes on with the next id.
        /// </summary>
        public List<ModbusSlavePreset> LoadSlavePresets(IConnector conn)
        {
            if (conn == null) return null;

            List<ModbusSlavePreset> list = new List<ModbusSlavePreset>();
            int cnt = 0;
            IParameterSet paramset = (IParameterSet2)conn.HostParameterSet;
            IDeviceObject devobj = conn.GetDeviceObject();
            if (!paramset.Contains(ModbusConstants.PARAM_ID_NUMBEROFPRESETS))
                paramset = (IParameterSet2)devobj.DeviceParameterSet;
            for (; paramset.Contains(ModbusConstants.PARAM_ID_NUMBEROFPRESETS + cnt); cnt++)
            {
                try
                {
                    IParameter2 parampreset = (IParameter2)(paramset.GetParameter(ModbusConstants.PARAM_ID_NUMBEROFPRESETS + cnt));
                    if (parampreset != null)
                    {
                        // ValidatePresetString returns -1 for text that does not parse, so this
                        // keeps values such as '0x10 Holding' or '100' and rejects values like
                        // 'abc'.
                        if (ValidatePresetString(parampreset.Value) > -1)
                        {
                            ModbusSlavePreset preset = new ModbusSlavePreset();
                            preset.stDescription = StripHighCommas(parampreset.Value);
                            // Only exact Read or exact Write map to one direction; Read|Write,
                            // None and any other combination become READWRITE.
                            switch (parampreset.GetAccessRight(true))
                            {
                                case AccessRight.Read:
                                    preset.accessType = AccessType.READ;
                                    break;
                                case AccessRight.Write:
                                    preset.accessType = AccessType.WRITE;
                                    break;
                                default:
                                    preset.accessType = AccessType.READWRITE;
                                    break;
                            }
                            UInt16 usValue = 0;
                            string stErrorMessage = null;
                            // The offset is parsed from the stripped preset text in the range 0 to
                            // UInt16.MaxValue. On failure the preset is still added with offset 0,
                            // after the error is shown.
                            if (FormatHelper.CheckOffsetString<UInt16>(preset.stDescription, out usValue, out stErrorMessage, 0, UInt16.MaxValue) == true)
                            {
                                preset.usRegisterOffset = usValue;
                            }
                            else
                            {
                                APEnvironment.MessageService.Error(strings.ErrorLoadingParameters + " (Slave Preset Value: " + parampreset.Value + ")", "ErrorLoadingParameters");
                            }
                            // The function code comes from the parameter's description text. If
                            // that text does not parse (-1) or gives 0, code 3 is used; for
                            // example, a description of "16 write" yields 16.
                            int iFuncCode = ValidatePresetString(parampreset.Description);
                            if (iFuncCode < 1)
                                preset.usFunctionCode = 3;
                            else
                                preset.usFunctionCode = (UInt16)iFuncCode;
                            list.Add(preset);
                        }
                        else
                        {
                            APEnvironment.MessageService.Error(strings.ErrorLoadingParameters + " (Slave Preset Value: " + parampreset.Value + ")", "ErrorLoadingParameters");
                        }
                    }
                }
                catch
                {
                    APEnvironment.MessageService.Error(strings.ErrorLoadingParameters + " (Slave Presets #" + (ModbusConstants.PARAM_ID_NUMBEROFPRESETS + cnt).ToString() + ")", "ErrorLoadingParameters");
                }
                // Hard limit on the number of ids scanned, applied after the current entry is
                // handled.
                if (cnt == 899) break;
            }
            return list;
        }

        /// <summary>
        /// Reports whether the connector enables extended function codes. A missing parameter or an
        /// exception gives false; any value without "FALSE" gives true.
        /// </summary>
        public bool LoadSlaveFunctionCodes(IConnector conn)
        {
            if (conn == null) return false;

            try
            {
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_FUNCTIONSUPPORT))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_FUNCTIONSUPPORT).Value;
                    if (stValue.Contains("FALSE"))
                        return false;
                    else
                        return true;
                }
                else
                    return false;
            }
            catch
            {
                APEnvironment.MessageService.Error(strings.ErrorLoadingParameters + " (Slave Function Set)", "ErrorLoadingParameters");
                return false;
            }

        }

        /// <summary>
        /// Fills the shared _slaveparams from whichever slave parameters are present. On a
        /// conversion failure it shows an error and returns null, and any fields already set stay
        /// changed.
        /// </summary>
        public ModbusSlaveParams LoadSlaveParameters(IConnector conn)
        {
            if (conn == null) return null;

            try
            {
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_SLAVEADDRESS))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_SLAVEADDRESS).Value;
                    _slaveparams.usSlaveAddress = Convert.ToUInt16(stValue);
                }
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_SLAVERESPONSETIMEOUT))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_SLAVERESPONSETIMEOUT).Value;
                    _slaveparams.usResponseTimeOut = Convert.ToUInt16(stValue);
                }
                if (conn.HostParameterSet.Contains(ModbusConstants.PARAM_ID_FUNCTIONSUPPORT))
                {
                    string stValue = conn.HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_FUNCTIONSUPPORT).Value;
                    if (stValue.Contains("FALSE"))
                        _slaveparams.bUseExtendedFunctionCodes = false;
                    else
                        _slaveparams.bUseExtendedFunctionCodes = true;
                }

                return _slaveparams;
            }
            catch
            {
                APEnvironment.MessageService.Error(strings.ErrorLoadingParameters + " (Slave Parameters)", "ErrorLoadingParameters");
                return null;
            }

        }

        /// <summary>
        /// Writes the slave address and timeout to the frame's copy of the connector. The
        /// function-support flag is written only as "TRUE" when it is enabled; when it is off,
        /// whatever value is stored stays as it is.
        /// </summary>
        public void SaveSlaveParameters(IConnectorEditorFrame connframe, IConnector conn, ModbusSlaveParams slaveparams)
        {
            IParameterSet2 paramset = null;

            conn = connframe.GetConnector(conn.ConnectorId, true);
            if (conn == null)
            {
                return;
            }

            try
            {
                paramset = (IParameterSet2)conn.HostParameterSet;
                SaveSingleParameter(paramset, ModbusConstants.PARAM_ID_SLAVEADDRESS, ModbusConstants.PARAM_NAME_SLAVEADDRESS, ModbusConstants.PARAM_TYPE_BYTE_UNSIGNED_NUMERIC, Convert.ToString(slaveparams.usSlaveAddress, 10));
                SaveSingleParameter(paramset, ModbusConstants.PARAM_ID_SLAVERESPONSETIMEOUT, ModbusConstants.PARAM_NAME_RESPONSETIMEOUT, ModbusConstants.PARAM_TYPE_DWORD, Convert.ToString(slaveparams.usResponseTimeOut, 10));
                if (slaveparams.bUseExtendedFunctionCodes)
                {
                    SaveSingleParameter(paramset, ModbusConstants.PARAM_ID_FUNCTIONSUPPORT, ModbusConstants.PARAM_NAME_FUNCTIONSUPPORT, ModbusConstants.PARAM_TYPE_BOOL, "TRUE");
                }

            }
            catch
            {
                APEnvironment.MessageService.Information(strings.ErrorSavingParameters + " (Slave Parameters)", "ErrorSavingParameters");
            }
        }
        #endregion

        #region Helper functions

        /// <summary>
        /// Maps a Modbus function code to its display label. Any code not listed, such as 7, gets
        /// the label for code 03, which matches the default of 3 used elsewhere.
        /// </summary>
        public static string ConvertFunctionCodeToString(UInt16 usFunctionCode)
        {
            switch (usFunctionCode)
            {
                case 1:  return "Read Coils (" + strings.FunctionCode + " 01)";
                case 2:  return "Read Discrete Inputs (" + strings.FunctionCode + " 02)";
                case 3:  return "Read Holding Registers (" + strings.FunctionCode + " 03)";
                case 4:  return "Read Input Registers (" + strings.FunctionCode + " 04)";
                case 5:  return "Write Single Coil (" + strings.FunctionCode + " 05)";
                case 6:  return "Write Single Register (" + strings.FunctionCode + " 06)";
                case 15: return "Write Multiple Coils (" + strings.FunctionCode + " 15)";
                case 16: return "Write Multiple Registers (" + strings.FunctionCode + " 16)";
                case 23: return "Read/Write Multiple Registers (" + strings.FunctionCode + " 23)";
                default: return "Read Holding Registers (" + strings.FunctionCode + " 03)";
            }
        }

        /// <summary>
        /// Follows ParentObjectGuid links upward from the device's meta object and returns the
        /// first ancestor whose identification type equals iModbusType. The starting device itself
        /// is never tested. Objects that cannot be read as devices are passed over, because the
        /// cast exception is swallowed. When bGetPort is false nothing can match, so the result is
        /// null. The walk ends at a root with an empty parent guid or at a parent that cannot be
        /// loaded.
        /// </summary>
        private IDeviceObject GetParentDevice(IDeviceObject childdevice, bool bGetPort, int iModbusType)
        {
            IMetaObject childMeta = childdevice.MetaObject;
            while (childMeta != null && childMeta.ParentObjectGuid != Guid.Empty)
            {
                IMetaObject parent = APEnvironment.ObjectMgr.GetObjectToRead(childMeta.ProjectHandle, childMeta.ParentObjectGuid);
                if (parent != null)
                {
                    try
                    {
                        IDeviceObject parentDevice = (IDeviceObject)parent.Object;
                        if (parentDevice != null & bGetPort)
                        {
                            if (parentDevice.DeviceIdentification.Type == iModbusType)
                                return parentDevice;
                        }
                    }
                    catch { }
                }
                // Moving to the parent even when the match fails is what lets the search climb
                // more than one level; a null parent ends the loop.
                childMeta = parent;
            }
            return null;
        }

        /// <summary>
        /// Adds single quotes unless the text already starts with one, so RTU becomes 'RTU' and
        /// 'RTU' is left as it is.
        /// </summary>
        private string WrapInHighCommas(string stInput)
        {
            if (stInput.StartsWith("\'"))
                return stInput;
            return "\'" + stInput + "\'";
        }

        /// <summary>
        /// Null and empty input come back unchanged. Text starting with a single quote loses its
        /// first and last character, so 'NONE' becomes NONE; other text is returned as it is.
        /// </summary>
        internal static string StripHighCommas(string stInput)
        {
            if (string.IsNullOrEmpty(stInput) == true) return stInput;
            if (stInput.StartsWith("\'"))
            {
                return stInput.Substring(1, stInput.Length - 2);
            }
            return stInput;
        }

        /// <summary>
        /// Parses the first space-separated token of a quoted preset string as an unsigned 16-bit
        /// number, in hex after a 0x or 0X prefix and in decimal otherwise. For example, '0x10
        /// Holding' becomes 0x10, which is 16 in hex. Parse errors and values above 65535 return
        /// -1.
        /// </summary>
        private int ValidatePresetString(string stInput)
        {
            string stWork = StripHighCommas(stInput);
            int iPos = stWork.IndexOf(" ");
            // A leading space gives iPos 0, so the whole string is kept and then fails to parse.
            if (iPos > 0)
            {
                stWork = stWork.Substring(0, iPos).Trim();
            }
            try
            {
                if (stWork.StartsWith("0x") || stWork.StartsWith("0X"))
                {
                    stWork = stWork.Substring(2, stWork.Length - 2);
                    return Convert.ToUInt16(stWork, 16);
                }
                else
                {
                    return Convert.ToUInt16(stWork, 10);
                }
            }
            catch
            {
                return -1;
            }
        }

        #endregion

    }

    #endregion

    #region ModbusMasterParams

    /// <summary>
    /// Default values used when a connector lacks the matching parameter, because the loaders only
    /// overwrite fields whose parameter is present.
    /// </summary>
    public class ModbusMasterParams
    {
        public uint baudrate = 19200;
        public bool ASCIIsupported;
        public bool AutoReconnect;
        public bool AutoReconnectEnabled;
        public string stTransmission = Transmission.RTU.ToString();
        public string stMedium = PhysicalMedium.RS485.ToString();
        public string stParity = Parity.NONE.ToString();
        public UInt16 usDataBits = 8;
        public UInt16 usStopBits = 1;
        public UInt16 usResponseTimeOut = 1000;
        public UInt16 usTimeBetweenFrames = 10;
        public bool bUseExtendedFunctionCodes;
        public UInt16 usComPort = 1;
        public bool bPolarizationEnabled;

        public ModbusMasterParams() { }

    }

    #endregion

    #region ModbusSlaveParams
    /// <summary>
    /// Slave defaults, kept when the matching parameters are missing, as in ModbusMasterParams.
    /// </summary>
    public class ModbusSlaveParams
    {
        public UInt16 usSlaveAddress = 1;
        public UInt16 usResponseTimeOut = 1000;
        public bool bUseExtendedFunctionCodes;

        public ModbusSlaveParams() { }
    }

    #endregion Slave

    #region ModbusChannelItem
    /// <summary>
    /// One cyclic or triggered Modbus transfer, with separate read and write register windows; the
    /// access properties below follow usFunctionCode.
    /// </summary>
    public class ModbusChannelItem
    {
        public string stName = "Channel";
        public TriggerType triggerType = TriggerType.CYCLIC;
        public IVarRef triggerVarRef = null;
        public uint uiCycleTime = 100;
        public UInt16 usReadOffset;
        public UInt16 usReadLength = 1;
        public UInt16 usWriteOffset;
        public UInt16 usWriteLength = 1;
        public bool bKeepLastValue = true;
        public string stComment = string.Empty;
        public UInt16 usFunctionCode = 3;
        public UInt32 uiParamID;
        public EditStyle editstyle;

        //these are calculated based on the specified function code
        public bool IsReadAccess
        {
            // The raw code is cast to MBFunctionCode without a range check, so changing
            // usFunctionCode changes all three access properties at once.
            get { return FCAccess.CheckReadAccess((MBFunctionCode)this.usFunctionCode); }
        }

        public bool IsWriteAccess
        {
            get { return FCAccess.CheckWriteAccess((MBFunctionCode)this.usFunctionCode); }
        }

        public AccessType AccessType
        {
            get { return FCAccess.GetAccessType((MBFunctionCode)this.usFunctionCode); }
        }

    }
    #endregion

    #region ModbusSlavePreset
    /// <summary>
    /// Register offset, label text, direction and function code of one slave preset; the default
    /// code of 3 matches the fallback in LoadSlavePresets.
    /// </summary>
    public class ModbusSlavePreset
    {
        public UInt16 usRegisterOffset;
        public string stDescription = string.Empty;
        public AccessType accessType = AccessType.READ;
        public UInt16 usFunctionCode = 3;
    }
    #endregion

    #region ModbusInitItem
    /// <summary>
    /// One register write with its length, default value and function code, plus a read-only flag.
    /// </summary>
    public class ModbusInitItem
    {
        public string stName = string.Empty;
        public UInt16 usWriteOffset;
        public UInt16 usLength = 1;
        public UInt16 usDefaultValue = 1;
        public uint uiLine;
        public string stComment = string.Empty;
        public UInt16 usFunctionCode = 3;
        public bool bReadOnly;
    }
    #endregion

    #region ParamID
    /// <summary>
    /// Pairs a parameter id with an on/off flag.
    /// </summary>
    public struct ParamID
    {
        public uint uiParamID;
        public bool xIsActive;
        public ParamID(uint uiID, bool xActive)
        {
            uiParamID = uiID;
            xIsActive = xActive;
        }
    }
    #endregion

    #region ModbusPresetData

    /// <summary>
    /// Saves and loads presets as XML text stored in a connector custom item.
    /// </summary>
    class ModbusPresetData
    {
        /// <summary>
        /// Deserializes the first custom item named "ModbusPresets" that parses. A failing item is
        /// written to the console and the search continues, and null is returned if none succeeds.
        /// When the owning device implements IDeviceObject6, its string table is attached so that
        /// language references can be looked up.
        /// </summary>
        internal ModbusPresets Load(IConnector con)
        {
            foreach (ICustomItem custItem in con.CustomItems)
            {
                if (custItem.Name == "ModbusPresets")
                {
                    try
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(ModbusPresets));
                        StringReader read = new StringReader(custItem.Data);
                        ModbusPresets presets = (ModbusPresets)ser.Deserialize(read);
                        IDeviceObject6 dev = con.GetDeviceObject() as IDeviceObject6;
                        if (dev != null)
                        {
                            presets.StringTable = dev.StringTable as IStringTable3;
                        }
                        return presets;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Serializes the presets inside a &lt;Custom&gt; wrapper element and adds the text to the
        /// connector's custom items with -1 as the second argument. If the item list does not
        /// implement ICustomItemList2, nothing is stored. Exceptions are written to the console.
        /// </summary>
        internal void Save(IConnector con, ModbusPresets presets)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(ModbusPresets));
                StringWriter write = new StringWriter();
                write.Write("<Custom>");
                ser.Serialize(write, presets);
                write.Write("</Custom>");

                ICustomItemList2 itemList = con.CustomItems as ICustomItemList2;

                if (itemList != null)
                {
                    itemList.Add(write.ToString(), -1);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
    }

    #endregion ModbusPresetData

    #region ModbusPresets

    /// <summary>
    /// XML form of one preset: offset and langRef are attributes and the element text is the value.
    /// For example, &lt;Preset offset="16" langRef="x"&gt;text&lt;/Preset&gt; fills Offset with 16.
    /// </summary>
    public class Preset
    {
        private UInt16 offset;
        private string langRef;
        private string value;

        [XmlAttribute("offset")]
        public UInt16 Offset { get { return offset; } set { offset = value; } }

        /// <summary>
        /// With the NMTOKEN data type, the serializer checks the value against the XML name-token
        /// rules, so a value containing spaces cannot be serialized.
        /// </summary>
        [XmlAttribute(AttributeName = "langRef", DataType = "NMTOKEN")]
        public string LangRef { get { return langRef; } set { langRef = value; } }

        [XmlText]
        public string Value { get { return this.value; } set { this.value = value; } }
    }


    #endregion ModbusPresets

}
