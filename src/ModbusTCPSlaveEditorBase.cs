/*
 * Device editor for a Modbus TCP slave that shows three pages: slave configuration, channels and
 * init values. On the first Reload it wires each page once. The config page is registered with the
 * editor, and the channel and init pages receive the connector editor frame and connector id and
 * subscribe to the frame's online state changes. The channel page also listens for the project's
 * lazy load finishing. Each page's Disposed handler removes what was attached to it. Reload and
 * Save then pass through to all three pages in order. Reload errors go to the message service,
 * while save errors are rethrown to the caller.
 */
using System;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.DeviceEditorModbus.EditorPages;


namespace PELTELOR.ElreVia.DeviceEditorModbus
{

    internal class ModbusTCPSlaveEditorBase : AbstractDeviceEditor
    {
        private readonly ModbusSlavePage _slaveConfigPage = new ModbusSlavePage();
        private readonly ModbusSlaveChannelPage _slaveChannelPage = new ModbusSlaveChannelPage();
        private readonly ModbusSlaveInitPage _initPage = new ModbusSlaveInitPage();
        /// <summary>
        /// Guards the one-time wiring in Reload so no handler is subscribed twice.
        /// </summary>
        private bool _bInit;

        // Overridden
        protected override void OnParameterChanged(object sender, ParameterChangedEventArgs e)
        {
        }

        public override bool HideGenericEditor
        {
            get { return false; }
        }

        public override IEditorPage[] Pages
        {
            get
            {
                // The same three page instances are returned on every access, in a fixed order.
                return new IEditorPage[]
                {
                    this._slaveConfigPage,
                    this._slaveChannelPage,
                    this._initPage
                };
            }
        }

        public override void Reload()
        {
            try
            {
                if (!this._bInit)
                {
                    this._slaveConfigPage.register(this);
                    this._slaveConfigPage.Disposed += (sender, args) => { this._slaveConfigPage.unregister(this); };
                    // Frame and id are assigned inside the first-time block, before the page
                    // Reload calls below, so the pages have them when they first load.
                    this._slaveChannelPage.ConnectorEditorFrame = this.ConnectorEditorFrame;
                    this._slaveChannelPage.ConnectorId = this.ConnectorId;
                    this.ConnectorEditorFrame.OnlineStateChanged += this._slaveChannelPage.OnOnlineStateChanged;
                    APEnvironment.ConfigController.LibCheck.ProjectLazyLoadFinished += this._slaveChannelPage.ProjectLazyLoadFinished;
                    // Unsubscribing on dispose stops the frame and the library check from holding
                    // or calling a disposed page.
                    this._slaveChannelPage.Disposed += (sender, args) =>
                    {
                        this.ConnectorEditorFrame.OnlineStateChanged -= this._slaveChannelPage.OnOnlineStateChanged;
                        APEnvironment.ConfigController.LibCheck.ProjectLazyLoadFinished -= this._slaveChannelPage.ProjectLazyLoadFinished;
                    };
                    this._initPage.ConnectorEditorFrame = ConnectorEditorFrame;
                    this._initPage.ConnectorId = ConnectorId;
                    this.ConnectorEditorFrame.OnlineStateChanged += this._initPage.OnOnlineStateChanged;
                    this._initPage.Disposed += (sender, args) =>
                    {
                        this.ConnectorEditorFrame.OnlineStateChanged -= this._initPage.OnOnlineStateChanged;
                    };
                    this._bInit = true;
                }
                // All three pages reload on every call, not only the first one.
                this._slaveConfigPage.Reload();
                this._slaveChannelPage.Reload();
                this._initPage.Reload();
            }
            catch (Exception x)
            {
                APEnvironment.MessageService.Error(x.ToString(), "Exception");
            }
        }

        public override void Save(bool bCommit)
        {
            // With bCommit false nothing is saved.
            if (bCommit)
            {
                try
                {
                    // If one page's save throws, the pages after it are not saved and the
                    // exception reaches the caller.
                    this._slaveConfigPage.Save(bCommit);
                    this._slaveChannelPage.Save(bCommit);
                    this._initPage.Save(bCommit);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

    }
}
