using PELTELOR.ElreVia.DeviceObject;
using System;

namespace PELTELOR.ElreVia.DeviceEditor.Util
{
    /// <summary>
    /// Reads and writes the members of a struct parameter by name. Exists is false when there is
    /// no parameter; a missing member reads as default.
    /// </summary>
    public class StructParameter
    {
        public IParameter Parameter { get; set; }

        public bool Exists
        {
            get { return Parameter != null; }
        }

        public T ReadNumber<T>(string member) where T : IConvertible
        {
            IDataElement element = GetMember(member);
            return element == null ? default(T) : ParameterSetAdapter.ReadNumber<T>(element);
        }

        public ParameterSetAdapter.BoolValue ReadBool(string member)
        {
            IDataElement element = GetMember(member);
            return element == null ? new ParameterSetAdapter.BoolValue(false, false) : ParameterSetAdapter.ReadBool(element);
        }

        /// <summary>
        /// A STRING member's text without its quotes; null when the member is missing.
        /// </summary>
        public string ReadString(string member)
        {
            IDataElement element = GetMember(member);
            if (element == null)
                return null;
            string text = element.Value ?? string.Empty;
            if (text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'')
                text = text.Substring(1, text.Length - 2);
            return text;
        }

        public void Write(string member, object value)
        {
            IDataElement element = GetMember(member);
            if (element == null)
                throw new ArgumentException("No member " + member);
            element.Value = ParameterSetAdapter.ToIec(value);
        }

        private IDataElement GetMember(string member)
        {
            if (Parameter == null || !Parameter.HasSubElements || !Parameter.SubElements.Contains(member))
                return null;
            return Parameter.SubElements[member];
        }
    }
}
