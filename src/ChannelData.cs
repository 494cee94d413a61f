using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.DeviceEditorModbus.Forms;
using PELTELOR.ElreVia.DeviceEditorModbus.New;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Core.Devices;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    /// <summary>
    /// Works on the connector passed to each call and keeps no per-connector state, so one instance
    /// can serve any connector.
    /// </summary>
    internal class ChannelData : ChannelDataBase, IChannelData
    {
        /// <summary>
        /// Converter set in the constructor; the methods below that need a converter fetch their
        /// own local one.
        /// </summary>
        readonly IConverterToIEC conv;
        readonly IConverterFromIEC convFromIEC;

        /// <summary>
        /// Contains information when a certain feature or capability was introduced
        /// </summary>
        #region Version Information

        public const uint ConfigVersion3510 = (3 << 24) | (5 << 16) | (1 << 8) | 0; // 50659584
        public const uint ConfigVersion3530 = (3 << 24) | (5 << 16) | (3 << 8) | 0; // 50660096
        /// <summary>
        /// The third byte here is 11, so this value (50662144) is greater than ConfigVersion3530
        /// and passes the "&gt;= ConfigVersion3530" tests below.
        /// </summary>
        public const uint ConfigVersion3511 = (3 << 24) | (5 << 16) | (11 << 8) | 0; // 50662144

        #endregion

        #region Con-/Destructors

        /// <summary>
        /// Both converters come from the language model manager in APEnvironment, so that
        /// environment must be set up before a ChannelData is created.
        /// </summary>
        internal ChannelData()
        {
            conv = APEnvironment.LanguageModelMgr.GetConverterToIEC(true, true);
            convFromIEC = APEnvironment.LanguageModelMgr.GetConverterFromIEC();
        }

        #endregion

        #region Common

        /// <summary>
        /// Returns the config id of the lowest channel number from 1 to MaxChannels that no item in
        /// channels uses, or 0 when every number is taken; with channels 1 and 2 present it returns
        /// the config id of channel 3.
        /// </summary>
        public uint GetNextAvailableParamID(List<ModbusChannelItem> channels)
        {
            for (uint i = 1; i <= MaxChannels; i++)
            {
                uint id = ParamIDInfo.CreateConfigID(i);

                // Matches on the whole config id, so an item whose uiParamID is not a config id
                // never blocks a number; channels must not be null.
                if (channels.Find(match => match.uiParamID == id) == null)
                    return id;
            }

            // 0 means "no free channel", so callers must check for it before using the id.
            return 0;
        }

        /// <summary>
        /// Probes the config ids of channel numbers 1 to 128 and returns one item per channel
        /// found, ordered by channel number; missing channels leave no gap entry and an empty set
        /// gives an empty list.
        /// </summary>
        public List<ModbusChannelItem> LoadSlaveChannels(IConnector conn)
        {
            var conv = APEnvironment.LanguageModelMgr.GetConverterFromIEC();

            IParameterSet2 paramset = (IParameterSet2)conn.HostParameterSet;
            var channels = new List<ModbusChannelItem>();
            string stProtocol = string.Empty;

            // load all channels
            for (uint i = 1; i <= 128; i++)
            {
                uint id = ParamIDInfo.CreateConfigID(i);
                // LoadChannelConfig returns null when the connector has no config for this id, and
                // the check below skips that number.
                ModbusChannelItem itemChannel = ChannelConfigData.LoadChannelConfig(conn, id);

                if (itemChannel != null)
                    channels.Add(itemChannel);
            }

            return channels;
        }

        /// <summary>
        /// Removes every parameter whose id decodes to the same channel number as item, which
        /// covers its config, trigger and I/O parameters in either layout.
        /// </summary>
        public void RemoveSingleChannel(IConnector con, ModbusChannelItem item)
        {
            IParameterSet2 paramset = null;
            uint uiParamIDChan = item.uiParamID;

            try
            {
                // A null connector is ignored; an exception anywhere in the removal is shown as an
                // information message and swallowed, and parameters removed before it stay
                // removed.
                if (con != null)
                {
                    paramset = (IParameterSet2)con.HostParameterSet;
                    var toDelete = new List<long>();
                    var itemIdInfo = new ParamIDInfo(item.uiParamID);
                    // Ids are gathered first and removed in a second loop so the set is not
                    // changed while this foreach is enumerating it.
                    foreach (IParameter param in paramset)
                    {
                        var idInfo = new ParamIDInfo((uint)param.Id);
                        if (idInfo.ChannelNumber == itemIdInfo.ChannelNumber)
                        {
                            toDelete.Add(param.Id);
                        }
                    }
                    foreach (long id in toDelete)
                    {
                        paramset.RemoveParameter(id);
                    }
                }
            }
            catch { APEnvironment.MessageService.Information(strings.ErrorSavingParameters+" (Remove Slave Channel)", "ErrorSavingParameters"); }
        }

        /// <summary>
        /// Only channel numbers 1 to 10 are checked; for those, a parameter is removed when no
        /// slave channel has its number or when ParamIDInfo.CheckParameterUsed says the matching
        /// channel no longer uses it.
        /// </summary>
        void DeleteUnusedParameters(IParameterSet2 paramset, ModbusChannelItem[] slaveChannels)
        {
            var toDelete = new List<long>();
            foreach (IParameter param in paramset)
            {
                var paramInfo = new ParamIDInfo((uint)param.Id);

                if (paramInfo.ChannelNumber >= 1 && paramInfo.ChannelNumber <= 10)
                {
                    // Matches on the channel number alone, so the first slave channel with that
                    // number decides.
                    ModbusChannelItem channel = Array.Find<ModbusChannelItem>(slaveChannels, (slaveChannel) =>
                    {
                        var cpInfo = new ParamIDInfo(slaveChannel.uiParamID);
                        return cpInfo.ChannelNumber == paramInfo.ChannelNumber;
                    });

                    if (channel == null || !ParamIDInfo.CheckParameterUsed((uint)param.Id, channel))
                        toDelete.Add(param.Id);
                }
            }
            // Removal runs after the scan for the same reason as in RemoveSingleChannel.
            foreach (long id in toDelete)
            {
                paramset.RemoveParameter(id);
            }
        }

        /// <summary>
        /// Writes a new channel in this order: config parameter, then trigger variable, then I/O
        /// parameters in the layout the connector's config version requires.
        /// </summary>
        public void CreateSlaveChannel(IConnector conn, ModbusChannelItem item, PresetFactory presetFactory)
        {
            IParameterSet2 paramset = (IParameterSet2)conn.HostParameterSet;

            // The cast passes null through, so a connector without a parameter set is skipped
            // without error.
            if (paramset != null)
            {
                var idInfo = new ParamIDInfo(item.uiParamID);
                uint channelNr = idInfo.ChannelNumber;

                var configData = new ChannelConfigData();

                // new since version 3.5.1.0 Trigger Variable as own node for RISING TRIGGER
                configData.UpdateConfigParameter(paramset, item, channelNr);
                UpdateTriggerVariable(paramset, item, channelNr);

                uint uiConfigVersion = GetConfigVersion(conn);
                bool isBitMapping = IsBitMapping(item.usFunctionCode);
                if ((uiConfigVersion == ConfigVersion3510 && !isBitMapping) || uiConfigVersion >= ConfigVersion3530)
                {
                    CreateInputParameter(conn, item, presetFactory);
                    CreateOutputParameter(conn, item, presetFactory);
                }
                else
                {
                    UpdateIOParameters(paramset, item, presetFactory);
                }
            }
        }

        /// <summary>
        /// Same as CreateSlaveChannel but always uses one parameter per address, whatever config
        /// version the connector holds.
        /// </summary>
        internal void CreateSlaveChannel34(IConnector con, ModbusChannelItem item, PresetFactory presetFactory)
        {
            IParameterSet2 paramset = (IParameterSet2)con.HostParameterSet;

            if (paramset != null)
            {
                var idInfo = new ParamIDInfo(item.uiParamID);
                uint channelNr = idInfo.ChannelNumber;

                var configData = new ChannelConfigData();

                // new since version 3.5.1.0 Trigger Variable as own node for RISING TRIGGER
                configData.UpdateConfigParameter(paramset, item, channelNr);
                UpdateTriggerVariable(paramset, item, channelNr);

                UpdateIOParameters(paramset, item, presetFactory);
            }
        }

        /// <summary>
        /// Brings an existing channel up to newItem; the stored config is loaded before it is
        /// overwritten so the old function code, offsets, lengths and access flags can be compared
        /// with the new ones.
        /// </summary>
        public void UpdateSlaveChannel(IConnector con, ModbusChannelItem newItem, PresetFactory presetFactory)
        {
            uint nr = ParamIDInfo.GetChannelNr(newItem.uiParamID);
            uint id = ParamIDInfo.CreateConfigID(nr);
            // item is the channel as currently stored; if nothing is stored it is null and the
            // comparisons below throw, so the channel must exist before this is called.
            ModbusChannelItem item = ChannelConfigData.LoadChannelConfig(con, id);
            IParameterSet2 paramset = (IParameterSet2)con.HostParameterSet;
            IParameter param = con.HostParameterSet.GetParameter(id);

            var configData = new ChannelConfigData();

            // Config and trigger are written before the I/O parameters, as in CreateSlaveChannel.
            configData.UpdateConfigParameter(paramset, param, newItem);

            // new since version 3.5.1.0 Trigger Variable as own node for RISING TRIGGER
            UpdateTriggerVariable(paramset, newItem, nr);

            uint uiConfigVersion = GetConfigVersion(con);
            bool oldIsBitMapping = IsBitMapping(item.usFunctionCode);
            bool newIsBitMapping = IsBitMapping(newItem.usFunctionCode);
            if ((uiConfigVersion == ConfigVersion3510 && !newIsBitMapping) || uiConfigVersion >= ConfigVersion3530)
            {
                // Separate Input and Output Parameter since 3.5.1.0 btw. V1130
                uint oldID;
                uint newID;
                if (oldIsBitMapping && uiConfigVersion == ConfigVersion3510)
                {
                    if (item.IsReadAccess)
                    {
                        // The first id removed here is the same as oldID below, so the old-id
                        // lookup then returns null and a new array parameter is created.
                        for (ushort index = 0; index < item.usReadLength; ++index)
                        {
                            ushort address = (ushort)(item.usReadOffset + index);
                            uint registerId = ParamIDInfo.CreateReadID(item.usFunctionCode, nr, address);
                            paramset.RemoveParameter(registerId);
                        }
                    }
                    if (item.IsWriteAccess)
                    {
                        for (ushort index = 0; index < item.usWriteLength; ++index)
                        {
                            ushort address = (ushort)(item.usWriteOffset + index);
                            uint registerId = ParamIDInfo.CreateWriteID(item.usFunctionCode, nr, address);
                            paramset.RemoveParameter(registerId);
                        }
                    }
                }
                // oldID and newID differ when the function code or read offset changed; the
                // channel number stays the same.
                oldID = ParamIDInfo.CreateReadID(item.usFunctionCode, nr, item.usReadOffset);
                newID = ParamIDInfo.CreateReadID(newItem.usFunctionCode, nr, newItem.usReadOffset);
                // Read access dropped: the old input array goes and nothing replaces it.
                if (item.IsReadAccess && !newItem.IsReadAccess)
                {
                    paramset.RemoveParameter(oldID);
                }
                else if (newItem.IsReadAccess)
                {
                    // The old parameter is looked up by its old id; if the old item had no read
                    // access or the parameter is missing, a fresh one is created.
                    IParameter2 inputParam = paramset.GetParameter(oldID) as IParameter2;
                    if (!item.IsReadAccess || inputParam == null)
                    {
                        inputParam = CreateInputParameter(con, newItem, presetFactory);
                    }
                    else if (oldIsBitMapping != newIsBitMapping)
                    {
                        // A change between bit and register mapping changes the element type from
                        // BYTE to WORD or back, so the array is rebuilt and its mappings are not
                        // carried over.
                        paramset.RemoveParameter(oldID);
                        inputParam = CreateInputParameter(con, newItem, presetFactory);
                    }
                    else if (item.usReadLength != newItem.usReadLength)
                    {
                        // A new length needs a new array type, so the mappings are captured before
                        // removal and re-applied to the new parameter; bitSize is 8 for BYTE
                        // elements and 16 for WORD elements.
                        RegisterIOMapping mapping = GetRegisterMapping(inputParam, newIsBitMapping ? 8 : 16);
                        paramset.RemoveParameter(oldID);
                        inputParam = CreateInputParameter(con, newItem, presetFactory);
                        ApplyMapping(inputParam, mapping);
                    }
                    else if (oldID != newID) // existing parameter with changed id
                    {
                        // Same shape and type with only a new id: the parameter is re-addressed in
                        // place, which keeps its mappings, and the per-address descriptions are
                        // rewritten for the new offsets.
                        inputParam.SetParameterId(newID); // change ids from read and write params
                        CreateInputDescriptions(inputParam, newItem, presetFactory, paramset.StringTable);
                    }
                    // The rename also runs for a parameter that was just created, and it updates
                    // every sub-element whose name differs as well as the parameter itself.
                    if (inputParam.VisibleName != newItem.stName)
                    {
                        IStringRef name = paramset.StringTable.CreateStringRef("", "", newItem.stName);
                        foreach (IDataElement subElement in inputParam.SubElements)
                        {
                            if (subElement.VisibleName != newItem.stName)
                                (subElement as IDataElement4).SetName(name);
                        }
                        (inputParam as IParameter3).SetName(name);
                    }
                }

                // From here on the ids are those of the write parameters.
                oldID = ParamIDInfo.CreateWriteID(item.usFunctionCode, nr, item.usWriteOffset);
                // Write parameters follow the same decision steps as read parameters, using the
                // write offset and length.
                newID = ParamIDInfo.CreateWriteID(newItem.usFunctionCode, nr, newItem.usWriteOffset);
                // The return ends the method, because the write side is the last step of this
                // branch.
                if (item.IsWriteAccess && !newItem.IsWriteAccess)
                {
                    paramset.RemoveParameter(oldID);
                    return;
                }
                else if (newItem.IsWriteAccess)
                {
                    IParameter2 outputParam = paramset.GetParameter(oldID) as IParameter2;
                    if (!item.IsWriteAccess || outputParam == null)
                    {
                        outputParam = CreateOutputParameter(con, newItem, presetFactory);
                    }
                    else if (oldIsBitMapping != newIsBitMapping)
                    {
                        paramset.RemoveParameter(oldID);
                        outputParam = CreateOutputParameter(con, newItem, presetFactory);
                    }
                    else if (item.usWriteLength != newItem.usWriteLength)
                    {
                        RegisterIOMapping mapping = GetRegisterMapping(outputParam, newIsBitMapping ? 8 : 16);
                        paramset.RemoveParameter(oldID);
                        outputParam = CreateOutputParameter(con, newItem, presetFactory);
                        ApplyMapping(outputParam, mapping);
                    }
                    else if (oldID != newID) // existing parameter with changed id
                    {
                        outputParam.SetParameterId(newID); // change ids from read and write params
                        CreateOutputDescriptions(outputParam, newItem, presetFactory, paramset.StringTable);
                    }
                    // Renames the output array and its sub-elements in the same way as the input
                    // array above.
                    if (outputParam.VisibleName != newItem.stName)
                    {
                        IStringRef name = paramset.StringTable.CreateStringRef("", "", newItem.stName);
                        foreach (IDataElement subElement in outputParam.SubElements)
                        {
                            if (subElement.VisibleName != newItem.stName)
                                (subElement as IDataElement4).SetName(name);
                        }
                        (outputParam as IParameter3).SetName(name);
                    }
                }
            }
            else
            {
                // Older layout: parameters for the new address range are created or retyped first,
                // then any parameter on this channel that the new item no longer uses is removed.
                UpdateIOParameters(paramset, newItem, presetFactory);

                var toDelete = new List<long>();
                foreach (IParameter p in paramset)
                {
                    // CheckParameterUsed decides which of the channel's ids newItem still covers,
                    // so shrinking a range or changing the offset removes the addresses that
                    // dropped out.
                    if (nr == ParamIDInfo.GetChannelNr((uint)p.Id) && !ParamIDInfo.CheckParameterUsed((uint)p.Id, newItem))
                        toDelete.Add(p.Id);
                }
                foreach (long deleteId in toDelete)
                {
                    paramset.RemoveParameter(deleteId);
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of the IIoMapping objects of an array parameter, of each register
        /// (sub-element) and of the first bitSize bits of each register, so they can be put back
        /// after the parameter is recreated.
        /// </summary>
        private RegisterIOMapping GetRegisterMapping(IParameter ioParam, int bitSize)
        {
            var result = new RegisterIOMapping();
            result.bitSize = bitSize;
            
            result.mapping = ioParam.IoMapping;
            result.registerCount = ioParam.SubElements.Count;
            result.registerMapping = new IIoMapping[result.registerCount];
            // Reading SubElements[j] requires every register to have at least bitSize
            // sub-elements; an 8-bit BYTE array or a 16-bit WORD array meets this when bitSize
            // matches the element type.
            result.bitMapping = new IIoMapping[result.registerCount, bitSize];
            for (int i = 0; i < result.registerCount; ++i)
            {
                result.registerMapping[i] = ioParam.SubElements[i].IoMapping;
                for (int j = 0; j < bitSize; ++j)
                {
                    result.bitMapping[i, j] = ioParam.SubElements[i].SubElements[j].IoMapping;
                }
            }
            return result;
        }

        /// <summary>
        /// Puts a snapshot from GetRegisterMapping onto a newly built parameter; fixed IEC
        /// addresses go to the parameter level and variable mappings go to each register and bit.
        /// It changes the AutomaticIecAddress flag of objects inside the snapshot.
        /// </summary>
        internal void ApplyMapping(IParameter ioParam, RegisterIOMapping mapping)
        {
            ApplyIOMapping(ioParam, mapping.mapping);
            // fix records whether the parameter already carries a fixed address, which stops
            // registers or bits from setting another one.
            bool fix = 
                mapping.mapping != null && !mapping.mapping.AutomaticIecAddress;
            // A fixed address on the first register while the parameter itself is automatic moves
            // that address onto the parameter; that register is then marked automatic so only its
            // variable mapping is copied, as for the first bit below.
            if (mapping.registerMapping.Length > 0 && mapping.registerMapping[0] != null && !mapping.registerMapping[0].AutomaticIecAddress && !fix)
            {
                // The register's fixed address becomes the parameter's address, and the register
                // is then treated as automatic so that only its variable mapping is copied below.
                ioParam.IoMapping.AutomaticIecAddress = false;
                ioParam.IoMapping.IecAddress = mapping.registerMapping[0].IecAddress;
                fix = true;
                mapping.registerMapping[0].AutomaticIecAddress = true;
            }
            // Only registers that exist in both snapshot and new parameter are restored: with 4
            // old and 2 new registers, 2 are restored; with 2 old and 4 new, registers 3 and 4
            // keep their defaults.
            for (int arrayIndex = 0, length = mapping.registerCount < ioParam.SubElements.Count ? mapping.registerCount : ioParam.SubElements.Count; arrayIndex < length; ++arrayIndex)
            {
                if (arrayIndex < mapping.registerMapping.Length) // dont apply mapping on new added registers
                    ApplyIOMapping(ioParam.SubElements[arrayIndex], mapping.registerMapping[arrayIndex]);
                // Each restored register must have bitSize bit sub-elements in the new parameter,
                // or the indexing here throws.
                for (int bitOffset = 0; bitOffset < mapping.bitSize; ++bitOffset)
                {
                    // With no fixed address at parameter or first-register level, a fixed address
                    // on bit 0 of register 0 is moved up to the parameter in the same way.
                    if (arrayIndex == 0 && bitOffset == 0 && !fix && mapping.bitMapping[arrayIndex, bitOffset] != null && !mapping.bitMapping[arrayIndex, bitOffset].AutomaticIecAddress) // first bit will fix the address
                    {
                        ioParam.IoMapping.AutomaticIecAddress = false;
                        ioParam.IoMapping.IecAddress = mapping.bitMapping[arrayIndex, bitOffset].IecAddress;
                        mapping.bitMapping[arrayIndex, bitOffset].AutomaticIecAddress = true;
                    }
                    ApplyIOMapping(ioParam.SubElements[arrayIndex].SubElements[bitOffset], mapping.bitMapping[arrayIndex, bitOffset]);
                }
            }
        }

        /// <summary>
        /// Copies one mapping onto an element. For an automatic mapping only the first variable
        /// mapping is copied, and only to an IDataElement6 that has access; for a fixed mapping
        /// only the address is copied, and only onto an IParameter. A null mapping leaves the
        /// element as it is.
        /// </summary>
        internal static void ApplyIOMapping(IDataElement dataElement, IIoMapping mapping)
        {
            if (mapping != null)
            {
                if (mapping.AutomaticIecAddress)
                {
                    // Padding bits that CreateInputDescriptions or CreateOutputDescriptions set to
                    // NoAccess never receive a variable mapping here.
                    if (mapping.VariableMappings.Count > 0 && dataElement is IDataElement6 && (dataElement as IDataElement6).GetAccessRight(false) != AccessRight.NoAccess)
                    {
                        dataElement.IoMapping.VariableMappings.AddMapping(mapping.VariableMappings[0].Variable, mapping.VariableMappings[0].CreateVariable);
                    }
                }
                else if (dataElement is IParameter)
                {
                    // A fixed mapping carries no variable mappings, and a fixed address on a
                    // register or bit is dropped unless ApplyMapping has already moved it up to
                    // the parameter.
                    dataElement.IoMapping.AutomaticIecAddress = mapping.AutomaticIecAddress;
                    dataElement.IoMapping.IecAddress = mapping.IecAddress;
                }
            }
        }

        /// <summary>
        /// Checks that the register mappings form one consistent block. If register 0 is fixed,
        /// every later fixed register must sit at base + i, and a later automatic register must not
        /// have variables. If register 0 is automatic or null, the first non-null later register
        /// decides the result.
        /// </summary>
        internal bool CheckMapping(RegisterIOMapping mapping)
        {
            var fix = false;
            var baseAddress = 0u;
            if (mapping.registerMapping.Length > 0 && mapping.registerMapping[0] != null)
            {
                // The numeric base is parsed from the IEC address text from its third character
                // on; when parsing fails TryParse leaves 0.
                fix = !mapping.registerMapping[0].AutomaticIecAddress;
                if (fix)
                    uint.TryParse(mapping.registerMapping[0].IecAddress.Substring(2), out baseAddress);
            }
            // Example with register 0 fixed at base 10: register 2 must be fixed at 12, and a
            // register 2 fixed at 13 returns false. Zero or one registers return true.
            for (var i = 1; i < mapping.registerMapping.Length; ++i)
            {
                IIoMapping m = mapping.registerMapping[i];
                // In the non-fixed case the method returns at the first non-null register after
                // index 0: true if it is automatic, false if it is fixed.
                if (m != null)
                    if (fix)
                    {
                        if (!m.AutomaticIecAddress)
                        {
                            var address = 0u;
                            uint.TryParse(m.IecAddress.Substring(2), out address);
                            if (address != baseAddress + i)
                                return false;
                        }
                        else if (m.VariableMappings.Count > 0)
                            return false;
                    }
                    else
                        return m.AutomaticIecAddress;
            }
            return true;
        }

        /// <summary>
        /// Adds the single input array parameter for a read channel and writes its element
        /// descriptions; returns null without touching the set when the item has no read access.
        /// </summary>
        internal IParameter2 CreateInputParameter(IConnector con, ModbusChannelItem item, PresetFactory presetFactory)
        {
            var paramset = con.HostParameterSet as IParameterSet2;
            var stringTable = paramset.StringTable;
            IStringRef stName = stringTable.CreateStringRef("", "", item.stName);
            bool isBitMapping = IsBitMapping(item.usFunctionCode);
            var idInfo = new ParamIDInfo(item.uiParamID);
            uint channelNr = idInfo.ChannelNumber;
            // The id comes from the channel's own ParamIDInfo with the function code and read
            // offset, matching what UpdateSlaveChannel computes as newID.
            if (item.IsReadAccess)
            {
                var description = stringTable.CreateStringRef("", "", FunctionCodeItem.GetFunctionCodeText((MBFunctionCode)item.usFunctionCode));
                // Create Parameter
                IParameter2 param = null;
                long id = idInfo.CreateReadID(item.usFunctionCode, item.usReadOffset);
                var typeName = "";
                if (isBitMapping)
                {
                    // Bits are packed into bytes, rounded up: a read length of 10 gives 2 bytes,
                    // ARRAY[0..1] OF BYTE. Registers map one to one: a length of 5 gives
                    // ARRAY[0..4] OF WORD.
                    int bytes = (item.usReadLength + 7) / 8;
                    typeName = String.Format("std:ARRAY[0..{0}] OF BYTE", bytes - 1);
                }
                else
                    typeName = String.Format("std:ARRAY[0..{0}] OF WORD", item.usReadLength - 1);
                // The parameter gets the channel name and the function code text as its
                // description; the element descriptions are filled in by CreateInputDescriptions.
                param = (IParameter2)paramset.AddParameter(id, stName, description, AccessRight.User, AccessRight.User, ChannelType.READ, typeName, null);
                CreateInputDescriptions(param, item, presetFactory, stringTable);
                return param;
            }
            return null;
        }

        /// <summary>
        /// Swaps two channels: the config parameters trade ids, then the read parameters, the write
        /// parameters and the trigger variables, so each channel's parameters move under the other
        /// channel number.
        /// </summary>
        public void MoveChannel(ModbusChannelItem item, ModbusChannelItem item2, IConnector con, PresetFactory presetFactory)
        {
            var paramTarget = (IParameter21)con.HostParameterSet.GetParameter(item2.uiParamID);
            var paramMover = (IParameter21)con.HostParameterSet.GetParameter(item.uiParamID);
            if (paramMover != null && paramTarget != null)
            {
                // 0xF0000000 is a parking id that keeps the two parameters from holding the same
                // id at once; it is free again before ChangeParameterID uses it.
                var temp = 0xF0000000;
                paramMover.SetParameterId(temp);
                paramTarget.SetParameterId(item.uiParamID);
                paramMover.SetParameterId(item2.uiParamID);
                // Each new id keeps the parameter's own function code and offset and takes only
                // the other channel number: with item on channel 1 at read offset 0, its input
                // moves to the read id for channel 2, offset 0.
                var nr1 = ParamIDInfo.GetChannelNr(item.uiParamID);
                var nr2 = ParamIDInfo.GetChannelNr(item2.uiParamID);
                var changeParam = ParamIDInfo.CreateReadID(item.usFunctionCode, nr1, item.usReadOffset);
                var paramAfterChange = ParamIDInfo.CreateReadID(item.usFunctionCode, nr2, item.usReadOffset);
                var changeParam2 = ParamIDInfo.CreateReadID(item2.usFunctionCode, nr2, item2.usReadOffset);
                var paramAfterChange2 = ParamIDInfo.CreateReadID(item2.usFunctionCode, nr1, item2.usReadOffset);
                // The read parameters of both channels are swapped first, then the write
                // parameters and the trigger variables; each id is rebuilt from the channel's own
                // function code and offset with the other channel's number.
                ChangeParameterID(con, changeParam, changeParam2, paramAfterChange, paramAfterChange2);
                changeParam = ParamIDInfo.CreateWriteID(item.usFunctionCode, nr1, item.usWriteOffset);
                paramAfterChange = ParamIDInfo.CreateWriteID(item.usFunctionCode, nr2, item.usWriteOffset);
                changeParam2 = ParamIDInfo.CreateWriteID(item2.usFunctionCode, nr2, item2.usWriteOffset);
                paramAfterChange2 = ParamIDInfo.CreateWriteID(item2.usFunctionCode, nr1, item2.usWriteOffset);
                ChangeParameterID(con, changeParam, changeParam2, paramAfterChange, paramAfterChange2);
                // Trigger ids depend only on the channel number, so the targets are the two ids
                // swapped; when both numbers are equal the ids match and ChangeParameterID does
                // nothing.
                ChangeParameterID(con, ParamIDInfo.CreateTriggerID(nr1), ParamIDInfo.CreateTriggerID(nr2), ParamIDInfo.CreateTriggerID(nr2), ParamIDInfo.CreateTriggerID(nr1));
            }
        }

        /// <summary>
        /// Moves ID1 to ID1AfterChange and ID2 to ID2AfterChange; if ID1 equals ID2, nothing
        /// happens.
        /// </summary>
        static private void ChangeParameterID(IConnector con, uint ID1, uint ID2, uint ID1AfterChange, uint ID2AfterChange)
        {
            if (ID1 != ID2)
            {
                IParameter2 param1 = con.HostParameterSet.GetParameter(ID1) as IParameter2;
                IParameter2 param2 = con.HostParameterSet.GetParameter(ID2) as IParameter2;
                // When both exist, param2 is parked on the temporary id first so that param1 can
                // take a target that may be param2's current id.
                if (param1 != null && param2 != null)
                {
                    var temp = 0xF0000000;
                    param2.SetParameterId(temp);
                    param1.SetParameterId(ID1AfterChange);
                    param2.SetParameterId(ID2AfterChange);
                }
                else
                {
                    // If only one of them exists, only that one is moved; if neither exists,
                    // nothing changes.
                    if (param1 != null)
                    {
                        param1.SetParameterId(ID1AfterChange);
                    }
                    if (param2 != null)
                    {
                        param2.SetParameterId(ID2AfterChange);
                    }
                }
            }
        }

        /// <summary>
        /// Fills in per-address descriptions on the sub-elements of an input array. In bit mode
        /// each address is a bit inside a byte element and unused trailing bits are locked; in
        /// register mode each address is a WORD element whose bits get empty descriptions.
        /// </summary>
        static private void CreateInputDescriptions(IParameter param, ModbusChannelItem item, PresetFactory presetFactory, IStringTable stringtable)
        {
            if (ChannelDataBase.IsBitMapping(item.usFunctionCode))
            {
                // descriptions for writing offsets
                for (ushort i = 0; i < item.usReadLength; i++)
                {
                    int currOffset = item.usReadOffset + i;
                    // The offset is summed as an int so addresses past 65535 are skipped instead
                    // of wrapping: offset 65530 with length 10 labels only the first 6.
                    if (currOffset <= 65535)
                    {
                        string text = presetFactory.CreateIODescription(item.usFunctionCode, currOffset, AccessType.READ);
                        IStringRef description = stringtable.CreateStringRef("", "", text);
                        // Address i sits in byte i / 8, bit i % 8: i = 10 lands in byte 1, bit 2.
                        var p = param.SubElements[i / 8] as IDataElement4;
                        if (p != null && p.HasSubElements)
                        {
                            var p2 = p.SubElements[i % 8] as IDataElement4;
                            if (p2 != null)
                                p2.SetDescription(description);
                        }
                    }
                }
                // descriptions for following offsets that are not used
                int byteCount = (item.usReadLength + 7) / 8;
                // The padding bits of the last byte are set to NoAccess: a length of 10 locks bits
                // 10 to 15, and a multiple of 8 locks none.
                for (ushort i = item.usReadLength; i < byteCount * 8; i++)
                {
                    IDataElement4 p = param.SubElements[i / 8] as IDataElement4;
                    if (p != null && p.HasSubElements)
                    {
                        var p2 = p.SubElements[i % 8] as IDataElement8;
                        if (p2 != null)
                            p2.SetAccessRight(false, AccessRight.NoAccess);
                    }
                }
            }
            else
            {
                // descriptions for writing offsets
                for (ushort i = 0; i < item.usReadLength; i++)
                {
                    int currOffset = item.usReadOffset + i;
                    if (currOffset <= 65535)
                    {
                        string text = presetFactory.CreateIODescription(item.usFunctionCode, currOffset, AccessType.READ);
                        IStringRef description = stringtable.CreateStringRef("", "", text);
                        // Register mode: the WORD element takes the address description, and its
                        // bit sub-elements are given empty descriptions so no bit shows a stale
                        // one.
                        var p = param.SubElements[i] as IDataElement4;
                        if (p != null)
                        {
                            p.SetDescription(description);
                            if (p.HasSubElements)
                            {
                                foreach (IDataElement4 p2 in p.SubElements)
                                {
                                    if (p2 != null)
                                        p2.SetDescription(stringtable.CreateStringRef("", "", ""));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The write-side counterpart of CreateInputParameter: it uses the write offset and length,
        /// ChannelType.WRITE and write descriptions, and returns null when the item has no write
        /// access.
        /// </summary>
        internal IParameter2 CreateOutputParameter(IConnector con, ModbusChannelItem item, PresetFactory presetFactory)
        {
            var paramset = con.HostParameterSet as IParameterSet2;
            var stringTable = paramset.StringTable;
            IStringRef stName = stringTable.CreateStringRef("", "", item.stName);
            bool isBitMapping = IsBitMapping(item.usFunctionCode);
            var idInfo = new ParamIDInfo(item.uiParamID);
            uint channelNr = idInfo.ChannelNumber;
            if (item.IsWriteAccess)
            {
                var description = stringTable.CreateStringRef("", "", FunctionCodeItem.GetFunctionCodeText((MBFunctionCode)item.usFunctionCode));
                // Create Parameter
                IParameter2 param = null;
                long id = idInfo.CreateWriteID(item.usFunctionCode, item.usWriteOffset);
                var typeName = "";
                if (isBitMapping)
                {
                    // Sizing is as for inputs: a write length of 10 bits gives ARRAY[0..1] OF
                    // BYTE.
                    int bytes = (item.usWriteLength + 7) / 8;
                    typeName = String.Format("std:ARRAY[0..{0}] OF BYTE", bytes - 1);
                }
                else
                    typeName = String.Format("std:ARRAY[0..{0}] OF WORD", item.usWriteLength - 1);
                param = (IParameter2)paramset.AddParameter(id, stName, description, AccessRight.User, AccessRight.User, ChannelType.WRITE, typeName, null);
                CreateOutputDescriptions(param, item, presetFactory, stringTable);
                return param;
            }
            return null;
        }

        /// <summary>
        /// Writes descriptions for an output array in the same way as CreateInputDescriptions,
        /// using the write offset and length and AccessType.WRITE.
        /// </summary>
        static private void CreateOutputDescriptions(IParameter param, ModbusChannelItem item, PresetFactory presetFactory, IStringTable stringtable)
        {
            if (ChannelDataBase.IsBitMapping(item.usFunctionCode))
            {
                // descriptions for writing offsets
                for (ushort i = 0; i < item.usWriteLength; i++)
                {
                    int currOffset = item.usWriteOffset + i;
                    if (currOffset <= 65535)
                    {
                        string text = presetFactory.CreateIODescription(item.usFunctionCode, currOffset, AccessType.WRITE);
                        IStringRef description = stringtable.CreateStringRef("", "", text);
                        // Address i goes to byte i / 8, bit i % 8, as on the input side.
                        var p = param.SubElements[i / 8] as IDataElement4;
                        if (p != null && p.HasSubElements)
                        {
                            var p2 = p.SubElements[i % 8] as IDataElement4;
                            if (p2 != null)
                                p2.SetDescription(description);
                        }
                    }
                }
                // descriptions for following offsets that are not used
                int byteCount = (item.usWriteLength + 7) / 8;
                // Unused bits in the last byte are locked here as well, so ApplyIOMapping does not
                // map variables onto them.
                for (ushort i = item.usWriteLength; i < byteCount * 8; i++)
                {
                    IDataElement4 p = param.SubElements[i / 8] as IDataElement4;
                    if (p != null && p.HasSubElements)
                    {
                        var p2 = p.SubElements[i % 8] as IDataElement8;
                        if (p2 != null)
                            p2.SetAccessRight(false, AccessRight.NoAccess);
                    }
                }
            }
            else
            {
                // descriptions for writing offsets
                for (ushort i = 0; i < item.usWriteLength; i++)
                {
                    int currOffset = item.usWriteOffset + i;
                    if (currOffset <= 65535)
                    {
                        string text = presetFactory.CreateIODescription(item.usFunctionCode, currOffset, AccessType.WRITE);
                        IStringRef description = stringtable.CreateStringRef("", "", text);
                        var p = param.SubElements[i] as IDataElement4;
                        if (p != null)
                        {
                            p.SetDescription(description);
                            if (p.HasSubElements)
                            {
                                foreach (IDataElement4 p2 in p.SubElements)
                                {
                                    if (p2 != null)
                                        p2.SetDescription(stringtable.CreateStringRef("", "", ""));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the packed config version from parameter 0x70001000 of the connector's set; the
        /// value is compared with the ConfigVersion constants.
        /// </summary>
        uint GetConfigVersion(IConnector con)
        {
            var paramset = new ParameterSetAdapter(con.HostParameterSet as IParameterSet2);
            return paramset.ReadNumber<uint>(0x70001000L);
        }

        /// <summary>
        /// Keeps the trigger parameter of a channel in line with its trigger type: a rising edge
        /// needs one, and any other type removes it.
        /// </summary>
        void UpdateTriggerVariable(IParameterSet2 paramset, ModbusChannelItem item, uint channelNr)
        {
            IStringTable stringTable = paramset.StringTable;
            IStringRef stName = stringTable.CreateStringRef("", "", item.stName);

            // New since Version 3.5.1.0 Trigger Variable is an own node
            long triggerId = ParamIDInfo.CreateTriggerID(channelNr);

            IParameter5 triggerVariable = null;

            if (item.triggerType == TriggerType.RISING_EDGE)
            {
                string triggerVariableName = strings.TriggerVariable;
                var description = stringTable.CreateStringRef("", "", triggerVariableName);
                // A missing trigger is created with the channel name, the trigger description and
                // the bit parameter type.
                if (!paramset.Contains(triggerId))
                {
                    paramset.AddParameter(triggerId, stName, description, AccessRight.User, AccessRight.User, ChannelType.WRITE, ModbusConstants.PARAM_TYPE_BIT, null);
                }
                else
                {
                    // update datatype or description
                    triggerVariable = (IParameter5)paramset.GetParameter(triggerId);
                    // A trigger whose base type is "BOOL" is replaced by one of the bit parameter
                    // type; the first variable mapping is read from the old object and added to
                    // the new one, while any further mappings are not carried over.
                    if (triggerVariable.BaseType == "BOOL")
                    {
                        paramset.RemoveParameter(triggerId);
                        var newTriggerVariable = paramset.AddParameter(triggerId, stName, description, AccessRight.User, AccessRight.User, ChannelType.WRITE, ModbusConstants.PARAM_TYPE_BIT, null);
                        // triggerVariable still refers to the removed parameter, which is where
                        // the mapping is read from.
                        if (triggerVariable.IoMapping.VariableMappings.Count > 0) // copy mapping
                        {
                            IVariableMapping mapping = triggerVariable.IoMapping.VariableMappings[0];
                            newTriggerVariable.IoMapping.VariableMappings.AddMapping(mapping.Variable, mapping.CreateVariable);
                        }
                    }
                    else if (triggerVariable.Description != triggerVariableName)
                        triggerVariable.SetDescription(description);
                }
            }
            else if (paramset.Contains(triggerId))  // RisingEdge changed, remove Parameter
            {
                // The trigger type is no longer a rising edge, so an existing trigger is removed
                // together with its mappings.
                paramset.RemoveParameter(triggerId);
            }
        }

        /// <summary>
        /// Creates one parameter per address for the read range and the write range, "std:BIT" in
        /// bit mode and a register-bits type otherwise. It creates, retypes or renames parameters
        /// but never removes addresses outside the current ranges.
        /// </summary>
        void UpdateIOParameters(IParameterSet2 paramset, ModbusChannelItem item, PresetFactory presetFactory)
        {            
            IStringTable stringTable = paramset.StringTable;
            IStringRef stName = stringTable.CreateStringRef("", "", item.stName);
            IParameter5 param = null;
            bool isBitMapping = ChannelDataBase.IsBitMapping(item.usFunctionCode);
            var idInfo = new ParamIDInfo(item.uiParamID);
            uint channelNr = idInfo.ChannelNumber;

            if (item.IsReadAccess)
            {
                // The loop runs over usReadLength addresses from usReadOffset; addresses past
                // 65535 are skipped, so the ushort cast below never wraps.
                for (ushort i = 0; i < item.usReadLength; i++)
                {
                    int currOffset = item.usReadOffset + i;
                    if (currOffset <= 65535)
                    {
                        string text = presetFactory.CreateIODescription(item.usFunctionCode, currOffset, AccessType.READ);
                        IStringRef description = stringTable.CreateStringRef("", "", text);
                        ushort readAddress = (ushort)(item.usReadOffset + i);
                        long id = idInfo.CreateReadID(item.usFunctionCode, readAddress);
    
                        param = paramset.GetParameter(id) as IParameter5;
                        
                        // A parameter with the wrong base type for the current mode, such as a
                        // leftover register parameter after switching to a coil code, is removed
                        // so it can be recreated with the right type.
                        if (CheckParameterType(isBitMapping, param))
                        {
                            paramset.RemoveParameter(id);
                            param = null;
                        }
                        // Only new parameters get a description; an existing parameter of the
                        // right type keeps its description and only has its name updated.
                        if (param == null)
                        {
                            if (isBitMapping)
                                param = (IParameter5)paramset.AddParameter(id, stName, description, AccessRight.User, AccessRight.User, ChannelType.READ, "std:BIT", null);
                            else
                                param = (IParameter5)paramset.AddParameter(id, stName, description, AccessRight.User, AccessRight.User, ChannelType.READ, ModbusConstants.PARAM_TYPE_LOCAL_REGISTERBITS, null);
                        }
                        else if (param.VisibleName != item.stName)
                            (param as IParameter3).SetName(stName);
                    }
                }
            
            }

            if (item.IsWriteAccess)
            {
                // Write addresses follow the same create, retype and rename steps as the read
                // addresses above.
                for (ushort i = 0; i < item.usWriteLength; i++)
                {
                    int currOffset = item.usWriteOffset + i;
                    if (currOffset <= 65535)
                    {
                        string text = presetFactory.CreateIODescription(item.usFunctionCode, currOffset, AccessType.WRITE);
                        IStringRef description = stringTable.CreateStringRef("", "", text);
                        ushort writeAddress = (ushort)(item.usWriteOffset + i);
                        long id = idInfo.CreateWriteID(item.usFunctionCode, writeAddress);
    
                        param = paramset.GetParameter(id) as IParameter5;
                        
                        if (CheckParameterType(isBitMapping, param))
                        {
                            paramset.RemoveParameter(id);
                            param = null;
                        }
                        if (param == null)
                        {
                            if (isBitMapping)
                                param = (IParameter5)paramset.AddParameter(id, stName, description, AccessRight.User, AccessRight.User, ChannelType.WRITE, "std:BIT", null);
                            else
                                param = (IParameter5)paramset.AddParameter(id, stName, description, AccessRight.User, AccessRight.User, ChannelType.WRITE, ModbusConstants.PARAM_TYPE_LOCAL_REGISTERBITS, null);
                        }
                        else if (param.VisibleName != item.stName)
                            (param as IParameter3).SetName(stName);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only for an existing parameter whose base type does not fit the mode: "BIT"
        /// is expected in bit mode and "WORD" otherwise. A null parameter returns false and the
        /// caller creates it.
        /// </summary>
        bool CheckParameterType(bool isBitMapping, IParameter param)
        {
            return param != null &&
                   ((isBitMapping && param.BaseType != "BIT") ||
                    (!isBitMapping && param.BaseType != "WORD"));
        }

        #endregion

		#region SlaveInitValues

		/// <summary>
		/// Gets the connector again from the editor frame by its id and saves the init values into
		/// it. A null result does nothing, and any exception during saving is shown as an
		/// information message and swallowed.
		/// </summary>
		public void SaveSlaveInitValues(IConnectorEditorFrame connframe, IConnector conn, List<ModbusInitItem> items)
		{
            var conv = APEnvironment.LanguageModelMgr.GetConverterToIEC(true, true);
			conn = connframe.GetConnector(conn.ConnectorId, true);
			if (conn != null)
			{
				try
				{
					SaveSlaveInitValues(conn, items);
				}
				catch { APEnvironment.MessageService.Information(strings.ErrorSavingParameters+" (Slave Init Values)", "ErrorSavingParameters"); }
			}
		}

        /// <summary>
        /// Replaces the whole init value list: the old run of consecutive parameters is removed,
        /// then the items are written back at consecutive ids in list order.
        /// </summary>
        internal void SaveSlaveInitValues(IConnector con, List<ModbusInitItem> items)
        {
            IParameterSet2 paramset = (IParameterSet2)con.HostParameterSet;
            long id = ModbusConstants.PARAM_ID_DEFAULTVALUES;
            // Removal stops at the first missing id or when the id reaches 8100, whichever comes
            // first; an empty items list leaves no init values at all.
            while(paramset.Contains(id))
            {
                paramset.RemoveParameter(id);
                id++;
				if (id >= 8100)
					break;
            }
            
            // Ids are base + index with no gaps, which LoadSlaveInitValues needs because it stops
            // at the first missing id.
            int index = 0;
            foreach (ModbusInitItem item in items)
            {
                var param = (IParameter2)paramset.AddParameter(ModbusConstants.PARAM_ID_DEFAULTVALUES + index,
                                        item.stName, AccessRight.User, AccessRight.User, ChannelType.NONE,
                                        "localTypes:CHANNEL_INIT");
                param.UserComment = item.stComment;
                // Each item is stored as a "localTypes:CHANNEL_INIT" struct. usLength is written
                // to the "WriteLength" field, which LoadSlaveInitValues reads back into usLength.
                var stParam = new StructParameter() { Parameter = param };
                stParam.Write("FunctionCode", item.usFunctionCode);
                stParam.Write("WriteOffset", item.usWriteOffset);
                stParam.Write("WriteLength", item.usLength);
                stParam.Write("InitValue", item.usDefaultValue);
                
                index++;
            }
        }

        /// <summary>
        /// Reads the init values back from the run of consecutive parameters that
        /// SaveSlaveInitValues writes.
        /// </summary>
        public List<ModbusInitItem> LoadSlaveInitValues(IConnector conn)
        {
            // A null connector returns null, not an empty list, so callers must handle both.
            if (conn == null)
                return null;
            var items = new List<ModbusInitItem>();
            var conv = APEnvironment.LanguageModelMgr.GetConverterFromIEC();
            IParameterSet2 paramset = (IParameterSet2)conn.HostParameterSet;
            var adapter = new ParameterSetAdapter(conn.HostParameterSet as IParameterSet2);
            // Scanning stops at the first id that is not in the set, so init values stored after a
            // gap are not loaded.
            for(uint index = 0; paramset.Contains(ModbusConstants.PARAM_ID_DEFAULTVALUES + index); index++)
            {
                // A value that fails to load is reported as an error naming its parameter id and
                // skipped, and loading goes on with the next id.
                try
                {
                    long id = ModbusConstants.PARAM_ID_DEFAULTVALUES + index;
                    var stParam = adapter.ReadStruct(id);
                    if (stParam.Exists)
                    {
                        var item = new ModbusInitItem();
                        item.usFunctionCode = stParam.ReadNumber<ushort>(ModbusConstants.SUBPARAM_NAME_FUNCTIONCODE);
                        item.usWriteOffset = stParam.ReadNumber<ushort>(ModbusConstants.SUBPARAM_NAME_WRITE_OFFSET);
                        item.usLength = stParam.ReadNumber<ushort>(ModbusConstants.SUBPARAM_NAME_WRITE_LENGTH);
                        item.usDefaultValue = stParam.ReadNumber<ushort>("InitValue");
                        item.stName = stParam.Parameter.VisibleName;
                        item.stComment = stParam.Parameter.UserComment;
                        item.uiLine = index + 1;
                        items.Add(item);
                    }
                }
                catch { APEnvironment.MessageService.Error(strings.ErrorLoadingParameters+" (Slave Init Values #"+(ModbusConstants.PARAM_ID_DEFAULTVALUES+index).ToString()+")", "ErrorLoadingParameters"); }
            }
            return items;
        }

        #endregion
    }
}
