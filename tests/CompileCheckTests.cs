/*
 * Checks the messages that the host's Compile reports for the Modbus devices of the sample
 * project. Each test edits the project XML before TestHost.Start loads it, calls Compile, and
 * asserts the severity, text and target object of the single message. Several tests then change a
 * parameter, load a library project or raise the compiler version in memory and compile again.
 * Because the second Compile reports only the current state, nothing from the earlier run must be
 * carried over.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.DeviceObject;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    public class CompileCheckTests
    {
        /// <summary>
        /// The parameters these tests change are looked up on the device's first connector by id.
        /// </summary>
        private static IParameter Param(Host.Host host, string device, long id)
        {
            return ((Connector)host.FindDevice(device).Connectors[0]).Parameters.GetParameter(id);
        }

        /// <summary>
        /// The guid the object manager gave the named device at load time; compile messages name
        /// their device by this guid.
        /// </summary>
        private static Guid ObjectGuid(Host.Host host, string device)
        {
            return host.FindObject(device).ObjectGuid;
        }

        [Fact]
        public void CompileReportsALegacySlaveUnderThePackedTcpMasterAndAFreshCompileReplacesIt()
        {
            // With parameter 8000 of TCP_Master set to TRUE (the packed master of the test's
            // name), exactly one error is expected, and it points at the slave, not at the master.
            Host.Host host = TestHost.Start(doc => TestHost.SetParameter(doc, "TCP_Master", 1, "8000", "TRUE"));

            IMessage m = Assert.Single(host.Compile());
            Assert.Equal(Severity.Error, m.Severity);
            Assert.Equal("TCP_Slave_Legacy does not support extended IO-Mapping. Please Update Device !", m.Text);
            Assert.Equal(ObjectGuid(host, "TCP_Slave_Legacy"), m.ObjectGuid);

            // The parameter is switched back in memory without reloading the project, and the next
            // Compile must then report nothing, so the earlier error is not kept.
            Param(host, "TCP_Master", 8000).Value = "FALSE";
            Assert.Empty(host.Compile());
        }

        [Fact]
        public void LegacySlaveUnderThePackedSerialMasterIsAnError()
        {
            Host.Host host = TestHost.Start(doc => TestHost.SetParameter(doc, "Serial_Slave_2", 2, "8000", "FALSE"));

            IMessage m = Assert.Single(host.Compile());
            Assert.Equal(Severity.Error, m.Severity);
            // Only the prefix is compared, so the slave's name and the phrase must match while the
            // rest of the text may differ.
            Assert.StartsWith("Serial_Slave_2 does not support extended IO-Mapping", m.Text);
        }

        /// <summary>
        /// Runs once with the library named directly and once through a placeholder; both cases
        /// must give the same messages.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ChannelLimitComesFromTheLoadedLibraryParameter(bool placeholder)
        {
            // 17 channels on TCP_Slave; the TCP library (MAX_MODBUS_CHANNELS 16) is loaded only later.
            // The application may name it by a placeholder that resolves to it.
            Host.Host host = TestHost.Start(doc =>
            {
                // The first library of the first application; with a resolution attribute the
                // project loader builds a placeholder item that resolves to the given library
                // instead of a plain item.
                XElement lib = doc.Descendants("application").Elements("library").First();
                if (placeholder)
                {
                    lib.SetAttributeValue("name", "#ModbusTCP");
                    lib.SetAttributeValue("resolution", "ModbusTCP, 3.5.19.0 (Sample)");
                }
                TestHost.SetParameter(doc, "TCP_Master", 1, "8000", "TRUE");
                // Drops the last device under TCP_Master and marks the first library project as
                // not loaded, so its channel limit is unavailable at the first compile.
                TestHost.Device(doc, "TCP_Master").Elements("device").Last().Remove();
                doc.Descendants("libraryProjects").Elements().First().SetAttributeValue("loaded", "false");
                XElement con = TestHost.Device(doc, "TCP_Slave").Element("connector");
                // Seventeen channel parameters with config ids for channels 1 to 17, written as
                // hex text that the loader's ParseLong reads through its 0x branch.
                for (uint i = 1; i <= 17; i++)
                    con.Add(new XElement("parameter", new XAttribute("id", "0x" + ParamIDInfo.CreateConfigID(i).ToString("X")),
                        new XAttribute("name", "Channel" + i), new XAttribute("type", "localTypes:CHANNEL_PACKED")));
            });

            // Without a loaded library the limit is unknown and not checked.
            Assert.Empty(host.Compile());

            // The library project is loaded after the first Compile, so the next Compile finds
            // MAX_MODBUS_CHANNELS of 16 and reports the 17 channels.
            host.LoadLibraryProject("ModbusTCP, 3.5.19.0 (Sample)");
            IMessage m = Assert.Single(host.Compile());
            Assert.Equal(Severity.Error, m.Severity);
            Assert.Equal("TCP_Slave: Max. number of Channels (16) exceeded !", m.Text);
            Assert.Equal(ObjectGuid(host, "TCP_Slave"), m.ObjectGuid);

            // 16 channels are within the library's limit (above the default of 10).
            ((Connector)host.FindDevice("TCP_Slave").Connectors[0]).Parameters.RemoveParameter(ParamIDInfo.CreateConfigID(17));
            // With channel 17 removed, 16 channels equal the limit and pass: only a count above
            // the limit is an error.
            Assert.Empty(host.Compile());
        }

        [Fact]
        public void AsciiTransmissionWarnsUnlessThePortHasSevenDataBits()
        {
            // Parameter 1100 of Serial_Master set to 'ASCII' gives a warning rather than an error,
            // and the warning points at Serial_Port, not at the master.
            Host.Host host = TestHost.Start(doc => TestHost.SetParameter(doc, "Serial_Master", 1, "1100", "'ASCII'"));

            IMessage m = Assert.Single(host.Compile());
            Assert.Equal(Severity.Warning, m.Severity);
            Assert.Equal(strings.WarningModbusASCII, m.Text);
            Assert.Equal(ObjectGuid(host, "Serial_Port"), m.ObjectGuid);

            // Setting Serial_Port's parameter 1202 to 7 in memory, the seven data bits of the
            // test's name, clears the warning on the next compile.
            Param(host, "Serial_Port", 1202).Value = "7";
            Assert.Empty(host.Compile());
        }

        [Fact]
        public void SecondSerialSlaveWithTheSameAddressIsWarnedOnly()
        {
            // Address 1 on the second serial slave is reported once, as a warning, and only on
            // this slave.
            Host.Host host = TestHost.Start(doc => TestHost.SetParameter(doc, "Serial_Slave_2", 2, "1000", "1"));

            IMessage m = Assert.Single(host.Compile());
            Assert.Equal(Severity.Warning, m.Severity);
            Assert.Equal("Duplicate Modbus address 1 !", m.Text);
            Assert.Equal(ObjectGuid(host, "Serial_Slave_2"), m.ObjectGuid);
        }

        [Fact]
        public void CompilerVersionGatesTheChecks()
        {
            Host.Host host = TestHost.Start(doc =>
            {
                doc.Root.SetAttributeValue("compilerVersion", "3.3.5.0");
                TestHost.SetParameter(doc, "Serial_Slave_2", 2, "1000", "1");
                TestHost.SetParameter(doc, "TCP_Master", 1, "8000", "TRUE");
                // 13 channels on a serial slave against the serial library's limit of 12.
                doc.Descendants("libraryProjects").Elements().Last().SetAttributeValue("loaded", "true");
                // The limit of 12 comes from a parameter of the application's last library, whose
                // library project is marked as loaded just above.
                doc.Descendants("application").Elements("library").Last().Add(new XElement("parameter", new XAttribute("name", "MAX_MODBUS_CHANNELS"), new XAttribute("value", "12")));
                // Thirteen channel config ids, one more than the limit of 12.
                for (uint i = 1; i <= 13; i++)
                    TestHost.SetParameter(doc, "Serial_Slave_1", 2, "0x" + ParamIDInfo.CreateConfigID(i).ToString("X"), "");
            });
            Assert.Empty(host.Compile());

            // 3.4.0.9: the packed and channel checks run, the address check needs 3.4.1.
            host.CompilerVersionMgr.Version = new Version(3, 4, 0, 9);
            // The order is fixed: the packed check's error comes before the channel check's error
            // in Compile's result.
            Assert.Equal(new[] { "TCP_Slave_Legacy does not support extended IO-Mapping. Please Update Device !", "Serial_Slave_1: Max. number of Channels (12) exceeded !" },
                host.Compile().Select(x => x.Text));

            host.CompilerVersionMgr.Version = new Version(3, 4, 1, 0);
            Assert.Equal(3, host.Compile().Count);
        }
    }
}
