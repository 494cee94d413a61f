// Stand-in for the IDE: reads a project file (the stand-in's own plain XML format, see
// example/project.xml) into the object manager, the device repository, the libraries and settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.LibManObject;

namespace PELTELOR.ElreVia.Host
{
    /// <summary>An application object below a PLC; its library manager is a child object.</summary>
    public class ApplicationObject : IObject
    {
        public IObject CloneObject()
        {
            return new ApplicationObject();
        }
    }

    public class ProjectLoader
    {
        private readonly Host _host;
        private readonly Dictionary<string, XElement> _descriptions = new Dictionary<string, XElement>();

        public ProjectLoader(Host host)
        {
            _host = host;
        }

        public void Load(XDocument doc, int projectHandle)
        {
            XElement root = doc.Root;
            _host.ProjectName = (string)root.Attribute("name") ?? "Project";
            _host.CompilerVersionMgr.Version = new Version((string)root.Attribute("compilerVersion") ?? "3.5.0.0");
            foreach (XElement t in root.Elements("types").Elements())
                this.DefineType(t);
            foreach (XElement lib in root.Elements("managedLibraries").Elements("library"))
                _host.ManagedLibraryMgr.Install((string)lib.Attribute("name"));
            foreach (XElement s in root.Elements("targetSettings").Elements("setting"))
                _host.TargetSettingsMgr.Set((string)s.Attribute("device"), (string)s.Attribute("path"), (string)s.Attribute("value"));
            foreach (XElement d in root.Elements("descriptions").Elements("description"))
            {
                string id = (string)d.Attribute("id");
                _descriptions[id] = d;
                _host.DeviceRepository.Add(id, () => this.CreateFromDescription(id));
            }
            foreach (XElement p in root.Elements("libraryProjects").Elements("project"))
                _host.AddLibraryProject((string)p.Attribute("id"), (bool?)p.Attribute("loaded") ?? false);
            foreach (XElement d in root.Elements("device"))
                this.LoadDevice(d, projectHandle, Guid.Empty);
        }

        private void DefineType(XElement t)
        {
            string name = (string)t.Attribute("name");
            string baseType = (string)t.Attribute("base");
            if (t.Name == "enum")
                TypeRegistry.DefineEnum(name, baseType, t.Elements("value").Select(v => new KeyValuePair<string, string>((string)v.Attribute("name"), (string)v.Attribute("value"))));
            else
                TypeRegistry.Define(name, baseType, t.Elements("member").Select(m => new KeyValuePair<string, string>((string)m.Attribute("name"), (string)m.Attribute("type"))));
        }

        /// <summary>A new device object built from a description: identification, connectors and their parameters.</summary>
        public DeviceObject.DeviceObject CreateFromDescription(string id)
        {
            XElement d;
            if (!_descriptions.TryGetValue(id, out d))
                throw new ArgumentException("No device description " + id);
            DeviceObject.DeviceObject device = new DeviceObject.DeviceObject(new DeviceIdentity(
                (int?)d.Attribute("type") ?? 0, id, (string)d.Attribute("version") ?? "1.0"));
            foreach (XElement c in d.Elements("connector"))
                device.AddConnector(this.CreateConnector(c));
            return device;
        }

        private Connector CreateConnector(XElement c)
        {
            Connector con = new Connector((int)c.Attribute("id"), (int)c.Attribute("moduleType"),
                (ConnectorRole)Enum.Parse(typeof(ConnectorRole), (string)c.Attribute("role")));
            this.ApplyConnector(con, c);
            return con;
        }

        /// <summary>Parameters, required libraries and custom items of a connector element, added to or overriding the connector's.</summary>
        private void ApplyConnector(Connector con, XElement c)
        {
            if (c.Attribute("logicalAddress") != null)
                con.LogicalAddress = (uint)c.Attribute("logicalAddress");
            foreach (XElement p in c.Elements("parameter"))
            {
                long pid = ParseLong((string)p.Attribute("id"));
                Parameter param = (Parameter)con.Parameters.GetParameter(pid);
                if (param == null)
                {
                    AccessRight access = (AccessRight)Enum.Parse(typeof(AccessRight), (string)p.Attribute("access") ?? "ReadWrite");
                    string name = (string)p.Attribute("name") ?? pid.ToString(CultureInfo.InvariantCulture);
                    param = new Parameter(pid, name, (string)p.Attribute("type"), new StringRef("", "", name),
                        new StringRef("", "", (string)p.Attribute("description") ?? string.Empty), access, access,
                        (ChannelType)Enum.Parse(typeof(ChannelType), (string)p.Attribute("channel") ?? "None"));
                    con.Parameters.Add(param);
                }
                if (p.Attribute("comment") != null)
                    param.UserComment = (string)p.Attribute("comment");
                SetValues(param, p);
            }
            foreach (XElement l in c.Elements("requiredLib"))
            {
                RequiredLib lib = con.Driver.Libs.FirstOrDefault(x => x.LibName == (string)l.Attribute("name"));
                if (lib == null)
                {
                    lib = new RequiredLib((string)l.Attribute("name"), (string)l.Attribute("vendor"), (string)l.Attribute("version"),
                        (string)l.Attribute("identifier") ?? (string)l.Attribute("name"), (string)l.Attribute("placeholder"));
                    con.Driver.Libs.Add(lib);
                }
                foreach (XElement fb in l.Elements("fbInstance"))
                {
                    FbInstance inst = (FbInstance)lib.AddFbInstance((string)fb.Attribute("type"), (string)fb.Attribute("name"));
                    inst.FbNameDiag = (string)fb.Attribute("diagType");
                    inst.InitMethodName = (string)fb.Attribute("initMethod");
                    inst.CreateVariable = true;
                }
            }
            foreach (XElement item in c.Elements("customItem"))
                con.Items.AddItem((string)item.Attribute("name"), item.Elements().First().ToString());
        }

        /// <summary>Sets a simple value from the value attribute, or struct/array members from member elements.</summary>
        private static void SetValues(IDataElement element, XElement e)
        {
            if (e.Attribute("value") != null)
                element.Value = (string)e.Attribute("value");
            foreach (XElement m in e.Elements("member"))
                SetValues(element.SubElements[(string)m.Attribute("name")], m);
            XElement io = e.Element("io");
            if (io != null)
            {
                element.IoMapping.AutomaticIecAddress = io.Attribute("address") == null;
                element.IoMapping.IecAddress = (string)io.Attribute("address") ?? string.Empty;
                if (io.Attribute("variable") != null)
                    element.IoMapping.VariableMappings.AddMapping((string)io.Attribute("variable"), (bool?)io.Attribute("create") ?? true);
            }
        }

        private void LoadDevice(XElement d, int projectHandle, Guid parentGuid)
        {
            DeviceObject.DeviceObject device = this.CreateFromDescription((string)d.Attribute("description"));
            foreach (XElement c in d.Elements("connector"))
            {
                Connector con = device.Connectors.Cast<Connector>().FirstOrDefault(x => x.ConnectorId == (int)c.Attribute("id"));
                if (con == null)
                    device.AddConnector(con = this.CreateConnector(c));
                else
                    this.ApplyConnector(con, c);
            }
            MetaObject meta = _host.ObjectMgr.Load(projectHandle, parentGuid, (string)d.Attribute("name"), device, Guid.NewGuid());
            foreach (XElement a in d.Elements("application"))
            {
                MetaObject app = _host.ObjectMgr.Load(projectHandle, meta.ObjectGuid, (string)a.Attribute("name"), new ApplicationObject(), Guid.NewGuid());
                device.Driver.IoApplication = app.ObjectGuid;
                LibManObject.LibManObject libMan = new LibManObject.LibManObject();
                foreach (XElement l in a.Elements("library"))
                {
                    string resolution = (string)l.Attribute("resolution");
                    LibManItem item = resolution == null ? new LibManItem((string)l.Attribute("name"))
                        : new PlaceholderLibManItem((string)l.Attribute("name"), new ManagedLibrary(resolution));
                    foreach (XElement p in l.Elements("parameter"))
                        item.Parameters[(string)p.Attribute("name")] = (string)p.Attribute("value");
                    libMan.Libraries.Add(item);
                }
                _host.ObjectMgr.Load(projectHandle, app.ObjectGuid, "Library Manager", libMan, Guid.NewGuid());
            }
            foreach (XElement child in d.Elements("device"))
                this.LoadDevice(child, projectHandle, meta.ObjectGuid);
        }

        private static long ParseLong(string text)
        {
            text = text.Trim();
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? long.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : long.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
