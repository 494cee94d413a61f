/*
 * Checks that inserting a Modbus slave device gives it a function block instance in its connector
 * drivers' libraries, and that it gets none in other cases. Each test starts a fresh host and
 * inserts devices by parent name, device name and description id. It then reads the one instance
 * back through Fb as a single string. The undo test also checks that the instance is created
 * inside the same undo step as the insert, so undo and redo remove and restore both together.
 */
using System.Linq;
using System.Xml.Linq;
using PELTELOR.ElreVia.DeviceObject;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    public class InsertFbTests
    {
        /// <summary>"library: instance : type diag init" of every FB instance of a device, or null.</summary>
        private static string Fb(Host.Host host, string device)
        {
            // Flattens the instances of every library of every connector driver. SingleOrDefault
            // gives null when there is none and throws when a device carries more than one, so
            // each equality assertion also proves there is exactly one instance.
            return host.FindDevice(device).Connectors.Cast<Connector>().SelectMany(c => c.Driver.Libs)
                .SelectMany(l => l.Instances.Select(i => l.LibName + ": " + i.Variable + " : " + i.FbName + " " + i.FbNameDiag + " " + i.InitMethodName))
                .SingleOrDefault();
        }

        [Fact]
        public void SlaveInsertedUnderTcpMasterGetsItsInstance()
        {
            Host.Host host = TestHost.Start();

            host.Insert("TCP_Master", "Pump", "ModbusTCPSlave");

            Assert.Equal("ModbusTCP: Pump : ModbusTCPSlave ModbusTCPSlave_Diag Initialize", Fb(host, "Pump"));
        }

        [Fact]
        public void UndoAndRedoTakeTheInstanceWithTheInsert()
        {
            Host.Host host = TestHost.Start();
            host.Insert("TCP_Master", "Pump", "ModbusTCPSlave");

            // The single undo step's name shows that the instance update was folded into the
            // insert step.
            Assert.Equal("Insert Pump + Modbus Update", host.Undo.UndoSteps.Single());
            host.Undo.Undo();
            // After undo the device is gone, so FindDevice throws ArgumentException.
            Assert.Throws<System.ArgumentException>(() => host.FindDevice("Pump"));
            host.Undo.Redo();
            Assert.Equal("ModbusTCP: Pump : ModbusTCPSlave ModbusTCPSlave_Diag Initialize", Fb(host, "Pump"));
        }

        [Fact]
        public void BlockTypeComesFromWriteAccessOrFromTheMastersMappingFb()
        {
            Host.Host host = TestHost.Start();

            host.Insert("TCP_Master", "Rw", "ModbusTCPSlaveRW");
            host.Insert("TCP_Slave", "Below", "ModbusTCPSlave");
            host.Insert("Serial_Master", "Serial_3", "ModbusSerialSlave");

            // The RW description's write access selects the R variant. Below sits under a TCP
            // slave and gets the Ex block with InitializeEx. The serial slave gets the plain
            // serial block.
            Assert.Equal("ModbusTCP: Rw : ModbusTCPSlaveR ModbusTCPSlaveR_Diag Initialize", Fb(host, "Rw"));
            Assert.Equal("ModbusTCP: Below : ModbusTCPSlaveEx ModbusTCPSlaveEx_Diag InitializeEx", Fb(host, "Below"));
            Assert.Equal("ModbusSerial: Serial_3 : ModbusSerialSlave ModbusSerialSlave_Diag Initialize", Fb(host, "Serial_3"));
        }

        [Fact]
        public void DeviceElsewhereOrWithoutDriverLibraryGetsNothing()
        {
            // A TCP slave description whose driver has no required library.
            Host.Host host = TestHost.Start(doc => doc.Root.Element("descriptions").Add(XElement.Parse(
                "<description id='NoLib' type='116' version='1.0'><connector id='2' moduleType='116' role='Slave'>" +
                "<parameter id='9105' name='WriteAccess' type='std:BOOL' value='FALSE' access='Read' /></connector></description>")));

            host.Insert("PLC", "Loose", "ModbusTCPSlave");
            host.Insert("TCP_Master", "Plain", "NoLib");

            // Loose sits directly under the PLC, not under a TCP master, and Plain's driver has no
            // library to hold an instance, so both read back null.
            Assert.Null(Fb(host, "Loose"));
            Assert.Null(Fb(host, "Plain"));
            // Neither case may log a message.
            Assert.Empty(host.MessageService.Log);
        }
    }
}
