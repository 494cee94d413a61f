using System;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Forms
{
	/// <summary>
	/// One entry of the trigger combo box: a trigger type with its localized text.
	/// </summary>
	public class TriggerTypeItem
	{
		private readonly TriggerType triggerType;
		private readonly string stDescription;

		public TriggerTypeItem(TriggerType triggerType, string description)
		{
			this.triggerType = triggerType;
			this.stDescription = description;
		}

		/// <summary>The trigger type; the combo box value member</summary>
		public TriggerType TriggerType
		{
			get { return this.triggerType; }
		}

		/// <summary>Localized text of the trigger type; the combo box display member</summary>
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
