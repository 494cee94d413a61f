/*
 * Checks the logger page filter that a Modbus TCP master connector provides: which logger entries
 * it lets through, and that every other connector gets no filter. Entries are parsed from text
 * lines by Host.ReadLoggerEntries and passed to FilterLogger for a named device.
 */
using System.Linq;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceObject;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    public class LoggerFilterTests
    {
        [Fact]
        public void LoggerShowsTheTcpMastersEntriesWithOddClass()
        {
            Host.Host host = TestHost.Start();
            // The sample master's logical address is 5.
            var entries = Host.Host.ReadLoggerEntries(new[]
            {
                "4121 0x01050010 shown",
                "4121 0x03050020 shown too",
                "4121 0x02050030 even class",
                "4121 0x01060040 other instance",
                "4121 0x00050060 class zero",
                "4120 0x01050050 serial component",
            });

            // Only the first two entries pass. An even or zero first byte of the code, a second
            // byte other than 5, or the component 4120 each drop an entry.
            var shown = host.FilterLogger("TCP_Master", entries);

            Assert.Equal(new[] { "shown", "shown too" }, shown.Select(e => e.Info));
        }

        [Fact]
        public void OnlyATcpMasterConnectorGetsAFilter()
        {
            Host.Host host = TestHost.Start();
            ILoggerPageFilterFactory factory = host.Instances<ILoggerPageFilterFactory>().Single();

            foreach (string device in new[] { "PLC", "TCP_Slave", "Serial_Port", "Serial_Master", "Serial_Slave_1" })
                Assert.Null(factory.CreateLoggerPageFilter((IConnector)host.FindDevice(device).Connectors[0]));
            // With no filter for a TCP slave, FilterLogger returns null rather than an empty list.
            Assert.Null(host.FilterLogger("TCP_Slave", Host.Host.ReadLoggerEntries(new[] { "4121 0x01050010" })));
        }
    }
}
