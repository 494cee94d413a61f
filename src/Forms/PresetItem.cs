using System;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Forms
{
	/// <summary>
	/// One entry of an offset combo box: a preset offset with the text shown for it.
	/// </summary>
	public class PresetItem
	{
		private readonly ushort usOffset;
		private readonly string stDescription;

		public PresetItem(ushort offset, string description)
		{
			this.usOffset = offset;
			this.stDescription = description;
		}

		/// <summary>Register or bit offset of the preset; the combo box value member</summary>
		public ushort Offset
		{
			get { return this.usOffset; }
		}

		/// <summary>Text of the preset; the combo box display member</summary>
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
