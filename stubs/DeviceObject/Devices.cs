// Stand-in for the IDE's API: device objects, connectors, driver info with required libraries and
// function block instances, custom items and adapters. The project file fills them (Host.ProjectLoader).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.DeviceObject
{
    public enum ConnectorRole
    {
        Host,
        Leaf,
        Master,
        Slave
    }

    public interface IDeviceIdentification
    {
        int Type { get; }
        string Id { get; }
        string Version { get; }
    }

    public interface IModuleIdentification : IDeviceIdentification
    {
    }

    public class DeviceIdentity : IDeviceIdentification
    {
        public DeviceIdentity(int type, string id, string version)
        {
            this.Type = type;
            this.Id = id;
            this.Version = version;
        }

        public int Type { get; private set; }
        public string Id { get; private set; }
        public string Version { get; private set; }
    }

    public interface IVarRef
    {
        string Variable { get; }
        bool CreateVariable { get; set; }
    }

    public interface IFbInstance
    {
        IVarRef Instance { get; }
    }

    public interface IFbInstance3 : IFbInstance
    {
        string FbName { get; }
        string FbNameDiag { get; }
        string InitMethodName { get; }
    }

    public interface IFbInstance4 : IFbInstance3
    {
        new string FbNameDiag { get; set; }
        new string InitMethodName { get; set; }
    }

    public interface IFbInstanceList2 : IEnumerable
    {
        int Count { get; }
        IFbInstance AddFbInstance(string fbName, string instanceName);
        void RemoveFbInstance(IFbInstance instance);
    }

    public class FbInstance : IFbInstance4, IVarRef
    {
        public FbInstance(string fbName, string instanceName)
        {
            this.FbName = fbName;
            this.Variable = instanceName;
        }

        public IVarRef Instance
        {
            get { return this; }
        }

        public string Variable { get; private set; }
        public bool CreateVariable { get; set; }
        public string FbName { get; private set; }
        public string FbNameDiag { get; set; }
        public string InitMethodName { get; set; }

        internal FbInstance Clone()
        {
            return (FbInstance)this.MemberwiseClone();
        }
    }

    public interface IRequiredLib
    {
        string LibName { get; }
        string Vendor { get; }
        string Version { get; }
        string Identifier { get; }
    }

    public interface IRequiredLib3 : IRequiredLib
    {
        string PlaceHolderLib { get; }
    }

    public interface IRequiredLib4 : IRequiredLib3
    {
        IFbInstanceList2 FbInstances { get; }
    }

    public class RequiredLib : IRequiredLib4, IFbInstanceList2
    {
        private readonly List<FbInstance> _instances = new List<FbInstance>();

        public RequiredLib(string libName, string vendor, string version, string identifier, string placeHolderLib)
        {
            this.LibName = libName;
            this.Vendor = vendor;
            this.Version = version;
            this.Identifier = identifier;
            this.PlaceHolderLib = placeHolderLib ?? string.Empty;
        }

        public string LibName { get; private set; }
        public string Vendor { get; private set; }
        public string Version { get; private set; }
        public string Identifier { get; private set; }
        public string PlaceHolderLib { get; private set; }

        public IFbInstanceList2 FbInstances
        {
            get { return this; }
        }

        public IEnumerable<FbInstance> Instances
        {
            get { return _instances; }
        }

        int IFbInstanceList2.Count
        {
            get { return _instances.Count; }
        }

        public IFbInstance AddFbInstance(string fbName, string instanceName)
        {
            FbInstance fb = new FbInstance(fbName, instanceName);
            _instances.Add(fb);
            return fb;
        }

        public void RemoveFbInstance(IFbInstance instance)
        {
            _instances.Remove((FbInstance)instance);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _instances.GetEnumerator();
        }

        internal RequiredLib Clone()
        {
            RequiredLib c = new RequiredLib(this.LibName, this.Vendor, this.Version, this.Identifier, this.PlaceHolderLib);
            c._instances.AddRange(_instances.Select(i => i.Clone()));
            return c;
        }
    }

    public interface IRequiredLibsList : IEnumerable<IRequiredLib4>
    {
        int Count { get; }
        IRequiredLib this[int index] { get; }
    }

    public interface IRequiredLibsList2 : IRequiredLibsList
    {
        void AddRequiredLib(string libName, string vendor, string version, string identifier, string placeHolderLib);
        void RemoveRequiredLib(IRequiredLib lib);
    }

    public interface IDriverInfo
    {
        IRequiredLibsList RequiredLibs { get; }
    }

    public interface IDriverInfo2 : IDriverInfo
    {
        Guid IoApplication { get; }
    }

    public interface IDriverInfo8 : IDriverInfo2
    {
    }

    public class DriverInfo : IDriverInfo8, IRequiredLibsList2
    {
        private readonly List<RequiredLib> _libs = new List<RequiredLib>();

        public Guid IoApplication { get; set; }

        public IRequiredLibsList RequiredLibs
        {
            get { return this; }
        }

        public List<RequiredLib> Libs
        {
            get { return _libs; }
        }

        public int Count
        {
            get { return _libs.Count; }
        }

        public IRequiredLib this[int index]
        {
            get { return _libs[index]; }
        }

        public void AddRequiredLib(string libName, string vendor, string version, string identifier, string placeHolderLib)
        {
            _libs.Add(new RequiredLib(libName, vendor, version, identifier, placeHolderLib));
        }

        public void RemoveRequiredLib(IRequiredLib lib)
        {
            _libs.Remove((RequiredLib)lib);
        }

        public IEnumerator<IRequiredLib4> GetEnumerator()
        {
            return _libs.Cast<IRequiredLib4>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        internal DriverInfo Clone()
        {
            DriverInfo c = new DriverInfo();
            c.IoApplication = this.IoApplication;
            c._libs.AddRange(_libs.Select(l => l.Clone()));
            return c;
        }
    }

    public interface ICustomItem
    {
        string Name { get; }
        string Data { get; }
    }

    public interface ICustomItemList : IEnumerable
    {
        int Count { get; }
    }

    public interface ICustomItemList2 : ICustomItemList
    {
        /// <summary>Adds the XML of an item (its first child element names it) at index, or at the end for -1.</summary>
        void Add(string data, int index);
    }

    public class CustomItem : ICustomItem
    {
        public CustomItem(string name, string data)
        {
            this.Name = name;
            this.Data = data;
        }

        public string Name { get; private set; }
        public string Data { get; private set; }
    }

    public class CustomItemList : ICustomItemList2
    {
        private readonly List<CustomItem> _items = new List<CustomItem>();

        public int Count
        {
            get { return _items.Count; }
        }

        public void Add(string data, int index)
        {
            System.Xml.Linq.XElement custom = System.Xml.Linq.XElement.Parse(data);
            System.Xml.Linq.XElement first = custom.Elements().FirstOrDefault();
            CustomItem item = new CustomItem(first == null ? custom.Name.LocalName : first.Name.LocalName,
                first == null ? custom.Value : first.ToString());
            if (index < 0)
                _items.Add(item);
            else
                _items.Insert(index, item);
        }

        public void AddItem(string name, string data)
        {
            _items.Add(new CustomItem(name, data));
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        internal CustomItemList Clone()
        {
            CustomItemList c = new CustomItemList();
            c._items.AddRange(_items);
            return c;
        }
    }

    public interface IAdapter
    {
        Guid[] Modules { get; }
    }

    public interface ISlotAdapter : IAdapter
    {
    }

    /// <summary>The devices plugged into a connector: for a master its children, for a slave its parent.</summary>
    public class SlotAdapter : ISlotAdapter
    {
        public SlotAdapter(Guid[] modules)
        {
            this.Modules = modules;
        }

        public Guid[] Modules { get; private set; }
    }

    public interface IIoProvider
    {
        IIoProvider Parent { get; }
        IMetaObject GetMetaObject();
        void GetModuleAddress(out uint moduleAddress, out uint logicalAddress);
    }

    public interface IIoModuleEditorHelper : IDisposable
    {
        IConnector GetConnector(bool bToModify);
    }

    public interface IIoModule
    {
        bool IsConnector { get; }
        IIoModuleEditorHelper CreateEditorHelper();
    }

    public interface IIoModuleIterator : IDisposable
    {
        IIoModule Current { get; }
        bool MoveToParent();
    }

    public interface IConnector
    {
        int ConnectorId { get; }
        int ModuleType { get; }
        ConnectorRole ConnectorRole { get; }
        IParameterSet HostParameterSet { get; }
        ICustomItemList CustomItems { get; }
        IAdapter[] Adapters { get; }
        IDeviceObject GetDeviceObject();
    }

    public interface IConnector2 : IConnector
    {
        IDriverInfo DriverInfo { get; }
    }

    public interface IConnector5 : IConnector2
    {
        IIoModuleIterator CreateModuleIterator();
    }

    public class Connector : IConnector5, IIoProvider
    {
        public Connector(int connectorId, int moduleType, ConnectorRole role)
        {
            this.ConnectorId = connectorId;
            this.ModuleType = moduleType;
            this.ConnectorRole = role;
            this.Parameters = new ParameterSet(new StringTable());
            this.Driver = new DriverInfo();
            this.Items = new CustomItemList();
        }

        public int ConnectorId { get; private set; }
        public int ModuleType { get; private set; }
        public ConnectorRole ConnectorRole { get; private set; }
        public ParameterSet Parameters { get; private set; }
        public DriverInfo Driver { get; private set; }
        public CustomItemList Items { get; internal set; }
        public DeviceObject Device { get; internal set; }

        /// <summary>The logical address the IDE gives the connector's IO module (its driver instance).</summary>
        public uint LogicalAddress { get; set; }

        public IParameterSet HostParameterSet
        {
            get { return this.Parameters; }
        }

        public IDriverInfo DriverInfo
        {
            get { return this.Driver; }
        }

        public ICustomItemList CustomItems
        {
            get { return this.Items; }
        }

        /// <summary>A master connector holds its child devices, a slave connector its parent device.</summary>
        public IAdapter[] Adapters
        {
            get
            {
                if (this.Device == null || this.Device.Meta == null)
                    return new IAdapter[0];
                Guid[] modules = this.ConnectorRole == ConnectorRole.Slave
                    ? new[] { this.Device.Meta.ParentObjectGuid }
                    : this.Device.Meta.SubObjectGuids;
                return new IAdapter[] { new SlotAdapter(modules) };
            }
        }

        public IDeviceObject GetDeviceObject()
        {
            return this.Device;
        }

        public IMetaObject GetMetaObject()
        {
            return this.Device == null ? null : this.Device.Meta;
        }

        /// <summary>The parent device's connector that this one is plugged into.</summary>
        public IIoProvider Parent
        {
            get
            {
                DeviceObject parent = this.Device == null ? null : this.Device.ParentDevice;
                if (parent == null)
                    return null;
                return parent.Connectors.Cast<Connector>().FirstOrDefault(c => c.ConnectorRole != ConnectorRole.Slave)
                    ?? parent.Connectors.Cast<Connector>().FirstOrDefault();
            }
        }

        public void GetModuleAddress(out uint moduleAddress, out uint logicalAddress)
        {
            moduleAddress = (uint)this.ConnectorId;
            logicalAddress = this.LogicalAddress;
        }

        public IIoModuleIterator CreateModuleIterator()
        {
            return new ModuleIterator(this);
        }

        internal Connector Clone(DeviceObject owner)
        {
            Connector c = new Connector(this.ConnectorId, this.ModuleType, this.ConnectorRole);
            c.Device = owner;
            c.LogicalAddress = this.LogicalAddress;
            c.Parameters = this.Parameters.Clone(owner == null ? this.Parameters.Table : owner.Table);
            c.Driver = this.Driver.Clone();
            c.Items = this.Items.Clone();
            return c;
        }

        private class ModuleIterator : IIoModuleIterator, IIoModule, IIoModuleEditorHelper
        {
            private Connector _current;

            public ModuleIterator(Connector start)
            {
                _current = start;
            }

            public IIoModule Current
            {
                get { return this; }
            }

            public bool IsConnector
            {
                get { return _current != null; }
            }

            public bool MoveToParent()
            {
                _current = _current.Parent as Connector;
                return _current != null;
            }

            public IIoModuleEditorHelper CreateEditorHelper()
            {
                return this;
            }

            public IConnector GetConnector(bool bToModify)
            {
                return _current;
            }

            public void Dispose()
            {
            }
        }
    }

    public interface IDeviceObject : IObject
    {
        IMetaObject MetaObject { get; }
        IList Connectors { get; }
        IParameterSet DeviceParameterSet { get; }
        IDeviceIdentification DeviceIdentification { get; }
    }

    public interface IDeviceObject2 : IDeviceObject
    {
        IDriverInfo DriverInfo { get; }
    }

    public interface IDeviceObject4 : IDeviceObject2
    {
    }

    public interface IDeviceObject5 : IDeviceObject4
    {
        IDeviceIdentification DeviceIdentificationNoSimulation { get; }
    }

    public interface IDeviceObject6 : IDeviceObject5
    {
        IStringTable StringTable { get; }
    }

    public class DeviceObject : IDeviceObject6
    {
        private readonly List<Connector> _connectors = new List<Connector>();

        public DeviceObject(IDeviceIdentification identification)
        {
            this.Identification = identification;
            this.Table = new StringTable();
            this.Parameters = new ParameterSet(this.Table);
            this.Driver = new DriverInfo();
        }

        public IDeviceIdentification Identification { get; set; }
        public StringTable Table { get; private set; }
        public ParameterSet Parameters { get; private set; }
        public DriverInfo Driver { get; private set; }

        /// <summary>Set by the object manager: the meta object this device is the content of.</summary>
        public MetaObject Meta { get; set; }

        /// <summary>The device above this one in the project, or null.</summary>
        public DeviceObject ParentDevice
        {
            get
            {
                if (this.Meta == null || this.Meta.ParentObjectGuid == Guid.Empty || this.Meta.Manager == null)
                    return null;
                return this.Meta.Manager.Read(this.Meta.ProjectHandle, this.Meta.ParentObjectGuid) as DeviceObject;
            }
        }

        public IMetaObject MetaObject
        {
            get { return this.Meta; }
        }

        public IList Connectors
        {
            get { return _connectors; }
        }

        public void AddConnector(Connector c)
        {
            c.Device = this;
            c.Parameters.Table = this.Table;
            _connectors.Add(c);
        }

        public IParameterSet DeviceParameterSet
        {
            get { return this.Parameters; }
        }

        public IDeviceIdentification DeviceIdentification
        {
            get { return this.Identification; }
        }

        public IDeviceIdentification DeviceIdentificationNoSimulation
        {
            get { return this.Identification; }
        }

        public IDriverInfo DriverInfo
        {
            get { return this.Driver; }
        }

        public IStringTable StringTable
        {
            get { return this.Table; }
        }

        public IObject CloneObject()
        {
            DeviceObject c = new DeviceObject(this.Identification);
            c.Table = this.Table;
            c.Parameters = this.Parameters.Clone(c.Table);
            c.Driver = this.Driver.Clone();
            foreach (Connector con in _connectors)
                c._connectors.Add(con.Clone(c));
            return c;
        }
    }

    /// <summary>A connector defined as an object of its own below a device.</summary>
    public interface IExplicitConnector : IObject
    {
    }
}
