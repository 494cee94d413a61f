using System;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Forms
{
	/// <summary>
	/// One entry of the error handling combo box: true keeps the last value on a communication
	/// error, false sets the values to zero.
	/// </summary>
	public class ErrorHandlingItem
	{
		private readonly bool keepLastValue;
		private readonly string stDescription;

		public ErrorHandlingItem(bool keepLastValue, string description)
		{
			this.keepLastValue = keepLastValue;
			this.stDescription = description;
		}

		/// <summary>The error handling flag; the combo box value member</summary>
		public bool KeepLastValue
		{
			get { return this.keepLastValue; }
		}

		/// <summary>Localized text of the error handling; the combo box display member</summary>
		public string Description
		{
			get { return this.stDescription; }
		}

		public override string ToString()
		{
			return this.Description;
		}
	}
}
