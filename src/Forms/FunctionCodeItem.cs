using System;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Forms
{
	/// <summary>
	/// One entry of the access type combo box: a Modbus function code with its display text.
	/// </summary>
	public class FunctionCodeItem
	{
		private readonly MBFunctionCode functionCode;

		public FunctionCodeItem(MBFunctionCode functionCode)
		{
			this.functionCode = functionCode;
		}

		/// <summary>The function code; the combo box value member</summary>
		public MBFunctionCode FunctionCode
		{
			get { return this.functionCode; }
		}

		/// <summary>Text of the function code; the combo box display member</summary>
		public string Description
		{
			get { return GetFunctionCodeText(this.functionCode); }
		}

		/// <summary>
		/// Display text of a function code, for example "Write Multiple Registers (Function Code 16)".
		/// </summary>
		public static string GetFunctionCodeText(MBFunctionCode functionCode)
		{
			return ModbusHelper.ConvertFunctionCodeToString((UInt16)functionCode);
		}

		public override string ToString()
		{
			return this.Description;
		}
	}
}
