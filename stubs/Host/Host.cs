// Stand-in for the IDE: the host's part. It creates the services, loads the plug-in (creates its
// registered classes, injects, initializes), holds the project and does what the IDE does on
// compile, insert, undo/redo, device update and in the logger.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.TargetSettings;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.LibManObject;

namespace PELTELOR.ElreVia.Host
{
    public class Host
    {
        private const int PrimaryHandle = 1;
        private int _nextHandle = PrimaryHandle + 1;

        /// <summary>Creates the IDE's services and registers them; the last created host is the one the plug-in sees.</summary>
        public Host()
        {
            this.MessageService = new MessageService();
            this.ObjectMgr = new ObjectManager();
            this.Engine = new IdeEngine(this.MessageService);
            this.DeviceMgr = new DeviceManager(this.ObjectMgr, () => this.Engine.PrimaryProject == null ? PrimaryHandle : this.Engine.PrimaryProject.Handle);
            this.LanguageModelMgr = new LanguageModelManager();
            this.CompilerVersionMgr = new CompilerVersionManager(new Version(3, 5, 0, 0));
            this.TargetSettingsMgr = new TargetSettingsManager();
            this.ManagedLibraryMgr = new ManagedLibraryManager();
            this.DeviceRepository = new DeviceRepository();
            this.LibraryProjects = new Dictionary<int, bool>();

            InstanceRegistry registry = this.Registry;
            registry.Clear();
            foreach (object service in new object[] { this.MessageService, this.ObjectMgr, this.Engine, this.DeviceMgr, this.LanguageModelMgr,
                this.CompilerVersionMgr, this.TargetSettingsMgr, this.ManagedLibraryMgr, this.DeviceRepository })
                registry.Add(service);
            registry.AddFactory(typeof(ILibraryPlaceholderResolution), () => new LibraryPlaceholderResolution());
            MonoBindingRefresh.Install();
        }

        public MessageService MessageService { get; private set; }
        public ObjectManager ObjectMgr { get; private set; }
        public IdeEngine Engine { get; private set; }
        public DeviceManager DeviceMgr { get; private set; }
        public LanguageModelManager LanguageModelMgr { get; private set; }
        public CompilerVersionManager CompilerVersionMgr { get; private set; }
        public TargetSettingsManager TargetSettingsMgr { get; private set; }
        public ManagedLibraryManager ManagedLibraryMgr { get; private set; }
        public DeviceRepository DeviceRepository { get; private set; }
        public string ProjectName { get; set; }

        /// <summary>Library projects by handle, and whether each is loaded.</summary>
        public Dictionary<int, bool> LibraryProjects { get; private set; }

        public InstanceRegistry Registry
        {
            get { return ComponentManager.Singleton.InstanceFactory; }
        }

        public int ProjectHandle
        {
            get { return PrimaryHandle; }
        }

        /// <summary>The plug-in's instances of a kind (filter factories, update factories ...).</summary>
        public IEnumerable<T> Instances<T>()
        {
            return this.Registry.All<T>();
        }

        /// <summary>Loads the plug-in as the IDE does: creates each class marked [TypeGuid] or [SystemInterface], then initializes them.</summary>
        public void LoadPlugin(Assembly plugin)
        {
            List<object> created = new List<object>();
            foreach (Type t in plugin.GetTypes())
            {
                if (t.IsAbstract || (t.GetCustomAttributes(typeof(TypeGuidAttribute), false).Length == 0
                    && t.GetCustomAttributes(typeof(SystemInterfaceAttribute), false).Length == 0))
                    continue;
                object instance = Activator.CreateInstance(t, true);
                this.Registry.Add(instance);
                created.Add(instance);
            }
            foreach (ISystemInstanceRequiresInitialization init in created.OfType<ISystemInstanceRequiresInitialization>())
                init.OnAllSystemInstancesAvailable();
        }

        /// <summary>Reads a project file and opens it as the primary project.</summary>
        public void OpenProject(string path)
        {
            new ProjectLoader(this).Load(XDocument.Load(path), PrimaryHandle);
            this.Engine.AddProject(new Project(PrimaryHandle, this.ProjectName), true);
            // Library projects already loaded with the project are announced as the IDE does after a lazy load.
            foreach (KeyValuePair<int, bool> lib in this.LibraryProjects.Where(l => l.Value).ToList())
                this.LanguageModelMgr.RaiseAfterLazyLibraryLoad(lib.Key);
        }

        internal void AddLibraryProject(string id, bool loaded)
        {
            int handle = _nextHandle++;
            this.Engine.AddProject(new Project(handle, id.ToLowerInvariant()), false);
            this.LibraryProjects[handle] = loaded;
        }

        /// <summary>Loads a library project on demand, as the IDE does when a library is first needed.</summary>
        public void LoadLibraryProject(string id)
        {
            IProject p = ((IProjectManager)this.Engine).Projects.First(x => x.Id == id.ToLowerInvariant());
            this.LibraryProjects[p.Handle] = true;
            this.LanguageModelMgr.RaiseAfterLazyLibraryLoad(p.Handle);
        }

        public MetaObject FindObject(string name)
        {
            MetaObject m = this.ObjectMgr.AllObjects(PrimaryHandle).FirstOrDefault(o => o.Name == name);
            if (m == null)
                throw new ArgumentException("No object named " + name);
            return m;
        }

        public DeviceObject.DeviceObject FindDevice(string name)
        {
            return (DeviceObject.DeviceObject)this.FindObject(name).Object;
        }

        /// <summary>The application of the PLC above a device.</summary>
        public Guid ApplicationOf(MetaObject m)
        {
            while (m.ParentObjectGuid != Guid.Empty)
                m = this.ObjectMgr.Get(m.ProjectHandle, m.ParentObjectGuid);
            return ((DeviceObject.DeviceObject)m.Object).Driver.IoApplication;
        }

        /// <summary>The first application of the project.</summary>
        public Guid Application
        {
            get { return this.ObjectMgr.AllObjects(PrimaryHandle).First(m => m.Object is ApplicationObject).ObjectGuid; }
        }

        /// <summary>Compiles the application: raises BeforeCompile and returns the messages stored for it.</summary>
        public IList<IMessage> Compile()
        {
            Guid app = this.Application;
            this.LanguageModelMgr.RaiseBeforeCompile(app);
            return this.DeviceMgr.GetMessages(app);
        }

        /// <summary>Inserts a new device of a description under a parent (one undo step).</summary>
        public MetaObject Insert(string parentName, string name, string descriptionId)
        {
            MetaObject parent = this.FindObject(parentName);
            IDeviceObject device = this.DeviceRepository.GetDevice(new DeviceIdentity(0, descriptionId, null));
            if (device == null)
                throw new ArgumentException("No device description " + descriptionId);
            return this.ObjectMgr.AddObject(PrimaryHandle, parent.ObjectGuid, name, (IObject)device);
        }

        public UndoManager Undo
        {
            get { return this.ObjectMgr.GetUndo(PrimaryHandle); }
        }

        /// <summary>
        /// Updates a device to another description: DeviceUpdating (cancellable), then per connector the
        /// matching update factory merges the old parameters into the new description's, then DeviceUpdated.
        /// Returns the cancel reason, or null.
        /// </summary>
        public Exception Update(string deviceName, string descriptionId)
        {
            MetaObject meta = this.FindObject(deviceName);
            DeviceIdentity newId = new DeviceIdentity(0, descriptionId, null);
            DeviceObject.DeviceObject target = (DeviceObject.DeviceObject)this.DeviceRepository.GetDevice(newId);
            if (target == null)
                throw new ArgumentException("No device description " + descriptionId);
            Exception reason = this.DeviceMgr.RaiseDeviceUpdating(PrimaryHandle, meta.ObjectGuid, newId);
            if (reason != null)
                return reason;

            IMetaObject copy = this.ObjectMgr.GetObjectToModify(PrimaryHandle, meta.ObjectGuid);
            DeviceObject.DeviceObject device = (DeviceObject.DeviceObject)copy.Object;
            device.Identification = target.Identification;
            foreach (Connector newCon in target.Connectors)
            {
                Connector con = device.Connectors.Cast<Connector>().FirstOrDefault(c => c.ConnectorId == newCon.ConnectorId);
                if (con == null)
                {
                    device.AddConnector(newCon.Clone(device));
                    continue;
                }
                // The custom items are the description's own, so the new description's replace them.
                con.Items = newCon.Items.Clone();
                IUpdateDeviceParametersFactory factory = this.Instances<IUpdateDeviceParametersFactory>().LastOrDefault(f => f.GetMatch(device, con));
                if (factory != null)
                    factory.StartUpdateParameters(device, con);
                foreach (Parameter p in newCon.Parameters.Parameters.ToList())
                {
                    IParameter old = con.Parameters.GetParameter(p.Id);
                    if (old == null)
                    {
                        if (factory == null || factory.AddParameter(con.Parameters, p))
                            con.Parameters.Add((Parameter)p.CloneElement());
                    }
                    // A value the user cannot write (no offline Write right) is the description's own, so it
                    // comes from the new description whatever the factory merges.
                    else if ((factory != null && !factory.MergeParameter(con.Parameters, old, p)) || (p.GetAccessRight(false) & AccessRight.Write) == 0)
                    {
                        con.Parameters.RemoveParameter(p.Id);
                        con.Parameters.Add((Parameter)p.CloneElement());
                    }
                }
                if (factory != null)
                    factory.EndUpdateParameters(device, con);
            }
            this.ObjectMgr.SetObject(copy, true);
            this.DeviceMgr.RaiseDeviceUpdated(PrimaryHandle, meta.ObjectGuid);
            return null;
        }

        /// <summary>The logger entries that a filter of the plug-in's factories shows for a device; null when no factory gives a filter.</summary>
        public IList<ILoggerEntries> FilterLogger(string deviceName, IEnumerable<ILoggerEntries> entries)
        {
            DeviceObject.DeviceObject device = this.FindDevice(deviceName);
            List<ILoggerPageFilter> filters = new List<ILoggerPageFilter>();
            foreach (ILoggerPageFilterFactory factory in this.Instances<ILoggerPageFilterFactory>())
                foreach (IConnector con in device.Connectors)
                {
                    ILoggerPageFilter filter = factory.CreateLoggerPageFilter(con);
                    if (filter != null)
                        filters.Add(filter);
                }
            if (filters.Count == 0)
                return null;
            return entries.Where(e => filters.Any(f => f.ShowLoggerEntry(e))).ToList();
        }

        /// <summary>Reads logger entries, one per line: component id and error id (decimal or 0x hex), then an optional text.</summary>
        public static IList<ILoggerEntries> ReadLoggerEntries(IEnumerable<string> lines)
        {
            List<ILoggerEntries> entries = new List<ILoggerEntries>();
            foreach (string line in lines)
            {
                string[] parts = line.Trim().Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0].StartsWith("#"))
                    continue;
                entries.Add(new LoggerEntry(ParseUInt(parts[0]), ParseUInt(parts[1]), parts.Length > 2 ? parts[2] : string.Empty));
            }
            return entries;
        }

        private static uint ParseUInt(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : uint.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>The connector parameters of a device as text, one line per parameter (members indented).</summary>
        public string DescribeParameters(string deviceName)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Connector con in this.FindDevice(deviceName).Connectors)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0} connector {1} (module type {2}, {3})", deviceName, con.ConnectorId, con.ModuleType, con.ConnectorRole).AppendLine();
                foreach (Parameter p in con.Parameters.Parameters.OrderBy(x => x.Id))
                    Describe(sb, "  " + p.Id + " " + p.VisibleName, p, p.Description, p.UserComment);
            }
            return sb.ToString();
        }

        private static void Describe(StringBuilder sb, string label, IDataElement e, string description, string comment)
        {
            string extra = (string.IsNullOrEmpty(description) ? string.Empty : " \"" + description + "\"")
                + (string.IsNullOrEmpty(comment) ? string.Empty : " // " + comment)
                + (e.IoMapping.AutomaticIecAddress ? string.Empty : " AT " + e.IoMapping.IecAddress);
            if (!e.HasSubElements)
            {
                sb.AppendLine(label + " = " + e.Value + extra);
                return;
            }
            sb.AppendLine(label + " : " + ((IDataElement2)e).Type + extra);
            foreach (IDataElement s in e.SubElements)
                if (!s.HasSubElements)
                    sb.AppendLine("    " + s.Identifier + " = " + s.Value + (string.IsNullOrEmpty(s.Description) ? string.Empty : " \"" + s.Description + "\""));
        }

        /// <summary>The required libraries and function block instances of every connector, as text.</summary>
        public string DescribeFbInstances()
        {
            StringBuilder sb = new StringBuilder();
            foreach (MetaObject m in this.ObjectMgr.AllObjects(PrimaryHandle).Where(o => o.Object is DeviceObject.DeviceObject))
                foreach (Connector con in ((DeviceObject.DeviceObject)m.Object).Connectors)
                    foreach (RequiredLib lib in con.Driver.Libs)
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "{0} connector {1}: library {2}, {3} ({4})", m.Name, con.ConnectorId, lib.LibName, lib.Version, lib.Vendor).AppendLine();
                        foreach (FbInstance fb in lib.Instances)
                            sb.AppendFormat(CultureInfo.InvariantCulture, "    {0} : {1} (diag {2}, init {3})", fb.Variable, fb.FbName, fb.FbNameDiag, fb.InitMethodName).AppendLine();
                    }
            return sb.ToString();
        }
    }
}
