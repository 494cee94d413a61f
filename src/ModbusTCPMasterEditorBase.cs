/*
 * Device editor for a Modbus TCP master that shows a single configuration page and forwards reload
 * and save to it. On the first Reload the page is registered with this editor, and it is
 * unregistered when the page is disposed. Exceptions from reloading or from a committing save are
 * reported through the message service instead of propagating to the caller.
 */
using System;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.DeviceEditorModbus.EditorPages;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    internal class ModbusTCPMasterEditorBase : AbstractDeviceEditor
    {
        private readonly ModbusMasterPage _configPage = new ModbusMasterPage();
        
        /// <summary>
        /// Set after the first Reload, so registration and the Disposed handler are attached only
        /// once per editor.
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
                // A new array is built on each access, but it always wraps the same page instance.
                return new IEditorPage[]
                {
                    _configPage
                };
            }
        }

        public override void Reload()
        {
            try
            {
                // Registration must happen before the page's first Reload below, which runs on
                // every call.
                if (!_bInit)
                {
                    _configPage.register(this);
                    _configPage.Disposed += (sender, args) => { _configPage.unregister(this); };
                    _bInit = true;
                }
                _configPage.Reload();
            }
            catch (Exception x)
            {
                APEnvironment.MessageService.Error(x.ToString(), "Exception");
            }
        }

        public override void Save(bool bCommit)
        {
            // Only a committing save reaches the page; with bCommit false nothing is written.
            if (bCommit)
            {
                try
                {
                    _configPage.Save(bCommit);
                }
                catch (Exception e)
                {
                    APEnvironment.MessageService.Error(e.ToString(), "Exception");
                }
            }
        }
    }
}
