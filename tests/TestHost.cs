using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PELTELOR.ElreVia.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    /// <summary>Starts the IDE stand-in with the plug-in and the sample project, optionally changed first.</summary>
    internal static class TestHost
    {
        public static string SampleProject
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "project.xml"); }
        }

        public static Host.Host Start(Action<XDocument> change = null)
        {
            string path = SampleProject;
            if (change != null)
            {
                XDocument doc = XDocument.Load(path);
                change(doc);
                path = Path.Combine(Path.GetTempPath(), "modbus-test-" + Guid.NewGuid().ToString("N") + ".xml");
                doc.Save(path);
            }
            Host.Host host = new Host.Host();
            host.LoadPlugin(typeof(ConfigController).Assembly);
            host.OpenProject(path);
            return host;
        }

        /// <summary>The control of that name below a page or form.</summary>
        public static T Find<T>(System.Windows.Forms.Control parent, string name) where T : System.Windows.Forms.Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>The stored value of a parameter of a device's first connector, or null when it is missing.</summary>
        public static string Value(Host.Host host, string device, long id)
        {
            PELTELOR.ElreVia.DeviceObject.IParameterSet set = ((PELTELOR.ElreVia.DeviceObject.IConnector)host.FindDevice(device).Connectors[0]).HostParameterSet;
            return set.Contains(id) ? set.GetParameter(id).Value : null;
        }

        /// <summary>The XML element of a device in the project file.</summary>
        public static XElement Device(XDocument doc, string name)
        {
            return doc.Descendants("device").First(d => (string)d.Attribute("name") == name);
        }

        /// <summary>Sets (or adds) a parameter value of a device's connector in the project file.</summary>
        public static void SetParameter(XDocument doc, string device, int connectorId, string parameterId, string value)
        {
            XElement d = Device(doc, device);
            XElement con = d.Elements("connector").FirstOrDefault(c => (int)c.Attribute("id") == connectorId);
            if (con == null)
                d.AddFirst(con = new XElement("connector", new XAttribute("id", connectorId)));
            con.Add(new XElement("parameter", new XAttribute("id", parameterId), new XAttribute("value", value)));
        }
    }
}
