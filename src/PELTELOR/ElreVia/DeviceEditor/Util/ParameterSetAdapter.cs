using PELTELOR.ElreVia.DeviceObject;
using System;
using System.Linq;

namespace PELTELOR.ElreVia.DeviceEditor.Util
{
    /// <summary>
    /// Typed access to the parameters of a parameter set by ID. A missing parameter reads as
    /// default; ReadBool tells through Exists whether the parameter was there.
    /// </summary>
    public class ParameterSetAdapter
    {
        private readonly IParameterSet2 _paramSet;

        public ParameterSetAdapter(IParameterSet2 paramSet)
        {
            _paramSet = paramSet;
        }

        /// <summary>
        /// A boolean parameter value that also tells whether the parameter exists; it converts to
        /// its value.
        /// </summary>
        public struct BoolValue
        {
            public BoolValue(bool exists, bool value)
            {
                Exists = exists;
                Value = value;
            }

            public bool Exists { get; private set; }

            public bool Value { get; private set; }

            public static implicit operator bool(BoolValue b)
            {
                return b.Value;
            }
        }

        /// <summary>
        /// The enumeration a parameter's type defines: its names and values.
        /// </summary>
        public class Enumeration<T>
        {
            public Enumeration(ExtEnumerationValue<T>[] enumValues)
            {
                EnumValues = enumValues;
            }

            public ExtEnumerationValue<T>[] EnumValues { get; private set; }
        }

        public T ReadNumber<T>(long id) where T : IConvertible
        {
            IParameter param = GetParameter(id);
            return param == null ? default(T) : ReadNumber<T>(param);
        }

        public BoolValue ReadBool(long id)
        {
            IParameter param = GetParameter(id);
            return param == null ? new BoolValue(false, false) : ReadBool(param);
        }

        public StructParameter ReadStruct(long id)
        {
            return new StructParameter() { Parameter = GetParameter(id) };
        }

        /// <summary>
        /// The parameter's enumeration values; an empty list when the parameter does not exist or
        /// its type is no enumeration.
        /// </summary>
        public Enumeration<T> ReadEnumeration<T>(long id) where T : IConvertible
        {
            IDataElement2 param = GetParameter(id) as IDataElement2;
            if (param == null)
                return new Enumeration<T>(new ExtEnumerationValue<T>[0]);
            return new Enumeration<T>(TypeRegistry.GetEnumValues(param.Type)
                .Select(v => new ExtEnumerationValue<T>(v.Key, ParseNumber<T>(v.Value)))
                .ToArray());
        }

        /// <summary>
        /// Writes a value as IEC text: a bool as TRUE/FALSE, a number in decimal. A missing
        /// parameter is left missing.
        /// </summary>
        public void Write(long id, object value)
        {
            IParameter param = GetParameter(id);
            if (param != null)
                param.Value = ToIec(value);
        }

        private IParameter GetParameter(long id)
        {
            return _paramSet != null && _paramSet.Contains(id) ? _paramSet.GetParameter(id) : null;
        }

        internal static T ReadNumber<T>(IDataElement element) where T : IConvertible
        {
            return ParseNumber<T>(element.Value);
        }

        internal static BoolValue ReadBool(IDataElement element)
        {
            string text = (element.Value ?? string.Empty).Trim();
            long number;
            bool value = string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase)
                || (ConvertIEC.TryParseNumeric(text, out number) && number != 0);
            return new BoolValue(true, value);
        }

        internal static T ParseNumber<T>(string text) where T : IConvertible
        {
            T value;
            if (ConvertIEC.TryParseNumeric(text, out value))
                return value;
            if (string.Equals((text ?? string.Empty).Trim(), "TRUE", StringComparison.OrdinalIgnoreCase))
                return (T)Convert.ChangeType(1, typeof(T));
            return default(T);
        }

        internal static string ToIec(object value)
        {
            if (value is bool)
                return (bool)value ? "TRUE" : "FALSE";
            if (value is string)
                return (string)value;
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
