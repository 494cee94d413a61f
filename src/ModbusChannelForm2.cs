/*
 * Shows a modal dialog that edits a Modbus channel model in place, with WinForms data binding for
 * most fields and hand-written handlers for the read and write offsets. The constructor points the
 * binding source at the caller's model and fills the combo boxes from the model's item lists.
 * OnShown then puts free-typed offsets back into the combo text. It also attaches handlers that
 * validate each keystroke, keep the raw text in the model and commit the parsed number on leaving
 * the combo or on OK. The OK button's Enabled state is written by the IsValid binding, by both
 * offset handlers and by the model's PropertyChanged handler.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using DeviceEditor = PELTELOR.ElreVia.Core.DeviceEditor;
using PELTELOR.ElreVia.DeviceEditorModbus.Forms;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    public class ModbusChannelForm2 : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.ComboBox _cbTrigger;
        private System.Windows.Forms.Button ButtonOk;
        private System.Windows.Forms.Button ButtonCancel;
        private System.Windows.Forms.TextBox _tbChannelName;
        private System.Windows.Forms.Label _slbChannelName;
        private System.Windows.Forms.Label _slbTrigger;
        /// <summary>
        /// Holds the per-control error icons. The offset handlers also read these messages back to
        /// decide whether OK may be enabled.
        /// </summary>
        private System.Windows.Forms.ErrorProvider errorProvider;
        private System.Windows.Forms.ComboBox _cbAccessType;
        private System.Windows.Forms.Label _slbAccessType;
        private System.Windows.Forms.Label _slbCycleTime;
        private System.Windows.Forms.TextBox _tbCycleTime;
        private System.Windows.Forms.GroupBox _sgbRead;
        private System.Windows.Forms.Label _slbReadOffset;
        private System.Windows.Forms.ComboBox _cbReadOffset;
        private System.Windows.Forms.TextBox _tbReadLength;
        private System.Windows.Forms.Label _slbReadLength;
        private System.Windows.Forms.GroupBox _sgbWrite;
        private System.Windows.Forms.Label _slbWriteOffset;
        private System.Windows.Forms.ComboBox _cbWriteOffset;
        private System.Windows.Forms.TextBox _tbWriteLength;
        private System.Windows.Forms.Label _slbWriteLength;
        private System.Windows.Forms.GroupBox _sgbChannel;
        private System.Windows.Forms.Label _slbErrorHandling;

        /// <summary>
        /// The constructor replaces this default instance with the caller's model, so edits made in
        /// the dialog land on the caller's object.
        /// </summary>
        private ModbusChannelModel configModel = new ModbusChannelModel();
        private System.Windows.Forms.TextBox _tbComment;
        private System.Windows.Forms.Label _slbComment;
        /// <summary>
        /// The designer sets a type as its data source; the constructor replaces it with the actual
        /// model instance.
        /// </summary>
        private System.Windows.Forms.BindingSource modbusChannelModelBindingSource;
        private System.Windows.Forms.ComboBox _cbErrorHandling;


        /// <summary>
        /// An exception anywhere in this setup is caught and ignored, so the dialog still opens
        /// with whatever bindings were added before it.
        /// </summary>
        public ModbusChannelForm2(ModbusChannelModel configModel)
        {
            try
            {
                //
                // Required for Windows Form Designer support
                //
                InitializeComponent();
                this.configModel = configModel;

                ((ISupportInitialize)modbusChannelModelBindingSource).BeginInit();
                // Setting the instance between BeginInit and EndInit defers the binding source's
                // reset until all combo bindings below are in place.
                this.modbusChannelModelBindingSource.DataSource = configModel;

                // Each combo follows one pattern: SelectedValue is bound to a model property with
                // OnPropertyChanged, so a new pick is written to the model at once. The item list
                // then supplies Description as the shown text and the named member as the value.
                this._cbErrorHandling.DataBindings.Add("SelectedValue", this.modbusChannelModelBindingSource, "KeepLastValue", true, DataSourceUpdateMode.OnPropertyChanged);
                this._cbErrorHandling.DataSource = this.configModel.ErrorHandlingItems;
                this._cbErrorHandling.DisplayMember = "Description";
                this._cbErrorHandling.ValueMember = "KeepLastValue";

                this._cbTrigger.DataBindings.Add("SelectedValue", this.modbusChannelModelBindingSource, "TriggerType", true, DataSourceUpdateMode.OnPropertyChanged);
                this._cbTrigger.DataSource = this.configModel.TriggerTypeItems;
                this._cbTrigger.DisplayMember = "Description";
                this._cbTrigger.ValueMember = "TriggerType";

                this._cbAccessType.DataBindings.Add("SelectedValue", this.modbusChannelModelBindingSource, "FunctionCode", true, DataSourceUpdateMode.OnPropertyChanged);
                this._cbAccessType.DataSource = this.configModel.SupportedFunctionCodes;
                this._cbAccessType.DisplayMember = "Description";
                this._cbAccessType.ValueMember = "FunctionCode";

                this._cbReadOffset.DataBindings.Add("SelectedValue", this.modbusChannelModelBindingSource, "ReadOffset", true, DataSourceUpdateMode.OnPropertyChanged);
                this._cbReadOffset.DataSource = this.configModel.ReadPresetsDataSource;
                this._cbReadOffset.DisplayMember = "Description";
                this._cbReadOffset.ValueMember = "Offset";

                this._cbWriteOffset.DataBindings.Add("SelectedValue", this.modbusChannelModelBindingSource, "WriteOffset", true, DataSourceUpdateMode.OnPropertyChanged);
                this._cbWriteOffset.DataSource = this.configModel.WritePresetsDataSource;
                this._cbWriteOffset.DisplayMember = "Description";
                this._cbWriteOffset.ValueMember = "Offset";

                ((ISupportInitialize)this.modbusChannelModelBindingSource).EndInit();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs after the bindings have chosen each offset combo's item. The handlers attached here
        /// read and write the model directly instead of through a binding.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // we have to set those manually in order to support user defined values for offset

            if ((this._cbReadOffset.SelectedItem as PresetItem) == null || 
                (this._cbReadOffset.SelectedItem as PresetItem).Offset != this.configModel.ReadOffset)
            {
                // A value that matches no preset leaves SelectedItem null, so the stored text is
                // shown instead. For example, a ReadOffset of 100 with no preset at 100 shows
                // ReadOffsetText here.
                this._cbReadOffset.Text = this.configModel.ReadOffsetText;
            }
            // The TextChanged and commit handlers both capture these locals, so the last parse
            // result is what a later Leave or OK commits.
            ushort parsedReadOffset = 0;
            bool readOffsetValid = false;
            // The handler is attached only after the text restore above, so that restore does not
            // run validation. Until the user edits the text, readOffsetValid stays false and the
            // commit leaves ReadOffset as the binding set it.
            this._cbReadOffset.TextChanged += delegate(object sender, EventArgs args)
            {
                // Every keystroke stores the raw text, whether or not it parses.
                this.configModel.ReadOffsetText = this._cbReadOffset.Text;
                string errorMessage = string.Empty;
                // Accepts the full ushort range, 0 to 65535, or an entry of the read presets. The
                // parsed value lands in parsedReadOffset.
                readOffsetValid = FormatHelper.CheckOffsetString(this.configModel.ReadOffsetText,
                    out parsedReadOffset, out errorMessage, 0, 65535,
                    this.configModel.ReadPresets);
                // The write handler reads this message back through GetError, so an empty message
                // here counts as a valid read offset there.
                this.errorProvider.SetError(this._cbReadOffset, errorMessage);
                // OK is also driven by the IsValid binding and by ConfigModel_PropertyChanged.
                // Whichever sets it last decides its state, so the write offset and the model
                // count here too.
                this.ButtonOk.Enabled = readOffsetValid && this.errorProvider.GetError(this._cbWriteOffset).Length == 0 && this.configModel.IsValid;
            };

            // Enter accepts the dialog without leaving the combo box, so OK commits as well.
            EventHandler commitReadOffset = delegate(object sender, EventArgs args)
            {
                if (readOffsetValid)
                {
                    // The numeric offset changes only on leaving the combo or on OK with valid
                    // text. Invalid text leaves ReadOffset unchanged while ReadOffsetText keeps the
                    // raw input.
                    this.configModel.ReadOffset = parsedReadOffset;
                }
            };
            // Both events share one handler.
            this._cbReadOffset.Leave += commitReadOffset;
            this.ButtonOk.Click += commitReadOffset;

            if ((this._cbWriteOffset.SelectedItem as PresetItem) == null ||
                (this._cbWriteOffset.SelectedItem as PresetItem).Offset != this.configModel.WriteOffset)
            {
                this._cbWriteOffset.Text = this.configModel.WriteOffsetText;
            }
            ushort parsedWriteOffset = 0;
            bool writeOffsetValid = false;            
            this._cbWriteOffset.TextChanged += delegate(object sender, EventArgs args)
            {
                this.configModel.WriteOffsetText = this._cbWriteOffset.Text;
                string errorMessage = string.Empty;
                // Parses the combo text directly; it is the same string just stored in
                // WriteOffsetText.
                writeOffsetValid = FormatHelper.CheckOffsetString(this._cbWriteOffset.Text,
                    out parsedWriteOffset, out errorMessage, 0, 65535,
                    this.configModel.WritePresets);
                this.errorProvider.SetError(this._cbWriteOffset, errorMessage);
                // Mirrors the read handler with the roles swapped. The other offset is judged by
                // its error icon rather than by readOffsetValid.
                this.ButtonOk.Enabled = writeOffsetValid && this.errorProvider.GetError(this._cbReadOffset).Length == 0 && this.configModel.IsValid;
            };

            EventHandler commitWriteOffset = delegate(object sender, EventArgs args)
            {
                if (writeOffsetValid)
                {
                    this.configModel.WriteOffset = parsedWriteOffset;
                }
            };
            this._cbWriteOffset.Leave += commitWriteOffset;
            this.ButtonOk.Click += commitWriteOffset;

            // Subscribed here and removed in Dispose, so the model stops calling into the form
            // once it is disposed.
            this.configModel.PropertyChanged += this.ConfigModel_PropertyChanged;            
        }

        private void ConfigModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the IsValid notification is handled; other property changes leave OK as it is.
            if (e.PropertyName == "IsValid")
            {
                this.ButtonOk.Enabled = this.configModel.IsValid;
            }
        }

        /// <summary>
        /// Applies the same restore as OnShown whenever another access type is picked. After
        /// OnShown has run, setting Text here raises the TextChanged handlers, so the offsets are
        /// validated again and their text is stored.
        /// </summary>
        private void _cbAccessType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if ((this._cbReadOffset.SelectedItem as PresetItem) == null ||
                (this._cbReadOffset.SelectedItem as PresetItem).Offset != this.configModel.ReadOffset)
            {
                this._cbReadOffset.Text = this.configModel.ReadOffsetText;
            }

            if ((this._cbWriteOffset.SelectedItem as PresetItem) == null ||
                (this._cbWriteOffset.SelectedItem as PresetItem).Offset != this.configModel.WriteOffset)
            {
                this._cbWriteOffset.Text = this.configModel.WriteOffsetText;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The model belongs to the caller and can outlive the dialog. Without this line,
                // its event would keep the disposed form reachable and could still write to its
                // button.
                this.configModel.PropertyChanged -= this.ConfigModel_PropertyChanged;
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModbusChannelForm2));
            this._cbTrigger = new System.Windows.Forms.ComboBox();
            this.ButtonOk = new System.Windows.Forms.Button();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this._tbChannelName = new System.Windows.Forms.TextBox();
            this._slbChannelName = new System.Windows.Forms.Label();
            this._slbTrigger = new System.Windows.Forms.Label();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this._slbAccessType = new System.Windows.Forms.Label();
            this._cbAccessType = new System.Windows.Forms.ComboBox();
            this._slbCycleTime = new System.Windows.Forms.Label();
            this._tbCycleTime = new System.Windows.Forms.TextBox();
            this._sgbRead = new System.Windows.Forms.GroupBox();
            this._slbReadOffset = new System.Windows.Forms.Label();
            this._slbErrorHandling = new System.Windows.Forms.Label();
            this._cbErrorHandling = new System.Windows.Forms.ComboBox();
            this._cbReadOffset = new System.Windows.Forms.ComboBox();
            this._tbReadLength = new System.Windows.Forms.TextBox();
            this._slbReadLength = new System.Windows.Forms.Label();
            this._sgbWrite = new System.Windows.Forms.GroupBox();
            this._slbWriteOffset = new System.Windows.Forms.Label();
            this._cbWriteOffset = new System.Windows.Forms.ComboBox();
            this._tbWriteLength = new System.Windows.Forms.TextBox();
            this._slbWriteLength = new System.Windows.Forms.Label();
            this._sgbChannel = new System.Windows.Forms.GroupBox();
            this._slbComment = new System.Windows.Forms.Label();
            this._tbComment = new System.Windows.Forms.TextBox();
            this.modbusChannelModelBindingSource = new System.Windows.Forms.BindingSource(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this._sgbRead.SuspendLayout();
            this._sgbWrite.SuspendLayout();
            this._sgbChannel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.modbusChannelModelBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // _cbTrigger
            // 
            this._cbTrigger.BackColor = System.Drawing.Color.White;
            this._cbTrigger.DisplayMember = "TriggerType";
            this._cbTrigger.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbTrigger.FormattingEnabled = true;
            resources.ApplyResources(this._cbTrigger, "_cbTrigger");
            this._cbTrigger.Name = "_cbTrigger";
            this._cbTrigger.ValueMember = "TriggerType";
            // 
            // ButtonOk
            // 
            resources.ApplyResources(this.ButtonOk, "ButtonOk");
            this.ButtonOk.DataBindings.Add(new System.Windows.Forms.Binding("Enabled", this.modbusChannelModelBindingSource, "IsValid", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.ButtonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ButtonOk.Name = "ButtonOk";
            this.ButtonOk.UseVisualStyleBackColor = true;
            // 
            // ButtonCancel
            // 
            resources.ApplyResources(this.ButtonCancel, "ButtonCancel");
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.UseVisualStyleBackColor = true;
            // 
            // _tbChannelName
            // 
            this._tbChannelName.DataBindings.Add(new System.Windows.Forms.Binding("Text", this.modbusChannelModelBindingSource, "ChannelName", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this._tbChannelName.DataBindings.Add(new System.Windows.Forms.Binding("Enabled", this.modbusChannelModelBindingSource, "IsChannelNameEditable", true));
            resources.ApplyResources(this._tbChannelName, "_tbChannelName");
            this._tbChannelName.Name = "_tbChannelName";
            // 
            // _slbChannelName
            // 
            resources.ApplyResources(this._slbChannelName, "_slbChannelName");
            this._slbChannelName.Name = "_slbChannelName";
            // 
            // _slbTrigger
            // 
            resources.ApplyResources(this._slbTrigger, "_slbTrigger");
            this._slbTrigger.Name = "_slbTrigger";
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            this.errorProvider.DataSource = this.modbusChannelModelBindingSource;
            // 
            // _slbAccessType
            // 
            resources.ApplyResources(this._slbAccessType, "_slbAccessType");
            this._slbAccessType.Name = "_slbAccessType";
            // 
            // _cbAccessType
            // 
            this._cbAccessType.DisplayMember = "FunctionCode";
            this._cbAccessType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbAccessType.FormattingEnabled = true;
            resources.ApplyResources(this._cbAccessType, "_cbAccessType");
            this._cbAccessType.Name = "_cbAccessType";
            this._cbAccessType.ValueMember = "FunctionCode";
            this._cbAccessType.SelectedIndexChanged += new System.EventHandler(this._cbAccessType_SelectedIndexChanged);
            // 
            // _slbCycleTime
            // 
            resources.ApplyResources(this._slbCycleTime, "_slbCycleTime");
            this._slbCycleTime.Name = "_slbCycleTime";
            // 
            // _tbCycleTime
            // 
            this._tbCycleTime.DataBindings.Add(new System.Windows.Forms.Binding("Text", this.modbusChannelModelBindingSource, "CycleTime", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this._tbCycleTime.DataBindings.Add(new System.Windows.Forms.Binding("Enabled", this.modbusChannelModelBindingSource, "CycleTimeEnabled", true));
            resources.ApplyResources(this._tbCycleTime, "_tbCycleTime");
            this._tbCycleTime.Name = "_tbCycleTime";
            // 
            // _sgbRead
            // 
            this._sgbRead.Controls.Add(this._slbReadOffset);
            this._sgbRead.Controls.Add(this._slbErrorHandling);
            this._sgbRead.Controls.Add(this._cbErrorHandling);
            this._sgbRead.Controls.Add(this._cbReadOffset);
            this._sgbRead.Controls.Add(this._tbReadLength);
            this._sgbRead.Controls.Add(this._slbReadLength);
            this._sgbRead.ForeColor = System.Drawing.SystemColors.ControlText;
            resources.ApplyResources(this._sgbRead, "_sgbRead");
            this._sgbRead.Name = "_sgbRead";
            this._sgbRead.TabStop = false;
            // 
            // _slbReadOffset
            // 
            resources.ApplyResources(this._slbReadOffset, "_slbReadOffset");
            this._slbReadOffset.Name = "_slbReadOffset";
            // 
            // _slbErrorHandling
            // 
            resources.ApplyResources(this._slbErrorHandling, "_slbErrorHandling");
            this._slbErrorHandling.Name = "_slbErrorHandling";
            // 
            // _cbErrorHandling
            // 
            this._cbErrorHandling.DataBindings.Add(new System.Windows.Forms.Binding("Enabled", this.modbusChannelModelBindingSource, "IsReadAccess", true));
            this._cbErrorHandling.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbErrorHandling.FormattingEnabled = true;
            resources.ApplyResources(this._cbErrorHandling, "_cbErrorHandling");
            this._cbErrorHandling.Name = "_cbErrorHandling";
            // 
            // _cbReadOffset
            // 
            this._cbReadOffset.DataBindings.Add(new System.Windows.Forms.Binding("Enabled", this.modbusChannelModelBindingSource, "IsReadAccess", true));
            this._cbReadOffset.FormattingEnabled = true;
            resources.ApplyResources(this._cbReadOffset, "_cbReadOffset");
            this._cbReadOffset.Name = "_cbReadOffset";
            // 
            // _tbReadLength
            // 
            this._tbReadLength.DataBindings.Add(new System.Windows.Forms.Binding("Text", this.modbusChannelModelBindingSource, "ReadLength", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this._tbReadLength.DataBindings.Add(new System.Windows.Forms.Binding("Enabled", this.modbusChannelModelBindingSource, "IsReadAccess", true));
            resources.ApplyResources(this._tbReadLength, "_tbReadLength");
            this._tbReadLength.Name = "_tbReadLength";
            // 
            // _slbReadLength
            // 
            resources.ApplyResources(this._slbReadLength, "_slbReadLength");
            this._slbReadLength.Name = "_slbReadLength";
            // 
            // _sgbWrite
            // 
            this._sgbWrite.Controls.Add(this._slbWriteOffset);
            this._sgbWrite.Controls.Add(this._cbWriteOffset);
            this._sgbWrite.Controls.Add(this._tbWriteLength);
            this._sgbWrite.Controls.Add(this._slbWriteLength);
            this._sgbWrite.ForeColor = System.Drawing.SystemColors.ControlText;
            resources.ApplyResources(this._sgbWrite, "_sgbWrite");
            this._sgbWrite.Name = "_sgbWrite";
            this._sgbWrite.TabStop = false;
            // 
            // _slbWriteOffset
            // 
            resources.ApplyResources(this._slbWriteOffset, "_slbWriteOffset");
            this._slbWriteOffset.Name = "_slbWriteOffset";
            // 
            // _cbWriteOffset
            // 
            this._cbWriteOffset.DataBindings.Add(new System.Windows.Forms.Binding("Enabled", this.modbusChannelModelBindingSource, "IsWriteAccess", true));
            this._cbWriteOffset.FormattingEnabled = true;
            resources.ApplyResources(this._cbWriteOffset, "_cbWriteOffset");
            this._cbWriteOffset.Name = "_cbWriteOffset";
            // 
            // _tbWriteLength
            // 
            this._tbWriteLength.DataBindings.Add(new System.Windows.Forms.Binding("Text", this.modbusChannelModelBindingSource, "WriteLength", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this._tbWriteLength.DataBindings.Add(new System.Windows.Forms.Binding("Enabled", this.modbusChannelModelBindingSource, "IsWriteLengthEditable", true));
            resources.ApplyResources(this._tbWriteLength, "_tbWriteLength");
            this._tbWriteLength.Name = "_tbWriteLength";
            // 
            // _slbWriteLength
            // 
            resources.ApplyResources(this._slbWriteLength, "_slbWriteLength");
            this._slbWriteLength.Name = "_slbWriteLength";
            // 
            // _sgbChannel
            // 
            this._sgbChannel.Controls.Add(this._slbComment);
            this._sgbChannel.Controls.Add(this._tbComment);
            this._sgbChannel.Controls.Add(this._slbChannelName);
            this._sgbChannel.Controls.Add(this._cbTrigger);
            this._sgbChannel.Controls.Add(this._tbChannelName);
            this._sgbChannel.Controls.Add(this._tbCycleTime);
            this._sgbChannel.Controls.Add(this._slbTrigger);
            this._sgbChannel.Controls.Add(this._slbCycleTime);
            this._sgbChannel.Controls.Add(this._slbAccessType);
            this._sgbChannel.Controls.Add(this._cbAccessType);
            this._sgbChannel.ForeColor = System.Drawing.SystemColors.ControlText;
            resources.ApplyResources(this._sgbChannel, "_sgbChannel");
            this._sgbChannel.Name = "_sgbChannel";
            this._sgbChannel.TabStop = false;
            // 
            // _slbComment
            // 
            resources.ApplyResources(this._slbComment, "_slbComment");
            this._slbComment.Name = "_slbComment";
            // 
            // _tbComment
            // 
            this._tbComment.DataBindings.Add(new System.Windows.Forms.Binding("Text", this.modbusChannelModelBindingSource, "Comment", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            resources.ApplyResources(this._tbComment, "_tbComment");
            this._tbComment.Name = "_tbComment";
            // 
            // modbusChannelModelBindingSource
            // 
            this.modbusChannelModelBindingSource.DataSource = typeof(DeviceEditorModbus.Forms.ModbusChannelModel);
            // 
            // ModbusChannelForm2
            // 
            this.AcceptButton = this.ButtonOk;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonCancel;
            this.Controls.Add(this._sgbChannel);
            this.Controls.Add(this._sgbWrite);
            this.Controls.Add(this._sgbRead);
            this.Controls.Add(this.ButtonCancel);
            this.Controls.Add(this.ButtonOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ModbusChannelForm2";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this._sgbRead.ResumeLayout(false);
            this._sgbRead.PerformLayout();
            this._sgbWrite.ResumeLayout(false);
            this._sgbWrite.PerformLayout();
            this._sgbChannel.ResumeLayout(false);
            this._sgbChannel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.modbusChannelModelBindingSource)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
