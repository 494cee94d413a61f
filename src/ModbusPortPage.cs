/*
 * Shows and edits the serial port settings of a Modbus connector: COM port, baud rate, parity,
 * data bits and stop bits. Reload loads the port parameters through a ModbusHelper into
 * _masterparams and fills the controls. On the first load with parameters, Reload also binds the
 * baud rate list to the connector's parameter enumeration and disables read-only inputs. Change
 * events mark the page dirty through SetProjectChange. Save either writes the parsed values back
 * or, if parsing fails, reloads the stored ones.
 */
namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    using PELTELOR.ElreVia.Core.OnlineHelp;
    using PELTELOR.ElreVia.DeviceEditor;
    using PELTELOR.ElreVia.DeviceEditor.Util;
    using PELTELOR.ElreVia.DeviceObject;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    [AssociatedOnlineHelpTopic("core.deviceeditormodbus.editor.chm::/modbus_configurationmaster.htm")]
    [AssociatedOnlineHelpTopic("core_modbus_configuration_editor.chm::/_mod_edt_master_com.htm")]
    public class ModbusPortPage : UserControl, IEditorPage, IEditorPageAppearance
    {
        /// <summary>
        /// Created without a device object, unlike the master page. The same instance serves
        /// loading, saving and the read-only checks.
        /// </summary>
        public ModbusHelper _modbushelper = new ModbusHelper();
        public IConnector _conn;
        public IConnectorEditorFrame _conneditorframe;
        public ModbusMasterParams _masterparams;
        /// <summary>
        /// Holds the control most recently passed to InputValidation. The two text handlers and
        /// InputValidation all assign it.
        /// </summary>
        private Control _masterControl;

        #region UI Elemente Declaration

        private IContainer components;
        private IConnectorEditorFrame _ParentFrame;
        private int _ConnectorId;
        /// <summary>
        /// True only while Reload fills the controls, so the change events those assignments raise
        /// are not taken as user edits.
        /// </summary>
        private bool _bReloadActive;
        private bool _bChanged;
        /// <summary>
        /// Makes the baud rate binding and the read-only checks run once per page instance, on the
        /// first Reload that returns parameters.
        /// </summary>
        private bool _init;
        private Label _slbBaudRate;
        private GroupBox groupBox1;
        private ComboBox _cbBaudrate;
        private ComboBox _cbParity;
        private Label _slbParity;
        private Label _slbDataBits;
        private Label _slbStopBits;
        private TextBox _tbStopBits;
        private TextBox _tbDataBits;
        private ErrorProvider errorProvider1;
        private Label _slbComPort;
        private NumericUpDown ComPortNumericUpDown;

        #endregion UI Elemente Declaration

        public ModbusPortPage()
        {
            this.InitializeComponent();
        }

        #region Properties

        public string PageIdentifier
        {
            get { return "ModbusPortPage"; }
        }

        public string PageName
        {
            get { return strings.ModbusPortPageName; }
        }

        public Icon Icon
        {
            get { return null; }
        }

        public Control Control
        {
            get { return this; }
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
        #endregion Properties

        #region Methods

        /// <summary>
        /// Only disables controls and never re-enables them. Each of the five port parameters is
        /// checked separately against the connector, and a null connector leaves all controls
        /// unchanged.
        /// </summary>
        public void ModbusMasterDisableControls(IConnector conn)
        {
            if (conn == null)
                return;
            if (this._modbushelper.ModbusMasterParamIsReadOnly(conn, ModbusConstants.PARAM_ID_COMPORT))
                this.ComPortNumericUpDown.Enabled = false;

            if (this._modbushelper.ModbusMasterParamIsReadOnly(conn, ModbusConstants.PARAM_ID_BAUDRATE))
                this._cbBaudrate.Enabled = false;

            if (this._modbushelper.ModbusMasterParamIsReadOnly(conn, ModbusConstants.PARAM_ID_DATABITS))
                this._tbDataBits.Enabled = false;

            if (this._modbushelper.ModbusMasterParamIsReadOnly(conn, ModbusConstants.PARAM_ID_STOPBITS))
                this._tbStopBits.Enabled = false;

            if (this._modbushelper.ModbusMasterParamIsReadOnly(conn, ModbusConstants.PARAM_ID_PARITY))
                this._cbParity.Enabled = false;

        }

        public void Reload()
        {
            this._conneditorframe = this.ConnectorEditorFrame;
            this._conn = this._conneditorframe.GetConnector(this.ConnectorId, false);
            this._masterparams = this._modbushelper.LoadPortParameters(this._conn);
            // Set before the data binding, so the SelectedIndexChanged events that binding and
            // selection raise are ignored.
            this._bReloadActive = true;
            if (this._masterparams != null)
            {
                if (!this._init)
                {
                    _init = true;
                    var paramaccessor = new ParameterSetAdapter(_conn.HostParameterSet as IParameterSet2);
                    // Binding shows each entry's VisibleName and uses its Value as the selection
                    // key. SelectedValue can then select by the stored baud rate number.
                    this._cbBaudrate.DataSource = paramaccessor.ReadEnumeration<uint>(ModbusConstants.PARAM_ID_BAUDRATE).EnumValues;
                    this._cbBaudrate.DisplayMember = "VisibleName";
                    this._cbBaudrate.ValueMember = "Value";
                    ModbusMasterDisableControls(_conn);
                }
                this._cbBaudrate.SelectedValue = this._masterparams.baudrate;
                // FindString matches items by prefix. If no item matches, it returns -1 and the
                // parity selection is cleared.
                this._cbParity.SelectedIndex = this._cbParity.FindString(this._masterparams.stParity);
                this._tbDataBits.Text = Convert.ToString(this._masterparams.usDataBits);
                this._tbStopBits.Text = Convert.ToString(this._masterparams.usStopBits);
                // The stored port is applied only within the control's range of 1 to 99. A value
                // such as 0 leaves the previous number in place.
                if (this._masterparams.usComPort >= this.ComPortNumericUpDown.Minimum
                    && this._masterparams.usComPort <= this.ComPortNumericUpDown.Maximum)
                {
                    this.ComPortNumericUpDown.Value = this._masterparams.usComPort;
                }
            }
            this._bReloadActive = false;
        }

        /// <summary>
        /// Unlike the master page, a parse failure here calls Reload and discards the user's edits.
        /// _bChanged stays true in that case. bCommit is not read.
        /// </summary>
        public void Save(bool bCommit)
        {
            if (this._bChanged)
            {
                if (this.GetPortParamsFromForm())
                {
                    this._modbushelper.SavePortParameters(this._conneditorframe, this._conn, this._masterparams);
                    this._bChanged = false;
                }
                else
                {
                    this.Reload();
                }
            }
        }

        private bool GetPortParamsFromForm()
        {
            try
            {
                // SelectedItem is an ExtEnumerationValue only when the list is bound. If the item
                // is not one, the method parses the displayed text, and if that fails it uses
                // 0x4B00 (19200).
                var value = this._cbBaudrate.SelectedItem as ExtEnumerationValue<uint>;
                if (value != null)
                {
                    this._masterparams.baudrate = value.Value;
                }
                else if (!uint.TryParse(this._cbBaudrate.Text, out this._masterparams.baudrate))
                    this._masterparams.baudrate = 0x4B00;

                this._masterparams.stParity = this._cbParity.Text;
                // Conversions that throw fall into the catch block. Fields assigned before the
                // failing one keep their new values.
                this._masterparams.usDataBits = Convert.ToUInt16(this._tbDataBits.Text, 10);
                this._masterparams.usStopBits = Convert.ToUInt16(this._tbStopBits.Text, 10);
                // Cannot overflow, because the control limits the value to 1 to 99.
                this._masterparams.usComPort = Convert.ToUInt16(this.ComPortNumericUpDown.Value);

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

        /// <summary>
        /// Accepts text that parses as an unsigned number below uiLessThan, clears the error mark
        /// and records a change. Empty, non-numeric, negative or too-large text shows the error
        /// mark and leaves the page clean. stControltext is not read.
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

        private void _tbDataBits_TextChanged(object sender, EventArgs e)
        {
            this._masterControl = (Control)sender;
            // 0x100 allows 0 to 255. For example, "8" passes and "256" is flagged.
            this.InputValidation(sender, e, this._masterControl.Text, 0x100);
        }

        private void _tbStopBits_TextChanged(object sender, EventArgs e)
        {
            this._masterControl = (Control)sender;
            // Only 0, 1 or 2 pass. For example, "3" is flagged and does not mark the page changed.
            this.InputValidation(sender, e, this._masterControl.Text, 3);
        }

        private void _cbBaudrate_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.SetProjectChange(sender, e);
        }

        private void _cbParity_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.SetProjectChange(sender, e);
        }

        private void ComPortNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            this.SetProjectChange(sender, e);
        }

        #endregion Methods

        #region Components

        /// <summary>
        /// components owns the ErrorProvider, so disposing it releases the provider with the
        /// control.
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
        /// Builds the controls from resources. The COM port range is 1 to 99 with a default of 1.
        /// The baud rate and parity lists are drop-down only, so users cannot type values.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModbusPortPage));
            this._slbBaudRate = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.ComPortNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this._slbComPort = new System.Windows.Forms.Label();
            this._tbStopBits = new System.Windows.Forms.TextBox();
            this._tbDataBits = new System.Windows.Forms.TextBox();
            this._slbDataBits = new System.Windows.Forms.Label();
            this._slbStopBits = new System.Windows.Forms.Label();
            this._cbBaudrate = new System.Windows.Forms.ComboBox();
            this._cbParity = new System.Windows.Forms.ComboBox();
            this._slbParity = new System.Windows.Forms.Label();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ComPortNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // _slbBaudRate
            // 
            resources.ApplyResources(this._slbBaudRate, "_slbBaudRate");
            this._slbBaudRate.Name = "_slbBaudRate";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.ComPortNumericUpDown);
            this.groupBox1.Controls.Add(this._slbComPort);
            this.groupBox1.Controls.Add(this._tbStopBits);
            this.groupBox1.Controls.Add(this._tbDataBits);
            this.groupBox1.Controls.Add(this._slbDataBits);
            this.groupBox1.Controls.Add(this._slbStopBits);
            this.groupBox1.Controls.Add(this._cbBaudrate);
            this.groupBox1.Controls.Add(this._cbParity);
            this.groupBox1.Controls.Add(this._slbParity);
            this.groupBox1.Controls.Add(this._slbBaudRate);
            this.groupBox1.ForeColor = System.Drawing.SystemColors.ControlText;
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // ComPortNumericUpDown
            // 
            resources.ApplyResources(this.ComPortNumericUpDown, "ComPortNumericUpDown");
            this.ComPortNumericUpDown.Maximum = new decimal(new int[] {
            99,
            0,
            0,
            0});
            this.ComPortNumericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ComPortNumericUpDown.Name = "ComPortNumericUpDown";
            this.ComPortNumericUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ComPortNumericUpDown.ValueChanged += new System.EventHandler(this.ComPortNumericUpDown_ValueChanged);
            // 
            // _slbComPort
            // 
            resources.ApplyResources(this._slbComPort, "_slbComPort");
            this._slbComPort.Name = "_slbComPort";
            // 
            // _tbStopBits
            // 
            resources.ApplyResources(this._tbStopBits, "_tbStopBits");
            this._tbStopBits.Name = "_tbStopBits";
            this._tbStopBits.TextChanged += new System.EventHandler(this._tbStopBits_TextChanged);
            // 
            // _tbDataBits
            // 
            resources.ApplyResources(this._tbDataBits, "_tbDataBits");
            this._tbDataBits.Name = "_tbDataBits";
            this._tbDataBits.TextChanged += new System.EventHandler(this._tbDataBits_TextChanged);
            // 
            // _slbDataBits
            // 
            resources.ApplyResources(this._slbDataBits, "_slbDataBits");
            this._slbDataBits.Name = "_slbDataBits";
            // 
            // _slbStopBits
            // 
            resources.ApplyResources(this._slbStopBits, "_slbStopBits");
            this._slbStopBits.Name = "_slbStopBits";
            // 
            // _cbBaudrate
            // 
            this._cbBaudrate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbBaudrate.FormattingEnabled = true;
            this._cbBaudrate.Items.AddRange(new object[] {
            resources.GetString("_cbBaudrate.Items"),
            resources.GetString("_cbBaudrate.Items1"),
            resources.GetString("_cbBaudrate.Items2"),
            resources.GetString("_cbBaudrate.Items3"),
            resources.GetString("_cbBaudrate.Items4"),
            resources.GetString("_cbBaudrate.Items5"),
            resources.GetString("_cbBaudrate.Items6"),
            resources.GetString("_cbBaudrate.Items7")});
            resources.ApplyResources(this._cbBaudrate, "_cbBaudrate");
            this._cbBaudrate.Name = "_cbBaudrate";
            this._cbBaudrate.SelectedIndexChanged += new System.EventHandler(this._cbBaudrate_SelectedIndexChanged);
            // 
            // _cbParity
            // 
            this._cbParity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cbParity.FormattingEnabled = true;
            this._cbParity.Items.AddRange(new object[] {
            resources.GetString("_cbParity.Items"),
            resources.GetString("_cbParity.Items1"),
            resources.GetString("_cbParity.Items2")});
            resources.ApplyResources(this._cbParity, "_cbParity");
            this._cbParity.Name = "_cbParity";
            this._cbParity.SelectedIndexChanged += new System.EventHandler(this._cbParity_SelectedIndexChanged);
            // 
            // _slbParity
            // 
            resources.ApplyResources(this._slbParity, "_slbParity");
            this._slbParity.Name = "_slbParity";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // ModbusPortPage
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.groupBox1);
            this.Name = "ModbusPortPage";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ComPortNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion Components
    }
}
