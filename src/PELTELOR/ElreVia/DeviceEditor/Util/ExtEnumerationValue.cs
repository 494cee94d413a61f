namespace PELTELOR.ElreVia.DeviceEditor.Util
{
    /// <summary>
    /// One entry of a parameter's enumeration: the text shown and the value stored. Properties,
    /// so a combo box can bind them through DisplayMember and ValueMember.
    /// </summary>
    public class ExtEnumerationValue<T>
    {
        public ExtEnumerationValue(string visibleName, T value)
        {
            VisibleName = visibleName;
            Value = value;
        }

        public string VisibleName { get; private set; }

        public T Value { get; private set; }
    }
}
