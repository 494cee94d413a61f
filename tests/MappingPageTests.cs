/*
 * Drives the Modbus slave editor's mapping page as a user would. It opens an EditorWindow on a
 * sample device, clicks the page's buttons and fills the channel dialog from a timer. It then
 * reads back both the listed rows and the connector's host parameters after OK. New, edit, delete
 * and move are checked on the packed slave TCP_Slave and the legacy slave TCP_Slave_Legacy.
 * ModbusChannelModel validation is also tested with no window at all. Channels a test needs
 * beforehand are written straight into the connector by AddChannel, and the editor is opened only
 * after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.DeviceEditorModbus.Forms;
using PELTELOR.ElreVia.DeviceEditorModbus.New;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Host;
using PELTELOR.ElreVia.LibManObject;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    public class MappingPageTests
    {
        [Fact]
        public void NewChannelFromTheDialogLandsInTheConnectorAndTheList()
        {
            Host.Host host = TestHost.Start();
            EditorWindow w = Open(host, "TCP_Slave");
            // Values from inside the dialog are kept in locals and asserted only after
            // PerformClick returns, because OnDialog's callback runs while the dialog is modal.
            string proposed = null;
            // Starts true, so the later Assert.False passes only if the callback actually ran and
            // saw a disabled OK.
            bool okWithEmptyLength = true;
            OnDialog(f =>
            {
                proposed = TestHost.Find<TextBox>(f, "_tbChannelName").Text;
                TestHost.Find<ComboBox>(f, "_cbAccessType").SelectedValue = MBFunctionCode.ReadHoldingRegisters;
                // The first preset is the selected item behind the shown "0x0000": picking it changes only the text.
                TestHost.Find<ComboBox>(f, "_cbReadOffset").Text = "Speed";
                // The empty read length is set first to capture OK as disabled, then a valid 2
                // follows so the dialog can be accepted.
                TestHost.Find<TextBox>(f, "_tbReadLength").Text = "";
                okWithEmptyLength = TestHost.Find<Button>(f, "ButtonOk").Enabled;
                TestHost.Find<TextBox>(f, "_tbReadLength").Text = "2";
                TestHost.Find<TextBox>(f, "_tbComment").Text = "speed";
                // A cycle time that is no number keeps the last valid one.
                TestHost.Find<TextBox>(f, "_tbCycleTime").Text = "x";
            });
            // Shows the dialog modally; OnDialog's timer fills it in and presses OK before this
            // call returns.
            TestHost.Find<Button>(Page(w), "_btNewChannel").PerformClick();

            Assert.Equal("Channel 0", proposed);
            Assert.False(okWithEmptyLength);
            // A single row for the new channel, shown by columns 0, 1, 4, 5 and 9. The preset
            // Speed gives offset 16, which is stored below as the literal 16#10.
            Assert.Equal(new[] { "0|Channel 0|16|2|speed" }, Rows(w, 0, 1, 4, 5, 9));
            // The connector's parameters are read only after Ok commits the editor.
            w.Ok();
            IParameterSet set = ((IConnector)host.FindDevice("TCP_Slave").Connectors[0]).HostParameterSet;
            IParameter config = set.GetParameter(0x80010000);
            Assert.Equal("3", config.SubElements["FunctionCode"].Value);
            Assert.Equal("16#10", config.SubElements["ReadOffset"].Value);
            Assert.Equal("2", config.SubElements["ReadLength"].Value);
            // 100 is the cycle time that stayed in place when "x" was typed.
            Assert.Equal("100", config.SubElements["CycleTime"].Value);
            // The input array of FC 3 at address 16, its registers named from the preset.
            IParameter input = set.GetParameter(0x83010010);
            Assert.Equal("Channel 0", input.VisibleName);
            // The first register is named from the preset. The second falls back to its hex
            // address 0x0011, which is 17, one past offset 16.
            Assert.Equal(new[] { "Speed", "0x0011" }, input.SubElements.Cast<IDataElement>().Select(e => e.Description));

            // Legacy: a name that only differs in case from an existing channel's disables OK.
            w = Open(host, "TCP_Slave_Legacy");
            bool okWithDuplicateName = true;
            OnDialog(f =>
            {
                // The legacy sample already has a channel named Status, so STATUS collides despite
                // the different case.
                TestHost.Find<TextBox>(f, "_tbChannelName").Text = "STATUS";
                okWithDuplicateName = TestHost.Find<Button>(f, "ButtonOk").Enabled;
            });
            TestHost.Find<Button>(Page(w), "_btNewChannel").PerformClick();
            Assert.False(okWithDuplicateName);
            // The refused dialog was cancelled, so the legacy list still holds only its two sample
            // channels.
            Assert.Equal(new[] { "Status", "Coils" }, Rows(w, 1));
            w.Cancel();
        }

        [Fact]
        public void DialogOkNeedsBothOffsetsAndTheModelAndCommitsATypedOffset()
        {
            Host.Host host = TestHost.Start();
            EditorWindow w = Open(host, "TCP_Slave");
            // OK is sampled three times, each time with exactly one input still invalid.
            List<bool> okStates = new List<bool>();
            OnDialog(f =>
            {
                ComboBox read = TestHost.Find<ComboBox>(f, "_cbReadOffset"), write = TestHost.Find<ComboBox>(f, "_cbWriteOffset");
                Button ok = TestHost.Find<Button>(f, "ButtonOk");
                TestHost.Find<ComboBox>(f, "_cbAccessType").SelectedValue = MBFunctionCode.ReadWriteMultipleRegisters;
                // Invalid write offset, valid read offset: OK must be off.
                write.Text = "zz";
                read.Text = "5";
                okStates.Add(ok.Enabled);
                write.Text = "7";
                // Now the read offset is invalid. Retyping a valid write offset afterwards must
                // not re-enable OK.
                read.Text = "yy";
                write.Text = "8";
                okStates.Add(ok.Enabled);
                read.Text = "9";
                // Both offsets are valid again, but the read length is empty.
                TestHost.Find<TextBox>(f, "_tbReadLength").Text = "";
                read.Text = "10";
                okStates.Add(ok.Enabled);
                // OK right after typing the offset, as Enter does: 2 registers from 65535 are too many.
                TestHost.Find<TextBox>(f, "_tbReadLength").Text = "2";
                read.Text = "65535";
            });
            TestHost.Find<Button>(Page(w), "_btNewChannel").PerformClick();

            // OK was disabled in all three states.
            Assert.Equal(new[] { false, false, false }, okStates);
            // No row was added. Offset 65535 with 2 registers reaches 65536, so the final OK was
            // refused and OnDialog cancelled.
            Assert.Empty(Rows(w, 1));
            w.Cancel();
        }

        [Fact]
        public void EditKeepsTheChannelsMappings()
        {
            // Legacy: only the comment changes, so the configuration is updated in place and the
            // registers keep their mapping; the name of an existing channel is locked.
            Host.Host host = TestHost.Start();
            ((IConnector)host.FindDevice("TCP_Slave_Legacy").Connectors[0]).HostParameterSet.GetParameter(9302).IoMapping.VariableMappings.AddMapping("gStatus", true);
            EditorWindow w = Open(host, "TCP_Slave_Legacy");
            // The legacy list starts with the sample channel whose register carries gStatus.
            Select(w, 0);
            bool nameEditable = true;
            OnDialog(f =>
            {
                // Read before editing, to prove that the name box of an existing channel is
                // disabled.
                nameEditable = TestHost.Find<TextBox>(f, "_tbChannelName").Enabled;
                TestHost.Find<TextBox>(f, "_tbComment").Text = "edited";
            });
            TestHost.Find<Button>(Page(w), "_btEdit").PerformClick();
            w.Ok();
            IParameterSet set = ((IConnector)host.FindDevice("TCP_Slave_Legacy").Connectors[0]).HostParameterSet;
            Assert.False(nameEditable);
            // The comment is stored as a quoted string literal.
            Assert.Equal("'edited'", set.GetParameter(9300).SubElements["Comment"].Value);
            // The register keeps its one mapping, so it was not recreated.
            Assert.Equal(1, set.GetParameter(9302).IoMapping.VariableMappings.Count);

            // Packed: a new length rebuilds the input array; the first register's fixed address
            // moves onto the array and the next register keeps its variable.
            IConnector con = (IConnector)host.FindDevice("TCP_Slave").Connectors[0];
            // A two-register read at offset 16 as channel number 1. The packed sample has no
            // channels of its own, so it becomes row 0.
            AddChannel(con, "Read", MBFunctionCode.ReadHoldingRegisters, TriggerType.CYCLIC, 16, 2);
            IParameter input = con.HostParameterSet.GetParameter(ParamIDInfo.CreateReadID(3, 1, 16));
            // Switching off the automatic address lets the fixed %IW5 be set and kept.
            input.SubElements[0].IoMapping.AutomaticIecAddress = false;
            input.SubElements[0].IoMapping.IecAddress = "%IW5";
            input.SubElements[1].IoMapping.VariableMappings.AddMapping("gSecond", true);
            w = Open(host, "TCP_Slave");
            Select(w, 0);
            OnDialog(f => TestHost.Find<TextBox>(f, "_tbReadLength").Text = "3");
            TestHost.Find<Button>(Page(w), "_btEdit").PerformClick();
            w.Ok();
            input = ((IConnector)host.FindDevice("TCP_Slave").Connectors[0]).HostParameterSet.GetParameter(ParamIDInfo.CreateReadID(3, 1, 16));
            // Length 3 gives three registers in the rebuilt array.
            Assert.Equal(3, input.SubElements.Count);
            // The fixed address now sits on the array parameter itself.
            Assert.Equal("%IW5", input.IoMapping.IecAddress);
            Assert.Equal(1, input.SubElements[1].IoMapping.VariableMappings.Count);
        }

        [Fact]
        public void ChannelModelRejectsWhatTheDialogMayNotSave()
        {
            ModbusChannelModel m = Model(true, MBFunctionCode.ReadHoldingRegisters);
            m.ChannelName = "channel 0";
            // The legacy model refuses a name that differs from "Channel 0" only in case.
            Assert.Equal(strings.ErrorChannelName, m["ChannelName"]);
            m.ChannelName = "Kanal \u00e4";
            // In legacy mode a non-ASCII letter is an invalid character, while the packed model
            // accepts the same name.
            Assert.Equal(Util.Res.ErrorInvalidCharacter, m["ChannelName"]);
            m = Model(false, MBFunctionCode.ReadHoldingRegisters);
            m.ChannelName = "Kanal \u00e4";
            Assert.Equal(string.Empty, m["ChannelName"]);

            // 0x10000 is 65536, one past the largest 16-bit offset.
            m.ReadOffsetText = "0x10000";
            Assert.NotEmpty(m["ReadOffsetText"]);
            Assert.False(m.IsValid);

            m = Model(false, MBFunctionCode.ReadHoldingRegisters);
            // Offset 65535 plus 2 registers would reach 65536, so the error lands on the length
            // rather than the offset.
            m.ReadOffset = 65535;
            m.ReadLength = "2";
            Assert.Equal(strings.ErrorMaxOffset, m["ReadLength"]);

            m = Model(true, MBFunctionCode.ReadWriteMultipleRegisters);
            // A read of 60 and a write of 40 are refused together on legacy FC 23, and the message
            // is reported on WriteLength.
            m.ReadLength = "60";
            m.WriteLength = "40";
            Assert.Equal(strings.ErrorIOLength, m["WriteLength"]);

            // Length caps per function code: 125 registers read, 2000 coils, 121 registers written by FC 23.
            m = Model(false, MBFunctionCode.ReadHoldingRegisters);
            m.ReadLength = "126";
            Assert.NotEmpty(m["ReadLength"]);
            // 2000 coils is exactly the cap, so no error.
            Assert.Equal(string.Empty, Model(false, MBFunctionCode.ReadCoils, "2000")["ReadLength"]);
            m = Model(false, MBFunctionCode.ReadWriteMultipleRegisters);
            m.WriteLength = "122";
            Assert.NotEmpty(m["WriteLength"]);

            // An empty length has no message but keeps the channel invalid while others are checked.
            m = Model(false, MBFunctionCode.WriteMultipleRegisters);
            m.WriteLength = "";
            Assert.Equal(string.Empty, m["WriteLength"]);
            Assert.Equal(string.Empty, m["ChannelName"]);
            Assert.False(m.IsValid);
        }

        [Fact]
        public void ChannelLimitComesFromTheLibraryAndFollowsALazyLoad()
        {
            Host.Host host = TestHost.Start(doc =>
            {
                // MAX_MODBUS_CHANNELS is set to 200, and ten packed channels with ids 0x80010000
                // to 0x800A0000 fill the slave ("X2" turns 10 into "0A").
                doc.Descendants("parameter").First(p => (string)p.Attribute("name") == "MAX_MODBUS_CHANNELS").SetAttributeValue("value", "200");
                for (int i = 1; i <= 10; i++)
                    TestHost.Device(doc, "TCP_Slave").Element("connector").Add(new XElement("parameter",
                        new XAttribute("id", "0x80" + i.ToString("X2") + "0000"), new XAttribute("name", "C" + i), new XAttribute("type", "localTypes:CHANNEL_PACKED"),
                        new XElement("member", new XAttribute("name", "FunctionCode"), new XAttribute("value", "3"))));
            });
            LibManItem lib = ((LibManObject.LibManObject)host.FindObject("Library Manager").Object).Libraries.First(l => l.Name.StartsWith("ModbusTCP"));
            EditorWindow w = Open(host, "TCP_Slave");
            Button newButton = TestHost.Find<Button>(Page(w), "_btNewChannel");
            // All ten channels added to the document are listed.
            Assert.Equal(10, Rows(w, 1).Length);
            // 200 is out of 11..128, so the limit is MAX_CHANNELS (10).
            Assert.False(newButton.Enabled);

            // 11 lies within 11..128, so the limit rises above ten, but only once the library
            // parameters are read again.
            lib.Parameters["MAX_MODBUS_CHANNELS"] = "11";
            // Loading another library project triggers that re-read, and New becomes enabled.
            host.LoadLibraryProject("ModbusSerial, 3.5.19.0 (Sample)");
            Assert.True(newButton.Enabled);
            Assert.Equal(2, APEnvironment.ConfigController.LibCheck.LoadedProjects.Count);

            // The limit is read again on New: at the limit New is refused without a dialog.
            lib.Parameters["MAX_MODBUS_CHANNELS"] = "10";
            newButton.PerformClick();
            // New was refused with an information message, the button is disabled, and no row was
            // added.
            Assert.Contains("Information: " + strings.ErrorMaxChannelsReached, host.MessageService.Log);
            Assert.False(newButton.Enabled);
            Assert.Equal(10, Rows(w, 1).Length);
            w.Cancel();
        }

        [Fact]
        public void DeleteAsksAndRemovesExactlyThatChannelsParameters()
        {
            Host.Host host = TestHost.Start();
            IConnector con = (IConnector)host.FindDevice("TCP_Slave").Connectors[0];
            // Rise and Keep become channel numbers 1 and 2, with Rise as row 0.
            AddChannel(con, "Rise", MBFunctionCode.WriteMultipleRegisters, TriggerType.RISING_EDGE, 5, 2);
            AddChannel(con, "Keep", MBFunctionCode.ReadWriteMultipleRegisters, TriggerType.RISING_EDGE, 7, 3);
            // A sorted snapshot of all parameter ids, compared after the delete.
            List<long> before = Ids(con);
            EditorWindow w = Open(host, "TCP_Slave");
            Select(w, 0);

            // The first prompt is answered No and must change nothing. The second is not preset,
            // and the delete goes ahead.
            host.MessageService.AnswerNextPrompt(PromptResult.No);
            TestHost.Find<Button>(Page(w), "_btDelete").PerformClick();
            Assert.Equal(2, Rows(w, 1).Length);
            TestHost.Find<Button>(Page(w), "_btDelete").PerformClick();
            Assert.Equal(new[] { "Keep" }, Rows(w, 1));
            w.Ok();

            // Exactly the ids of channel number 1 are gone, and every other id, Keep's included,
            // is unchanged.
            Assert.Equal(before.Where(id => ParamIDInfo.GetChannelNr((uint)id) != 1), Ids((IConnector)host.FindDevice("TCP_Slave").Connectors[0]));
        }

        [Fact]
        public void MoveSwapsChannelsWithTheirParametersOnPackedAndLegacySlaves()
        {
            Host.Host host = TestHost.Start();
            // Packed: the rising edge channel takes its trigger variable along to channel number 1.
            IConnector con = (IConnector)host.FindDevice("TCP_Slave").Connectors[0];
            AddChannel(con, "Read", MBFunctionCode.ReadHoldingRegisters, TriggerType.CYCLIC, 16, 2);
            AddChannel(con, "Write", MBFunctionCode.WriteMultipleRegisters, TriggerType.RISING_EDGE, 100, 3);
            EditorWindow w = Open(host, "TCP_Slave");
            // Row 1 is the rising edge Write channel.
            Select(w, 1);
            TestHost.Find<Button>(Page(w), "_btMoveUp").PerformClick();
            // Columns 1 and 3 show the name and trigger. The cyclic read shows its 100 ms cycle.
            Assert.Equal(new[] { "Write|" + strings.TriggerTypeRisingEdge, "Read|" + strings.TriggerTypeCyclic + ", t#100ms" }, Rows(w, 1, 3));
            // The selection follows the moved channel to row 0.
            Assert.Equal(0, Tree(w).SelectedNodes.Single().Index);
            w.Ok();
            IParameterSet set = ((IConnector)host.FindDevice("TCP_Slave").Connectors[0]).HostParameterSet;
            Assert.Equal("Write", set.GetParameter(ParamIDInfo.CreateTriggerID(1)).VisibleName);
            // No trigger parameter is left at channel number 2, since the cyclic Read has none.
            Assert.Null(set.GetParameter(ParamIDInfo.CreateTriggerID(2)));
            // Write now carries channel number 1 and Read number 2 in their parameter ids.
            Assert.Equal("Write", set.GetParameter(ParamIDInfo.CreateWriteID(16, 1, 100)).VisibleName);
            Assert.Equal("Read", set.GetParameter(ParamIDInfo.CreateReadID(3, 2, 16)).VisibleName);

            // Legacy (after the sample's two channels): the slots swap whole; the application
            // trigger is read back as such.
            con = (IConnector)host.FindDevice("TCP_Slave_Legacy").Connectors[0];
            AddChannel(con, "Read", MBFunctionCode.ReadHoldingRegisters, TriggerType.RISING_EDGE, 16, 2);
            AddChannel(con, "Write", MBFunctionCode.WriteMultipleRegisters, TriggerType.APPLICATION, 100, 3);
            w = Open(host, "TCP_Slave_Legacy");
            // Row 2 is the first added legacy channel, after the sample's two channels.
            Select(w, 2);
            TestHost.Find<Button>(Page(w), "_btMoveDown").PerformClick();
            // Skip(2) passes over the sample's two channels.
            Assert.Equal(new[] { "Write|" + strings.TriggerTypeApplication, "Read|" + strings.TriggerTypeRisingEdge }, Rows(w, 1, 3).Skip(2));
            // The selection follows the moved channel to row 3.
            Assert.Equal(3, Tree(w).SelectedNodes.Single().Index);
            w.Ok();
            set = ((IConnector)host.FindDevice("TCP_Slave_Legacy").Connectors[0]).HostParameterSet;
            Assert.Equal(new[] { "Write", "Write", "Write", "Write", "Read", "Read", "Read", "Read" },
                new long[] { 9500, 9502, 9503, 9504, 9600, 9601, 9602, 9603 }.Select(id => set.GetParameter(id).VisibleName));
            Assert.Null(set.GetParameter(9501));
        }

        /// <summary>
        /// Builds a channel model with no connector. It uses a preset factory from null, the
        /// function codes of the packed or legacy variant, one channel with the given code and read
        /// length, and "Channel 0" as an existing name. readLength goes through ushort.Parse, so it
        /// must be a number from 0 to 65535.
        /// </summary>
        private static ModbusChannelModel Model(bool legacy, MBFunctionCode fc, string readLength = "1")
        {
            ModbusChannelModel m = new ModbusChannelModel();
            m.InitPresetFactory(PresetFactory.Create(null, true));
            m.UpdateSupportedFunctionCodes(true, legacy);
            m.InitData(new ModbusChannelItem { usFunctionCode = (ushort)fc, usReadLength = ushort.Parse(readLength) });
            m.ExistingChannelNames = new List<string> { "Channel 0" };
            return m;
        }

        /// <summary>
        /// Writes a channel straight into the connector's parameters without the editor. The one
        /// offset and length go to the read side, the write side, or both, as the function code's
        /// access allows; a code with both accesses gets the same offset and length on each side.
        /// The parameter id is the next free one after the channels already on the connector.
        /// </summary>
        private static void AddChannel(IConnector con, string name, MBFunctionCode fc, TriggerType trigger, ushort offset, ushort length)
        {
            IChannelData data = ChannelDataBase.Create(con);
            ModbusChannelItem item = new ModbusChannelItem { stName = name, usFunctionCode = (ushort)fc, triggerType = trigger, editstyle = EditStyle.NEW };
            item.usReadOffset = item.IsReadAccess ? offset : (ushort)0;
            item.usReadLength = item.IsReadAccess ? length : (ushort)0;
            item.usWriteOffset = item.IsWriteAccess ? offset : (ushort)0;
            item.usWriteLength = item.IsWriteAccess ? length : (ushort)0;
            item.uiParamID = data.GetNextAvailableParamID(data.LoadSlaveChannels(con));
            data.CreateSlaveChannel(con, item, PresetFactory.Create(con, true));
        }

        private static List<long> Ids(IConnector con)
        {
            // Sorted, so that two snapshots compare by content.
            return con.HostParameterSet.Cast<IParameter>().Select(p => p.Id).OrderBy(id => id).ToList();
        }

        /// <summary>Opens the slave editor as the IDE does and shows its mapping tab.</summary>
        private static EditorWindow Open(Host.Host host, string device)
        {
            EditorWindow w = new EditorWindow(host, device, 2, new ModbusTCPSlaveEditorBase());
            w.Show();
            // Tab 1 is the mapping page. DoEvents lets it load before the test reads its controls.
            w.Tabs.SelectedIndex = 1;
            Application.DoEvents();
            return w;
        }

        /// <summary>Acts on the channel dialog once it is shown, then presses its OK (or cancels when OK stays disabled).</summary>
        private static void OnDialog(Action<ModbusChannelForm2> act)
        {
            // Polls every 20 ms, because the dialog exists only once a button's handler shows it
            // modally. The test thread is then blocked inside that click.
            Timer timer = new Timer { Interval = 20 };
            timer.Tick += (s, e) =>
            {
                ModbusChannelForm2 f = Application.OpenForms.OfType<ModbusChannelForm2>().FirstOrDefault();
                // Ticks before the dialog is visible do nothing.
                if (f == null || !f.Visible)
                    return;
                // Disposed first, so a later tick cannot act on the same dialog again.
                timer.Dispose();
                // DoEvents before and after the callback lets the typed text be validated before
                // OK is read or pressed.
                Application.DoEvents();
                act(f);
                Application.DoEvents();
                TestHost.Find<Button>(f, "ButtonOk").PerformClick();
                // A disabled OK leaves the result at None. Setting Cancel closes the modal dialog,
                // so the test does not hang.
                if (f.DialogResult == DialogResult.None)
                    f.DialogResult = DialogResult.Cancel;
            };
            timer.Start();
        }

        private static Control Page(EditorWindow w)
        {
            // The mapping page's control is the first control on the second tab.
            return w.Tabs.TabPages[1].Controls[0];
        }

        private static TreeTableView Tree(EditorWindow w)
        {
            return TestHost.Find<TreeTableView>(Page(w), "_parametersTree");
        }

        private static void Select(EditorWindow w, int row)
        {
            // Selecting a node is what the Edit, Delete and Move buttons act on.
            Tree(w).Nodes[row].Selected = true;
        }

        /// <summary>The listed rows, the given columns joined by '|'.</summary>
        private static string[] Rows(EditorWindow w, params int[] columns)
        {
            TreeTableView tree = Tree(w);
            // GetModelNode yields each row's model, and GetValue reads one column from it.
            return tree.Nodes.Select(n => string.Join("|", columns.Select(c => tree.GetModelNode(n).GetValue(c)))).ToArray();
        }
    }
}
