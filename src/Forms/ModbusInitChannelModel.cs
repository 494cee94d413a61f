using System;
using System.Collections.Generic;
using System.ComponentModel;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Forms
{
	/// <summary>View controller for the Modbus Slave init value dialog</summary>
	public class ModbusInitChannelModel : AbstractViewModel, IDataErrorInfo
	{
		#region Variables
		private bool bUseExtendedFunctionSet = true;
		private bool bLegacyConfig = true;

		/// <summary>Starts with the code the init page proposes for a new init value</summary>
		private MBFunctionCode functionCode = MBFunctionCode.WriteMultipleRegisters;

		private string writeOffsetText = String.Empty;
		private ushort usWriteOffset = 0;
		private string length = "1";
		private string defaultValue = "1";
		private string stComment = String.Empty;
		private bool isLengthEditable = true;

		private List<FunctionCodeItem> supportedFunctionCodes = new List<FunctionCodeItem>();
		private List<PresetItem> writePresets = new List<PresetItem>();
		private readonly BindingList<PresetItem> writePresetsDataSource = new BindingList<PresetItem>();

		/// <summary>
		/// It describes the way the preset are determined on change
		/// </summary>
		private New.PresetFactory presetFactory = null;

		#endregion Variables

		/// <summary>Constructor</summary>
		public ModbusInitChannelModel()
		{
		}

		/// <summary>
		/// Offers the write function codes of the channel configuration: init values are only
		/// written, so the read codes and the read/write code are left out.
		/// </summary>
		internal void UpdateSupportedFunctionCodes(bool useExtendedFunctionSet, bool legacyConfig)
		{
			this.bUseExtendedFunctionSet = useExtendedFunctionSet;
			this.bLegacyConfig = legacyConfig;
			this.supportedFunctionCodes = new List<FunctionCodeItem>();
			if (this.bLegacyConfig)
			{
				// Legacy configurations write registers only; the extended set adds the single
				// register write.
				if (this.bUseExtendedFunctionSet)
				{
					this.supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteSingleRegister));
				}
				this.supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteMultipleRegisters));
			}
			else
			{
				this.supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteSingleCoil));
				this.supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteSingleRegister));
				this.supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteMultipleCoils));
				this.supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteMultipleRegisters));
			}
		}

		public List<FunctionCodeItem> SupportedFunctionCodes
		{
			get { return this.supportedFunctionCodes; }
		}

		/// <summary>Initializes the presets offered for the write offset</summary>
		/// <param name="presetFactory">factory that determines the presets</param>
		internal void InitPresetFactory(New.PresetFactory presetFactory)
		{
			this.presetFactory = presetFactory;
			UpdatePresets();
		}

		#region Init value details

		/// <summary>
		/// Modbus function code used to write the init value
		/// </summary>
		public MBFunctionCode FunctionCode
		{
			get { return this.functionCode; }
			set
			{
				if (this.functionCode != value)
				{
					this.functionCode = value;
					NotifyPropertyChanged("FunctionCode");
					// The offset text is kept; it is resolved again against the presets of the
					// new code.
					UpdatePresets();
					UpdateWriteOffset();
					this.IsLengthEditable = !New.FCAccess.CheckFixedWriteLength(this.functionCode);
					// Function codes with a fixed write length always write one value.
					if (!this.IsLengthEditable)
					{
						this.Length = "1";
					}
					Validate();
				}
			}
		}

		/// <summary>Offset that the write offset text resolves to</summary>
		public ushort WriteOffset
		{
			get { return this.usWriteOffset; }
			private set
			{
				this.usWriteOffset = value;
				NotifyPropertyChanged("WriteOffset");
			}
		}

		/// <summary>
		/// Write offset as entered: the description of a preset, or a number in hex (0x0010),
		/// binary (0b10000) or decimal (16), optionally followed by a text.
		/// </summary>
		public string WriteOffsetText
		{
			get { return this.writeOffsetText; }
			set
			{
				this.writeOffsetText = value;
				UpdateWriteOffset();
				Validate();
			}
		}

		/// <summary>Number of consecutive registers/coils to write</summary>
		public string Length
		{
			get { return this.length; }
			set
			{
				this.length = value;
				NotifyPropertyChanged("Length");
				Validate();
			}
		}

		/// <summary>
		/// Specifies that the length edit field is enabled
		/// </summary>
		public bool IsLengthEditable
		{
			get { return this.isLengthEditable; }
			private set
			{
				this.isLengthEditable = value;
				NotifyPropertyChanged("IsLengthEditable");
			}
		}

		/// <summary>Value written at initialization</summary>
		public string DefaultValue
		{
			get { return this.defaultValue; }
			set
			{
				this.defaultValue = value;
				NotifyPropertyChanged("DefaultValue");
				Validate();
			}
		}

		/// <summary>The user comment</summary>
		public string Comment
		{
			get { return this.stComment; }
			set
			{
				this.stComment = value;
				NotifyPropertyChanged("Comment");
				Validate();
			}
		}

		public List<PresetItem> WritePresets
		{
			get { return this.writePresets; }
			private set
			{
				this.writePresets = value;

				// Events are off while refilling so bound controls get a single ResetBindings
				// instead of one event per item.
				this.writePresetsDataSource.RaiseListChangedEvents = false;
				this.writePresetsDataSource.Clear();
				foreach (PresetItem newPreset in value)
				{
					this.writePresetsDataSource.Add(newPreset);
				}
				this.writePresetsDataSource.RaiseListChangedEvents = true;
				this.writePresetsDataSource.ResetBindings();
			}
		}

		public BindingList<PresetItem> WritePresetsDataSource
		{
			get { return this.writePresetsDataSource; }
		}

		private void UpdatePresets()
		{
			List<PresetItem> presetItems = new List<PresetItem>();
			if (this.presetFactory != null)
			{
				foreach (Preset p in this.presetFactory.GetPresets(this.FunctionCode, AccessType.WRITE))
				{
					presetItems.Add(new PresetItem(p.Offset, this.presetFactory.CreateDescription(p)));
				}
			}
			this.WritePresets = presetItems;
		}

		/// <summary>
		/// Takes the offset from the offset text when the text is valid; invalid text leaves the
		/// offset unchanged.
		/// </summary>
		private void UpdateWriteOffset()
		{
			ushort offset;
			string message;
			if (FormatHelper.CheckOffsetString(this.WriteOffsetText, out offset, out message, 0, GetMaxOffset(), this.WritePresets))
			{
				this.WriteOffset = offset;
			}
		}

		#endregion Init value details

		/// <summary>Initializes the dialog with the passed init value</summary>
		/// <param name="item">init value item containing data</param>
		internal void InitData(ModbusInitItem item)
		{
			MBFunctionCode itemFunctionCode = (MBFunctionCode)item.usFunctionCode;
			// A stored code that is not offered is added, so the combo box shows the code that
			// GetData writes back.
			if (this.supportedFunctionCodes.Find(delegate(FunctionCodeItem fc)
				{
					return fc.FunctionCode == itemFunctionCode;
				}) == null)
			{
				this.supportedFunctionCodes.Add(new FunctionCodeItem(itemFunctionCode));
			}
			FunctionCode = itemFunctionCode;
			// we update presets with info about current FC before
			// to convert value to text to convert the right preset
			UpdatePresets();

			// The name of an init value is its offset text. It is kept when it still gives the
			// stored offset; otherwise the offset is shown in hex, for example 256 as "0x0100".
			ushort offset;
			string message;
			if (!String.IsNullOrEmpty(item.stName)
				&& FormatHelper.CheckOffsetString(item.stName, out offset, out message, 0, GetMaxOffset(), this.WritePresets)
				&& offset == item.usWriteOffset)
			{
				this.writeOffsetText = item.stName;
			}
			else
			{
				this.writeOffsetText = String.Format("0x{0:X04}", item.usWriteOffset);
			}
			this.WriteOffset = item.usWriteOffset;

			this.Comment = item.stComment;
			this.DefaultValue = item.usDefaultValue.ToString();
			this.IsLengthEditable = !New.FCAccess.CheckFixedWriteLength(this.FunctionCode);
			this.Length = this.IsLengthEditable ? item.usLength.ToString() : "1";

			Validate();
		}

		#region IDataErrorInfo Members

		private bool isValid;
		/// <summary>
		/// Specifies that the init value is valid
		/// </summary>
		public bool IsValid
		{
			get { return this.isValid; }
			private set
			{
				this.isValid = value;
				NotifyPropertyChanged("IsValid");
			}
		}

		private string lastError = String.Empty;

		public string Error
		{
			get
			{
				return this.lastError;
			}
		}

		/// <summary>
		/// IDataErrorInfo indexer: the error message of one property, empty when it is valid.
		/// </summary>
		public string this[string columnName]
		{
			get
			{
				string message = String.Empty;
				bool empty;
				CheckProperty(columnName, out message, out empty);
				return message;
			}
		}

		/// <summary>
		/// Checks one property. An empty length or default value gives no message, but it still
		/// makes the init value invalid.
		/// </summary>
		/// <returns>true if the property is valid</returns>
		private bool CheckProperty(string columnName, out string message, out bool empty)
		{
			ushort val = 0;
			message = String.Empty;
			empty = false;

			switch (columnName)
			{
				case "WriteOffset":
				case "WriteOffsetText":
					FormatHelper.CheckOffsetString(this.WriteOffsetText, out val, out message, 0, GetMaxOffset(), this.WritePresets);
					break;
				case "Length":
					if (String.IsNullOrEmpty(this.Length))
					{
						empty = true;
					}
					else if (FormatHelper.CheckOffsetString<ushort>(this.Length, out val, out message, 1, GetMaxWriteLength()))
					{
						CheckIOLength(this.WriteOffset, val, out message);
					}
					break;
				case "DefaultValue":
					if (String.IsNullOrEmpty(this.DefaultValue))
					{
						empty = true;
					}
					else
					{
						FormatHelper.CheckOffsetString<ushort>(this.DefaultValue, out val, out message, 0, UInt16.MaxValue);
					}
					break;
				case "Comment":
					if (this.Comment != null && this.bLegacyConfig)
					{
						if (!Validator.CheckASCII(this.Comment, out message) || this.Comment.Contains("'"))
						{
							message = Util.Res.ErrorInvalidCharacter;
						}
					}
					break;
				default:
					break;
			}
			if (message == null)
			{
				message = String.Empty;
			}
			return String.IsNullOrEmpty(message) && !empty;
		}

		/// <summary>
		/// Recomputes IsValid from all checked properties and keeps the first message as Error.
		/// </summary>
		private void Validate()
		{
			bool valid = true;
			string firstError = String.Empty;
			foreach (string columnName in new string[] { "WriteOffsetText", "Length", "DefaultValue", "Comment" })
			{
				string message;
				bool empty;
				if (!CheckProperty(columnName, out message, out empty))
				{
					valid = false;
					if (String.IsNullOrEmpty(firstError))
					{
						firstError = message;
					}
				}
			}
			this.lastError = firstError;
			this.IsValid = valid;
		}

		/// <summary>
		/// Checks that the init value doesn't exceed the limit of max IO offset
		/// </summary>
		/// <returns>true if the configuration is valid, false if offset + length exceeds the limit</returns>
		private bool CheckIOLength(ushort offset, ushort length, out string message)
		{
			// For example, offset 65535 with length 1 passes, while length 2 fails.
			if (offset + length > 65536)
			{
				message = strings.ErrorMaxOffset
					.Replace("%1", offset.ToString())
					.Replace("%2", length.ToString())
					.Replace("%3", GetMaxOffset().ToString());
				return false;
			}
			message = String.Empty;
			return true;
		}

		/// <summary>
		/// Returns the maximum register address
		/// </summary>
		private ushort GetMaxOffset()
		{
			return 65535;
		}

		/// <summary>
		/// Returns the maximum value for the length input depending on the protocol, the same
		/// limits as for the write length of a channel
		/// </summary>
		private ushort GetMaxWriteLength()
		{
			ushort writeLength = 0;
			if (this.bLegacyConfig)
			{
				writeLength = 98;
			}
			else if (ModbusChannelModel.IsBitAccess(this.FunctionCode))
			{
				writeLength = 1968;
			}
			else if (this.FunctionCode == MBFunctionCode.ReadWriteMultipleRegisters)
			{
				writeLength = 121;
			}
			else
			{
				writeLength = 123;
			}
			return writeLength;
		}

		#endregion

		#region Save data

		/// <summary>Extract data from all fields</summary>
		/// <param name="item">Item to be filled with the dialog data</param>
		internal void GetData(ModbusInitItem item)
		{
			// Values that fail to parse leave the matching item fields unchanged instead of
			// overwriting them.
			ushort usResult = 0;
			string outMessage;

			item.usFunctionCode = (ushort)this.FunctionCode;

			if (FormatHelper.CheckOffsetString(this.WriteOffsetText, out usResult, out outMessage, 0, GetMaxOffset(), this.WritePresets))
			{
				item.usWriteOffset = usResult;
				// The name of an init value is the offset text shown in the Write Offset column.
				if (String.IsNullOrEmpty(this.WriteOffsetText) || this.WriteOffsetText.Trim().Length == 0)
				{
					item.stName = String.Format("0x{0:X04}", usResult);
				}
				else
				{
					item.stName = this.WriteOffsetText.Trim();
				}
			}

			if (!String.IsNullOrEmpty(this.Length) && FormatHelper.CheckOffsetString<ushort>(this.Length, out usResult, out outMessage, 1, GetMaxWriteLength()))
			{
				item.usLength = usResult;
			}
			// Fixed-length codes always save a length of 1, whatever the text holds.
			if (New.FCAccess.CheckFixedWriteLength(this.FunctionCode))
			{
				item.usLength = 1;
			}

			if (!String.IsNullOrEmpty(this.DefaultValue) && FormatHelper.CheckOffsetString<ushort>(this.DefaultValue, out usResult, out outMessage, 0, UInt16.MaxValue))
			{
				item.usDefaultValue = usResult;
			}

			item.stComment = this.Comment;
		}

		#endregion Save data

		#region Load/Save via XML file
		public override void LoadData(IConnector con)
		{
		}

		public override void SaveData(IConnector con)
		{
		}
		#endregion
	}
}
