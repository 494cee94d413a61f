/*
 * Parses an IEC integer literal into any numeric type T in three stages. TryParseLiteral trims the
 * text and strips an optional type prefix, then either a base prefix or a sign. TryParseDigits
 * then builds an unsigned 64-bit magnitude, keeping the sign apart. The range of the type prefix,
 * taken from TryGetRange, is checked first, and TryConvert then narrows the signed value to T. The
 * overflow flag separates a well-formed literal that does not fit from text that is no literal at
 * all, which returns false with overflow still false.
 */
using System;
using System.Globalization;

namespace PELTELOR.ElreVia.DeviceEditor.Util
{
    /// <summary>
    /// Reads IEC 61131-3 integer literals: decimal (17, -5, 1_000), based (2#1_0001, 8#21,
    /// 16#11), each optionally typed (UINT#17, WORD#16#11).
    /// </summary>
    public static class ConvertIEC
    {
        /// <summary>
        /// False when the text is no integer literal or its value does not fit T.
        /// </summary>
        public static bool TryParseNumeric<T>(string text, out T value) where T : IConvertible
        {
            bool overflow;
            // The overflow result is dropped, so callers of this overload see only success or
            // failure.
            return TryParseNumeric(text, out value, out overflow);
        }

        /// <summary>
        /// Like TryParseNumeric(text, out value), and sets overflow when the text is an integer
        /// literal whose value does not fit T or its type prefix. On false, value is default(T).
        /// </summary>
        public static bool TryParseNumeric<T>(string text, out T value, out bool overflow) where T : IConvertible
        {
            value = default(T);
            overflow = false;

            bool negative;
            ulong magnitude;
            string typeName;
            if (!TryParseLiteral(text, out typeName, out negative, out magnitude, out overflow))
                return false;

            // The prefix is checked before T, so "SINT#200" fails with overflow even when T is int
            // and could hold 200.
            if (typeName != null && !FitsType(typeName, negative, magnitude))
            {
                overflow = true;
                return false;
            }

            if (!TryConvert(negative, magnitude, out value))
            {
                overflow = true;
                return false;
            }
            return true;
        }

        static bool TryParseLiteral(string text, out string typeName, out bool negative, out ulong magnitude, out bool overflow)
        {
            typeName = null;
            negative = false;
            magnitude = 0;
            overflow = false;
            if (text == null)
                return false;

            string rest = text.Trim();
            int hash = rest.IndexOf('#');
            // A type prefix must start with a letter, so "16#11" is read as a based literal. An
            // unknown or non-integer type such as REAL#1 returns false without overflow.
            if (hash > 0 && Char.IsLetter(rest[0]))
            {
                typeName = rest.Substring(0, hash).ToUpperInvariant();
                if (!IsIntegerType(typeName))
                    return false;
                rest = rest.Substring(hash + 1);
            }

            int numberBase = 10;
            hash = rest.IndexOf('#');
            if (hash >= 0)
            {
                // Any prefix other than 2, 8 or 16 fails, including a signed one such as "-16#FF",
                // so a based literal carries no sign.
                string prefix = rest.Substring(0, hash);
                if (prefix == "2")
                    numberBase = 2;
                else if (prefix == "8")
                    numberBase = 8;
                else if (prefix == "16")
                    numberBase = 16;
                else
                    return false;
                rest = rest.Substring(hash + 1);
            }
            else if (rest.StartsWith("-") || rest.StartsWith("+"))
            {
                // Only decimal literals reach this branch; a typed literal carries its sign after
                // the type, as in INT#-5.
                negative = rest[0] == '-';
                rest = rest.Substring(1);
            }

            return TryParseDigits(rest, numberBase, out magnitude, out overflow);
        }

        /// <summary>
        /// Digits of the base, an underscore only between two digits. A well-formed number too
        /// large for 64 bits sets overflow.
        /// </summary>
        static bool TryParseDigits(string digits, int numberBase, out ulong magnitude, out bool overflow)
        {
            magnitude = 0;
            overflow = false;
            if (digits.Length == 0 || digits[0] == '_' || digits[digits.Length - 1] == '_')
                return false;

            bool tooLarge = false;
            for (int i = 0; i < digits.Length; i++)
            {
                char c = digits[i];
                if (c == '_')
                {
                    // i is at least 1 here because a leading underscore was rejected above, so
                    // this only catches doubled underscores such as 1__0.
                    if (digits[i - 1] == '_')
                        return false;
                    continue;
                }

                int digit = DigitValue(c);
                if (digit < 0 || digit >= numberBase)
                    return false;

                // Tests whether magnitude * base + digit would exceed ulong.MaxValue without
                // computing it. The loop keeps going after that, so a later invalid character
                // still returns false with overflow left false.
                if (magnitude > (ulong.MaxValue - (ulong)digit) / (ulong)numberBase)
                    tooLarge = true;
                else
                    magnitude = magnitude * (ulong)numberBase + (ulong)digit;
            }
            overflow = tooLarge;
            return !tooLarge;
        }

        static int DigitValue(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';
            if (c >= 'a' && c <= 'f')
                return c - 'a' + 10;
            if (c >= 'A' && c <= 'F')
                return c - 'A' + 10;
            return -1;
        }

        static bool IsIntegerType(string typeName)
        {
            ulong max;
            long min;
            return TryGetRange(typeName, out min, out max);
        }

        static bool FitsType(string typeName, bool negative, ulong magnitude)
        {
            ulong max;
            long min;
            TryGetRange(typeName, out min, out max);
            // Negative zero fits every type, unsigned ones too. The bound -(min + 1) + 1 is the
            // size of min computed without overflow: INT gives 32767 + 1 = 32768, and LINT gives
            // 2^63.
            if (negative)
                return magnitude == 0 || (min < 0 && magnitude <= (ulong)(-(min + 1)) + 1);
            return magnitude <= max;
        }

        static bool TryGetRange(string typeName, out long min, out ulong max)
        {
            // Unsigned types keep min at 0, so FitsType admits no negative value for them except
            // zero.
            min = 0;
            switch (typeName)
            {
                case "SINT": min = sbyte.MinValue; max = (ulong)sbyte.MaxValue; return true;
                case "INT": min = short.MinValue; max = (ulong)short.MaxValue; return true;
                case "DINT": min = int.MinValue; max = int.MaxValue; return true;
                case "LINT": min = long.MinValue; max = long.MaxValue; return true;
                case "USINT":
                case "BYTE": max = byte.MaxValue; return true;
                case "UINT":
                case "WORD": max = ushort.MaxValue; return true;
                case "UDINT":
                case "DWORD": max = uint.MaxValue; return true;
                case "ULINT":
                case "LWORD": max = ulong.MaxValue; return true;
                default: max = 0; return false;
            }
        }

        static bool TryConvert<T>(bool negative, ulong magnitude, out T value) where T : IConvertible
        {
            value = default(T);
            TypeCode code = Type.GetTypeCode(typeof(T));
            // An enum reports the type code of its underlying integer, so it is excluded by
            // IsEnum. The code range keeps the integer and floating-point types and drops Boolean
            // and Char.
            if (typeof(T).IsEnum || code < TypeCode.SByte || code > TypeCode.Decimal)
                return false;

            try
            {
                object result;
                // Negative magnitudes up to 2^63 are negated as long; unchecked negation of
                // (long)2^63 yields long.MinValue. For sbyte, -128 converts while -129 throws
                // OverflowException, which is caught below and becomes overflow in the caller.
                if (!negative || magnitude == 0)
                    result = Convert.ChangeType(magnitude, typeof(T), CultureInfo.InvariantCulture);
                else if (magnitude <= (ulong)long.MaxValue + 1)
                    result = Convert.ChangeType(unchecked(-(long)magnitude), typeof(T), CultureInfo.InvariantCulture);
                else
                    return false;
                value = (T)result;
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }
    }
}
