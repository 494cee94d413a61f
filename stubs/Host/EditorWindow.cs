// Stand-in for the IDE: the window a device editor opens in. It is the connector editor frame:
// it holds a modifiable copy of the device, reloads the editor, shows its pages in tabs, saves on
// OK and stores the copy; an Online box sets the online state and raises OnlineStateChanged.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.Host
{
    public class EditorWindow : Form, IConnectorEditorFrame, IHasOnlineMode
    {
        private readonly Host _host;
        private readonly IMetaObject _copy;
        private readonly AbstractDeviceEditor _editor;
        private readonly IEditorPage _page;
        private readonly CheckBox _online = new CheckBox();
        private OnlineState _onlineState;

        /// <summary>Opens an editor for a connector of a device (not yet shown).</summary>
        public EditorWindow(Host host, string deviceName, int connectorId, AbstractDeviceEditor editor)
            : this(host, deviceName, editor, null)
        {
            editor.ConnectorEditorFrame = this;
            editor.ConnectorId = connectorId;
            editor.Reload();
            this.AddPages(editor.Pages);
        }

        /// <summary>Opens a single page for a connector, as the IDE does for a device without an editor class.</summary>
        public EditorWindow(Host host, string deviceName, int connectorId, IEditorPage page)
            : this(host, deviceName, null, page)
        {
            this.SetProperty("ConnectorEditorFrame", this);
            this.SetProperty("ConnectorId", connectorId);
            this.Call("Reload");
            this.AddPages(new[] { page });
        }

        private EditorWindow(Host host, string deviceName, AbstractDeviceEditor editor, IEditorPage page)
        {
            _host = host;
            _editor = editor;
            _page = page;
            MetaObject meta = host.FindObject(deviceName);
            _copy = host.ObjectMgr.GetObjectToModify(meta.ProjectHandle, meta.ObjectGuid);
            this.Text = deviceName;
            this.ClientSize = new Size(720, 560);
            this.StartPosition = FormStartPosition.CenterScreen;

            this.Tabs = new TabControl { Dock = DockStyle.Fill };
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            _online.Text = "Online";
            _online.Location = new Point(10, 10);
            _online.CheckedChanged += (s, e) => this.SetOnline(_online.Checked);
            Button ok = new Button { Text = "OK", Location = new Point(530, 8), DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", Location = new Point(620, 8), DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => this.Ok();
            cancel.Click += (s, e) => this.Cancel();
            bottom.Controls.AddRange(new Control[] { _online, ok, cancel });
            this.Controls.Add(this.Tabs);
            this.Controls.Add(bottom);
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }

        public event EventHandler OnlineStateChanged;

        public TabControl Tabs { get; private set; }

        /// <summary>True once OK stored the device, false after Cancel, null while open.</summary>
        public bool? Committed { get; private set; }

        public OnlineState OnlineState
        {
            get { return _onlineState; }
        }

        public IConnector GetConnector(int connectorId, bool bToModify)
        {
            return ((IDeviceObject)_copy.Object).Connectors.Cast<IConnector>().FirstOrDefault(c => c.ConnectorId == connectorId);
        }

        public IDeviceObject GetAssociatedDeviceObject(bool bToModify)
        {
            return (IDeviceObject)_copy.Object;
        }

        /// <summary>Goes online with the device's application, or offline, and tells the pages.</summary>
        public void SetOnline(bool online)
        {
            Guid app = online ? _host.ApplicationOf((MetaObject)_copy) : Guid.Empty;
            if (_onlineState.OnlineApplication == app)
                return;
            _onlineState = new OnlineState(app);
            _online.Checked = online;
            // The IDE also tells each page that has an online appearance whether it is online.
            foreach (IEditorPageAppearance3 page in (_editor != null ? _editor.Pages : new[] { _page }).OfType<IEditorPageAppearance3>())
                page.IsOnline = online;
            if (this.OnlineStateChanged != null)
                this.OnlineStateChanged(this, EventArgs.Empty);
        }

        /// <summary>Saves the pages and stores the device.</summary>
        public void Ok()
        {
            if (this.Committed.HasValue)
                return;
            try
            {
                if (_editor != null)
                    _editor.Save(true);
                else
                    this.Call("Save", true);
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException ? ex.InnerException : ex;
                _host.MessageService.Error(inner.Message, "SaveFailed");
                this.DialogResult = DialogResult.None;
                return;
            }
            _host.ObjectMgr.SetObject(_copy, true);
            this.Committed = true;
            this.Close();
        }

        public void Cancel()
        {
            if (this.Committed.HasValue)
                return;
            _host.ObjectMgr.SetObject(_copy, false);
            this.Committed = false;
            this.Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (!this.Committed.HasValue)
                this.Cancel();
            foreach (TabPage tab in this.Tabs.TabPages)
                foreach (Control c in tab.Controls.Cast<Control>().ToList())
                    c.Dispose();
            base.OnFormClosed(e);
        }

        private void AddPages(IEditorPage[] pages)
        {
            foreach (IEditorPage page in pages)
            {
                TabPage tab = new TabPage(page.PageName);
                page.Control.Dock = DockStyle.Fill;
                tab.Controls.Add(page.Control);
                this.Tabs.TabPages.Add(tab);
            }
        }

        private void SetProperty(string name, object value)
        {
            _page.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public).SetValue(_page, value, null);
        }

        private void Call(string name, params object[] args)
        {
            _page.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public).Invoke(_page, args);
        }
    }
}
