using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceEditorModbus.Forms;

namespace PELTELOR.ElreVia.DeviceEditorModbus.New
{
    /// <summary>
    /// Offers the presets of a Modbus slave: named offsets of its coils, discrete inputs, input
    /// registers and holding registers. They are picked as channel or init value offsets and name
    /// the IO parameters of a channel.
    /// The presets come from the custom item "ModbusPresets" of the connector (one list per data
    /// area). A connector without that item is a legacy preset definition: the presets are the
    /// slave parameters read by ModbusHelper.LoadSlavePresets, each with an offset, a text, an
    /// access type and a function code.
    /// </summary>
    public class PresetFactory
    {
        /// <summary>
        /// String table namespace of the localized preset texts (the LangRef of a preset).
        /// </summary>
        private const string LANGREF_NAMESPACE = "local";

        /// <summary>
        /// Offset format used when no preset matches, and the numeric prefix of a preset when the
        /// presets ask for one without giving a format. For example 16 gives "0x0010".
        /// </summary>
        private const string DEFAULT_OFFSET_FORMAT = "0x{0:X4}";

        private readonly bool bUseExtendedFunctionSet;

        /// <summary>Presets of the custom item; null for a legacy preset definition</summary>
        private readonly ModbusPresets presets;

        /// <summary>Legacy presets as loaded from the slave parameters; empty otherwise</summary>
        private readonly List<ModbusSlavePreset> legacyPresets = new List<ModbusSlavePreset>();

        /// <summary>
        /// One Preset per entry of legacyPresets, at the same index, so legacy presets are handed
        /// out as Preset like the others.
        /// </summary>
        private readonly List<Preset> legacyPresetItems = new List<Preset>();

        private PresetFactory(bool useExtendedFunctionSet, ModbusPresets presets, List<ModbusSlavePreset> legacyPresets)
        {
            this.bUseExtendedFunctionSet = useExtendedFunctionSet;
            this.presets = presets;
            if (legacyPresets != null)
            {
                foreach (ModbusSlavePreset legacyPreset in legacyPresets)
                {
                    Preset preset = new Preset();
                    preset.Offset = legacyPreset.usRegisterOffset;
                    preset.Value = legacyPreset.stDescription;
                    this.legacyPresets.Add(legacyPreset);
                    this.legacyPresetItems.Add(preset);
                }
            }
        }

        /// <summary>
        /// Creates the factory for the presets of a connector.
        /// </summary>
        /// <param name="con">The slave connector</param>
        /// <param name="useExtendedFunctionSet">
        /// true if the slave supports the extended function set; only then the function code of a
        /// legacy preset selects its data area, otherwise every legacy preset is a holding register.
        /// </param>
        public static PresetFactory Create(IConnector con, bool useExtendedFunctionSet)
        {
            ModbusPresets presets = null;
            List<ModbusSlavePreset> legacyPresets = null;
            if (con != null)
            {
                // The custom item wins; the legacy parameters are read only when it is missing.
                presets = new ModbusPresetData().Load(con);
                if (presets == null)
                {
                    legacyPresets = new ModbusHelper().LoadSlavePresets(con);
                }
            }
            return new PresetFactory(useExtendedFunctionSet, presets, legacyPresets);
        }

        /// <summary>
        /// true if the presets are defined by the legacy slave parameters, false if they come
        /// from the custom item "ModbusPresets".
        /// </summary>
        public bool LegacyPresetDefinition
        {
            get { return this.presets == null; }
        }

        /// <summary>
        /// The legacy presets in the order of their parameters; empty unless
        /// LegacyPresetDefinition is true.
        /// </summary>
        public List<ModbusSlavePreset> LegacyPresets
        {
            get { return this.legacyPresets; }
        }

        /// <summary>
        /// Returns the presets that a function code reaches in one direction. The list is empty
        /// if the function code has no access in that direction; for example holding register
        /// presets are returned for ReadHoldingRegisters with READ, and for WriteSingleRegister,
        /// WriteMultipleRegisters or ReadWriteMultipleRegisters with WRITE.
        /// </summary>
        /// <param name="functionCode">The function code of the channel or init value</param>
        /// <param name="accessType">READ or WRITE</param>
        public List<Preset> GetPresets(MBFunctionCode functionCode, AccessType accessType)
        {
            List<Preset> result = new List<Preset>();
            if (!HasAccess(functionCode, accessType))
            {
                return result;
            }

            MBFunctionCode area = GetDataArea((ushort)functionCode);
            if (this.LegacyPresetDefinition)
            {
                for (int i = 0; i < this.legacyPresets.Count; i++)
                {
                    ModbusSlavePreset legacyPreset = this.legacyPresets[i];
                    // A READWRITE preset serves both directions.
                    if (legacyPreset.accessType != AccessType.READWRITE && legacyPreset.accessType != accessType)
                    {
                        continue;
                    }
                    if (GetLegacyDataArea(legacyPreset) != area)
                    {
                        continue;
                    }
                    result.Add(this.legacyPresetItems[i]);
                }
            }
            else
            {
                List<Preset> list = null;
                switch (area)
                {
                    case MBFunctionCode.ReadCoils:
                        list = this.presets.CoilPresets;
                        break;
                    case MBFunctionCode.ReadDiscreteInputs:
                        list = this.presets.DiscreteInputPresets;
                        break;
                    case MBFunctionCode.ReadInputRegisters:
                        list = this.presets.InputRegisterPresets;
                        break;
                    default:
                        list = this.presets.HoldingRegisterPresets;
                        break;
                }
                if (list != null)
                {
                    result.AddRange(list);
                }
            }
            return result;
        }

        /// <summary>
        /// Text shown for a preset. A legacy preset shows the text of its parameter, for example
        /// "0x10 Speed". Otherwise it is the localized text of the preset, behind its offset when
        /// the presets ask for a numeric prefix.
        /// </summary>
        public string CreateDescription(Preset preset)
        {
            if (preset == null)
            {
                return String.Empty;
            }
            string text = preset.Value;
            if (text == null)
            {
                text = String.Empty;
            }
            if (this.LegacyPresetDefinition)
            {
                return text;
            }

            if (this.presets.StringTable != null && !String.IsNullOrEmpty(preset.LangRef))
            {
                string localized = this.presets.StringTable.ResolveString(LANGREF_NAMESPACE, preset.LangRef, text);
                if (!String.IsNullOrEmpty(localized))
                {
                    text = localized;
                }
            }

            if (this.presets.ShowNumericPrefix)
            {
                string prefix = FormatOffset(preset.Offset, this.presets.PrefixFormat);
                text = (text.Length > 0) ? prefix + " " + text : prefix;
            }
            return text;
        }

        /// <summary>
        /// Description of one IO element of a channel: the text of the preset at that offset, or
        /// the offset in hex when there is none, for example "0x0010".
        /// </summary>
        /// <param name="functionCode">The function code of the channel</param>
        /// <param name="offset">The offset of the element (register or bit)</param>
        /// <param name="accessType">READ for the input elements, WRITE for the output elements</param>
        public string CreateIODescription(ushort functionCode, int offset, AccessType accessType)
        {
            foreach (Preset preset in GetPresets((MBFunctionCode)functionCode, accessType))
            {
                if (preset.Offset == offset)
                {
                    return CreateDescription(preset);
                }
            }
            return String.Format(DEFAULT_OFFSET_FORMAT, offset);
        }

        /// <summary>
        /// true if the function code moves data in the given direction.
        /// </summary>
        private static bool HasAccess(MBFunctionCode functionCode, AccessType accessType)
        {
            bool bRead = FCAccess.CheckReadAccess(functionCode);
            bool bWrite = FCAccess.CheckWriteAccess(functionCode);
            switch (accessType)
            {
                case AccessType.READ:
                    return bRead;
                case AccessType.WRITE:
                    return bWrite;
                case AccessType.READWRITE:
                    return bRead && bWrite;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Data area of a legacy preset, see GetDataArea. Without the extended function set only
        /// holding registers exist, so the function code of the preset is not used.
        /// </summary>
        private MBFunctionCode GetLegacyDataArea(ModbusSlavePreset legacyPreset)
        {
            if (!this.bUseExtendedFunctionSet)
            {
                return MBFunctionCode.ReadHoldingRegisters;
            }
            return GetDataArea(legacyPreset.usFunctionCode);
        }

        /// <summary>
        /// Data area that a function code addresses, named by the read function code of that
        /// area: coils (1, 5, 15), discrete inputs (2), input registers (4) and holding registers
        /// (3, 6, 16, 23). Unknown codes count as holding registers, like code 03 elsewhere.
        /// </summary>
        private static MBFunctionCode GetDataArea(ushort functionCode)
        {
            switch ((MBFunctionCode)functionCode)
            {
                case MBFunctionCode.ReadCoils:
                case MBFunctionCode.WriteSingleCoil:
                case MBFunctionCode.WriteMultipleCoils:
                    return MBFunctionCode.ReadCoils;
                case MBFunctionCode.ReadDiscreteInputs:
                    return MBFunctionCode.ReadDiscreteInputs;
                case MBFunctionCode.ReadInputRegisters:
                    return MBFunctionCode.ReadInputRegisters;
                default:
                    return MBFunctionCode.ReadHoldingRegisters;
            }
        }

        /// <summary>
        /// Formats an offset with the prefix format of the presets. A format with braces is a
        /// composite format ("0x{0:X4}"), any other is a numeric format ("X4"); an empty or
        /// invalid format gives the default, for example "0x0010".
        /// </summary>
        private static string FormatOffset(ushort offset, string format)
        {
            if (!String.IsNullOrEmpty(format))
            {
                try
                {
                    if (format.Contains("{"))
                    {
                        return String.Format(format, offset);
                    }
                    return offset.ToString(format);
                }
                catch (FormatException)
                {
                }
            }
            return String.Format(DEFAULT_OFFSET_FORMAT, offset);
        }
    }
}
