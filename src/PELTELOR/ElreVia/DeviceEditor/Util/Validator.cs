using System;

namespace PELTELOR.ElreVia.DeviceEditor.Util
{
    /// <summary>
    /// Checks of texts entered in the editor.
    /// </summary>
    public static class Validator
    {
        /// <summary>
        /// True when every character is printable ASCII (space to '~'); message is empty then,
        /// otherwise it names the first other character. Null counts as valid.
        /// </summary>
        public static bool CheckASCII(string text, out string message)
        {
            message = String.Empty;
            if (text == null)
                return true;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c < ' ' || c > '~')
                {
                    message = String.Format("Character U+{0:X4} at position {1} is not printable ASCII.", (int)c, i + 1);
                    return false;
                }
            }
            return true;
        }
    }
}
