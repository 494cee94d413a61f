// Stand-in for the IDE's API: the device manager (device infos, buffers, child devices, PLC device,
// device update events, message storage) and the device repository of device descriptions.
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.DeviceObject
{
    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(int projectHandle, Guid objectGuid)
        {
            this.ProjectHandle = projectHandle;
            this.ObjectGuid = objectGuid;
        }

        public int ProjectHandle { get; private set; }
        public Guid ObjectGuid { get; private set; }
    }

    /// <summary>Raised before a device is updated to another description; a handler may cancel with a reason.</summary>
    public class DeviceCancelEventArgs : DeviceEventArgs
    {
        public DeviceCancelEventArgs(int projectHandle, Guid objectGuid, IDeviceIdentification newDeviceIdentification)
            : base(projectHandle, objectGuid)
        {
            this.NewDeviceIdentification = newDeviceIdentification;
        }

        public IDeviceIdentification NewDeviceIdentification { get; private set; }
        public Exception CancelReason { get; private set; }

        public void Cancel(Exception reason)
        {
            this.CancelReason = reason;
        }
    }

    public delegate void DeviceEventHandler(object sender, DeviceEventArgs e);

    public delegate void DeviceCancelEventHandler(object sender, DeviceCancelEventArgs e);

    public delegate bool DeviceBufferFilter(IDeviceManagerInfo deviceInfo);

    public interface IDeviceManagerInfo
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        IDeviceObject Object { get; }
        IList<IConnector> FindConnectors(int moduleType, ConnectorRole role);
    }

    public interface IDeviceManagerBuffer
    {
        ICollection<Guid> DeviceGuids { get; }
    }

    public interface IDeviceManager10
    {
        event DeviceCancelEventHandler DeviceUpdating;
        event DeviceEventHandler DeviceUpdated;
        IDeviceManagerBuffer CreateDeviceBuffer(DeviceBufferFilter filter);
        IDeviceManagerInfo CreateInfo(int projectHandle, Guid objectGuid);
        IDeviceManagerInfo CreateInfo(IObject deviceObject);
        IEnumerable<IDeviceManagerInfo> GetChildDevices(IConnector connector);
        IMetaObjectStub GetPlcDevice(int projectHandle, Guid objectGuid);
    }

    public interface IDeviceManagerMessageStorage
    {
        void ClearMessages(Guid applicationGuid, Guid typeGuid);
        void AddMessage(Guid applicationGuid, Guid objectGuid, Guid typeGuid, IMessage message);
    }

    public interface IDeviceRepository
    {
        IDeviceObject GetDevice(IDeviceIdentification identification);
    }

    /// <summary>Device descriptions by type and id; GetDevice gives a new device object of that description.</summary>
    public class DeviceRepository : IDeviceRepository
    {
        private readonly Dictionary<string, Func<DeviceObject>> _descriptions = new Dictionary<string, Func<DeviceObject>>();

        public void Add(string id, Func<DeviceObject> create)
        {
            _descriptions[id] = create;
        }

        public IDeviceObject GetDevice(IDeviceIdentification identification)
        {
            Func<DeviceObject> create;
            return identification != null && _descriptions.TryGetValue(identification.Id, out create) ? create() : null;
        }
    }

    public class DeviceManager : IDeviceManager10, IDeviceManagerMessageStorage
    {
        private readonly ObjectManager _objects;
        private readonly Func<int> _primaryProject;
        private readonly List<Tuple<Guid, Guid, Guid, IMessage>> _messages = new List<Tuple<Guid, Guid, Guid, IMessage>>();

        public DeviceManager(ObjectManager objects, Func<int> primaryProject)
        {
            _objects = objects;
            _primaryProject = primaryProject;
        }

        public event DeviceCancelEventHandler DeviceUpdating;
        public event DeviceEventHandler DeviceUpdated;

        /// <summary>Raises DeviceUpdating; returns the cancel reason, or null.</summary>
        public Exception RaiseDeviceUpdating(int projectHandle, Guid objectGuid, IDeviceIdentification newIdentification)
        {
            DeviceCancelEventArgs e = new DeviceCancelEventArgs(projectHandle, objectGuid, newIdentification);
            if (this.DeviceUpdating != null)
                this.DeviceUpdating(this, e);
            return e.CancelReason;
        }

        public void RaiseDeviceUpdated(int projectHandle, Guid objectGuid)
        {
            if (this.DeviceUpdated != null)
                this.DeviceUpdated(this, new DeviceEventArgs(projectHandle, objectGuid));
        }

        /// <summary>The buffer evaluates its filter over the primary project's devices whenever it is read, so it stays current.</summary>
        public IDeviceManagerBuffer CreateDeviceBuffer(DeviceBufferFilter filter)
        {
            return new DeviceBuffer(this, filter);
        }

        public IDeviceManagerInfo CreateInfo(int projectHandle, Guid objectGuid)
        {
            MetaObject m = _objects.Get(projectHandle, objectGuid);
            return new DeviceInfo(projectHandle, objectGuid, (IDeviceObject)m.Object);
        }

        public IDeviceManagerInfo CreateInfo(IObject deviceObject)
        {
            IDeviceObject device = (IDeviceObject)deviceObject;
            return new DeviceInfo(device.MetaObject.ProjectHandle, device.MetaObject.ObjectGuid, device);
        }

        public IEnumerable<IDeviceManagerInfo> GetChildDevices(IConnector connector)
        {
            IMetaObject meta = connector.GetDeviceObject().MetaObject;
            foreach (Guid child in _objects.GetChildren(meta.ProjectHandle, meta.ObjectGuid))
                if (_objects.Read(meta.ProjectHandle, child) is IDeviceObject)
                    yield return this.CreateInfo(meta.ProjectHandle, child);
        }

        /// <summary>The top device above the object (the PLC), or null for a device that is not below one.</summary>
        public IMetaObjectStub GetPlcDevice(int projectHandle, Guid objectGuid)
        {
            MetaObject m = _objects.Get(projectHandle, objectGuid);
            while (m.ParentObjectGuid != Guid.Empty)
                m = _objects.Get(projectHandle, m.ParentObjectGuid);
            return m.Object is IDeviceObject ? m : null;
        }

        public IEnumerable<IDeviceManagerInfo> AllDevices(int projectHandle)
        {
            return _objects.AllObjects(projectHandle).Where(m => m.Object is IDeviceObject)
                .Select(m => (IDeviceManagerInfo)new DeviceInfo(projectHandle, m.ObjectGuid, (IDeviceObject)m.Object)).ToList();
        }

        public void ClearMessages(Guid applicationGuid, Guid typeGuid)
        {
            _messages.RemoveAll(m => m.Item1 == applicationGuid && m.Item3 == typeGuid);
        }

        public void AddMessage(Guid applicationGuid, Guid objectGuid, Guid typeGuid, IMessage message)
        {
            _messages.Add(Tuple.Create(applicationGuid, objectGuid, typeGuid, message));
        }

        /// <summary>The stored messages of an application, in the order they were added.</summary>
        public IList<IMessage> GetMessages(Guid applicationGuid)
        {
            return _messages.Where(m => m.Item1 == applicationGuid).Select(m => m.Item4).ToList();
        }

        private class DeviceBuffer : IDeviceManagerBuffer
        {
            private readonly DeviceManager _mgr;
            private readonly DeviceBufferFilter _filter;

            public DeviceBuffer(DeviceManager mgr, DeviceBufferFilter filter)
            {
                _mgr = mgr;
                _filter = filter;
            }

            public ICollection<Guid> DeviceGuids
            {
                get { return _mgr.AllDevices(_mgr._primaryProject()).Where(d => _filter(d)).Select(d => d.ObjectGuid).ToList(); }
            }
        }

        private class DeviceInfo : IDeviceManagerInfo
        {
            public DeviceInfo(int projectHandle, Guid objectGuid, IDeviceObject device)
            {
                this.ProjectHandle = projectHandle;
                this.ObjectGuid = objectGuid;
                this.Object = device;
            }

            public int ProjectHandle { get; private set; }
            public Guid ObjectGuid { get; private set; }
            public IDeviceObject Object { get; private set; }

            public IList<IConnector> FindConnectors(int moduleType, ConnectorRole role)
            {
                return this.Object.Connectors.Cast<IConnector>().Where(c => c.ModuleType == moduleType && c.ConnectorRole == role).ToList();
            }
        }
    }
}
