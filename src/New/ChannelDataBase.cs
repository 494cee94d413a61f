/*
 * Base for Modbus slave channel data. Its factory returns the legacy or the current
 * implementation, depending on a check of the connector's configuration; the base also holds quote
 * helpers and a channel limit. ChannelMappingConverter migrates a connector from the legacy
 * layout. It reassigns the IDs of each legacy channel's parameters to the new scheme and rebuilds
 * each channel and the init values in the current format. It deletes legacy preset parameters
 * unless the preset factory still uses the legacy preset definition.
 */
using System.Collections.Generic;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceEditorModbus.Forms;

namespace PELTELOR.ElreVia.DeviceEditorModbus.New
{
    internal class ChannelDataBase
    {
        public static IChannelData Create(IConnector con)
        {
            if (ConfigController.CheckLegacyConfig(con))
            {
                return new LegacyChannelData();
            }
            else
            {
                return new ChannelData();
            }
        }

        internal ChannelDataBase()
        {
        }

        public uint MaxChannels
        {
            get { return _maxChannels; }
            set { _maxChannels = value; }
        }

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
        /// <summary>
        /// When the input starts with a quote, the first and last characters are dropped, so
        /// "'abc'" becomes "abc"; only the leading character is checked.
        /// </summary>
        protected string StripHighCommas(string stInput)
        {
            if (stInput.StartsWith("'"))
            {
                return stInput.Substring(1, stInput.Length - 2);
            }
            else
            {
                return stInput;
            }
        }

        /// <summary>
        /// True for function codes that ModbusChannelModel classes as bit access.
        /// </summary>
        internal static bool IsBitMapping(ushort usFunctionCode)
        {
            return ModbusChannelModel.IsBitAccess((MBFunctionCode)usFunctionCode);
        }

        /// <summary>
        /// Defaults to the Modbus maximum channel count; the setter can change it per instance.
        /// </summary>
        private uint _maxChannels = ModbusConstants.MAX_CHANNELS;
    }

    internal static class ChannelMappingConverter
    {
        internal static void Update(IConnector con)
        {
            LegacyChannelData legacyData = new LegacyChannelData();
            ChannelData data = new ChannelData();

            // The result of loading the slave's function codes is passed to the preset factory,
            // which decides how presets are recreated.
            var useExtendedFunctionSet = new ModbusHelper().LoadSlaveFunctionCodes(con);

            // Recreate presets
            var presetFactory = PresetFactory.Create(con, useExtendedFunctionSet);

            foreach (ModbusChannelItem item in legacyData.LoadSlaveChannels(con))
            {
                // Fix Param IDs
                uint channelNr = ((item.uiParamID - ModbusConstants.PARAM_ID_FIRST_ITEM_ID) / 100) + 1;

                IParameterSet2 paramset = (IParameterSet2)con.HostParameterSet;

                ushort readoffs = 0;
                ushort writeoffs = 0;

                // Offset 1 in the block becomes the trigger ID, and offsets above 1 become read
                // IDs for input parameters or write IDs otherwise.
                for (uint id = item.uiParamID; id < item.uiParamID + 100; id++)
                {
                    var p = paramset.GetParameter(id) as IParameter2;
                    if (p != null)
                    {
                        if ((id % 100) == 1)
                        {
                            p.SetParameterId(ParamIDInfo.CreateTriggerID(channelNr));
                        }
                        else if ((id % 100) > 1)
                        {
                            uint newID = 0;

                            if (p.ChannelType == ChannelType.Input)
                            {
                                // Addresses count up from the item's offset; with a read offset of
                                // 10, the first input parameter gets the read ID for address 10
                                // and the next one for 11.
                                newID = ParamIDInfo.CreateReadID(item.usFunctionCode, channelNr, (ushort)(item.usReadOffset + readoffs));
                                readoffs++;
                            }
                            else
                            {
                                newID = ParamIDInfo.CreateWriteID(item.usFunctionCode, channelNr, (ushort)(item.usWriteOffset + writeoffs));
                                writeoffs++;
                            }
                            p.SetParameterId((long)newID);
                        }
                        // RemoveParameter is called with the old ID for every parameter found in
                        // the block, including offset 0, which gets no new ID.
                        paramset.RemoveParameter(id);
                    }
                }

                // The item is pointed at its new config ID before the channel is recreated in the
                // current format.
                item.uiParamID = ParamIDInfo.CreateConfigID(channelNr);

                data.CreateSlaveChannel34(con, item, presetFactory);
            }

            // Init values are loaded from the legacy layout and saved once, after all channels
            // have been converted.
            data.SaveSlaveInitValues(con, legacyData.LoadSlaveInitValues(con));

            if (!presetFactory.LegacyPresetDefinition)
            {
                RemoveLegacyPresets(con);
            }
        }

        private static void RemoveLegacyPresets(IConnector con)
        {
            // Looks in the host parameter set first and falls back to the device parameter set
            // when the first preset ID is not in the host set.
            int index = 0;
            var paramSet = con.HostParameterSet;
            var device = con.GetDeviceObject();
            if (!paramSet.Contains(ModbusConstants.PARAM_ID_NUMBEROFPRESETS))
            {
                paramSet = (IParameterSet2)device.DeviceParameterSet;
            }
            // Removes consecutive IDs starting at PARAM_ID_NUMBEROFPRESETS until the first missing
            // one, at most 900 of them (index 0 to 899).
            while (paramSet.Contains(ModbusConstants.PARAM_ID_NUMBEROFPRESETS + index))
            {
                paramSet.RemoveParameter(ModbusConstants.PARAM_ID_NUMBEROFPRESETS + index);
                if (index == 899)
                    break;
                index++;
            }
        }
    }
}
