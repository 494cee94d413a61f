/*
 * Checks host.Update, which moves a TCP slave of the sample project onto another device
 * description. Channels, init values, parameter values and I/O mappings must survive the change,
 * and a mapping that cannot be converted must cancel it and leave the device untouched. Update
 * returns null on success and otherwise the exception that stopped it. Channels and init values
 * are read through LegacyChannelData before the update and through ChannelData after it, and both
 * are compared as text, so the two storage forms must describe the same data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PELTELOR.ElreVia.DeviceEditorModbus.New;
using PELTELOR.ElreVia.DeviceObject;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    public class DeviceUpdateTests
    {
        /// <summary>
        /// Fetched again on each call, because after a successful Update the tests read the
        /// connector the device holds at that moment.
        /// </summary>
        private static Connector Slave(Host.Host host, string device)
        {
            return (Connector)host.FindDevice(device).Connectors[0];
        }

        /// <summary>What the mapping page shows of a channel: the read and write sides only where the function code has them.</summary>
        private static string Shown(ModbusChannelItem c)
        {
            // Each side is shown as offset+length, so a read of 2 registers at offset 16 shows as
            // 16+2. A side that the function code lacks stays empty, so values left in unused
            // fields do not affect the comparison.
            return string.Join("|", c.stName, c.usFunctionCode, c.triggerType, c.uiCycleTime, c.bKeepLastValue, c.stComment,
                c.IsReadAccess ? c.usReadOffset + "+" + c.usReadLength : "", c.IsWriteAccess ? c.usWriteOffset + "+" + c.usWriteLength : "");
        }

        private static string Variable(IDataElement e)
        {
            // Null when the element has no mapping; otherwise the variable of the first mapping
            // only.
            return e.IoMapping.VariableMappings.Count == 0 ? null : e.IoMapping.VariableMappings[0].Variable;
        }

        [Fact]
        public void LegacySlaveUpdatedToPackedKeepsItsChannelsAndInitValues()
        {
            // One legacy preset on the slave; the packed description brings its own presets.
            Host.Host host = TestHost.Start(doc => TestHost.SetParameter(doc, "TCP_Slave_Legacy", 2, "2000", "'16 Speed'"));
            // The channels and init values are captured as text through the legacy reader before
            // the update, for comparison with what the packed reader finds afterwards.
            var legacy = new LegacyChannelData();
            List<string> channels = legacy.LoadSlaveChannels(Slave(host, "TCP_Slave_Legacy")).Select(Shown).ToList();
            // All fields of an init value are joined into one string, so a difference in any of
            // them fails the comparison.
            List<string> inits = legacy.LoadSlaveInitValues(Slave(host, "TCP_Slave_Legacy")).Select(i => i.stName + i.usWriteOffset + "," + i.usLength + "," + i.usDefaultValue + ";" + i.usFunctionCode + i.stComment).ToList();

            Assert.Null(host.Update("TCP_Slave_Legacy", "ModbusTCPSlave"));

            Connector con = Slave(host, "TCP_Slave_Legacy");
            var data = new ChannelData();
            // Two captured channels show that the legacy side was not empty, so the comparison
            // below is not trivially true.
            Assert.Equal(2, channels.Count);
            Assert.Equal(channels, data.LoadSlaveChannels(con).Select(Shown));
            Assert.Equal(inits, data.LoadSlaveInitValues(con).Select(i => i.stName + i.usWriteOffset + "," + i.usLength + "," + i.usDefaultValue + ";" + i.usFunctionCode + i.stComment));
            // 8001, a parameter of the new description, holds true after the update.
            Assert.Equal("true", con.Parameters.GetParameter(8001).Value);
            // No legacy storage remains: neither the preset at 2000 nor any id from 9300 to 10299.
            Assert.DoesNotContain(con.Parameters.Parameters, p => p.Id == 2000 || (p.Id >= 9300 && p.Id < 10300));
        }

        [Fact]
        public void DryRunCancelsAMappingThatCannotBeConvertedAndLeavesTheDevice()
        {
            // This value is set before the update and checked unchanged afterwards, which proves
            // that the cancelled update wrote nothing.
            Host.Host host = TestHost.Start(doc => TestHost.SetParameter(doc, "TCP_Slave", 2, "0x70001000", "16#03040000"));
            Connector con = Slave(host, "TCP_Slave");
            // CreateReadID takes the function code, channel number and register index: this
            // channel, with the item's default function code 3, reads as (3, 1, n), and the coil
            // channel of the last test reads as (1, 2, 9).
            new ChannelData().CreateSlaveChannel(con, new ModbusChannelItem { usReadLength = 2, uiParamID = ParamIDInfo.CreateConfigID(1) }, PresetFactory.Create(con, true));
            // The first register maps automatically, the second to a fixed address: no array can hold both.
            IParameter second = con.Parameters.GetParameter(ParamIDInfo.CreateReadID(3, 1, 1));
            second.IoMapping.AutomaticIecAddress = false;
            second.IoMapping.IecAddress = "%IW20";

            // Update returns its exception rather than throwing it, so the message can be checked
            // here.
            System.Exception reason = host.Update("TCP_Slave", "ModbusTCPSlave");

            Assert.Equal(strings.MappingConversionException, reason.Message);
            // Same rather than Equal: the very same parameter object is still on the connector, so
            // nothing was replaced.
            Assert.Same(second, Slave(host, "TCP_Slave").Parameters.GetParameter(ParamIDInfo.CreateReadID(3, 1, 1)));
            Assert.Equal("16#03040000", Slave(host, "TCP_Slave").Parameters.GetParameter(0x70001000).Value);
        }

        [Fact]
        public void PackedConfigTakesTheNewValueOthersKeepTheirsNewOnesAreAdded()
        {
            // 8000 made writable in the new description, so only the factory's merge rule decides it.
            Host.Host host = TestHost.Start(doc => doc.Descendants("description").First(d => (string)d.Attribute("id") == "ModbusTCPSlave")
                .Descendants("parameter").First(p => (string)p.Attribute("id") == "8000").Attribute("access").Remove());

            Assert.Null(host.Update("TCP_Slave_Legacy", "ModbusTCPSlave"));

            Connector con = Slave(host, "TCP_Slave_Legacy");
            // 8000 takes the new description's TRUE, while 1000 keeps the device's own value of 3.
            Assert.Equal("TRUE", con.Parameters.GetParameter(8000).Value);
            Assert.Equal("3", con.Parameters.GetParameter(1000).Value);
            // 8001 exists only in the new description and is added to the device.
            Assert.NotNull(con.Parameters.GetParameter(8001));
        }

        [Fact]
        public void LegacyRegistersKeepTheirReadAndWriteSidesInTheArrays()
        {
            Host.Host host = TestHost.Start();
            Connector con = Slave(host, "TCP_Slave_Legacy");
            // A legacy read-write channel with function code 23: two read registers from parameter
            // id 9500 and a write at offset 10.
            new LegacyChannelData().CreateSlaveChannel(con, new ModbusChannelItem { stName = "RW", usFunctionCode = 23, usReadLength = 2, usWriteOffset = 10, uiParamID = 9500, editstyle = EditStyle.NEW }, PresetFactory.Create(con, true));
            // After the update, the mappings of 9502 and 9503 must appear as the read array's two
            // elements and the mapping of 9504 as the write array's first element.
            foreach (long id in new long[] { 9502, 9503, 9504 })
                con.Parameters.GetParameter(id).IoMapping.VariableMappings.AddMapping("v" + id, true);

            Assert.Null(host.Update("TCP_Slave_Legacy", "ModbusTCPSlave"));

            con = Slave(host, "TCP_Slave_Legacy");
            IParameter read = con.Parameters.GetParameter(ParamIDInfo.CreateReadID(23, 3, 0));
            IParameter write = con.Parameters.GetParameter(ParamIDInfo.CreateWriteID(23, 3, 10));
            Assert.Equal(new[] { "v9502", "v9503" }, read.SubElements.Cast<IDataElement>().Select(Variable));
            Assert.Equal("v9504", Variable(write.SubElements[0]));
            // Three parameters remain on channel 3 instead of one for each legacy register.
            Assert.Equal(3, con.Parameters.Parameters.Count(p => ParamIDInfo.GetChannelNr((uint)p.Id) == 3));
        }

        [Fact]
        public void RegistersAndBitsOnePerAddressBecomeWordAndByteArrays()
        {
            Host.Host host = TestHost.Start(doc => TestHost.SetParameter(doc, "TCP_Slave", 2, "0x70001000", "16#03040000"));
            Connector con = Slave(host, "TCP_Slave");
            var data = new ChannelData();
            data.CreateSlaveChannel(con, new ModbusChannelItem { usReadLength = 2, uiParamID = ParamIDInfo.CreateConfigID(1) }, PresetFactory.Create(con, true));
            // A second channel of ten coils (function code 1) on channel 2, so both registers and
            // bits are converted.
            data.CreateSlaveChannel(con, new ModbusChannelItem { usFunctionCode = 1, usReadLength = 10, uiParamID = ParamIDInfo.CreateConfigID(2) }, PresetFactory.Create(con, true));
            // The first register has no parameter (so no mapping) left.
            con.Parameters.RemoveParameter(ParamIDInfo.CreateReadID(3, 1, 0));
            // reg1 and bit9 mark where the converted arrays must place each mapping.
            con.Parameters.GetParameter(ParamIDInfo.CreateReadID(3, 1, 1)).IoMapping.VariableMappings.AddMapping("reg1", true);
            con.Parameters.GetParameter(ParamIDInfo.CreateReadID(1, 2, 9)).IoMapping.VariableMappings.AddMapping("bit9", true);

            Assert.Null(host.Update("TCP_Slave", "ModbusTCPSlave"));

            con = Slave(host, "TCP_Slave");
            var registers = (Parameter)con.Parameters.GetParameter(ParamIDInfo.CreateReadID(3, 1, 0));
            var bits = (Parameter)con.Parameters.GetParameter(ParamIDInfo.CreateReadID(1, 2, 0));
            // Two registers become ARRAY[0..1] OF WORD. Ten bits need two bytes, so they become
            // ARRAY[0..1] OF BYTE, and bit 9 lands in byte 1 at bit 1 (9 = 8 + 1).
            Assert.Equal("std:ARRAY[0..1] OF WORD", registers.Type);
            Assert.Equal("reg1", Variable(registers.SubElements[1]));
            Assert.Equal("std:ARRAY[0..1] OF BYTE", bits.Type);
            Assert.Equal("bit9", Variable(bits.SubElements[1].SubElements[1]));
            // Four channel parameters in all, so the one-per-address parameters do not remain
            // beside the arrays.
            Assert.Equal(4, con.Parameters.Parameters.Count(p => ParamIDInfo.GetChannelNr((uint)p.Id) != 0));
        }
    }
}
