// The host's part, as a program: loads a project into the IDE stand-in, loads the plug-in and runs
// the verbs given on the command line in order, printing what the IDE would show.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Host;

namespace ModbusExample
{
    public static class Program
    {
        /// <summary>
        /// Each verb takes a fixed count of following arguments: edit 1, insert 3, update 2, log 2,
        /// and compile, undo and redo none.
        /// </summary>
        private const string Usage = "ModbusExample PROJECT VERB...\n" +
            "  edit DEVICE | compile | insert PARENT NAME DESCRIPTION | undo | redo | update DEVICE DESCRIPTION | log DEVICE FILE";

        [STAThread]
        public static int Main(string[] args)
        {
            // A project and at least one verb are required, so a lone project path prints the
            // usage and exits with 2 before anything is loaded.
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // The plug-in assembly is kept because Edit later resolves its editor types and module
            // type constants from it by reflection.
            Assembly plugin = Assembly.Load("DeviceEditorModbus");
            Host host = new Host();
            host.LoadPlugin(plugin);
            host.OpenProject(args[0]);
            host.MessageService.ShowDialogs = true;
            Application.EnableVisualStyles();
            try
            {
                // Verbs with arguments move i past them, so the loop step lands on the next verb.
                // For "P insert A B C undo", insert reads indexes 2 to 4 and leaves i at 4, so
                // undo runs at 5.
                for (int i = 1; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "edit":
                            // The pre-increment consumes the device name; a missing name throws
                            // IndexOutOfRangeException, which ends the run with exit code 1.
                            Edit(host, plugin, args[++i]);
                            break;
                        case "compile":
                            // ExistsObject is checked first so Get is only called for a GUID that
                            // names a project object; other messages show "-".
                            foreach (IMessage m in host.Compile())
                                Console.WriteLine("{0}: {1} [{2}]", m.Severity, m.Text, host.ObjectMgr.ExistsObject(host.ProjectHandle, m.ObjectGuid) ? host.ObjectMgr.Get(host.ProjectHandle, m.ObjectGuid).Name : "-");
                            Console.WriteLine("compile: done");
                            break;
                        case "insert":
                            // All three arguments are read before Insert is called, so a short
                            // argument list throws before anything is inserted.
                            host.Insert(args[i + 1], args[i + 2], args[i + 3]);
                            i += 3;
                            Console.Write(host.DescribeFbInstances());
                            break;
                        case "undo":
                            host.Undo.Undo();
                            Console.Write(host.DescribeFbInstances());
                            break;
                        case "redo":
                            host.Undo.Redo();
                            Console.Write(host.DescribeFbInstances());
                            break;
                        case "update":
                            // A non-null result is the reason the update was cancelled; only a
                            // successful update prints the parameters.
                            Exception reason = host.Update(args[i + 1], args[i + 2]);
                            Console.Write(reason != null ? "update cancelled: " + reason.Message + Environment.NewLine : host.DescribeParameters(args[i + 1]));
                            i += 2;
                            break;
                        case "log":
                            var shown = host.FilterLogger(args[i + 1], Host.ReadLoggerEntries(File.ReadAllLines(args[i + 2])));
                            // Null means the device has no logger filter, unlike a filter that
                            // keeps no entries and prints nothing. Kept entries print as padded
                            // hex, for example CmpID 4096 as 0x00001000.
                            if (shown == null)
                                Console.WriteLine("no logger filter for {0}", args[i + 1]);
                            else
                                foreach (ILoggerEntries e in shown)
                                    Console.WriteLine("0x{0:X8} 0x{1:X8} {2}", e.CmpID, e.ErrorID, e.Info);
                            i += 2;
                            break;
                        // An unknown verb stops the run with exit code 2, but the verbs before it
                        // have already taken effect.
                        default:
                            Console.Error.WriteLine(Usage);
                            return 2;
                    }
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException || ex is IOException)
            {
                // Only these exceptions become exit code 1: no matching editor or plug-in type, a
                // verb short of arguments, or an unreadable log file. Any other exception
                // propagates.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>Opens the device's editor as the IDE would, by the module type of its connector, and prints its parameters afterwards.</summary>
        private static void Edit(Host host, Assembly plugin, string deviceName)
        {
            // ModbusConstants is internal to the plug-in, so its constants are read by reflection;
            // a const is a static field, hence GetValue(null).
            Type constants = plugin.GetType("PELTELOR.ElreVia.DeviceEditorModbus.ModbusConstants");
            Func<string, int> moduleType = name => (int)constants.GetField(name).GetValue(null);
            EditorWindow window = null;
            // Connectors are checked in order and the first match picks the editor. The TCP
            // editors also need the matching connector role, while the port page matches on module
            // type alone.
            foreach (IConnector con in host.FindDevice(deviceName).Connectors)
            {
                if (con.ModuleType == moduleType("MODBUS_TCP_MASTER_TYPE") && con.ConnectorRole == ConnectorRole.Master)
                    window = new EditorWindow(host, deviceName, con.ConnectorId, Create<AbstractDeviceEditor>(plugin, "ModbusTCPMasterEditorBase"));
                else if (con.ModuleType == moduleType("MODBUS_TCP_SLAVE_TYPE") && con.ConnectorRole == ConnectorRole.Slave)
                    window = new EditorWindow(host, deviceName, con.ConnectorId, Create<AbstractDeviceEditor>(plugin, "ModbusTCPSlaveEditorBase"));
                else if (con.ModuleType == moduleType("MODBUSPORT_TYPE"))
                    window = new EditorWindow(host, deviceName, con.ConnectorId, Create<IEditorPage>(plugin, "ModbusPortPage"));
                if (window != null)
                    break;
            }
            if (window == null)
                throw new ArgumentException("No Modbus editor for " + deviceName);
            // Application.Run blocks until the window closes, so the lines below report the state
            // after the edit is committed or cancelled.
            Application.Run(window);
            Console.WriteLine(window.Committed == true ? "edit: OK" : "edit: cancelled");
            Console.Write(host.DescribeParameters(deviceName));
        }

        /// <summary>
        /// The type is looked up under the plug-in namespace and built with non-public constructors
        /// allowed. An unknown name gives a null type, for which CreateInstance throws
        /// ArgumentNullException, an ArgumentException that Main reports.
        /// </summary>
        private static T Create<T>(Assembly plugin, string name)
        {
            return (T)Activator.CreateInstance(plugin.GetType("PELTELOR.ElreVia.DeviceEditorModbus." + name), true);
        }
    }
}
