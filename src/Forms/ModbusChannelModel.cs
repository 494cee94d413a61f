using System;
using System.Collections.Generic;
using System.ComponentModel;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Forms
{
	/// <summary>View controller for Modbus Slave Channel Configurator</summary>
	public class ModbusChannelModel : AbstractViewModel, IDataErrorInfo
	{
		#region Localization variables

		/// <summary>
		/// The lists are static and filled once by the static constructor, so every instance shares
		/// them and they must not be modified per instance.
		/// </summary>
		private static List<TriggerTypeItem> triggerTypeItems = new List<TriggerTypeItem>();
		private static List<ErrorHandlingItem> errorHandlingItems = new List<ErrorHandlingItem>();

		/// <summary>Initialize local lists of items for combo boxes</summary>
		static ModbusChannelModel()
		{
			// The order of these items is the order shown in the trigger combo box.
			triggerTypeItems.Add(new TriggerTypeItem(TriggerType.CYCLIC, strings.TriggerTypeCyclic));
			triggerTypeItems.Add(new TriggerTypeItem(TriggerType.RISING_EDGE, strings.TriggerTypeRisingEdge));
			triggerTypeItems.Add(new TriggerTypeItem(TriggerType.APPLICATION, strings.TriggerTypeApplication));

			// true means keep the last value on error, false means set it to zero; KeepLastValue
			// is bound to this flag.
			errorHandlingItems.Add(new ErrorHandlingItem(true, strings.KeepLastValue));
			errorHandlingItems.Add(new ErrorHandlingItem(false, strings.SetToZero));
		}

		#endregion Localization variables

		#region Variables
		private bool bUseExtendedFunctionSet = true;
		private bool bLegacyConfig = true;
		private List<string> existingChannelNames = new List<string>();	// Total channels are needed to check same name
		/// <summary>
		/// Starts as NEW, so channel names stay editable and no incompatibility warning is raised
		/// until the owner sets another style.
		/// </summary>
		private EditStyle _editStyle = EditStyle.NEW;

		public bool UseExtendedFunctionSet
		{
			get { return bUseExtendedFunctionSet; }
			private set { bUseExtendedFunctionSet = value; }
		}

		public bool LegacyConfig
		{
			get { return bLegacyConfig; }
			private set { bLegacyConfig = value; }
		}

		public List<string> ExistingChannelNames
		{
			get { return existingChannelNames; }
			set { existingChannelNames = value; }
		}

		public bool IsChannelNameEditable
		{
			get
			{
				return this._editStyle == EditStyle.NEW;
			}
		}

		/// <summary>
		/// we need to detect if we are editing a new channel settings
		/// or an incompatible one. In the second case we need to alert
		/// the user with message box in case of change of some fundamental
		/// parameters
		/// </summary>
		public EditStyle EditStyle
		{
			get
			{
				return this._editStyle;
			}
			set
			{
				this._editStyle = value;
			}
		}

		private string stChannelName = "Channel";
		private TriggerType triggerType = TriggerType.CYCLIC;
		private uint uiCycleTime = 100;
		private bool keepLastValue = false;
		private bool cycleTimeEnabled = true;

		private string readOffsetText = String.Empty;
		
		private ushort usReadOffset = 0;

		private string readLength = "1";
		private string writeOffsetText = String.Empty;

		private ushort usWriteOffset = 0;

		private string writeLength = "1";

		private string stComment = String.Empty;
		private MBFunctionCode functionCode = MBFunctionCode.ReadHoldingRegisters;

		private List<FunctionCodeItem> supportedFunctionCodes = new List<FunctionCodeItem>();
		private List<PresetItem> readPresets = new List<PresetItem>();
		private readonly BindingList<PresetItem> readPresetsDataSource = new BindingList<PresetItem>();
		private List<PresetItem> writePresets = new List<PresetItem>();
		private readonly BindingList<PresetItem> writePresetsDataSource = new BindingList<PresetItem>();

		/// <summary>
		/// Raised when a warning is performed on incompatible configurations and
		/// a change of value has been required by the user
		/// </summary>
		private bool _bWarningPerformed = false;

		private bool isWriteAccess;
		/// <summary>
		/// Specifies that the selected function code has write access
		/// </summary>
		public bool IsWriteAccess
		{
			get { return this.isWriteAccess; }
			private set
			{
				this.isWriteAccess = value;
				NotifyPropertyChanged("IsWriteAccess");
			}
		}

		private bool isWriteLengthEditable;
		/// <summary>
		/// Specifies that the write length edit field is enabled
		/// </summary>
		public bool IsWriteLengthEditable
		{
			get { return this.isWriteLengthEditable; }
			private set
			{
				this.isWriteLengthEditable = value;
				NotifyPropertyChanged("IsWriteLengthEditable");
			}
		}

		private bool isReadAccess;
		/// <summary>
		/// Specifies that the selected function code has read access
		/// </summary>
		public bool IsReadAccess
		{
			get { return this.isReadAccess; }
			private set
			{
				this.isReadAccess = value;
				NotifyPropertyChanged("IsReadAccess");
			}
		}

		/// <summary>
		/// It describes the way the preset are determined on change
		/// </summary>
		private New.PresetFactory presetFactory = null;

		#endregion Variables

		/// <summary>Constructor</summary>
		public ModbusChannelModel()
		{
			// Sets the same value the field already holds, so the setter body is skipped and the
			// access flags stay false until InitData or a later function code change.
			FunctionCode = MBFunctionCode.ReadHoldingRegisters;
		}

		/// <summary>
		/// Replaces the list without raising SupportedFunctionCodes, so a bound combo box sees the
		/// new list only when it reads the property again.
		/// </summary>
		internal void UpdateSupportedFunctionCodes(bool useExtendedFunctionSet, bool legacyConfig)
		{
			this.UseExtendedFunctionSet = useExtendedFunctionSet;
			this.LegacyConfig = legacyConfig;
			this.supportedFunctionCodes = new List<FunctionCodeItem>();
            // Legacy configurations offer register function codes only; the extended set adds
            // input registers and single register write to the basic three.
            if (this.LegacyConfig)
            {
                if (bUseExtendedFunctionSet)
                {
                    supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.ReadHoldingRegisters));
                    supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.ReadInputRegisters));
                    supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteSingleRegister));
                    supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteMultipleRegisters));
                    supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.ReadWriteMultipleRegisters));
                }
                else
                {
                    supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.ReadHoldingRegisters));
                    supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteMultipleRegisters));
                    supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.ReadWriteMultipleRegisters));
                }
            }
            else
            {
                supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.ReadCoils));
                supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.ReadDiscreteInputs));
                supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.ReadHoldingRegisters));
                supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.ReadInputRegisters));
                supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteSingleCoil));
                supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteSingleRegister));
                supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteMultipleCoils));
                supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.WriteMultipleRegisters));
                supportedFunctionCodes.Add(new FunctionCodeItem(MBFunctionCode.ReadWriteMultipleRegisters));
            }
		}

		#region  Common channel configuration details

		/// <summary>Channel name</summary>
		/// <remarks>Maps to Name column in XML</remarks>
		public string ChannelName
		{
			get { return stChannelName; }
			set { stChannelName = value; }
		}

		/// <summary>Transmission trigger for this channel</summary>
		/// <remarks>Maps to Trigger column in XML</remarks>
		public TriggerType TriggerType
		{
			get { return triggerType; }
			set
			{
				this.triggerType = value;
				NotifyPropertyChanged("TriggerType");
				// Only the cyclic trigger uses a cycle time, so every other trigger disables that
				// field.
				CycleTimeEnabled = (this.triggerType == TriggerType.CYCLIC ? true : false);
			}
		}

		public List<TriggerTypeItem> TriggerTypeItems
		{
			get { return triggerTypeItems; }
		}

		/// <summary>Error handling for this channel</summary>
		public bool KeepLastValue
		{
			get { return keepLastValue; }
			set { keepLastValue = value; NotifyPropertyChanged("KeepLastValue"); }
		}

		public List<ErrorHandlingItem> ErrorHandlingItems
		{
			get { return errorHandlingItems; }
		}

		/// <summary>Cycle Time</summary>
		/// <remarks>Not used for "rising edge" trigger</remarks>
		/// <remarks>Maps to CycleTime column in XML</remarks>
		public uint CycleTime
		{
			get { return uiCycleTime; }
			set { uiCycleTime = value; NotifyPropertyChanged("CycleTime"); }
		}

		public bool CycleTimeEnabled
		{
			get { return cycleTimeEnabled; }
			private set { cycleTimeEnabled = value; NotifyPropertyChanged("CycleTimeEnabled"); }
		}

		#endregion Common channel configuration details

		#region Channel configuration details

		/// <summary>MB slave address for read data</summary>
		/// <remarks>Maps to SlaveAddress column in XML</remarks>
		public ushort ReadOffset
		{
			get { return usReadOffset; }
			set { 
				// The warning comes before the assignment, so the value is still stored even after
				// the user has been warned.
				WarnUserOfIncompatibleChange();
				this.usReadOffset = value; 
				NotifyPropertyChanged("ReadOffset"); 
			}
		}

		/// <summary>Offset UI/UT</summary>
		public string ReadOffsetText
		{
			get { return readOffsetText; }
			set { readOffsetText = value; }
		}

		/// <summary>Number of consecutive MB registers/bits to read</summary>
		/// <remarks>Maps to ReadLength column in XML</remarks>
		public string ReadLength
		{
			get { return readLength; }
			set { 
				WarnUserOfIncompatibleChange();
				readLength = value; 
				NotifyPropertyChanged("ReadLength"); 
			}
		}

		/// <summary>MB register address for write data</summary>
		/// <remarks>Maps to RegisterAddress column in XML</remarks>
		public ushort WriteOffset
		{
			get { return usWriteOffset; }
			set { 
				WarnUserOfIncompatibleChange();
				this.usWriteOffset = value; 
				NotifyPropertyChanged("WriteOffset"); 
			}
		}

		/// <summary>MB register address for write data</summary>
		public string WriteOffsetText
		{
			get { return writeOffsetText; }
			set { writeOffsetText = value; }
		}

		/// <summary>
		/// Number of consecutive MB registers/bits to write
		/// </summary>
		/// <remarks>Maps to WriteLength column in XML</remarks>
		public string WriteLength
		{
			get { return writeLength; }
			set { 
				WarnUserOfIncompatibleChange();
				writeLength = value; 
				NotifyPropertyChanged("WriteLength"); 
			}
		}

		/// <summary>The user comment</summary>        
		public string Comment
		{
			get { return stComment; }
			set { stComment = value; }
		}

		/// <summary>
		/// Modbus function code
		/// </summary>
		/// <remarks>Maps to ModbusFunctionCode column in XML</remarks>
		public MBFunctionCode FunctionCode
		{
			get { return functionCode; }
			set 
			{
				// Warns even when the value is unchanged, because the check runs before the
				// equality test.
				WarnUserOfIncompatibleChange();
				if (functionCode != value)
				{
					this.functionCode = value;
					// Presets must match the new code before the offsets are reset, since offset
					// text is resolved against these presets.
					UpdatePresets();
					// Offsets are reset through the fields, so no extra warning and no ReadOffset
					// or WriteOffset change notification is raised.
					this.usReadOffset = 0;
					this.usWriteOffset = 0;
					NotifyPropertyChanged("FunctionCode");
					this.IsReadAccess = New.FCAccess.CheckReadAccess(FunctionCode);
					this.IsWriteAccess = New.FCAccess.CheckWriteAccess(FunctionCode);
					this.IsWriteLengthEditable = (this.IsWriteAccess && !New.FCAccess.CheckFixedWriteLength(FunctionCode));
					// Function codes with a fixed write length are forced to 1; this goes through
					// the setter, which can raise the incompatibility warning.
					if ((this.IsWriteAccess && New.FCAccess.CheckFixedWriteLength(FunctionCode)))
					{
						this.WriteLength = "1";
					}
				}
			}
		}

		/// <summary>
		/// Checks if an incompatible setting is being modified
		/// If so, display a warning to the user
		/// </summary>
		private void WarnUserOfIncompatibleChange()
		{
			// Warns at most once per edit session: the first critical change on an existing
			// channel marks it INCOMPATIBLE and sets the flag.
			if (_editStyle != EditStyle.NEW && !_bWarningPerformed)
			{
				_editStyle = EditStyle.INCOMPATIBLE;
				APEnvironment.MessageService.Warning(
					strings.WarningCriticalParameterChanged,
					"WarningCriticalParameterChanged");
				_bWarningPerformed = true;
			}
		}

		public List<FunctionCodeItem> SupportedFunctionCodes
		{
			get { return supportedFunctionCodes; }
			private set { supportedFunctionCodes = value; NotifyPropertyChanged("SupportedFunctionCodes"); }
		}

		/// <summary>Initializes the Function Code access policy</summary>
		/// <param name="presetFactory">factory that determines the presets</param>
		internal void InitPresetFactory(New.PresetFactory presetFactory)
		{
			this.presetFactory = presetFactory;

			// Only legacy preset definitions with the extended set pick a start code: the first
			// READ preset in factory order wins and later ones are ignored.
			if(this.presetFactory.LegacyPresetDefinition && UseExtendedFunctionSet){
				//we set the first FC as the read accessindicating READ INPUT REGISTER
				bool firstSet = true;
				foreach(ModbusSlavePreset preset in this.presetFactory.LegacyPresets){
					if(preset.accessType == AccessType.READ){
						if (firstSet) {
							this.FunctionCode = (MBFunctionCode)preset.usFunctionCode;
							firstSet = false;
						}
					}
				}
			}

			// Requires presetFactory to be set; UpdatePresets dereferences it without a null
			// check.
			UpdatePresets();
		}

        private void UpdatePresets()
        {
			List<Preset> writePresets = this.presetFactory.GetPresets(this.FunctionCode, AccessType.WRITE);
			List<Preset> readPresets = this.presetFactory.GetPresets(this.FunctionCode, AccessType.READ);

            this.WritePresets = CreatePresetItems(writePresets);
            this.ReadPresets  = CreatePresetItems(readPresets);
        }

		public List<PresetItem> ReadPresets
		{
			get { return readPresets; }
			private set
			{
				readPresets = value;

				// Events are off while refilling so bound controls get a single ResetBindings
				// instead of one event per item.
				readPresetsDataSource.RaiseListChangedEvents = false;
				readPresetsDataSource.Clear();
				foreach (PresetItem newPreset in value)
				{
					readPresetsDataSource.Add(newPreset);
				}
				readPresetsDataSource.RaiseListChangedEvents = true;
				readPresetsDataSource.ResetBindings();
			}
		}

		public BindingList<PresetItem> ReadPresetsDataSource
		{
			get { return readPresetsDataSource; }
		}
		
		public List<PresetItem> WritePresets
		{
			get { return writePresets; }
			private set
			{
				writePresets = value;

				writePresetsDataSource.RaiseListChangedEvents = false;
				writePresetsDataSource.Clear();
				foreach (PresetItem newPreset in value)
				{
					writePresetsDataSource.Add(newPreset);
				}
				writePresetsDataSource.RaiseListChangedEvents = true;
				writePresetsDataSource.ResetBindings();
			}
		}

		public BindingList<PresetItem> WritePresetsDataSource
		{
			get { return writePresetsDataSource; }
		}

		private List<PresetItem> CreatePresetItems(List<Preset> list) {
			List<PresetItem> presetItemsList = new List<PresetItem>();

			foreach (Preset p in list) {
				string description = this.presetFactory.CreateDescription(p);
				presetItemsList.Add(new PresetItem(p.Offset, description));
			}
			
			return presetItemsList;
		}

		#endregion Channel configuration details

		/// <summary>Initializes channel configurator with passed channel data</summary>
		/// <param name="item">channel item containing data</param>
		internal void InitData(ModbusChannelItem item)
		{
			// Suppresses the incompatibility warning while loading stored values; it is reset at
			// the end so user edits can warn again.
			_bWarningPerformed = true; //we don't need to check
			ChannelName = item.stName;
			Comment = item.stComment;
			CycleTime = item.uiCycleTime;
			// FunctionCode has to be set before the offsets, because its setter resets both
			// offsets to 0.
			FunctionCode = (MBFunctionCode)item.usFunctionCode;
			this.TriggerType = item.triggerType;
			KeepLastValue = item.bKeepLastValue;

			// we update presets with info about current FC before
			// to convert value to text to convert the right preset
			UpdatePresets();

			#region Offset presets
			//now we need to convert Double Word values to strings
			//first we update all field with values in DEC
			ReadOffset = item.usReadOffset;
			// The text fields only get a default when empty, so a user-entered preset description
			// or number is kept; for example an offset of 256 becomes "0x0100".
			if (String.IsNullOrEmpty(ReadOffsetText))
			{
				ReadOffsetText = String.Format("0x{0:X04}", item.usReadOffset);
			}

			WriteOffset = item.usWriteOffset;
			if (String.IsNullOrEmpty(WriteOffsetText))
			{
				WriteOffsetText = String.Format("0x{0:X04}", item.usWriteOffset);
			}
            #endregion Offset presets

            ReadLength = item.usReadLength.ToString();
			WriteLength = item.usWriteLength.ToString();

			// Repeated here because the FunctionCode setter skips this block when the stored code
			// equals the current one.
			this.IsReadAccess = New.FCAccess.CheckReadAccess(FunctionCode);
			this.IsWriteAccess = New.FCAccess.CheckWriteAccess(FunctionCode);
			this.IsWriteLengthEditable = (this.IsWriteAccess && !New.FCAccess.CheckFixedWriteLength(FunctionCode));
			if ((this.IsWriteAccess && New.FCAccess.CheckFixedWriteLength(FunctionCode)))
			{
				this.WriteLength = "1";
			}

            // Reset last, so no setter call above can trigger the warning.
            _bWarningPerformed = false; //we reset the warning
		}

        #region IDataErrorInfo Members

		private bool isValid;
		/// <summary>
		/// Specifies that the the channel configuration is valid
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

		public void UpdateValid(bool isValid)
		{
			this.IsValid = isValid;
		}

		private string lastError = String.Empty;
		private readonly List<string> errorProperties = new List<string>();

		public string Error
		{
			get
			{
				return this.lastError;
			}
		}

		/// <summary>
		/// IDataErrorInfo indexer: it validates one property and also recomputes IsValid from the
		/// set of properties that currently have errors.
		/// </summary>
		public string this[string columnName]
		{
			get
			{
				string message = String.Empty;
				ushort val = 0;
				bool emptyLength = false;

				switch (columnName)
				{
					case "ReadOffset":
					case "ReadOffsetText":
						if (IsReadAccess)
						{
							FormatHelper.CheckOffsetString(this.ReadOffsetText, out val, out message, 0, GetMaxOffset(), ReadPresets);
						}
						break;
					case "WriteOffset":
					case "WriteOffsetText":
						if (IsWriteAccess)
						{
							FormatHelper.CheckOffsetString(this.WriteOffsetText, out val, out message, 0, GetMaxOffset(), WritePresets);
						}
						break;
					case "ReadLength":
						if (IsReadAccess)
						{
							if (String.IsNullOrEmpty(this.ReadLength))
							{
								// An empty length gives no message, but it still makes the channel
								// invalid.
								emptyLength = true;
							}
							else if (FormatHelper.CheckOffsetString<ushort>(this.ReadLength, out val, out message, 1, GetMaxReadLength()))
							{
								if (CheckIOLength(this.ReadOffset, val, out message))
								{
									// The overall check overwrites the message from CheckIOLength,
									// which is empty at that point.
									CheckOverallIOLength(out message);
								}
							}
						}
						break;
					case "WriteLength":
						if (IsWriteAccess)
						{
							if (String.IsNullOrEmpty(this.WriteLength))
							{
								emptyLength = true;
							}
							else if (FormatHelper.CheckOffsetString<ushort>(this.WriteLength, out val, out message, 1, GetMaxWriteLength()))
							{
								if (CheckIOLength(this.WriteOffset, val, out message))
								{
									CheckOverallIOLength(out message);
								}
							}
						}
						break;
					case "ChannelName":
						// Duplicate names are checked only for new channels; the ASCII check runs
						// only when the name is not a duplicate, so it keeps that message.
						if (this.ChannelName != null && this.IsChannelNameEditable)
						{
							if (this.ExistingChannelNames.Find(delegate(string name)
								{
									return name.Equals(this.ChannelName, StringComparison.InvariantCultureIgnoreCase);
								}) != null)
							{
								message = strings.ErrorChannelName;
							}
							if (LegacyConfig && String.IsNullOrEmpty(message))
							{
								if (!Validator.CheckASCII(this.ChannelName, out message) || this.ChannelName.Contains("'"))
								{
									message = Util.Res.ErrorInvalidCharacter;
								}
							}
						}
						break;
					case "Comment":
						if (this.Comment != null && LegacyConfig)
						{
							if (!Validator.CheckASCII(this.Comment, out message) || this.Comment.Contains("'"))
							{
								message = Util.Res.ErrorInvalidCharacter;
							}
						}
						break;
					default:
						// Unknown columns return early and leave errorProperties and IsValid
						// unchanged.
						return String.Empty;
				}

				// An empty length counts as an error of its property too, so checking another
				// property afterwards does not make the channel valid again.
				if (String.IsNullOrEmpty(message) && !emptyLength)
				{
					this.errorProperties.Remove(columnName);
				}
				else
				{
					if (!this.errorProperties.Contains(columnName))
					{
						this.errorProperties.Add(columnName);
					}
				}

				// Because errors are tracked per property, a field that is valid now still leaves
				// IsValid false while any other field is in error.
				bool valid = (this.errorProperties.Count == 0);
				if (emptyLength)
				{
					valid = false;
				}
				this.IsValid = valid;

				this.lastError = message;
				return message;
			}
		}

		/// <summary>
		/// Checks if the IO configuration doesn't exceeds the limit of max IO offset
		/// </summary>
		/// <param name="offset"></param>
		/// <param name="length"></param>
		/// <param name="message"></param>
		/// <returns>true if the configuration is valid, false if the offset + length excedes the limit</returns>
		private bool CheckIOLength(ushort offset, ushort length, out string message)
		{
			// The int sum cannot overflow. For example, offset 65535 with length 1 gives 65536 and
			// passes, while length 2 gives 65537 and fails.
			if (offset + length > 65536)
			{
				message = strings.ErrorMaxOffset;
				return false;
			}
			message = String.Empty;
			return true;
		}

		/// <summary>
		/// Checks the sum of the read and write length does not exceed 98 for legacy configurations
		/// </summary>
		/// <param name="message"></param>
		/// <returns>true if the sum of read and write length is less or equal to 98, otherwise false</returns>
		private bool CheckOverallIOLength(out string message)
		{
			// The 98 total applies only to legacy read-write codes. For example, a read length of
			// 60 plus a write length of 40 gives 100 and is rejected.
			if (LegacyConfig && IsReadAccess && IsWriteAccess)
			{
				ushort readLength = 0;
				ushort writeLength = 0;
				if (FormatHelper.CheckOffsetString<ushort>(this.ReadLength, out readLength, out message, 1, GetMaxReadLength())
					&& FormatHelper.CheckOffsetString<ushort>(this.WriteLength, out writeLength, out message, 1, GetMaxWriteLength())
					&& readLength + writeLength > 98)
				{
					message = strings.ErrorIOLength;
					return false;
				}
			}

			message = String.Empty;
			return true;
		}

		/// <summary>
		/// Returns the maximum register address
		/// </summary>
		/// <returns>The maximum address</returns>
		private ushort GetMaxOffset()
		{
			return 65535;
		}

		/// <summary>
		/// Returns the maximum value for the read length input depending of the protocol
		/// </summary>
		/// <returns>The maximum value for the read input</returns>
		private ushort GetMaxReadLength()
		{
			ushort maxReadLength = 0;
			if (LegacyConfig)
			{
				// Legacy caps are the same for read and write; otherwise bit codes allow 2000 and
				// register codes allow 125.
				maxReadLength = 98;
			}
			else if (IsBitAccess(this.FunctionCode))
			{
				maxReadLength = 2000;
			}
			else
			{
				maxReadLength = 125;
			}
			return maxReadLength;
		}

		/// <summary>
		/// Returns the maximum value for the write length input depending of the protocol
		/// </summary>
		/// <returns>The maximum value for the write length input</returns>
		private ushort GetMaxWriteLength()
		{
			ushort maxWriteLength = 0;
			if (LegacyConfig)
			{
				maxWriteLength = 98;
			}
			else if (IsBitAccess(this.FunctionCode))
			{
				// Bit writes are capped at 1968, ReadWriteMultipleRegisters at 121 and other
				// register writes at 123.
				maxWriteLength = 1968;
			}
			else if (this.FunctionCode == MBFunctionCode.ReadWriteMultipleRegisters)
			{
				maxWriteLength = 121;
			}
			else
			{
				maxWriteLength = 123;
			}
			return maxWriteLength;
		}

		/// <summary>
		/// Determines if the specified function code is a bit access type 
		/// </summary>
		/// <remarks>This method is public for unit tests</remarks>
		/// <param name="functionCode">The function code to check</param>
		/// <returns>true if the functionCode is a bit access type, otherwise false</returns>
		public static bool IsBitAccess(MBFunctionCode functionCode)
		{
			if (functionCode == MBFunctionCode.ReadCoils 
				|| functionCode == MBFunctionCode.ReadDiscreteInputs
				|| functionCode == MBFunctionCode.WriteSingleCoil
				|| functionCode == MBFunctionCode.WriteMultipleCoils)
			{
				return true;
			}
			return false;
		}

		#endregion

		#region Save data

		/// <summary>Extract data from all fields</summary>
		/// <param name="item">Item to be filled with configurator data</param>
		internal void GetData(ModbusChannelItem item)
		{
			item.stName = ChannelName;
			item.stComment = Comment;
			item.bKeepLastValue = KeepLastValue;

			// Values that fail to parse leave the matching item fields unchanged instead of
			// overwriting them.
			bool overflow;
			ushort usResult = 0;
			string outMessage;

			if (IsReadAccess)
			{
				if (FormatHelper.CheckOffsetString(this.ReadOffsetText, out usResult, out outMessage, 0, GetMaxOffset(), ReadPresets))
				{
					item.usReadOffset = usResult;
				}
				if (FormatHelper.TryParse<ushort>(this.ReadLength, out usResult, out overflow))
				{
					item.usReadLength = usResult;
				}
			}
			else
			{
				item.usReadOffset = 0;
				item.usReadLength = 0;
			}

			if (IsWriteAccess)
			{
				if (FormatHelper.CheckOffsetString(this.WriteOffsetText, out usResult, out outMessage, 0, GetMaxOffset(), WritePresets))
				{
					item.usWriteOffset = usResult;
				}
				if (FormatHelper.TryParse<ushort>(this.WriteLength, out usResult, out overflow))
				{
					item.usWriteLength = usResult;
					// Fixed-length codes always save a length of 1, whatever the text holds.
					if (New.FCAccess.CheckFixedWriteLength(this.FunctionCode))
					{
						item.usWriteLength = 1;
					}
				}
			}
			else
			{
				item.usWriteOffset = 0;
				item.usWriteLength = 0;
			}

			item.triggerType = this.TriggerType;
			item.uiCycleTime = CycleTime;
			item.editstyle = _editStyle;

			item.usFunctionCode = (ushort)FunctionCode;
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
