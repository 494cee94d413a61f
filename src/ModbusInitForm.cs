/*
 * Edits one Modbus init value in a dialog over a ModbusInitChannelModel supplied by the caller.
 * Length, default value and comment are data-bound to the model. The function code and offset
 * combo boxes get their selection and text by hand, through handlers attached in OnShown, and
 * bUpdating keeps the form's own writes from being echoed back. After each change the field
 * messages come from the model's IDataErrorInfo indexer, and OK follows IsValid.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using PELTELOR.ElreVia.DeviceEditorModbus.Forms;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    /// <summary>
    /// Dialog that edits one init value through a ModbusInitChannelModel. OK is enabled only
    /// while the model is valid.
    /// </summary>
    public class ModbusInitForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Button ButtonOk;
        private System.Windows.Forms.Button ButtonCancel;
        private System.Windows.Forms.ErrorProvider errorProvider;
        private System.Windows.Forms.Label _slbAccessType;
        private System.Windows.Forms.ComboBox _cbAccessType;
        private System.Windows.Forms.Label _slbWriteOffset;
        private System.Windows.Forms.ComboBox _cbWriteOffset;
        private System.Windows.Forms.Label _slbLength;
        private System.Windows.Forms.TextBox _tbLength;
        private System.Windows.Forms.Label _slbDefaultValue;
        private System.Windows.Forms.TextBox _tbDefaultValue;
        private System.Windows.Forms.Label _slbComment;
        private System.Windows.Forms.TextBox _tbComment;
        private System.Windows.Forms.BindingSource modbusInitChannelModelBindingSource;

        private ModbusInitChannelModel configModel = new ModbusInitChannelModel();

        /// <summary>
        /// Set while the form itself changes the function code or the offset combo box, so the
        /// offset handlers don't write back into the model.
        /// </summary>
        private bool bUpdating = false;

        public ModbusInitForm(ModbusInitChannelModel configModel)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // The passed model replaces the field's initial one, and all bindings below read this
            // instance.
            this.configModel = configModel;

            ((ISupportInitialize)this.modbusInitChannelModelBindingSource).BeginInit();
            this.modbusInitChannelModelBindingSource.DataSource = configModel;

            // The combo keeps this list object itself, and a List raises no change events, so the
            // model's codes must be final before the form is built.
            this._cbAccessType.DataSource = this.configModel.SupportedFunctionCodes;
            this._cbAccessType.DisplayMember = "Description";
            this._cbAccessType.ValueMember = "FunctionCode";

            // This is a BindingList, so when the model refills it and calls ResetBindings, the
            // dropdown follows a new function code.
            this._cbWriteOffset.DataSource = this.configModel.WritePresetsDataSource;
            this._cbWriteOffset.DisplayMember = "Description";
            this._cbWriteOffset.ValueMember = "Offset";

            // OnPropertyChanged pushes each keystroke into the model, which validates at once, so
            // OK and the error icons follow typing.
            this._tbLength.DataBindings.Add("Text", this.modbusInitChannelModelBindingSource, "Length", true, DataSourceUpdateMode.OnPropertyChanged);
            // Never lets Enabled flow only from model to control; a code with a fixed write length
            // disables the box while the model holds "1".
            this._tbLength.DataBindings.Add("Enabled", this.modbusInitChannelModelBindingSource, "IsLengthEditable", true, DataSourceUpdateMode.Never);
            this._tbDefaultValue.DataBindings.Add("Text", this.modbusInitChannelModelBindingSource, "DefaultValue", true, DataSourceUpdateMode.OnPropertyChanged);
            this._tbComment.DataBindings.Add("Text", this.modbusInitChannelModelBindingSource, "Comment", true, DataSourceUpdateMode.OnPropertyChanged);

            ((ISupportInitialize)this.modbusInitChannelModelBindingSource).EndInit();
        }

        /// <summary>
        /// The function code and offset handlers are attached here, after the initial selection
        /// and text are set, so that filling the combo boxes does not overwrite the model. This is
        /// done before the Shown event is raised, so its handlers find the dialog ready.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            // SelectedValue picks the item whose FunctionCode equals the model's code; neither
            // this selection nor the offset text is bound.
            this.bUpdating = true;
            this._cbAccessType.SelectedValue = this.configModel.FunctionCode;
            // we have to set the text manually in order to support user defined values for offset
            this._cbWriteOffset.Text = this.configModel.WriteOffsetText;
            this.bUpdating = false;

            this._cbAccessType.SelectedIndexChanged += this._cbAccessType_SelectedIndexChanged;
            this._cbWriteOffset.TextChanged += this._cbWriteOffset_TextChanged;
            this.configModel.PropertyChanged += this.ConfigModel_PropertyChanged;

            // Shows the loaded state at once; an empty length, for example, shows no icon but
            // leaves OK disabled.
            UpdateErrors();

            base.OnShown(e);
        }

        /// <summary>
        /// A new function code refills the offset presets; the offset text entered so far is put
        /// back and checked against the new presets.
        /// </summary>
        private void _cbAccessType_SelectedIndexChanged(object sender, EventArgs e)
        {
            FunctionCodeItem item = this._cbAccessType.SelectedItem as FunctionCodeItem;
            // Ignores changes made by the form itself, a cleared selection and a reselection of
            // the current code.
            if (this.bUpdating || item == null || item.FunctionCode == this.configModel.FunctionCode)
            {
                return;
            }
            this.bUpdating = true;
            try
            {
                // The model refills the preset list, which resets the combo and can change its
                // text. The model's offset text is therefore written back, and bUpdating stops the
                // TextChanged handler from storing the reset text.
                this.configModel.FunctionCode = item.FunctionCode;
                this._cbWriteOffset.Text = this.configModel.WriteOffsetText;
            }
            finally
            {
                // Cleared in finally, because a flag left set would stop every later offset edit
                // from reaching the model.
                this.bUpdating = false;
            }
            UpdateErrors();
        }

        private void _cbWriteOffset_TextChanged(object sender, EventArgs e)
        {
            if (!this.bUpdating)
            {
                // The model resolves preset descriptions and typed numbers alike; invalid text
                // keeps the previous WriteOffset but makes the model invalid.
                this.configModel.WriteOffsetText = this._cbWriteOffset.Text;
                UpdateErrors();
            }
        }

        private void ConfigModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsValid")
            {
                this.ButtonOk.Enabled = this.configModel.IsValid;
            }
            // All messages are refreshed because fields depend on each other: with offset 65530,
            // length 7 exceeds the limit of 65536 while length 6 passes.
            UpdateErrors();
        }

        /// <summary>
        /// Shows the model's message for each field next to it and enables OK only while the
        /// model is valid.
        /// </summary>
        private void UpdateErrors()
        {
            // The indexer returns an empty string for a valid field, which clears that field's
            // icon.
            this.errorProvider.SetError(this._cbWriteOffset, this.configModel["WriteOffsetText"]);
            this.errorProvider.SetError(this._tbLength, this.configModel["Length"]);
            this.errorProvider.SetError(this._tbDefaultValue, this.configModel["DefaultValue"]);
            this.errorProvider.SetError(this._tbComment, this.configModel["Comment"]);
            this.ButtonOk.Enabled = this.configModel.IsValid;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The model came from the caller, so the handler is removed to keep the model's
                // later events from reaching the disposed form.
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
            this.ButtonOk = new System.Windows.Forms.Button();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this._slbAccessType = new System.Windows.Forms.Label();
            this._cbAccessType = new System.Windows.Forms.ComboBox();
            this._slbWriteOffset = new System.Windows.Forms.Label();
            this._cbWriteOffset = new System.Windows.Forms.ComboBox();
            this._slbLength = new System.Windows.Forms.Label();
            this._tbLength = new System.Windows.Forms.TextBox();
            this._slbDefaultValue = new System.Windows.Forms.Label();
            this._tbDefaultValue = new System.Windows.Forms.TextBox();
            this._slbComment = new System.Windows.Forms.Label();
            this._tbComment = new System.Windows.Forms.TextBox();
            this.modbusInitChannelModelBindingSource = new System.Windows.Forms.BindingSource(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modbusInitChannelModelBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // _slbAccessType
            // 
            this._slbAccessType.AutoSize = true;
            this._slbAccessType.Location = new System.Drawing.Point(12, 15);
            this._slbAccessType.Name = "_slbAccessType";
            this._slbAccessType.TabIndex = 0;
            this._slbAccessType.Text = strings.TreetableColumnAccessType + ":";
            // 
            // _cbAccessType
            // 
            this._cbAccessType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbAccessType.FormattingEnabled = true;
            this._cbAccessType.Location = new System.Drawing.Point(120, 12);
            this._cbAccessType.Name = "_cbAccessType";
            this._cbAccessType.Size = new System.Drawing.Size(260, 21);
            this._cbAccessType.TabIndex = 1;
            // 
            // _slbWriteOffset
            // 
            this._slbWriteOffset.AutoSize = true;
            this._slbWriteOffset.Location = new System.Drawing.Point(12, 42);
            this._slbWriteOffset.Name = "_slbWriteOffset";
            this._slbWriteOffset.TabIndex = 2;
            this._slbWriteOffset.Text = strings.TreetableColumnWriteOffset + ":";
            // 
            // _cbWriteOffset
            // 
            this._cbWriteOffset.FormattingEnabled = true;
            this._cbWriteOffset.Location = new System.Drawing.Point(120, 39);
            this._cbWriteOffset.Name = "_cbWriteOffset";
            this._cbWriteOffset.Size = new System.Drawing.Size(260, 21);
            this._cbWriteOffset.TabIndex = 3;
            // 
            // _slbLength
            // 
            this._slbLength.AutoSize = true;
            this._slbLength.Location = new System.Drawing.Point(12, 69);
            this._slbLength.Name = "_slbLength";
            this._slbLength.TabIndex = 4;
            this._slbLength.Text = strings.TreetableColumnLength + ":";
            // 
            // _tbLength
            // 
            this._tbLength.Location = new System.Drawing.Point(120, 66);
            this._tbLength.Name = "_tbLength";
            this._tbLength.Size = new System.Drawing.Size(260, 20);
            this._tbLength.TabIndex = 5;
            // 
            // _slbDefaultValue
            // 
            this._slbDefaultValue.AutoSize = true;
            this._slbDefaultValue.Location = new System.Drawing.Point(12, 95);
            this._slbDefaultValue.Name = "_slbDefaultValue";
            this._slbDefaultValue.TabIndex = 6;
            this._slbDefaultValue.Text = strings.TreetableColumnDefaultValue + ":";
            // 
            // _tbDefaultValue
            // 
            this._tbDefaultValue.Location = new System.Drawing.Point(120, 92);
            this._tbDefaultValue.Name = "_tbDefaultValue";
            this._tbDefaultValue.Size = new System.Drawing.Size(260, 20);
            this._tbDefaultValue.TabIndex = 7;
            // 
            // _slbComment
            // 
            this._slbComment.AutoSize = true;
            this._slbComment.Location = new System.Drawing.Point(12, 121);
            this._slbComment.Name = "_slbComment";
            this._slbComment.TabIndex = 8;
            this._slbComment.Text = strings.TreetableColumnComment + ":";
            // 
            // _tbComment
            // 
            this._tbComment.Location = new System.Drawing.Point(120, 118);
            this._tbComment.Name = "_tbComment";
            this._tbComment.Size = new System.Drawing.Size(260, 20);
            this._tbComment.TabIndex = 9;
            // 
            // ButtonOk
            // 
            this.ButtonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ButtonOk.Location = new System.Drawing.Point(224, 156);
            this.ButtonOk.Name = "ButtonOk";
            this.ButtonOk.Size = new System.Drawing.Size(75, 23);
            this.ButtonOk.TabIndex = 10;
            this.ButtonOk.Text = "OK";
            this.ButtonOk.UseVisualStyleBackColor = true;
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Location = new System.Drawing.Point(305, 156);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(75, 23);
            this.ButtonCancel.TabIndex = 11;
            this.ButtonCancel.Text = "Cancel";
            this.ButtonCancel.UseVisualStyleBackColor = true;
            // 
            // errorProvider
            // 
            this.errorProvider.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
            this.errorProvider.ContainerControl = this;
            // 
            // modbusInitChannelModelBindingSource
            // 
            this.modbusInitChannelModelBindingSource.DataSource = typeof(DeviceEditorModbus.Forms.ModbusInitChannelModel);
            // 
            // ModbusInitForm
            // 
            this.AcceptButton = this.ButtonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(410, 191);
            this.Controls.Add(this._slbAccessType);
            this.Controls.Add(this._cbAccessType);
            this.Controls.Add(this._slbWriteOffset);
            this.Controls.Add(this._cbWriteOffset);
            this.Controls.Add(this._slbLength);
            this.Controls.Add(this._tbLength);
            this.Controls.Add(this._slbDefaultValue);
            this.Controls.Add(this._tbDefaultValue);
            this.Controls.Add(this._slbComment);
            this.Controls.Add(this._tbComment);
            this.Controls.Add(this.ButtonOk);
            this.Controls.Add(this.ButtonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ModbusInitForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = strings.ModbusSlaveInitPageName;
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modbusInitChannelModelBindingSource)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
