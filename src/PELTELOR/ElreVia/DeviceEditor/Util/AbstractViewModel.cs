using PELTELOR.ElreVia.DeviceObject;
using System;
using System.Linq;
using System.ComponentModel;

namespace PELTELOR.ElreVia.DeviceEditor.Util
{
    /// <summary>
    /// Base class for all view model classes
    /// </summary>
    public abstract class AbstractViewModel : INotifyPropertyChanged, IParameterDataModel
    {
        /// <summary>
        /// Raised when a property value of the view model changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Notify data change
        /// </summary>
        /// <param name="info">property data</param>
        protected void NotifyPropertyChanged(String info)
        {
            // Nothing is raised while EnableEvents is false. Changes made during that time are
            // dropped, not queued, so listeners see none of them after events are enabled again.
            if (PropertyChanged != null && EnableEvents)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        /// <summary>
        /// Whether PropertyChanged events are raised.
        /// </summary>
        private bool _bEnableEvents = true;
        /// <summary>
        /// get and set the property of the _bEnableEvents
        /// </summary>
        public bool EnableEvents
        {
            get { return _bEnableEvents; }
            // Re-enabling raises no catch-up event. A screen that changed values while events were
            // off has to notify the changed properties itself.
            set { _bEnableEvents = value; }
        }

        /// <summary>
        /// Decides whether the data must be reloaded after a parameter change.
        /// </summary>
        /// <param name="sender">the sender of the parameter change</param>
        /// <param name="e">the parameter change arguments</param>
        /// <returns>true if the data must be reloaded</returns>
        public virtual bool CheckReload(object sender, ParameterChangedEventArgs e)
        {
            // By default every parameter change forces a reload. Override this to skip reloads for
            // changes that don't affect this screen.
            return true;
        }

        /// <summary>
        /// Load data from the parameters of the device.
        /// </summary>
        /// <param name="con">the connector whose parameters are read</param>
        public abstract void LoadData(IConnector con);

        /// <summary>
        /// Save data to the parameters of the device.
        /// </summary>
        /// <param name="con">the connector whose parameters are written</param>
        public abstract void SaveData(IConnector con);
    }
}
