/*
 * Edits two Modbus slave settings, the slave address and the response timeout, through two text
 * boxes. Reload gets the connector and a ModbusHelper from the editor frame and fills the boxes.
 * Each box's TextChanged handler checks its range and sets or clears an error mark; valid input
 * flags the page as changed. Save then converts both texts and passes the parameters to the
 * helper. ConnectorEditorFrame and ConnectorId must be set, for example by register, before Reload
 * or Save run, and register also hooks the online state event that enables or disables the boxes.
 */
using System;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceObject;
using System.Drawing;
using System.Windows.Forms;
using PELTELOR.ElreVia;
using PELTELOR.ElreVia.OnlineUI;
using PELTELOR.ElreVia.Core.OnlineHelp;

namespace  PELTELOR.ElreVia.DeviceEditorModbus.EditorPages
{
 [AssociatedOnlineHelpTopic("core_modbus_configuration_editor.chm::/_mod_edt_slave_com.htm")]
 [AssociatedOnlineHelpTopic("core.deviceeditormodbus.editor.chm::/modbus_configurationslave.htm")]
    public partial class ModbusSlavePage : System.Windows.Forms.UserControl, IEditorPage, IEditorPageAppearance
    {
        #region Constructors
        public ModbusSlavePage()
        {
            InitializeComponent();
        }
        #endregion

        #region Members
        /// <summary>
        /// Holds the values last loaded by Reload or read from the form by GetSlaveParamsFromForm;
        /// Reload replaces the whole object.
        /// </summary>
        public ModbusSlaveParams _slaveparams = new ModbusSlaveParams();
        public ModbusHelper _modbushelper;
        public IConnector _conn;
        private IConnectorEditorFrame _ParentFrame = null;
        private int _ConnectorId;
        /// <summary>
        /// True only while Reload writes the text boxes, so the TextChanged events raised by those
        /// writes do not count as user edits.
        /// </summary>
        private bool _bReloadActive = false;
        /// <summary>
        /// Set by SetProjectChange and cleared only after a successful save; while false, Save does
        /// nothing.
        /// </summary>
        private bool _bChanged = false;
        #endregion

        #region IEditorPage Members
        public string PageName
        {
            get { return strings.ModbusSlavePageName; }
        }

      public System.Drawing.Icon Icon
        {
            get { return null; }
        }

        public System.Windows.Forms.Control Control
        {
            get { return this; }
        }

        public IConnectorEditorFrame ConnectorEditorFrame
        {
            get { return _ParentFrame; }
            set { _ParentFrame = value; }
        }

        public int ConnectorId
        {
            get
            {
                return _ConnectorId;
            }
            set
            {
                _ConnectorId = value;
            }
        }
        /// <summary>
        /// If the form cannot be read, Save returns with _bChanged still true, so a later Save
        /// tries again.
        /// </summary>
        public void Save(bool bCommit)				
        {
            if (true == _bChanged)
            {
                if (GetSlaveParamsFromForm() == false)
                    return;

                this._modbushelper.SaveSlaveParameters(ConnectorEditorFrame, _conn, this._slaveparams);
                _bChanged = false;
            }
        }
        #endregion

        /// <summary>
        /// Copies the frame and id from the editor and subscribes to its online state changes;
        /// unregister removes the handler from the same editor's frame.
        /// </summary>
        internal void register(AbstractDeviceEditor editor)
        {
            ConnectorEditorFrame = editor.ConnectorEditorFrame;
            ConnectorId = editor.ConnectorId;
            ConnectorEditorFrame.OnlineStateChanged += OnOnlineStateChanged;
        }

        internal void unregister(AbstractDeviceEditor editor)
        {
            editor.ConnectorEditorFrame.OnlineStateChanged -= OnOnlineStateChanged;
        }

        # region Private Methods
        /// <summary>
        /// Get's the parameters from the form an stores them in _slaveparams structure
        /// </summary>
        /// <returns></returns>
        bool GetSlaveParamsFromForm()
        {
            // Any error mark left by the TextChanged handlers blocks reading the form, even if the
            // text would convert.
            if (errorProvider1.GetError(this._tbResponseTimeOut) != string.Empty ||
                errorProvider1.GetError(this._tbSlaveAddress) != string.Empty)
            {
                APEnvironment.MessageService.Information(strings.ErrorInvalidParameter, "InvalidParameter");
                return false;
            }

            try
            {
                // Both texts are parsed in base 10; text that is empty, not numeric or above 65535
                // throws and is caught below.
                _slaveparams.usSlaveAddress = Convert.ToUInt16(_tbSlaveAddress.Text, 10);
                _slaveparams.usResponseTimeOut = Convert.ToUInt16(_tbResponseTimeOut.Text, 10);
                return true;
            }
            catch
            {
                APEnvironment.MessageService.Information(strings.ErrorInvalidParameter, "InvalidParameter");
                return false;
            }
        }

        /// <summary>
        /// Reload data from XML document 
        /// </summary>
        internal void Reload()
        {
            _conn = ConnectorEditorFrame.GetConnector(ConnectorId, false);
            this._modbushelper = new ModbusHelper(ConnectorEditorFrame.GetAssociatedDeviceObject(false));
            _slaveparams = this._modbushelper.LoadSlaveParameters(_conn);

            // The flag is set before the boxes are written, so their handlers still update the
            // error marks but skip SetProjectChange.
            _bReloadActive = true;
            _slaveparams = this._modbushelper.LoadSlaveParameters(_conn);
            _tbSlaveAddress.Text = Convert.ToString(_slaveparams.usSlaveAddress, 10);
            _tbResponseTimeOut.Text = Convert.ToString(_slaveparams.usResponseTimeOut, 10);
            _bReloadActive = false;
        }

        /// <summary>
        /// Set XML dirty
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetProjectChange(object sender, EventArgs e)
        {
            // Edits are recorded only outside Reload; the connector is then requested again with
            // true.
            if (false == _bReloadActive)
            {               
                _bChanged = true;
                ConnectorEditorFrame.GetConnector(ConnectorId, true);
            }
        }

        /// <summary>
        /// Falls back to the default OnlineState when the frame does not implement IHasOnlineMode.
        /// </summary>
        OnlineState OnlineState
        {
            get
            {
                var onlineModeFrame = ConnectorEditorFrame as IHasOnlineMode;
                if (onlineModeFrame == null)
                    return default(OnlineState);
                return onlineModeFrame.OnlineState;
            }
        }

        internal void OnOnlineStateChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }

        /// <summary>
        /// Enable the text boxes only while no application is online
        /// </summary>
        void EnableButtons()
        {
            // Any non-empty application Guid counts as online, and both boxes are locked.
            if (OnlineState.OnlineApplication != Guid.Empty)
            {
                _tbSlaveAddress.Enabled = false;
                _tbResponseTimeOut.Enabled = false;
            }
            else
            {
                _tbSlaveAddress.Enabled = true;
                _tbResponseTimeOut.Enabled = true;
            }
        }

        # endregion

        #region Event Handlers
        private void _tbSlaveAddress_TextChanged(object sender, System.EventArgs e)
        {
            Control editCtrl = (Control)sender;
            ushort SlaveAddress;
            try
            {
                SlaveAddress = Convert.ToUInt16(editCtrl.Text);
                // Accepts 1 to 247; for example "17" clears the mark and flags a change, while "0"
                // or "248" sets the mark. Text that does not convert to ushort also sets it, and
                // invalid input never flags a change.
                if (SlaveAddress > 0 && SlaveAddress < 248)
                {
                    errorProvider1.SetError(editCtrl, null);
                    SetProjectChange(sender, e);
                }
                else
                {
                    errorProvider1.SetError(editCtrl, strings.ErrorInvalidParameter);
                }
            }
            catch
            {
                errorProvider1.SetError(editCtrl, strings.ErrorInvalidParameter);
            }
        }
        private void _tbResponseTimeout_TextChanged(object sender, System.EventArgs e)
        {
            Control editCtrl = (Control)sender;
            uint ResponseTimeOut = 0;
            try
            {
                ResponseTimeOut = Convert.ToUInt32(editCtrl.Text);
                // The text is parsed as uint, so a value such as "70000" gets through the parse
                // and the range check rejects it. The accepted range is 2 to 65535, which fits the
                // ushort that GetSlaveParamsFromForm converts to.
                if (ResponseTimeOut > 1 && ResponseTimeOut < 65536)
                {
                    errorProvider1.SetError(editCtrl, null);
                    SetProjectChange(sender, e);
                }
                else
                {
                    errorProvider1.SetError(editCtrl, strings.ErrorInvalidParameter);
                }
            }
            catch
            {
                errorProvider1.SetError(editCtrl, strings.ErrorInvalidParameter);
            }
        }
        # endregion

        #region IEditorPage_Members
        /// <summary>
        /// A fixed identifier, independent of the localized PageName.
        /// </summary>
        string IEditorPageAppearance.PageIdentifier
        {
            get { return "ModbusSlavePage"; }
        }
        #endregion
    }
}
