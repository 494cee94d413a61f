using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.DeviceEditorModbus.Util;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Forms
{
    /// <summary>
    /// Helper class for checking hex, binary and decimal strings
    /// </summary>
	internal static class FormatHelper
	{
		/// <summary>
		/// Returns true with the default value for null or empty text, so callers must handle
		/// emptiness themselves. Hex is tried first, and a hex overflow is final.
		/// </summary>
		public static bool TryParse<T>(string txt, out T numericValue, out bool overflow) where T : IConvertible
		{
			if (txt != null)
			{
				if (txt.Length > 0)
				{
					bool wasHex = TryParseHexValue<T>(txt, out numericValue, out overflow);
					if (wasHex) { return true; }

					if (!wasHex && overflow)
					{
						//we don't want to corrupt the given input
						return false;
					}

					//now try to parse with double
                    return ConvertIEC.TryParseNumeric(txt, out numericValue, out overflow);
				}
			}
			numericValue = default(T);
			overflow = false;
			return true;
		}
		
		/// <summary>
		/// Generic method to parse data from string
		/// </summary>
		/// <remarks>This method is public for unit tests</remarks>
		/// <typeparam name="T">The data type to check</typeparam>
		/// <param name="txt">The string to parse from</param>
		/// <param name="numericValue">If the parse was successfull the converted value as T</param>
		/// <param name="message">If the parse was not successfull the error message will be contianed in that string</param>
		/// <param name="min">The minimum the value must have</param>
		/// <param name="max">The maximum the value must have</param>
		/// <returns>true if the parsing was successfull, otherwise false</returns>
		public static bool CheckOffsetString<T>(string txt, out T numericValue, out string message, T min, T max) where T : IConvertible, IComparable<T>
		{
			if (txt != null)
			{
				// Only the first space-separated token is parsed, so trailing text such as a
				// description is ignored.
				string[] strings = txt.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
				if (strings.Length != 0)
				{
					return CheckOffsetNumber<T>(strings[0], out numericValue, out message, min, max);
				}
			}
			numericValue = default(T);
			message = String.Empty;
			return true;
		}
		
		/// <summary>
		/// Checks the input offset in HEX (0xXXXX), Binary(0bXXXXX) or Decimal (XXXX) for validity
		/// </summary>
		/// <param name="txt">The text to check</param>
		/// <param name="message">Error message if the input is not valid</param>
		/// <param name="numericValue">The converted value</param>
		/// <param name="presets">Presets to compare with the offset</param>
		/// <returns>true if the input was valid, otherwise false</returns>
		public static bool CheckOffsetString(string txt, out ushort numericValue, out string message, ushort min, ushort max, List<PresetItem> presets)
		{
			//we first compare the description of preset with the many
			//offset provided, so we can save some time
			foreach (PresetItem preset in presets)
			{
				// An exact preset description match skips parsing and takes the preset's offset.
				if (txt == preset.Description)
				{
					numericValue = preset.Offset;
					message = String.Empty;
					return true;
				}
			}

			if (txt != null)
			{
				string[] strings = txt.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
				if (strings.Length != 0)
				{
					return CheckOffsetNumber<ushort>(strings[0], out numericValue, out message, min, max);
				}
			}
			// Null or blank text counts as valid with offset 0.
			numericValue = 0;
			message = String.Empty;
			return true;
		} 

		/// <summary>
		/// Checks the input offset in HEX (0xXXXX), Binary(0bXXXXX) or Decimal (XXXX) for validity
		/// </summary>
		/// <param name="txt">The text to check</param>
		/// <param name="message">Error message if the input is not valid</param>
		/// <param name="numericValue">The converted value</param>
		/// <returns>true if the input was valid, otherwise false</returns>
		public static bool CheckOffsetNumber<T>(string txt, out T numericValue, out string message, T min, T max) where T : IConvertible, IComparable<T>
		{
			if(txt != null && txt.Length > 0)
			{
				bool overflow;
				if (TryParse<T>(txt, out numericValue, out overflow))
				{
					// When overflow is true the value is only the default, so it never passes the
					// range check.
					if(!overflow && numericValue.CompareTo(min) >= 0 && numericValue.CompareTo(max) <= 0)
					{
						message = String.Empty;
						return true;
					}
					else
					{
						if (overflow)
						{
							message = Util.Res.ErrorValueOutOfRange;
							return false;
						}
						message = String.Format(Util.Res.ErrorValueNotInRange, min, max);
						return false;
					}
				}
				else
				{
					message = Util.Res.ErrorInvalidValue;
					return false;
				}
			}
			numericValue = default(T);
			message = String.Empty;
			return true;
		}

		/// <summary>
		/// Checks if a given string is a hex string (e.g. 0x3BFF)
		/// </summary>
		/// <param name="hexString">The hex input</param>
		/// <param name="numericValue">If converison succeeds, this is the converted value, otherwise it is the default value</param>
		/// <param name="overflow">If converison fails, this is set to true, if the converion overflow occured, otherwise it is set to false</param>
		/// <returns>true if conversion was succesfull, otherwise false</returns>
		public static bool TryParseHexValue<T>(string hexString, out T numericValue, out bool overflow) where T : IConvertible
		{
			long result = 0;
			if (hexString != null)
			{
				if ((hexString.StartsWith("0x") || hexString.StartsWith("0X")))
				{
					// The text after the prefix is parsed as Int64 hex, then converted to T; a
					// value that does not fit T sets overflow.
					if (Int64.TryParse(hexString.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out result))
					{
						IConvertible outVal = result;
						try
						{
							numericValue = (T)outVal.ToType(typeof(T), null);
							overflow = false;
							return true;
						}
						catch (OverflowException)
						{
							numericValue = default(T);
							overflow = true;
							return false;
						}
					}
				}
			}
			numericValue = default(T);
			overflow = false;
			return false;
		}
	}
}
