/*
 * Converts one Modbus channel's configuration between a struct parameter in a connector's
 * parameter set and a ModbusChannelItem. LoadChannelConfig reads the sub-elements into an item and
 * substitutes defaults for an unknown function code or trigger byte. UpdateConfigParameter finds
 * the channel's config parameter by an ID derived from the channel number and creates it if
 * absent. It then writes the item's values back as strings, zeroing the read or write range when
 * the function code does not allow that access. A hexadecimal IEC converter formats the offsets.
 */
using System;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.DeviceEditorModbus.Forms;

namespace PELTELOR.ElreVia.DeviceEditorModbus.New
{
    class ChannelConfigData
    {
        /// <summary>
        /// Created in the constructor and fetched again on each parameter update; used to format
        /// read and write offsets in hexadecimal display mode.
        /// </summary>
        IConverterToIEC conv;

        internal ChannelConfigData()
        {
            conv = ((ILanguageModelManager)APEnvironment.LanguageModelMgr).GetConverterToIEC(true, true, DisplayMode.Hexadecimal);
        }

        /// <summary>
        /// Accepts function codes 1 to 6, 15, 16 and 23; for example 7, 0 and 22 return false.
        /// </summary>
        public static bool IsValidFunctionCode(ushort fc)
        {
            if (fc >= 1 && fc <= 6)
            {
                return true;
            }
            if (fc == 15 || fc == 16)
            {
                return true;
            }
            if (fc == 23)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when no struct parameter exists under paramID; otherwise returns a new item
        /// marked unchanged.
        /// </summary>
        public static ModbusChannelItem LoadChannelConfig(IConnector conn, uint paramID)
        {
            ParameterSetAdapter paramset = new ParameterSetAdapter(conn.HostParameterSet as IParameterSet2);
            StructParameter param = paramset.ReadStruct(paramID);

            if (param.Exists)
            {
                ModbusChannelItem item = new ModbusChannelItem();
                item.editstyle = EditStyle.UNCHANGED;

                item.uiCycleTime = param.ReadNumber<uint>(ModbusConstants.SUBPARAM_NAME_CYCLETIME);

                // A stored code that fails IsValidFunctionCode, such as 7, falls back to read
                // holding registers instead of being kept.
                ushort fc = param.ReadNumber<ushort>(ModbusConstants.SUBPARAM_NAME_FUNCTIONCODE);
                if (IsValidFunctionCode(fc))
                {
                    item.usFunctionCode = fc;
                }
                else
                {
                    item.usFunctionCode = (ushort)MBFunctionCode.ReadHoldingRegisters;
                }

                // Any byte other than the rising-edge or cyclic values maps to the application
                // trigger.
                byte trigger = param.ReadNumber<byte>(ModbusConstants.SUBPARAM_NAME_TRIGGER);
                if (trigger == (byte)TriggerType.RISING_EDGE)
                {
                    item.triggerType = TriggerType.RISING_EDGE;
                }
                else if (trigger == (byte)TriggerType.CYCLIC)
                {
                    item.triggerType = TriggerType.CYCLIC;
                }
                else
                {
                    item.triggerType = TriggerType.APPLICATION;
                }

                item.uiCycleTime = param.ReadNumber<uint>(ModbusConstants.SUBPARAM_NAME_CYCLETIME);
                item.usReadOffset = param.ReadNumber<ushort>(ModbusConstants.SUBPARAM_NAME_READ_OFFSET);
                item.usReadLength = param.ReadNumber<ushort>(ModbusConstants.SUBPARAM_NAME_READ_LENGTH);
                // The error-handling sub-element is stored on the item as its keep-last-value
                // flag.
                item.bKeepLastValue = (bool)param.ReadBool(ModbusConstants.SUBPARAM_NAME_ERROR_HANDLING);

                item.usWriteOffset = param.ReadNumber<ushort>(ModbusConstants.SUBPARAM_NAME_WRITE_OFFSET);
                item.usWriteLength = param.ReadNumber<ushort>(ModbusConstants.SUBPARAM_NAME_WRITE_LENGTH);

                // Name and comment come from the parameter itself, not from sub-elements; the ID
                // is kept so the item can be written back later.
                item.stName = param.Parameter.VisibleName;
                item.stComment = param.Parameter.UserComment;
                item.uiParamID = paramID;
                return item;
            }
            return null;
        }

        /// <summary>
        /// For channel 3 the ID comes from ParamIDInfo.CreateConfigID(3); an existing parameter
        /// with that ID is updated in place, otherwise a new one is added and filled.
        /// </summary>
        internal void UpdateConfigParameter(IParameterSet2 paramset, ModbusChannelItem item, uint channelNr)
        {
            long configParamID = ParamIDInfo.CreateConfigID(channelNr);

            IParameter5 configParam = (IParameter5)((IParameterSet)paramset).GetParameter(configParamID);
            if (configParam != null)
            {
                UpdateConfigParameter(paramset, configParam, item);
            }
            else
            {
                CreateConfigParameter(paramset, item, configParamID);
            }
        }

        private IParameter CreateConfigParameter(IParameterSet2 paramset, ModbusChannelItem item, long configParamID)
        {
            // Name and section are created as string refs in the parameter set's own string table.
            IStringTable table = paramset.StringTable;
            IStringRef name = table.CreateStringRef("", "", item.stName);
            IStringRef sectionRef = table.CreateStringRef("", "", ModbusConstants.PARAM_NAME_CHANNEL_CONFIG);
            // Added read-write as a packed local-channel parameter with no channel type; its
            // sub-elements are filled by the update below.
            IParameter5 configParam = (IParameter5)paramset.AddParameter(configParamID, name, sectionRef, AccessRight.ReadWrite, AccessRight.ReadWrite, ChannelType.None, ModbusConstants.PARAM_TYPE_LOCAL_CHANNEL_PACKED, null);

            UpdateConfigParameter(paramset, configParam, item);

            return configParam;
        }

        internal void UpdateConfigParameter(IParameterSet2 paramset, IParameter param, ModbusChannelItem item)
        {
            // Fetched again on each call, replacing the converter created in the constructor.
            conv = ((ILanguageModelManager)APEnvironment.LanguageModelMgr).GetConverterToIEC(true, true, DisplayMode.Hexadecimal);

            ushort fc = item.usFunctionCode;
            // The function code is written in decimal.
            param.SubElements[ModbusConstants.SUBPARAM_NAME_FUNCTIONCODE].Value = Convert.ToString(item.usFunctionCode, 10);

            // New values will be accepted independent of selected function code.
            // So, we need to know, which values are accepted for current function code.
            if (FCAccess.CheckReadAccess((MBFunctionCode)fc))
            {
                // Offsets go through the IEC converter in hexadecimal mode, while lengths are
                // written as decimal strings; a read length of 4 is stored as "4".
                param.SubElements[ModbusConstants.SUBPARAM_NAME_READ_OFFSET].Value = conv.GetInteger(item.usReadOffset, TypeClass.UInt);
                param.SubElements[ModbusConstants.SUBPARAM_NAME_READ_LENGTH].Value = Convert.ToString(item.usReadLength, 10);
            }
            else 
            {
                // A range the function code cannot access is stored as zero, so values left from
                // an earlier function code do not remain.
                param.SubElements[ModbusConstants.SUBPARAM_NAME_READ_OFFSET].Value = "0";
                param.SubElements[ModbusConstants.SUBPARAM_NAME_READ_LENGTH].Value = "0";                
            }
            if (FCAccess.CheckWriteAccess((MBFunctionCode)fc))
            {
                param.SubElements[ModbusConstants.SUBPARAM_NAME_WRITE_OFFSET].Value = conv.GetInteger(item.usWriteOffset, TypeClass.UInt);
                param.SubElements[ModbusConstants.SUBPARAM_NAME_WRITE_LENGTH].Value = Convert.ToString(item.usWriteLength, 10);
            }
            else
            {
                param.SubElements[ModbusConstants.SUBPARAM_NAME_WRITE_OFFSET].Value = "0";
                param.SubElements[ModbusConstants.SUBPARAM_NAME_WRITE_LENGTH].Value = "0";
            }
            // The trigger is stored as its enum's integer value, which LoadChannelConfig reads
            // back as a byte.
            param.SubElements[ModbusConstants.SUBPARAM_NAME_TRIGGER].Value = ((int)item.triggerType).ToString();
            param.SubElements[ModbusConstants.SUBPARAM_NAME_CYCLETIME].Value = Convert.ToString(item.uiCycleTime, 10);
            // Boolean.ToString gives "True" or "False", so lowering stores "true" or "false".
            param.SubElements[ModbusConstants.SUBPARAM_NAME_ERROR_HANDLING].Value = item.bKeepLastValue.ToString().ToLower();

            param.UserComment = item.stComment;

            // The name is replaced only when it differs, so an unchanged name creates no new
            // string ref.
            if (((IDataElement)param).VisibleName != item.stName)
            {
                IStringRef name = paramset.StringTable.CreateStringRef("", "", item.stName);
                ((param as IParameter3)).SetName(name);
            }
        }

        /// <summary>
        /// Adds single quotes unless the input already starts with one; "abc" becomes "'abc'" and
        /// "'abc" is returned as is.
        /// </summary>
        protected string WrapInHighCommas(string stInput)
        {
            if (stInput.StartsWith("'"))
            {
                return stInput;
            }
            else
            {
                return "'" + stInput + "'";
            }
        }
    }
}
