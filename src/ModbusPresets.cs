/*
 * Holds Modbus preset lists for coils, discrete inputs, input registers and holding registers,
 * plus two display options, in a shape XmlSerializer can read and write. The two options map to
 * XML attributes, and the four public list properties become child elements by default. The string
 * table is excluded from the XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    public class ModbusPresets
    {
        public ModbusPresets()
        {
        }

        [XmlAttribute("showNumericPrefix")]
        public bool ShowNumericPrefix
        {
            get { return showNumericPrefix; }
            set { showNumericPrefix = value; }
        }

        /// <summary>
        /// Defaults to false, so XML without the attribute leaves the numeric prefix hidden after
        /// deserialization.
        /// </summary>
        private bool showNumericPrefix = false;

        [XmlAttribute("prefixFormat")]
        public string PrefixFormat
        {
            get { return this.prefixFormat; }
            set { this.prefixFormat = value; }
        }

        /// <summary>
        /// Starts as an empty string rather than null, so readers can use it without a null check
        /// when the attribute is absent.
        /// </summary>
        private string prefixFormat = string.Empty;


        public List<Preset> CoilPresets
        {
            get { return this.coilPresets; }
            set { this.coilPresets = value; }
        }

        /// <summary>
        /// Each preset list starts empty, so it can be iterated without a null check unless a
        /// setter assigns null.
        /// </summary>
        private List<Preset> coilPresets = new List<Preset>();

        public List<Preset> DiscreteInputPresets
        {
            get { return this.discreteInputPresets; }
            set { this.discreteInputPresets = value; }
        }

        private List<Preset> discreteInputPresets = new List<Preset>();

        public List<Preset> InputRegisterPresets
        {
            get { return this.inputRegisterPresets; }
            set { this.inputRegisterPresets = value; }
        }

        private List<Preset> inputRegisterPresets = new List<Preset>();

        public List<Preset> HoldingRegisterPresets
        {
            get { return this.holdingRegisterPresets; }
            set { this.holdingRegisterPresets = value; }
        }

        private List<Preset> holdingRegisterPresets = new List<Preset>();

        /// <summary>
        /// Kept out of the XML, so a deserialized instance has a null string table until code
        /// assigns one.
        /// </summary>
        [XmlIgnore]
        public IStringTable3 StringTable
        {
            get { return this.stringTable; }
            set { this.stringTable = value; }
        }

        private IStringTable3 stringTable;
    }
}
