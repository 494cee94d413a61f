/*
 * Shows and edits the Modbus master settings of one connector: the response timeout, the time
 * between frames, ASCII or RTU transmission, and automatic reconnect. Reload reads the parameters
 * through a ModbusHelper into _masterparams and fills the controls. Change events mark the page
 * dirty, and Save writes the form values back through the same helper. The frame's
 * OnlineStateChanged event drives EnableButtons, which locks every input while an application is
 * online. Reload must run before the control's handle is created, because both the handle hooks
 * and EnableButtons use _conneditorframe and _masterparams, which only Reload assigns.
 */
namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    using PELTELOR.ElreVia.Core.OnlineHelp;
    using PELTELOR.ElreVia.DeviceEditor;
    using PELTELOR.ElreVia.DeviceObject;
    using PELTELOR.ElreVia.OnlineUI;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    [AssociatedOnlineHelpTopic("core.deviceeditormodbus.editor.chm::/modbus_configurationmaster.htm")]
    [AssociatedOnlineHelpTopic("core_modbus_configuration_editor.chm::/_mod_edt_master_com.htm")]
    public class ModbusMasterPage : UserControl, IEditorPage, IEditorPageAppearance
    {
        /// <summary>
        /// Created in Reload from the frame's associated device object, so Save works with the same
        /// device that Reload read.
        /// </summary>
        public ModbusHelper _modbushelper;
        public IConnector _conn;
        public IConnectorEditorFrame _conneditorframe;
        /// <summary>
        /// Holds the parameters Reload loaded. GetMasterParamsFromForm overwrites them in place
        /// before Save writes them back.
        /// </summary>
        public ModbusMasterParams _masterparams;
        /// <summary>
        /// Holds the control most recently passed to InputValidation. The two text handlers and
        /// InputValidation all assign it.
        /// </summary>
        private Control _masterControl;

        #region UI Element Declaration

        private IContainer components;
        private IConnectorEditorFrame _ParentFrame;
        private int _ConnectorId;
        /// <summary>
        /// True only while Reload fills the controls, so the change events those assignments raise
        /// are not taken as user edits.
        /// </summary>
        private bool _bReloadActive;
        /// <summary>
        /// Set by SetProjectChange and cleared only after a successful save, so Save does nothing
        /// until the user has changed something.
        /// </summary>
        private bool _bChanged;
        private PictureBox pictureBox1;
        private GroupBox groupBox1;
        private RadioButton _rbTransASCII;
        private RadioButton _rbTransRTU;
        private Label _slbTimeBetweenFrames;
        private Label _slbResponseTimeout;
        private TextBox _tbTimeBetweenFrames;
        private TextBox _tbResponseTimeOut;
        private Label label1;
        private ErrorProvider errorProvider1;
        private CheckBox _autoAckCheckBox;
        private ToolTip toolTip;

        #endregion UI Element Declaration

        public ModbusMasterPage()
        {
            this.InitializeComponent();
        }

        #region properties

        public string PageName
        {
            get { return strings.ModbusMasterPageName; }
        }

        public Icon Icon
        {
            get { return null; }
        }

        public Control Control
        {
            get { return this; }
        }

        /// <summary>
        /// Fixed key that identifies this page, separate from the localized PageName.
        /// </summary>
        public string PageIdentifier
        {
            get { return "ModbusMasterPage"; }
        }

        public IConnectorEditorFrame ConnectorEditorFrame
        {
            get
            {
                return this._ParentFrame;
            }
            set
            {
                this._ParentFrame = value;
            }
        }

        public int ConnectorId
        {
            get
            {
                return this._ConnectorId;
            }
            set
            {
                this._ConnectorId = value;
            }
        }
        #endregion properties

        #region Methods

        /// <summary>
        /// Takes frame and connector from the editor; the online handler is wired when the handle
        /// is created.
        /// </summary>
        internal void register(AbstractDeviceEditor editor)
        {
            this.ConnectorEditorFrame = editor.ConnectorEditorFrame;
            this.ConnectorId = editor.ConnectorId;
        }

        /// <summary>
        /// Clears only the frame. ConnectorId keeps its value until a later register call.
        /// </summary>
        internal void unregister(AbstractDeviceEditor editor)
        {
            this.ConnectorEditorFrame = null;
        }

        /// <summary>
        /// Subscribes through _conneditorframe, which only Reload assigns, so the handle must be
        /// created after Reload. EnableButtons then sets the initial enabled state.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            // UI Updates
            this._conneditorframe.OnlineStateChanged += this.OnOnlineStateChanged;
            this.EnableButtons();

            base.OnHandleCreated(e);
        }

        /// <summary>
        /// Unsubscribes the handler added in OnHandleCreated, so a destroyed page no longer reacts
        /// to the frame.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // UI Updates
            this._conneditorframe.OnlineStateChanged -= this.OnOnlineStateChanged;

            base.OnHandleDestroyed(e);
        }

        public void Reload()
        {
            this._conneditorframe = this.ConnectorEditorFrame;
            this._conn = this._conneditorframe.GetConnector(this.ConnectorId, false);
            this._modbushelper = new ModbusHelper(this._conneditorframe.GetAssociatedDeviceObject(false));
            this._masterparams = this._modbushelper.LoadMasterParameters(this._conn);
            this._bReloadActive = true;
            // If the helper returns no parameters, the controls keep their previous contents.
            if (this._masterparams != null)
            {
                this._tbResponseTimeOut.Text = Convert.ToString(this._masterparams.usResponseTimeOut);
                this._tbTimeBetweenFrames.Text = Convert.ToString(this._masterparams.usTimeBetweenFrames);
                // Uses Contains rather than equality because saved values are wrapped in single
                // quotes. For example, a stored "'ASCII'" contains "ASCII", so the ASCII button is
                // selected.
                bool bAscii = this._masterparams.stTransmission.Contains(Transmission.ASCII.ToString());
                if (bAscii)
                    this._rbTransASCII.Select();
                else this._rbTransRTU.Select();

                // Both radio buttons stay usable when ASCII is supported. They also stay usable
                // when ASCII is already the current mode, so the user can still switch back to
                // RTU.
                this._rbTransRTU.Enabled = this._masterparams.ASCIIsupported || bAscii;
                this._rbTransASCII.Enabled = this._masterparams.ASCIIsupported || bAscii;
                this._autoAckCheckBox.Enabled = this._masterparams.AutoReconnectEnabled;
                // The box is only shown checked when auto reconnect is allowed at all, whatever
                // the stored AutoReconnect flag says.
                this._autoAckCheckBox.Checked = this._masterparams.AutoReconnectEnabled && this._masterparams.AutoReconnect;
            }
            this._bReloadActive = false;
        }

        /// <summary>
        /// If parsing the form fails, _bChanged stays true, so a later Save tries again. bCommit is
        /// not read.
        /// </summary>
        public void Save(bool bCommit)
        {
            if (this._bChanged && this.GetMasterParamsFromForm())
            {
                this._modbushelper.SaveMasterParameters(this._conneditorframe, this._conn, this._masterparams);
                this._bChanged = false;
            }
        }

        /// <summary>
        /// Copies the controls into _masterparams field by field. If a conversion throws, the
        /// fields assigned before it keep their new values. For example, a valid timeout with an
        /// invalid frame gap leaves usResponseTimeOut already updated. The method then shows a
        /// message and returns false.
        /// </summary>
        private bool GetMasterParamsFromForm()
        {
            try
            {
                this._masterparams.usResponseTimeOut =
                    Convert.ToUInt16(this._tbResponseTimeOut.Text, 10);

                this._masterparams.usTimeBetweenFrames =
                    Convert.ToUInt16(this._tbTimeBetweenFrames.Text, 10);

                // Writes the transmission name wrapped in single quotes. Reload accepts that form
                // through its Contains check.
                if (this._rbTransASCII.Checked)
                    this._masterparams.stTransmission = "'" + Transmission.ASCII.ToString() + "'";
                else if (this._rbTransRTU.Checked)
                    this._masterparams.stTransmission = "'" + Transmission.RTU.ToString() + "'";

                this._masterparams.AutoReconnect = this._autoAckCheckBox.Checked;

                return true;
            }
            catch
            {
                APEnvironment.MessageService.Information(strings.ErrorInvalidParameter, "InvalidParameter");
                return false;
            }
        }

        /// <summary>
        /// Ignored while Reload is filling controls. Otherwise it marks the page dirty and asks the
        /// frame for the connector with true, where Reload passes false.
        /// </summary>
        private void SetProjectChange(object sender, EventArgs e)
        {
            if (!this._bReloadActive)
            {
                this._bChanged = true;
                this.ConnectorEditorFrame.GetConnector(this.ConnectorId, true);
            }
        }

        #region OnlineState

        /// <summary>
        /// When the frame does not implement IHasOnlineMode, this returns default(OnlineState).
        /// </summary>
        private OnlineState OnlineState
        {
            get
            {
                var onlineModeFrame = this._conneditorframe as IHasOnlineMode;
                return onlineModeFrame == null
                    ? default(OnlineState)
                    : onlineModeFrame.OnlineState;
            }
        }

        private void OnOnlineStateChanged(object sender, EventArgs e)
        {
            this.EnableButtons();
        }

        private void EnableButtons()
        {
            // A non-empty OnlineApplication means an application is online, so every input is
            // locked.
            if (this.OnlineState.OnlineApplication != Guid.Empty)
            {
                this._tbResponseTimeOut.Enabled = false;
                this._tbTimeBetweenFrames.Enabled = false;
                this._rbTransASCII.Enabled = false;
                this._rbTransRTU.Enabled = false;
                this._autoAckCheckBox.Enabled = false;
            }
            else
            {
                this._tbResponseTimeOut.Enabled = true;
                this._tbTimeBetweenFrames.Enabled = true;
                // Offline, the transmission buttons are re-enabled only when extended function
                // codes are off. Otherwise they keep the state Reload gave them.
                if (!this._masterparams.bUseExtendedFunctionCodes)
                {
                    this._rbTransASCII.Enabled = true;
                    this._rbTransRTU.Enabled = true;
                }

                this._autoAckCheckBox.Enabled = this._masterparams.AutoReconnectEnabled;
            }
        }

        #endregion OnlineState

        #region EventHandler

        /// <summary>
        /// Accepts text that parses as an unsigned number below uiLessThan, clears the error mark
        /// and records a change. Empty, non-numeric, negative or too-large text throws or fails the
        /// test, shows the error mark, and leaves the page clean. stControltext is not read.
        /// </summary>
        private void InputValidation(object sender, EventArgs e, string stControltext, uint uiLessThan)
        {
            this._masterControl = (Control)sender;
            try
            {
                if (Convert.ToUInt32(this._masterControl.Text) < uiLessThan)
                {
                    this.errorProvider1.SetError(this._masterControl, null);
                    this.SetProjectChange(sender, e);
                }
                else
                {
                    this.errorProvider1.SetError(this._masterControl, strings.ErrorInvalidParameter);
                }
            }
            catch
            {
                this.errorProvider1.SetError(this._masterControl, strings.ErrorInvalidParameter);
            }
        }

        private void _tbResponseTimeout_TextChanged(object sender, EventArgs e)
        {
            this._masterControl = (Control)sender;
            // 0x10000 allows 0 to 65535, the range that Convert.ToUInt16 in
            // GetMasterParamsFromForm accepts.
            this.InputValidation(sender, e, this._masterControl.Text, 0x10000);
        }

        private void _tbTimeBetweenFrames_TextChanged(object sender, EventArgs e)
        {
            this._masterControl = (Control)sender;
            this.InputValidation(sender, e, this._masterControl.Text, 0x10000);
        }

        /// <summary>
        /// Both radio buttons share groupBox1, so checking ASCII unchecks RTU. That also raises
        /// this handler, which is why ASCII needs no handler of its own.
        /// </summary>
        private void _rbTransRTU_CheckedChanged(object sender, EventArgs e)
        {
            this.SetProjectChange(sender, e);
        }

        private void _autoAckCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            this.SetProjectChange(sender, e);
        }

        #endregion EventHandler

        #endregion Methods

        #region Components

        /// <summary>
        /// components owns the ErrorProvider and ToolTip, so disposing it releases them together
        /// with the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and takes their layout and texts from the resources. All inputs sit
        /// in groupBox1 and their change events are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModbusMasterPage));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this._autoAckCheckBox = new System.Windows.Forms.CheckBox();
            this._rbTransASCII = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this._rbTransRTU = new System.Windows.Forms.RadioButton();
            this._slbTimeBetweenFrames = new System.Windows.Forms.Label();
            this._slbResponseTimeout = new System.Windows.Forms.Label();
            this._tbTimeBetweenFrames = new System.Windows.Forms.TextBox();
            this._tbResponseTimeOut = new System.Windows.Forms.TextBox();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::PELTELOR.ElreVia.DeviceEditorModbus.strings.Modbuslogo;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this._autoAckCheckBox);
            this.groupBox1.Controls.Add(this._rbTransASCII);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this._rbTransRTU);
            this.groupBox1.Controls.Add(this._slbTimeBetweenFrames);
            this.groupBox1.Controls.Add(this._slbResponseTimeout);
            this.groupBox1.Controls.Add(this._tbTimeBetweenFrames);
            this.groupBox1.Controls.Add(this._tbResponseTimeOut);
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.ForeColor = System.Drawing.SystemColors.ControlText;
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // _autoAckCheckBox
            // 
            resources.ApplyResources(this._autoAckCheckBox, "_autoAckCheckBox");
            this._autoAckCheckBox.Name = "_autoAckCheckBox";
            this.toolTip.SetToolTip(this._autoAckCheckBox, resources.GetString("_autoAckCheckBox.ToolTip"));
            this._autoAckCheckBox.UseVisualStyleBackColor = true;
            this._autoAckCheckBox.CheckedChanged += new System.EventHandler(this._autoAckCheckBox_CheckedChanged);
            // 
            // _rbTransASCII
            // 
            resources.ApplyResources(this._rbTransASCII, "_rbTransASCII");
            this._rbTransASCII.Name = "_rbTransASCII";
            this._rbTransASCII.TabStop = true;
            this._rbTransASCII.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // _rbTransRTU
            // 
            resources.ApplyResources(this._rbTransRTU, "_rbTransRTU");
            this._rbTransRTU.Name = "_rbTransRTU";
            this._rbTransRTU.TabStop = true;
            this._rbTransRTU.UseVisualStyleBackColor = true;
            this._rbTransRTU.CheckedChanged += new System.EventHandler(this._rbTransRTU_CheckedChanged);
            // 
            // _slbTimeBetweenFrames
            // 
            resources.ApplyResources(this._slbTimeBetweenFrames, "_slbTimeBetweenFrames");
            this._slbTimeBetweenFrames.Name = "_slbTimeBetweenFrames";
            this.toolTip.SetToolTip(this._slbTimeBetweenFrames, resources.GetString("_slbTimeBetweenFrames.ToolTip"));
            // 
            // _slbResponseTimeout
            // 
            resources.ApplyResources(this._slbResponseTimeout, "_slbResponseTimeout");
            this._slbResponseTimeout.Name = "_slbResponseTimeout";
            // 
            // _tbTimeBetweenFrames
            // 
            resources.ApplyResources(this._tbTimeBetweenFrames, "_tbTimeBetweenFrames");
            this._tbTimeBetweenFrames.Name = "_tbTimeBetweenFrames";
            this._tbTimeBetweenFrames.TextChanged += new System.EventHandler(this._tbTimeBetweenFrames_TextChanged);
            // 
            // _tbResponseTimeOut
            // 
            resources.ApplyResources(this._tbResponseTimeOut, "_tbResponseTimeOut");
            this._tbResponseTimeOut.Name = "_tbResponseTimeOut";
            this.toolTip.SetToolTip(this._tbResponseTimeOut, resources.GetString("_tbResponseTimeOut.ToolTip"));
            this._tbResponseTimeOut.TextChanged += new System.EventHandler(this._tbResponseTimeout_TextChanged);
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // ModbusMasterPage
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.groupBox1);
            this.Name = "ModbusMasterPage";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion Components
    }
}
