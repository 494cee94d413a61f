// Stand-in for the IDE's API: parameters, data elements, IO mappings and string tables of a device.
// Data types come from TypeRegistry (std: types, arrays, and the local structs of the project file).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PELTELOR.ElreVia.DeviceObject
{
    [Flags]
    public enum AccessRight
    {
        NoAccess = 0,
        Read = 1,
        Write = 2,
        ReadWrite = Read | Write,
        User = ReadWrite | 4
    }

    /// <summary>Direction of an IO parameter. READ/WRITE and NONE are the same values as Input/Output and None.</summary>
    public enum ChannelType
    {
        None = 0,
        NONE = None,
        Input = 1,
        READ = Input,
        Output = 2,
        WRITE = Output,
        Variable = 3
    }

    public interface IStringRef
    {
        string Namespace { get; }
        string Identifier { get; }
        string Default { get; }
    }

    public interface IStringTable
    {
        IStringRef CreateStringRef(string stNamespace, string stIdentifier, string stDefault);
    }

    public interface IStringTable3 : IStringTable
    {
        string ResolveString(string stNamespace, string stIdentifier, string stDefault);
    }

    public class StringRef : IStringRef
    {
        public StringRef(string ns, string id, string def)
        {
            this.Namespace = ns;
            this.Identifier = id;
            this.Default = def;
        }

        public string Namespace { get; private set; }
        public string Identifier { get; private set; }
        public string Default { get; private set; }

        public override string ToString()
        {
            return this.Default;
        }
    }

    /// <summary>Texts of a device by namespace and identifier; the sample devices carry no translations, so a text resolves to its default.</summary>
    public class StringTable : IStringTable3
    {
        public IStringRef CreateStringRef(string stNamespace, string stIdentifier, string stDefault)
        {
            return new StringRef(stNamespace, stIdentifier, stDefault);
        }

        public string ResolveString(string stNamespace, string stIdentifier, string stDefault)
        {
            return stDefault;
        }
    }

    public interface IVariableMapping
    {
        string Variable { get; }
        bool CreateVariable { get; }
    }

    public interface IVariableMappingCollection : IEnumerable
    {
        int Count { get; }
        IVariableMapping this[int index] { get; }
        IVariableMapping AddMapping(string variable, bool createVariable);
        void RemoveAt(int index);
    }

    public interface IIoMapping
    {
        bool AutomaticIecAddress { get; set; }
        string IecAddress { get; set; }
        IVariableMappingCollection VariableMappings { get; }
    }

    public class VariableMapping : IVariableMapping
    {
        public VariableMapping(string variable, bool createVariable)
        {
            this.Variable = variable;
            this.CreateVariable = createVariable;
        }

        public string Variable { get; private set; }
        public bool CreateVariable { get; private set; }
    }

    public class IoMapping : IIoMapping, IVariableMappingCollection
    {
        private readonly List<IVariableMapping> _mappings = new List<IVariableMapping>();

        public IoMapping()
        {
            this.AutomaticIecAddress = true;
            this.IecAddress = string.Empty;
        }

        public bool AutomaticIecAddress { get; set; }
        public string IecAddress { get; set; }

        public IVariableMappingCollection VariableMappings
        {
            get { return this; }
        }

        int IVariableMappingCollection.Count
        {
            get { return _mappings.Count; }
        }

        IVariableMapping IVariableMappingCollection.this[int index]
        {
            get { return _mappings[index]; }
        }

        public IVariableMapping AddMapping(string variable, bool createVariable)
        {
            VariableMapping m = new VariableMapping(variable, createVariable);
            _mappings.Add(m);
            return m;
        }

        public void RemoveAt(int index)
        {
            _mappings.RemoveAt(index);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _mappings.GetEnumerator();
        }

        internal IoMapping Clone()
        {
            IoMapping c = new IoMapping();
            c.AutomaticIecAddress = this.AutomaticIecAddress;
            c.IecAddress = this.IecAddress;
            c._mappings.AddRange(_mappings);
            return c;
        }
    }

    public interface IDataElementCollection : IEnumerable
    {
        int Count { get; }
        IDataElement this[int index] { get; }
        IDataElement this[string identifier] { get; }
        bool Contains(string identifier);
    }

    public interface IDataElement
    {
        string Identifier { get; }
        string VisibleName { get; }
        string Description { get; }
        string Value { get; set; }
        string BaseType { get; }
        bool HasSubElements { get; }
        IDataElementCollection SubElements { get; }
        IIoMapping IoMapping { get; }
    }

    public interface IDataElement2 : IDataElement
    {
        string Type { get; }
        string DefaultValue { get; }
    }

    public interface IDataElement4 : IDataElement2
    {
        void SetName(IStringRef name);
        void SetDescription(IStringRef description);
    }

    public interface IDataElement6 : IDataElement4
    {
        AccessRight GetAccessRight(bool bOnline);
    }

    public interface IDataElement8 : IDataElement6
    {
        void SetAccessRight(bool bOnline, AccessRight access);
    }

    /// <summary>One value of a parameter: a simple value, a struct (members by name) or an array (elements by index).</summary>
    public class DataElement : IDataElement8, IDataElementCollection
    {
        protected readonly List<DataElement> _subElements = new List<DataElement>();
        private string _value;
        private IStringRef _name;
        private IStringRef _description;
        private AccessRight _offlineAccess;
        private AccessRight _onlineAccess;
        private IoMapping _ioMapping = new IoMapping();

        public DataElement(string identifier, string type, IStringRef name, IStringRef description, AccessRight online, AccessRight offline)
        {
            this.Identifier = identifier;
            this.Type = type;
            _name = name;
            _description = description;
            _onlineAccess = online;
            _offlineAccess = offline;
            foreach (KeyValuePair<string, string> member in TypeRegistry.GetMembers(type))
                _subElements.Add(new DataElement(member.Key, member.Value, new StringRef("", "", member.Key), null, online, offline) { Owner = this });
            _value = TypeRegistry.GetDefaultValue(type);
        }

        /// <summary>The element one level up; null on a parameter.</summary>
        public DataElement Owner { get; internal set; }

        public string Identifier { get; private set; }
        public string Type { get; private set; }

        public string DefaultValue
        {
            get { return TypeRegistry.GetDefaultValue(this.Type); }
        }

        public string VisibleName
        {
            get { return _name == null ? this.Identifier : _name.Default; }
        }

        public string Description
        {
            get { return _description == null ? string.Empty : _description.Default; }
        }

        /// <summary>A simple value as IEC text; a struct or array as its members' values in brackets.</summary>
        public string Value
        {
            get
            {
                if (_subElements.Count == 0 || TypeRegistry.IsBitfield(this.Type))
                    return _value;
                return "[" + string.Join(", ", _subElements.Select(s => s.Identifier + ":=" + s.Value)) + "]";
            }
            set
            {
                if (_subElements.Count == 0 || TypeRegistry.IsBitfield(this.Type))
                    _value = value;
                else
                    throw new InvalidOperationException("The value of a structured element is set through its sub-elements.");
            }
        }

        public string BaseType
        {
            get { return TypeRegistry.GetBaseType(this.Type); }
        }

        public bool HasSubElements
        {
            get { return _subElements.Count > 0; }
        }

        public IDataElementCollection SubElements
        {
            get { return this; }
        }

        public IIoMapping IoMapping
        {
            get { return _ioMapping; }
        }

        public void SetName(IStringRef name)
        {
            _name = name;
        }

        public void SetDescription(IStringRef description)
        {
            _description = description;
        }

        public AccessRight GetAccessRight(bool bOnline)
        {
            return bOnline ? _onlineAccess : _offlineAccess;
        }

        public void SetAccessRight(bool bOnline, AccessRight access)
        {
            if (bOnline)
                _onlineAccess = access;
            else
                _offlineAccess = access;
        }

        int IDataElementCollection.Count
        {
            get { return _subElements.Count; }
        }

        IDataElement IDataElementCollection.this[int index]
        {
            get { return _subElements[index]; }
        }

        IDataElement IDataElementCollection.this[string identifier]
        {
            get
            {
                DataElement e = _subElements.FirstOrDefault(s => s.Identifier == identifier);
                if (e == null)
                    throw new ArgumentException("No sub-element " + identifier + " in " + this.Identifier);
                return e;
            }
        }

        bool IDataElementCollection.Contains(string identifier)
        {
            return _subElements.Any(s => s.Identifier == identifier);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _subElements.GetEnumerator();
        }

        protected void CopyTo(DataElement c)
        {
            c._value = _value;
            c._name = _name;
            c._description = _description;
            c._onlineAccess = _onlineAccess;
            c._offlineAccess = _offlineAccess;
            c._ioMapping = _ioMapping.Clone();
            c._subElements.Clear();
            foreach (DataElement s in _subElements)
            {
                DataElement sc = s.CloneElement();
                sc.Owner = c;
                c._subElements.Add(sc);
            }
        }

        internal virtual DataElement CloneElement()
        {
            DataElement c = new DataElement(this.Identifier, this.Type, _name, _description, _onlineAccess, _offlineAccess);
            this.CopyTo(c);
            return c;
        }
    }

    public interface IParameter : IDataElement
    {
        long Id { get; }
        ChannelType ChannelType { get; }
        string UserComment { get; set; }
        AccessRight GetAccessRight(bool bOnline);
    }

    public interface IParameter2 : IParameter
    {
        void SetParameterId(long id);
    }

    public interface IParameter3 : IParameter2
    {
        void SetName(IStringRef name);
    }

    public interface IParameter5 : IParameter3, IDataElement8
    {
        new AccessRight GetAccessRight(bool bOnline);
        new void SetName(IStringRef name);
    }

    public interface IParameter21 : IParameter5
    {
    }

    public class Parameter : DataElement, IParameter21
    {
        public Parameter(long id, string identifier, string type, IStringRef name, IStringRef description, AccessRight online, AccessRight offline, ChannelType channelType)
            : base(identifier, type, name, description, online, offline)
        {
            this.Id = id;
            this.ChannelType = channelType;
            this.UserComment = string.Empty;
        }

        public long Id { get; private set; }
        public ChannelType ChannelType { get; private set; }
        public string UserComment { get; set; }

        /// <summary>The set that holds the parameter, so a new ID stays unique there.</summary>
        internal ParameterSet Set { get; set; }

        public void SetParameterId(long id)
        {
            if (this.Set != null && this.Set.Contains(id))
                throw new ArgumentException("Parameter ID " + id + " is already used");
            this.Id = id;
        }

        internal override DataElement CloneElement()
        {
            Parameter c = new Parameter(this.Id, this.Identifier, this.Type, null, null, AccessRight.NoAccess, AccessRight.NoAccess, this.ChannelType);
            this.CopyTo(c);
            c.UserComment = this.UserComment;
            return c;
        }
    }

    public interface IParameterSet : IEnumerable
    {
        int Count { get; }
        bool Contains(long id);
        IParameter GetParameter(long id);
        void RemoveParameter(long id);
        IParameter AddParameter(long id, string name, AccessRight online, AccessRight offline, ChannelType channelType, string type);
    }

    public interface IParameterSet2 : IParameterSet
    {
        IStringTable StringTable { get; }
        IParameter5 AddParameter(long id, IStringRef name, IStringRef description, AccessRight online, AccessRight offline, ChannelType channelType, string type, string defaultValue);
    }

    public class ParameterSet : IParameterSet2
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();

        public ParameterSet(StringTable stringTable)
        {
            this.Table = stringTable;
        }

        public StringTable Table { get; internal set; }

        public IStringTable StringTable
        {
            get { return this.Table; }
        }

        public int Count
        {
            get { return _parameters.Count; }
        }

        public IEnumerable<Parameter> Parameters
        {
            get { return _parameters; }
        }

        public bool Contains(long id)
        {
            return _parameters.Any(p => p.Id == id);
        }

        public IParameter GetParameter(long id)
        {
            return _parameters.FirstOrDefault(p => p.Id == id);
        }

        public void RemoveParameter(long id)
        {
            _parameters.RemoveAll(p => p.Id == id);
        }

        public IParameter AddParameter(long id, string name, AccessRight online, AccessRight offline, ChannelType channelType, string type)
        {
            return this.Add(new Parameter(id, name, type, new StringRef("", "", name), null, online, offline, channelType));
        }

        public IParameter5 AddParameter(long id, IStringRef name, IStringRef description, AccessRight online, AccessRight offline, ChannelType channelType, string type, string defaultValue)
        {
            Parameter p = this.Add(new Parameter(id, name == null ? id.ToString(CultureInfo.InvariantCulture) : name.Default, type, name, description, online, offline, channelType));
            if (defaultValue != null)
                p.Value = defaultValue;
            return p;
        }

        public Parameter Add(Parameter p)
        {
            if (this.Contains(p.Id))
                throw new ArgumentException("Parameter ID " + p.Id + " is already used");
            p.Set = this;
            _parameters.Add(p);
            return p;
        }

        public IEnumerator GetEnumerator()
        {
            return _parameters.GetEnumerator();
        }

        internal ParameterSet Clone(StringTable table)
        {
            ParameterSet c = new ParameterSet(table);
            foreach (Parameter p in _parameters)
                c.Add((Parameter)p.CloneElement());
            return c;
        }
    }

    /// <summary>The data types parameters can have: std: types, std:ARRAY[a..b] OF T and the project's local types.</summary>
    public static class TypeRegistry
    {
        private static readonly Dictionary<string, List<KeyValuePair<string, string>>> s_structs = new Dictionary<string, List<KeyValuePair<string, string>>>();
        private static readonly Dictionary<string, string> s_baseTypes = new Dictionary<string, string>();
        private static readonly Dictionary<string, List<KeyValuePair<string, string>>> s_enums = new Dictionary<string, List<KeyValuePair<string, string>>>();
        static TypeRegistry()
        {
            // The IDE's BYTE and WORD IO values carry their bits as sub-elements, for bit-wise mapping.
            Define("std:BYTE", "std:BYTE", Enumerable.Range(0, 8).Select(i => new KeyValuePair<string, string>("Bit" + i, "std:BIT")));
            Define("std:WORD", "std:WORD", Enumerable.Range(0, 16).Select(i => new KeyValuePair<string, string>("Bit" + i, "std:BIT")));
        }

        private static readonly Regex s_array = new Regex(@"^(?:std:)?ARRAY\s*\[\s*(-?\d+)\s*\.\.\s*(-?\d+)\s*\]\s*OF\s+(.+)$", RegexOptions.IgnoreCase);

        /// <summary>Defines a local type: its members (name, type); a bitfield also names its base type.</summary>
        public static void Define(string name, string baseType, IEnumerable<KeyValuePair<string, string>> members)
        {
            s_structs[name] = members.ToList();
            if (!string.IsNullOrEmpty(baseType))
                s_baseTypes[name] = baseType;
        }

        /// <summary>Defines a local enumeration: its values (visible name, IEC value) over a base type.</summary>
        public static void DefineEnum(string name, string baseType, IEnumerable<KeyValuePair<string, string>> values)
        {
            s_enums[name] = values.ToList();
            s_baseTypes[name] = baseType;
        }

        public static IEnumerable<KeyValuePair<string, string>> GetEnumValues(string type)
        {
            List<KeyValuePair<string, string>> values;
            return type != null && s_enums.TryGetValue(type, out values) ? values : Enumerable.Empty<KeyValuePair<string, string>>();
        }

        public static IEnumerable<KeyValuePair<string, string>> GetMembers(string type)
        {
            if (type == null)
                return Enumerable.Empty<KeyValuePair<string, string>>();
            Match m = s_array.Match(type.Trim());
            if (m.Success)
            {
                int lo = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                int hi = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                string element = m.Groups[3].Value.Trim();
                if (!element.Contains(":"))
                    element = "std:" + element;
                return Enumerable.Range(lo, hi - lo + 1).Select(i => new KeyValuePair<string, string>("[" + i + "]", element)).ToList();
            }
            List<KeyValuePair<string, string>> members;
            return s_structs.TryGetValue(type, out members) ? members : Enumerable.Empty<KeyValuePair<string, string>>();
        }

        /// <summary>A type whose members are the bits of a simple base type (a value of its own).</summary>
        public static bool IsBitfield(string type)
        {
            return type != null && s_structs.ContainsKey(type) && s_baseTypes.ContainsKey(type);
        }

        /// <summary>"std:WORD" gives WORD; an array gives ARRAY; a local bitfield its base type; a struct its own name.</summary>
        public static string GetBaseType(string type)
        {
            if (type == null)
                return string.Empty;
            if (s_array.IsMatch(type.Trim()))
                return "ARRAY";
            string baseType;
            if (s_baseTypes.TryGetValue(type, out baseType) && baseType != type)
                return GetBaseType(baseType);
            int colon = type.IndexOf(':');
            return colon >= 0 ? type.Substring(colon + 1) : type;
        }

        public static string GetDefaultValue(string type)
        {
            switch (GetBaseType(type))
            {
                case "BOOL":
                case "BIT":
                    return "FALSE";
                case "STRING":
                    return "''";
                default:
                    return "0";
            }
        }
    }
}
