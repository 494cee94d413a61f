// Stand-in for the IDE's API: the host part of the device editor (editor base class, editor pages,
// the connector editor frame with its online state), logger page filters, device update factories
// and the online-help attribute.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.Core.OnlineHelp
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class AssociatedOnlineHelpTopicAttribute : Attribute
    {
        public AssociatedOnlineHelpTopicAttribute(string topic)
        {
            this.Topic = topic;
        }

        public string Topic { get; private set; }
    }
}

namespace PELTELOR.ElreVia.DeviceObject
{
    /// <summary>Decides per parameter how a device update merges the old connector's values.</summary>
    public interface IUpdateDeviceParametersFactory
    {
        bool GetMatch(IDeviceObject deviceObject, IConnector connector);
        void StartUpdateParameters(IDeviceObject deviceObject, IConnector connector);
        bool MergeParameter(IParameterSet paramset, IParameter oldparam, IParameter newparam);
        bool AddParameter(IParameterSet paramset, IParameter newparam);
        void EndUpdateParameters(IDeviceObject deviceObject, IConnector connector);
    }
}

namespace PELTELOR.ElreVia.DeviceEditor
{
    /// <summary>The online state of the editor: the application that is logged in, or Guid.Empty.</summary>
    public struct OnlineState
    {
        public OnlineState(Guid onlineApplication)
        {
            this.OnlineApplication = onlineApplication;
        }

        public Guid OnlineApplication { get; private set; }
    }

    public interface IHasOnlineMode
    {
        OnlineState OnlineState { get; }
    }

    public interface IConnectorEditorFrame
    {
        event EventHandler OnlineStateChanged;
        IConnector GetConnector(int connectorId, bool bToModify);
        IDeviceObject GetAssociatedDeviceObject(bool bToModify);
    }

    public interface IEditorPage
    {
        string PageName { get; }
        Icon Icon { get; }
        Control Control { get; }
    }

    public interface IEditorPageAppearance
    {
        string PageIdentifier { get; }
    }

    public interface IEditorPageAppearance2 : IEditorPageAppearance
    {
        IConnectorEditorFrame ConnectorEditorFrame { get; set; }
        int ConnectorId { get; set; }
    }

    public interface IEditorPageAppearance3 : IEditorPageAppearance2
    {
        bool HasOnlineMode { get; }
        IList<Control> OnlineModeExcludeList { get; }
        bool IsOnline { get; set; }
    }

    public class ParameterChangedEventArgs : EventArgs
    {
    }

    /// <summary>An editor for one connector of a device: the host sets frame and connector, calls Reload, shows Pages and calls Save.</summary>
    public abstract class AbstractDeviceEditor
    {
        public IConnectorEditorFrame ConnectorEditorFrame { get; set; }
        public int ConnectorId { get; set; }

        public abstract IEditorPage[] Pages { get; }

        public virtual bool HideGenericEditor
        {
            get { return true; }
        }

        public abstract void Reload();

        public abstract void Save(bool bCommit);

        protected abstract void OnParameterChanged(object sender, ParameterChangedEventArgs e);
    }

    public interface ILoggerEntries
    {
        uint CmpID { get; }
        uint ErrorID { get; }
        string Info { get; }
    }

    public interface ILoggerPageFilter
    {
        bool ShowLoggerEntry(ILoggerEntries loggerEntry);
    }

    public interface ILoggerPageFilterFactory
    {
        ILoggerPageFilter CreateLoggerPageFilter(IConnector connector);
    }

    public class LoggerEntry : ILoggerEntries
    {
        public LoggerEntry(uint cmpId, uint errorId, string info)
        {
            this.CmpID = cmpId;
            this.ErrorID = errorId;
            this.Info = info;
        }

        public uint CmpID { get; private set; }
        public uint ErrorID { get; private set; }
        public string Info { get; private set; }
    }
}
