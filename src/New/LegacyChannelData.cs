/*
 * Reads and writes Modbus slave channel settings and init values as parameters in a connector's
 * host parameter set. Each channel owns a block of 100 parameter IDs starting at its uiParamID:
 * the config parameter at offset 0, an optional trigger variable at offset 1, and one parameter
 * per read register and then per write register from offset 2. Saving runs CreateSlaveChannel then
 * SaveSingleChannel, which uses the item's editstyle to skip, update the config in place, or
 * rebuild the block; UpdateSlaveChannel first clears a block that cannot be kept. Init values live
 * in a separate run of consecutive IDs from PARAM_ID_DEFAULTVALUES, one string parameter per
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PELTELOR.ElreVia;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceEditorModbus.Forms;



namespace PELTELOR.ElreVia.DeviceEditorModbus.New
{
    /// <summary>
    /// IChannelData interface implementation for legacy devices
    /// </summary>
    class LegacyChannelData : ChannelDataBase, IChannelData
    {
        /// <summary>
        /// Converter that formats the read and write offsets in decimal display mode when config
        /// parameters are written; LoadSlaveChannels parses those values back through the matching
        /// IEC converter.
        /// </summary>
        IConverterToIEC conv;

        internal LegacyChannelData()
        {
            conv = ((ILanguageModelManager)APEnvironment.LanguageModelMgr).GetConverterToIEC(true, true, DisplayMode.Decimal);
        }      

        #region IChannelData Members       
        
        /// <summary>
        /// Builds one ModbusChannelItem per existing config parameter, in ascending block order,
        /// each marked UNCHANGED so a later save writes nothing for it unless it is edited. Returns
        /// null for a null connector or when any exception occurs, so the caller gets either the
        /// full list or nothing, never a partial list.
        /// </summary>
        public List<ModbusChannelItem> LoadSlaveChannels(IConnector conn)
        {
            IParameter param;
            List<ModbusChannelItem> slavechannels = new List<ModbusChannelItem>();

            if (conn == null)
                return null;

            try
            {
                IParameterSet2 paramset = conn.HostParameterSet as IParameterSet2;

                IConverterFromIEC converterFromIEC = ((ILanguageModelManager)APEnvironment.LanguageModelMgr).GetConverterFromIEC();
                TypeClass nType;
                object objResult;

                // Visits only the first ID of each 100-ID block; a block whose config parameter is
                // absent is skipped, so channels need not be contiguous.
                for (uint i = ModbusConstants.PARAM_ID_FIRST_ITEM_ID; i < ModbusConstants.PARAM_ID_FIRST_ITEM_ID + 100 * ModbusConstants.MAX_CHANNELS; i += 100)
                {
                    if (paramset.Contains(i))
                    {
                        param = paramset.GetParameter(i);
                        ModbusChannelItem item = new ModbusChannelItem();

                        item.editstyle = EditStyle.UNCHANGED;
                        item.uiParamID = i;
                        item.stName = StripHighCommas(param.SubElements[ModbusConstants.SUBPARAM_NAME_CHANNELNAME].Value);
                        item.stComment = StripHighCommas(param.SubElements[ModbusConstants.SUBPARAM_NAME_COMMENT].Value);
                        item.uiCycleTime = Convert.ToUInt32(param.SubElements[ModbusConstants.SUBPARAM_NAME_CYCLETIME].Value);
                        if (param.SubElements.Contains(ModbusConstants.SUBPARAM_NAME_FUNCTIONCODE))
                        {
                            item.usFunctionCode = Convert.ToUInt16(param.SubElements[ModbusConstants.SUBPARAM_NAME_FUNCTIONCODE].Value);
                        }
                        else
                        {
                            // Config parameters created without the extended function set have no
                            // function-code sub-element, so the direction is taken from the
                            // access-type text and its numeric AccessType value is stored in
                            // usFunctionCode. READWRITE is tested first because that text also
                            // contains READ; any text without READ becomes WRITE.
                            AccessType accesstype = AccessType.NONE;
                            if (param.SubElements[ModbusConstants.SUBPARAM_NAME_ACCESSTYPE].Value.Contains("READWRITE"))
                                accesstype = AccessType.READWRITE;
                            else if (param.SubElements[ModbusConstants.SUBPARAM_NAME_ACCESSTYPE].Value.Contains("READ"))
                                accesstype = AccessType.READ;
                            else
                                accesstype = AccessType.WRITE;
                            item.usFunctionCode = (ushort)accesstype;
                        }
                        // Matched by substring, mirroring the quoted enum names written by
                        // CreateConfigParameter; any text that matches neither CYCLIC nor
                        // APPLICATION becomes RISING_EDGE.
                        if (param.SubElements[ModbusConstants.SUBPARAM_NAME_TRIGGER].Value.Contains("CYCLIC"))
                            item.triggerType = TriggerType.CYCLIC;
                        else if (param.SubElements[ModbusConstants.SUBPARAM_NAME_TRIGGER].Value.Contains("APPLICATION"))
                            item.triggerType = TriggerType.APPLICATION;
                        else
                            item.triggerType = TriggerType.RISING_EDGE;
                        item.uiCycleTime = Convert.ToUInt32(param.SubElements[ModbusConstants.SUBPARAM_NAME_CYCLETIME].Value);
                        // Offsets go through the IEC integer parser, while the lengths below are
                        // plain base-10 strings, matching how the save path writes each of them.
                        converterFromIEC.GetInteger(param.SubElements[ModbusConstants.SUBPARAM_NAME_READ_OFFSET].Value, out objResult, out nType);
                        item.usReadOffset = Convert.ToUInt16(objResult);
                        item.usReadLength = Convert.ToUInt16(param.SubElements[ModbusConstants.SUBPARAM_NAME_READ_LENGTH].Value, 10);
                        if (param.SubElements[ModbusConstants.SUBPARAM_NAME_ERROR_HANDLING].Value.Contains("TRUE"))
                            item.bKeepLastValue = true;
                        else
                            item.bKeepLastValue = false;                        
                        converterFromIEC.GetInteger(param.SubElements[ModbusConstants.SUBPARAM_NAME_WRITE_OFFSET].Value, out objResult, out nType);
                        item.usWriteOffset = Convert.ToUInt16(objResult);
                        item.usWriteLength = Convert.ToUInt16(param.SubElements[ModbusConstants.SUBPARAM_NAME_WRITE_LENGTH].Value, 10);
                        slavechannels.Add(item);
                    }
                }               
            }
            catch
            {
                // Reached on any failure inside the loop, such as a missing sub-element or a value
                // that does not convert to the target unsigned type.
                APEnvironment.MessageService.Error(strings.ErrorLoadingParameters + " (Slave Channels)", "ErrorLoadingParameters");
                return null;
            }

            return slavechannels;         
        }

        /// <summary>
        /// Deletes the channel's whole block, from the config parameter up through its register
        /// parameters, walking upward from uiParamID until the first gap.
        /// </summary>
        public void RemoveSingleChannel(IConnector con, ModbusChannelItem item)
        {
            uint paramid = item.uiParamID;
            IParameterSet2 paramset = con.HostParameterSet as IParameterSet2;

            for (uint i = paramid; i < paramid + 100; i++)
            {
                if (paramset.Contains(i))
                {
                    paramset.RemoveParameter(i);
                }
                else
                {
                    // A gap ends the removal except where i % 100 is 1, which lets the walk pass
                    // an absent trigger variable at block offset 1 when the block starts on a
                    // multiple of 100. Example: a CYCLIC channel with read length 3 has base,
                    // base+2, base+3 and base+4; base+1 is skipped over and base+5 ends the loop.
                    if (i%100 != 1)
                        break;
                }
            }
        }

        /// <summary>
        /// Clears every block whose config parameter exists but has no matching item that is
        /// COMPATIBLE or UNCHANGED and not bit access. Such a block is removed with the same
        /// gap-tolerant walk as RemoveSingleChannel, leaving it free to be rebuilt or reused.
        /// </summary>
        private void DeleteUnusedRegisterParameters(IParameterSet2 paramset, ModbusChannelItem[] slavechannels)
        {
            uint stop = ModbusConstants.PARAM_ID_FIRST_ITEM_ID + 100 * ModbusConstants.MAX_CHANNELS;
            for (uint paramid = ModbusConstants.PARAM_ID_FIRST_ITEM_ID; paramid < stop; paramid += 100)
            {
                bool bfound = false;
                if (paramset.Contains(paramid))
                {
                    foreach (ModbusChannelItem item in slavechannels)
                    {
                        bool bBit = ModbusChannelModel.IsBitAccess((MBFunctionCode)item.usFunctionCode);
                        if (item.uiParamID == paramid)
                        {
                            if (item.editstyle == EditStyle.COMPATIBLE || item.editstyle == EditStyle.UNCHANGED)
                            {
                                if (!bBit)
                                {
                                    bfound = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!bfound)
                    {
                        for (uint i = paramid; i < paramid + 100; i++)
                        {
                            if (paramset.Contains(i))
                            {
                                paramset.RemoveParameter(i);
                            }
                            else
                            {
                                if (i%100 != 1)
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Single-item form of the check above: the block is kept only when the item is COMPATIBLE
        /// or UNCHANGED and not bit access, otherwise it is removed so SaveSingleChannel can
        /// rebuild it from scratch.
        /// </summary>
        private void DeleteUnusedRegisterParameters(IParameterSet2 paramset, ModbusChannelItem item)
        {       
            uint paramid = item.uiParamID;
            bool bfound = false;
            if (paramset.Contains(paramid))
            {
                bool bBit = ModbusChannelModel.IsBitAccess((MBFunctionCode)item.usFunctionCode);
                if (item.uiParamID == paramid)
                {
                    if (item.editstyle == EditStyle.COMPATIBLE || item.editstyle == EditStyle.UNCHANGED)
                    {
                        if (!bBit)
                        {
                            bfound = true;
                        }
                    }
                }

                if (!bfound)
                {
                    for (uint i = paramid; i < paramid + 100; i++)
                    {
                        if (paramset.Contains(i))
                        {
                            paramset.RemoveParameter(i);
                        }
                        else
                        {
                            if (i%100 != 1)
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on editstyle: UNCHANGED writes nothing, COMPATIBLE rewrites the existing
        /// config and trigger variable but keeps the registers, and NEW or INCOMPATIBLE create the
        /// config, trigger and register parameters. Every path that writes leaves the item
        /// UNCHANGED.
        /// </summary>
        private void SaveSingleChannel(IParameterSet2 paramset, ModbusChannelItem item, PresetFactory presetFactory, bool bUseExtendedFunctionSet)
        {
            long paramid;

            if (paramset == null)
                return;

            paramid = item.uiParamID;
            if (item.editstyle == EditStyle.UNCHANGED)
                return;
            else if (item.editstyle == EditStyle.COMPATIBLE)
            {
                IParameter5 param = paramset.GetParameter(paramid) as IParameter5;                
                // If the lookup gives no IParameter5, for example because the block was just
                // removed, the item is promoted to NEW and falls through to the full rebuild
                // below.
                if (param == null)
                {
                    item.editstyle = EditStyle.NEW;
                }
                else
                {
                    UpdateConfigParameter(item, param, bUseExtendedFunctionSet);
                    paramid += 1;
                    UpdateTriggerVariable(paramset, item);                    
                    item.editstyle = EditStyle.UNCHANGED;
                }
            }
            // CreateConfigParameter and UpdateRegisterIOParameters both add parameters, so the
            // block's IDs must already be free; UpdateSlaveChannel clears them beforehand for
            // items that are not kept.
            if (item.editstyle == EditStyle.NEW || item.editstyle == EditStyle.INCOMPATIBLE)
            {
                CreateConfigParameter(paramset, item, paramid, bUseExtendedFunctionSet);
                paramid += 1;
                item.editstyle = EditStyle.UNCHANGED;
                UpdateTriggerVariable(paramset, item);
                paramid += 1;                
                UpdateRegisterIOParameters(paramset, item, presetFactory);
            }
        }

        /// <summary>
        /// Creates a config parameter for a slave entry.
        /// </summary>
        /// <param name="paramset">The active parameter set</param>
        /// <param name="item">The channel entry to be saved</param>
        /// <param name="lParamID">The parameter ID of the config parameter</param>
        /// <returns>The parameter that holds the configuration</returns>
        private IParameter5 CreateConfigParameter(IParameterSet2 paramset, ModbusChannelItem item, long lParamID, bool bUseExtendedFunctionSet)
        {
            IStringTable stringTable = paramset.StringTable;

            IStringRef nameRef = stringTable.CreateStringRef("", "", item.stName);
            IStringRef comRef = stringTable.CreateStringRef("", "", ModbusConstants.PARAM_NAME_CHANNEL_CONFIG);           

            IParameter5 param;
            // Only the extended parameter type gets a function-code sub-element; for the plain
            // type LoadSlaveChannels later derives the function code from the access-type text.
            if (bUseExtendedFunctionSet)
            {
                param = (IParameter5)paramset.AddParameter(lParamID, nameRef, comRef, AccessRight.ReadWrite, AccessRight.ReadWrite, ChannelType.Variable, ModbusConstants.PARAM_TYPE_LOCAL_CHANNEL2, null);
                param.SubElements[ModbusConstants.SUBPARAM_NAME_FUNCTIONCODE].Value = Convert.ToString(item.usFunctionCode, 10);

            }
            else
            {
                param = (IParameter5)paramset.AddParameter(lParamID, nameRef, comRef, AccessRight.ReadWrite, AccessRight.ReadWrite, ChannelType.Variable, ModbusConstants.PARAM_TYPE_LOCAL_CHANNEL, null);
            }
            param.SubElements[ModbusConstants.SUBPARAM_NAME_CHANNELNAME].Value = WrapInHighCommas(item.stName);
            // The access type is stored as its quoted enum name, such as READWRITE, which is the
            // text LoadSlaveChannels matches by substring.
            param.SubElements[ModbusConstants.SUBPARAM_NAME_ACCESSTYPE].Value = WrapInHighCommas(item.AccessType.ToString());
            param.SubElements[ModbusConstants.SUBPARAM_NAME_TRIGGER].Value = WrapInHighCommas(item.triggerType.ToString());
            param.SubElements[ModbusConstants.SUBPARAM_NAME_CYCLETIME].Value = Convert.ToString(item.uiCycleTime, 10);
            param.SubElements[ModbusConstants.SUBPARAM_NAME_COMMENT].Value = WrapInHighCommas(item.stComment);
            param.SubElements[ModbusConstants.SUBPARAM_NAME_READ_OFFSET].Value = conv.GetInteger(item.usReadOffset, TypeClass.Integer);
            param.SubElements[ModbusConstants.SUBPARAM_NAME_READ_LENGTH].Value = Convert.ToString(item.usReadLength, 10);
            if (item.bKeepLastValue)
                param.SubElements[ModbusConstants.SUBPARAM_NAME_ERROR_HANDLING].Value = "'TRUE'";
            else
                param.SubElements[ModbusConstants.SUBPARAM_NAME_ERROR_HANDLING].Value = "'FALSE'";
            param.SubElements[ModbusConstants.SUBPARAM_NAME_WRITE_OFFSET].Value = conv.GetInteger(item.usWriteOffset, TypeClass.Integer);
            param.SubElements[ModbusConstants.SUBPARAM_NAME_WRITE_LENGTH].Value = Convert.ToString(item.usWriteLength, 10);
            return param;
        }

        /// <summary>
        /// Rewrites the editable settings of an existing config parameter. Access type and read and
        /// write lengths are not rewritten here, and this path leaves the register parameters
        /// untouched, so those keep the values the block was created with.
        /// </summary>
        private void UpdateConfigParameter(ModbusChannelItem item, IParameter5 param, bool bUseExtendedFunctionSet)
        {
            param.SubElements[ModbusConstants.SUBPARAM_NAME_CHANNELNAME].Value = WrapInHighCommas(item.stName);
            param.SubElements[ModbusConstants.SUBPARAM_NAME_TRIGGER].Value = WrapInHighCommas(item.triggerType.ToString());
            param.SubElements[ModbusConstants.SUBPARAM_NAME_CYCLETIME].Value = Convert.ToString(item.uiCycleTime, 10);
            param.SubElements[ModbusConstants.SUBPARAM_NAME_COMMENT].Value = WrapInHighCommas(item.stComment);
            param.SubElements[ModbusConstants.SUBPARAM_NAME_READ_OFFSET].Value = conv.GetInteger(item.usReadOffset, TypeClass.Integer);
            if (bUseExtendedFunctionSet)
                param.SubElements[ModbusConstants.SUBPARAM_NAME_FUNCTIONCODE].Value = Convert.ToString(item.usFunctionCode, 10);
            if (item.bKeepLastValue)
                param.SubElements[ModbusConstants.SUBPARAM_NAME_ERROR_HANDLING].Value = "'TRUE'";
            else
                param.SubElements[ModbusConstants.SUBPARAM_NAME_ERROR_HANDLING].Value = "'FALSE'";                                            
            param.SubElements[ModbusConstants.SUBPARAM_NAME_WRITE_OFFSET].Value = conv.GetInteger(item.usWriteOffset, TypeClass.Integer);                  
        }

        /// <summary>
        /// Keeps the trigger variable at uiParamID + 1 in line with the trigger type: only
        /// RISING_EDGE channels have one, as a bit input parameter described as "Trigger Variable";
        /// any other trigger type removes it.
        /// </summary>
        private void UpdateTriggerVariable(IParameterSet2 paramset, ModbusChannelItem item)
        {
            IStringTable stringTable = paramset.StringTable;
            IStringRef nameRef = stringTable.CreateStringRef("", "", item.stName);
            IParameter5 param;
            bool bBitAccess = IsBitMapping(item.usFunctionCode);
            long tvparamid = item.uiParamID + 1;
            param = null;
            if (item.triggerType == TriggerType.RISING_EDGE)
            {
                string strTriggerStringRef = "Trigger Variable";
                IStringRef comRef = stringTable.CreateStringRef("", "", strTriggerStringRef);
                if (!paramset.Contains(tvparamid))
                {
                    paramset.AddParameter(tvparamid, nameRef, comRef, AccessRight.ReadWrite, AccessRight.ReadWrite, ChannelType.Input, ModbusConstants.PARAM_TYPE_BIT, null); 
                    return;
                }
                else
                {
                    param = paramset.GetParameter(tvparamid) as IParameter5;
                }
                // An existing parameter whose base type is std:BOOL is removed and added again as
                // a PARAM_TYPE_BIT parameter; otherwise only its description is reset when it
                // differs.
                if (param.BaseType == "std:BOOL")
                {
                    paramset.RemoveParameter(tvparamid);
                    paramset.AddParameter(tvparamid, nameRef, comRef, AccessRight.ReadWrite, AccessRight.ReadWrite, ChannelType.Input, ModbusConstants.PARAM_TYPE_BIT, null); 
                }
                else if (param.Description != strTriggerStringRef)
                {
                    param.SetDescription(comRef);
                    return;
                }
            }
            else
            {
                // Removing it leaves a gap at offset 1, which the removal walks in this class step
                // over.
                if (paramset.Contains(tvparamid))
                    paramset.RemoveParameter(tvparamid);
            }          
        }

        /// <summary>
        /// Adds register parameters at consecutive IDs from uiParamID + 2, read registers first,
        /// then write registers. Example: read offset 10 length 2 and write offset 20 length 1 give
        /// base+2 for register 10, base+3 for register 11, and base+4 for register 20; a length of
        /// 0 adds nothing for that direction.
        /// </summary>
        private void UpdateRegisterIOParameters(IParameterSet2 paramset, ModbusChannelItem item, PresetFactory presetFactory)
        {
            IStringTable stringTable = paramset.StringTable;                     
            IStringRef nameRef = stringTable.CreateStringRef("", "", item.stName);
            long regiId = item.uiParamID + 2;            

            if (item.IsReadAccess)
            {
                for (int i = 0; i < item.usReadLength; i++)
                {
                    int iRegNum = item.usReadOffset + i;
                    string strIODesc = presetFactory.CreateIODescription(item.usFunctionCode, iRegNum, AccessType.READ);
                    IStringRef iodescRef = stringTable.CreateStringRef("", "", strIODesc);
                    // Read registers are Input channels and write registers Output channels.
                    paramset.AddParameter(regiId, nameRef, iodescRef, AccessRight.ReadWrite, AccessRight.ReadWrite, ChannelType.Input, ModbusConstants.PARAM_TYPE_LOCAL_REGISTERBITS, null); 
                    regiId++;
                }
            }
            if (item.IsWriteAccess)
            {
                for (int i = 0; i < item.usWriteLength; i++)
                {
                    int iRegNum = item.usWriteOffset + i;
                    string strIODesc = presetFactory.CreateIODescription(item.usFunctionCode, iRegNum, AccessType.WRITE);
                    IStringRef iodescRef = stringTable.CreateStringRef("", "", strIODesc);
                    paramset.AddParameter(regiId, nameRef, iodescRef, AccessRight.ReadWrite, AccessRight.ReadWrite, ChannelType.Output, ModbusConstants.PARAM_TYPE_LOCAL_REGISTERBITS, null);
                    regiId++;
                }
            }
        }

        /// <summary>
        /// Replaces all init values: removes the current run of default-value parameters, then
        /// writes one string parameter per item at consecutive IDs in list order. On an exception
        /// it shows a message and stops, so removals and any parameters already added stay in
        /// place.
        /// </summary>
        public void SaveSlaveInitValues(IConnectorEditorFrame connframe, IConnector conn, List<ModbusInitItem> items)
        {
            IParameterSet2 paramset = null;

            IConverterToIEC converterToIEC = ((ILanguageModelManager)APEnvironment.LanguageModelMgr).GetConverterToIEC(true, true, DisplayMode.Decimal);

            // Writes go to the connector fetched again from the editor frame by its ID, not to the
            // one passed in; nothing is saved if the frame returns none.
            conn = connframe.GetConnector(conn.ConnectorId, true);
            if (conn == null)
                return;

            try
            {
                paramset = conn.HostParameterSet as IParameterSet2;

                // Clear default values:
                long paramid = ModbusConstants.PARAM_ID_DEFAULTVALUES;                
                // Removes IDs upward until the first missing one, with 8100 as a hard upper stop.
                while (paramset.Contains(paramid))
                {                    
                    paramset.RemoveParameter(paramid);
                    paramid++;
                    if (paramid >= 8100)
                        break;
                }

                int i = 0;
                foreach (ModbusInitItem item in items)
                {
                    IParameter2 param = (IParameter2)paramset.AddParameter(ModbusConstants.PARAM_ID_DEFAULTVALUES + i, item.stName, AccessRight.ReadWrite, AccessRight.ReadWrite, ChannelType.Variable, ModbusConstants.PARAM_TYPE_STRING);
                    param.UserComment = item.stComment;
                    // Encodes offset, length and default value separated by commas, then a
                    // semicolon and the function code. Example: offset 5, length 2, default 0 and
                    // function code 6 give the quoted text 5,2,0;6.
                    param.Value = WrapInHighCommas(converterToIEC.GetInteger(item.usWriteOffset, TypeClass.Integer) + ","
                                                            + item.usLength.ToString() + ","
                                                            + item.usDefaultValue.ToString() + ";"
                                                            + item.usFunctionCode.ToString());
                    i++;
                }
            }
            catch
            {
                APEnvironment.MessageService.Information(strings.ErrorSavingParameters + " (Slave Init Values)", "ErrorSavingParameters");
            }          
        }

        /// <summary>
        /// Reads init values back from the run of consecutive IDs written by SaveSlaveInitValues.
        /// Returns null for a null connector; an entry that fails to parse is reported and skipped
        /// while the rest still load.
        /// </summary>
        public List<ModbusInitItem> LoadSlaveInitValues(IConnector conn)
        {
            if (conn == null)
                return null;
            
            List<ModbusInitItem> items = new List<ModbusInitItem>();

            IConverterFromIEC converterFromIEC = ((ILanguageModelManager)APEnvironment.LanguageModelMgr).GetConverterFromIEC();
          
            TypeClass nType;
            object objResult;

            string stValue = string.Empty;

            IParameterSet paramset = conn.HostParameterSet as IParameterSet2;
            // Stops at the first missing ID, so an entry after a gap is never read.
            for (int i = 0; paramset.Contains(ModbusConstants.PARAM_ID_DEFAULTVALUES + i); i++)
            {
                try
                {
                    IParameter2 param = paramset.GetParameter(ModbusConstants.PARAM_ID_DEFAULTVALUES + i) as IParameter2;
                    if (param != null)
                    {
                        ModbusInitItem item = new ModbusInitItem();

                        stValue = StripHighCommas(param.Value);

                        // The first comma, last comma and semicolon split the three numeric fields
                        // and the function code. For 5,2,0;6 the positions are 1, 3 and 5, giving
                        // the substrings 5, 2, 0 and 6.
                        int iCommaPos = stValue.IndexOf(",");
                        int iLastCommaPos = stValue.LastIndexOf(",");
                        int iSemiPos = stValue.IndexOf(";");

                        converterFromIEC.GetInteger(stValue.Substring(0, iCommaPos), out objResult, out nType);
                        item.usWriteOffset = Convert.ToUInt16(objResult);
                        item.usLength = Convert.ToUInt16(stValue.Substring(iCommaPos + 1, iLastCommaPos - iCommaPos - 1));
                        item.usDefaultValue = Convert.ToUInt16(stValue.Substring(iLastCommaPos + 1, iSemiPos - iLastCommaPos - 1));
                        item.usFunctionCode = Convert.ToUInt16(stValue.Substring(iSemiPos +1));
                        item.stComment = param.UserComment;
                        item.stName = param.VisibleName;
                        item.uiLine = (uint)(i+1);
                        items.Add(item);
                    }
                }
                catch
                {
                    // The message names the failing parameter ID; uiLine of the later entries
                    // still follows their position i + 1, so line numbers stay aligned with the
                    // IDs.
                    APEnvironment.MessageService.Error(strings.ErrorLoadingParameters + " (Slave Init Values #" + (ModbusConstants.PARAM_ID_DEFAULTVALUES + i).ToString() +")", "ErrorLoadingParameters");    
                }
            }

            return items;
        }

        /// <summary>
        /// The value returned by LoadSlaveFunctionCodes decides whether the config parameter
        /// carries a function-code sub-element; nothing happens when the connector has no
        /// IParameterSet2.
        /// </summary>
        public void CreateSlaveChannel(IConnector conn, ModbusChannelItem item, PresetFactory presetFactory)
        {
            IParameterSet2 paramset = conn.HostParameterSet as IParameterSet2;

            if (paramset != null)
            {
                bool bUseExtendedFunctionSet = new ModbusHelper(true).LoadSlaveFunctionCodes(conn);                
                SaveSingleChannel(paramset, item, presetFactory, bUseExtendedFunctionSet);
            }
        }        

        /// <summary>
        /// Clears the block first when the edited item cannot keep its existing parameters, then
        /// saves it through the same path as a new channel.
        /// </summary>
        public void UpdateSlaveChannel(IConnector con, ModbusChannelItem newItem, PresetFactory presetFactory)
        {
            IParameterSet2 paramset = con.HostParameterSet as IParameterSet2;                      
            if (paramset != null)
            {                
                DeleteUnusedRegisterParameters(paramset, newItem);
                CreateSlaveChannel(con, newItem, presetFactory);
            }
        }

        /// <summary>
        /// Swaps the slots of two channels: each ID of one slot (config, trigger variable,
        /// registers) and the ID at the same place in the other slot trade their parameters, so
        /// each channel keeps its parameters with their mappings.
        /// </summary>
        public void MoveChannel(ModbusChannelItem item, ModbusChannelItem item2, IConnector con, PresetFactory presetFactory)
        {
            IParameterSet2 paramset = con.HostParameterSet as IParameterSet2;
            // Each of the 100 offsets is swapped: the parameter at item2's ID is parked on
            // 0xF0000000, item's parameter takes item2's ID, then the parked one takes item's ID.
            // Where only one side exists it simply moves. The items' own uiParamID fields are not
            // changed here.
            for (uint i = 0; i < 100; i++)
            {
                IParameter2 param1 = paramset.GetParameter(item.uiParamID + i) as IParameter2;
                IParameter2 param2 = paramset.GetParameter(item2.uiParamID + i) as IParameter2;
                // param2 is parked on a temporary ID so that param1 can take its ID.
                if (param2 != null)
                    param2.SetParameterId(0xF0000000);
                if (param1 != null)
                    param1.SetParameterId(item2.uiParamID + i);
                if (param2 != null)
                    param2.SetParameterId(item.uiParamID + i);
            }
        }

        /// <summary>
        /// Returns the first block start not used by any channel in the list, checking the list and
        /// not the parameter set. Example: channels at the first and third block give the second
        /// block's start; when all MAX_CHANNELS blocks are taken it returns 0.
        /// </summary>
        public uint GetNextAvailableParamID(List<ModbusChannelItem> channels)
        {
            uint paramID = ModbusConstants.PARAM_ID_FIRST_ITEM_ID;

            while (paramID < ModbusConstants.PARAM_ID_FIRST_ITEM_ID + ModbusConstants.MAX_CHANNELS*100)
            {
                ModbusChannelItem channel = channels.Find(
                    delegate(ModbusChannelItem match)
                    {
                        return match.uiParamID == paramID;
                    }
                );
                if (channel == null)
                    return paramID;
                else
                    paramID += 100;
            }
            return 0;
        }
        #endregion
    }
}
