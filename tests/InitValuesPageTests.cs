/*
 * Drives the init values page of the TCP slave editor through its WinForms controls. Each test
 * loads the sample project with chosen init values, opens an editor window on a device, and clicks
 * the page's private buttons, which are found by reflection. A timer set up beforehand by Dialog
 * fills and closes the init dialog, because the click that opens the dialog returns only once the
 * dialog has closed. After Ok, the tests read the stored parameters and the rows of a newly opened
 * editor, so what they compare comes from storage and not from the first window. Both storage
 * forms are covered: the packed CHANNEL_INIT struct and the quoted legacy string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Host;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    /// <summary>The init values page of the TCP slave editor and its init dialog.</summary>
    public class InitValuesPageTests
    {
        /// <summary>
        /// The access column's text for function codes 16 and 6.
        /// </summary>
        private const string FC16 = "Write Multiple Registers (Function Code 16)";
        private const string FC06 = "Write Single Register (Function Code 06)";

        [Fact]
        public void NewInitValueIsSavedAndListedAfterReload()
        {
            Host.Host host = TestHost.Start();
            EditorWindow w;
            ModbusSlaveInitPage page = Open(host, "TCP_Slave", out w);

            // The user picks the first preset of the slave from the offset list (already the
            // selected item behind the shown offset, so only the text changes).
            Dialog(f =>
            {
                ((ComboBox)Field(f, "_cbWriteOffset")).Text = "Speed";
                // The length and value typed here appear in the stored value as WriteLength and
                // InitValue.
                Set(f, "_tbLength", "2");
                Set(f, "_tbDefaultValue", "500");
                Set(f, "_tbComment", "speed init");
            });
            // The Dialog set up above fills in and confirms the form that this click opens.
            Click(page, "_btNew");
            w.Ok();

            // The first init value goes to 8020, the start of the 8020 to 8099 range that Stored
            // clears.
            IParameter p = Parameters(host, "TCP_Slave").GetParameter(8020);
            Assert.Equal("Speed", p.VisibleName);
            // The preset Speed resolves to WriteOffset 16, and function code 16 comes from the
            // dialog's initial access type, since the fill leaves it unchanged.
            Assert.Equal("[FunctionCode:=16, WriteOffset:=16, WriteLength:=2, InitValue:=500]", p.Value);
            // A second, newly opened editor shows the value, so the rows come from stored data.
            Assert.Equal(new[] { "1|" + FC16 + "|Speed|500|2|speed init" }, Rows(Open(host, "TCP_Slave", out w)));
            w.Close();
        }

        [Fact]
        public void PackedStorageRoundTripsEditedAndMovedValues()
        {
            // Two packed values: Speed with FC 16 at offset 16, length 2, and 0x0100 with FC 6 at
            // offset 256, length 1.
            Host.Host host = TestHost.Start(d => Stored(d, "TCP_Slave",
                Packed(8020, "Speed", 16, 16, 2, 5, "c1"), Packed(8021, "0x0100", 6, 256, 1, 9, "")));
            EditorWindow w;
            ModbusSlaveInitPage page = Open(host, "TCP_Slave", out w);
            Assert.Equal(new[] { "1|" + FC16 + "|Speed|5|2|c1", "2|" + FC06 + "|0x0100|9|1|" }, Rows(page));

            // Edit by double-click on the second line, then move it up.
            Select(page, 1);
            // Set up first, because the double-click below opens the edit dialog for the selected
            // second row.
            Dialog(f => { Set(f, "_tbDefaultValue", "77"); Set(f, "_tbComment", "edited"); });
            // OnDoubleClick is invoked by reflection, as a user's double-click on the tree would
            // raise it.
            Tree(page).GetType().GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Tree(page), new object[] { EventArgs.Empty });
            // Moving the edited row up changes the stored order: after Ok, 8020 holds 0x0100 and
            // 8021 holds Speed.
            Click(page, "_btMoveUp");
            w.Ok();

            ParameterSet set = Parameters(host, "TCP_Slave");
            Assert.Equal("0x0100", set.GetParameter(8020).VisibleName);
            Assert.Equal("[FunctionCode:=6, WriteOffset:=256, WriteLength:=1, InitValue:=77]", set.GetParameter(8020).Value);
            Assert.Equal("edited", ((Parameter)set.GetParameter(8020)).UserComment);
            Assert.Equal("Speed", set.GetParameter(8021).VisibleName);
            Assert.Equal(new[] { "1|" + FC06 + "|0x0100|77|1|edited", "2|" + FC16 + "|Speed|5|2|c1" }, Rows(Open(host, "TCP_Slave", out w)));
            w.Close();
        }

        [Fact]
        public void LegacyStorageRoundTripsAfterDeleteAsksFirst()
        {
            // Legacy strings have the form offset,length,value;function code: 256,3,42;16 is
            // offset 256 (shown as 0x0100), length 3, value 42 and FC 16.
            Host.Host host = TestHost.Start(d => Stored(d, "TCP_Slave_Legacy",
                Legacy(8020, "0x0010", "16,2,5;16", "a"), Legacy(8021, "32", "32,1,7;6", ""), Legacy(8022, "0x0100", "256,3,42;16", "")));
            EditorWindow w;
            ModbusSlaveInitPage page = Open(host, "TCP_Slave_Legacy", out w);
            Assert.Equal(3, Rows(page).Length);

            Select(page, 0);
            // The first Delete is answered No and leaves all three rows.
            host.MessageService.AnswerNextPrompt(PromptResult.No);
            Click(page, "_btDelete");
            Assert.Equal(3, Rows(page).Length);
            // The second Delete, with no scripted answer, removes the first row.
            Click(page, "_btDelete");
            Select(page, 0);
            // Moving 32 below 0x0100 stores 256 before 32, and 8022, now unused, is removed from
            // the set.
            Click(page, "_btMoveDown");
            w.Ok();

            ParameterSet set = Parameters(host, "TCP_Slave_Legacy");
            // Legacy values are written back with their quotes.
            Assert.Equal("'256,3,42;16'", set.GetParameter(8020).Value);
            Assert.Equal("'32,1,7;6'", set.GetParameter(8021).Value);
            Assert.False(set.Contains(8022));
            Assert.Equal(new[] { "1|" + FC16 + "|0x0100|42|3|", "2|" + FC06 + "|32|7|1|" }, Rows(Open(host, "TCP_Slave_Legacy", out w)));
            w.Close();
        }

        [Fact]
        public void MaxInitsDisablesNew()
        {
            Host.Host host = TestHost.Start(d => Stored(d, "TCP_Slave_Legacy",
                Enumerable.Range(0, ModbusConstants.MAX_INITS - 1).Select(i => Legacy(8020 + i, i.ToString(), i + ",1,0;16", "")).ToArray()));
            EditorWindow w;
            ModbusSlaveInitPage page = Open(host, "TCP_Slave_Legacy", out w);
            Button btNew = (Button)Field(page, "_btNew");
            Assert.True(btNew.Enabled);

            // An empty fill confirms the dialog's defaults, which adds the last allowed value.
            Dialog(f => { });
            Click(page, "_btNew");
            Assert.Equal(ModbusConstants.MAX_INITS, Rows(page).Length);
            // At MAX_INITS rows New is disabled; deleting a row enables it again.
            Assert.False(btNew.Enabled);

            Select(page, 0);
            Click(page, "_btDelete");
            Assert.True(btNew.Enabled);
            w.Close();
        }

        [Fact]
        public void InitDialogChecksWhatItsModelChecks()
        {
            // Clears the legacy slave's init values, so its page has no rows after the cancelled
            // dialog below.
            Host.Host host = TestHost.Start(d => Stored(d, "TCP_Slave_Legacy"));
            EditorWindow w;
            ModbusSlaveInitPage page = Open(host, "TCP_Slave", out w);
            List<string> seen = new List<string>();
            Dialog(f =>
            {
                Try(f, seen, "_cbWriteOffset", "Foo");      // neither a number nor a preset
                Try(f, seen, "_cbWriteOffset", "Position"); // a preset of the holding registers
                Try(f, seen, "_tbLength", "124");           // FC 16 writes at most 123 registers
                Try(f, seen, "_tbLength", "123");
                Try(f, seen, "_tbDefaultValue", "65536");
                Try(f, seen, "_tbDefaultValue", "65535");
                // A single coil: one value, and the register preset no longer applies.
                ((ComboBox)Field(f, "_cbAccessType")).SelectedValue = Forms.MBFunctionCode.WriteSingleCoil;
                // The coil sets the length to 1 and disables its field, and the register preset
                // Position no longer fits: OK is disabled and the offset field shows an error.
                seen.Add("coil: length " + ((Control)Field(f, "_tbLength")).Text + " " + ((Control)Field(f, "_tbLength")).Enabled + State(f, "_cbWriteOffset"));
            });
            // OK ends disabled, so Dialog closes the form and no value is added.
            Click(page, "_btNew");
            w.Close();

            page = Open(host, "TCP_Slave_Legacy", out w);
            Dialog(f =>
            {
                Try(f, seen, "_tbLength", "99");       // legacy: at most 98
                Try(f, seen, "_tbLength", "98");
                Try(f, seen, "_tbComment", "it's");    // legacy strings are quoted
            });
            Click(page, "_btNew");
            // Each entry reads field=text followed by OK's state and whether an error is shown:
            // 123, 65535 and 98 pass, and one more fails in each case.
            Assert.Equal(new[] {
                "_cbWriteOffset=Foo ok:False error:True", "_cbWriteOffset=Position ok:True error:False",
                "_tbLength=124 ok:False error:True", "_tbLength=123 ok:True error:False",
                "_tbDefaultValue=65536 ok:False error:True", "_tbDefaultValue=65535 ok:True error:False",
                "coil: length 1 False ok:False error:True",
                "_tbLength=99 ok:False error:True", "_tbLength=98 ok:True error:False", "_tbComment=it's ok:False error:True" }, seen);
            Assert.Empty(Rows(page));
            w.Close();
        }

        [Fact]
        public void OnlineLocksThePage()
        {
            Host.Host host = TestHost.Start(d => Stored(d, "TCP_Slave", Packed(8020, "Speed", 16, 16, 2, 5, "")));
            EditorWindow w;
            ModbusSlaveInitPage page = Open(host, "TCP_Slave", out w);
            Select(page, 0);

            // Online, every button is disabled, the tree is read-only, and Enter opens no dialog.
            w.SetOnline(true);
            Assert.All(new[] { "_btNew", "_btEdit", "_btDelete", "_btMoveUp", "_btMoveDown" }, b => Assert.False(((Button)Field(page, b)).Enabled));
            Assert.True(Tree(page).ReadOnly);
            // Calling the result stops the timer and tells whether Enter opened the edit dialog.
            Func<bool> shown = Dialog(f => { });
            PressEnter(page);
            Assert.False(shown());

            // Back offline, Edit is enabled again and Enter on the selected row opens the dialog.
            w.SetOnline(false);
            Assert.True(((Button)Field(page, "_btEdit")).Enabled);
            shown = Dialog(f => { });
            PressEnter(page);
            Assert.True(shown());
            w.Close();
        }

        /// <summary>Opens the TCP slave editor as the IDE does and shows its init values page.</summary>
        private static ModbusSlaveInitPage Open(Host.Host host, string device, out EditorWindow w)
        {
            w = new EditorWindow(host, device, 2, new ModbusTCPSlaveEditorBase());
            w.Show();
            w.Tabs.SelectedIndex = 2;
            // Under Mono, MonoBindingRefresh attaches to a form only when a message is handled,
            // which DoEvents brings about before the page is used.
            Application.DoEvents();
            return (ModbusSlaveInitPage)w.Tabs.TabPages[2].Controls[0];
        }

        private static object Field(object o, string name)
        {
            // Reads private instance fields; for a name that does not exist GetField returns null,
            // and GetValue then throws.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static void Set(object o, string name, string text)
        {
            ((Control)Field(o, name)).Text = text;
        }

        private static void Click(object o, string name)
        {
            ((Button)Field(o, name)).PerformClick();
        }

        private static TreeTableView Tree(ModbusSlaveInitPage page)
        {
            return (TreeTableView)Field(page, "_parametersTree");
        }

        private static void Select(ModbusSlaveInitPage page, int row)
        {
            // Sets Selected on every row, so exactly one row ends up selected and no earlier
            // selection remains.
            for (int i = 0; i < Tree(page).Nodes.Count; i++)
                Tree(page).Nodes[i].Selected = i == row;
        }

        private static void PressEnter(ModbusSlaveInitPage page)
        {
            // Calls Control.OnKeyPress on the tree with a carriage return, as the Enter key would
            // raise it, so the tree's KeyPress handlers run.
            typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Tree(page), new object[] { new KeyPressEventArgs('\r') });
        }

        /// <summary>Each shown line as "line|access|offset|value|length|comment".</summary>
        private static string[] Rows(ModbusSlaveInitPage page)
        {
            TreeTableView tree = Tree(page);
            // Six column values per row, read from the row's model node and joined with |.
            return tree.Nodes.Select(n => string.Join("|", Enumerable.Range(0, 6).Select(i => tree.GetModelNode(n).GetValue(i)))).ToArray();
        }

        /// <summary>
        /// Fills the next init dialog once it is shown, then presses OK, or closes it when OK is disabled.
        /// The result tells whether a dialog was shown (and stops waiting).
        /// </summary>
        private static Func<bool> Dialog(Action<ModbusInitForm> fill)
        {
            bool shown = false;
            // A WinForms timer ticks on the UI thread, so it also fires inside the dialog's
            // message loop while the click is still running.
            Timer t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                ModbusInitForm f = Application.OpenForms.OfType<ModbusInitForm>().FirstOrDefault();
                // Until the dialog is open and visible, the tick does nothing and the timer polls
                // again every 50 ms.
                if (f == null || !f.Visible)
                    return;
                // Disposed before filling, so the timer fills only this one dialog.
                t.Dispose();
                shown = true;
                Button ok = (Button)Field(f, "ButtonOk");
                try
                {
                    fill(f);
                }
                catch (Exception)
                {
                    ok.Enabled = false; // a failing step cancels the dialog; the test's checks then fail
                }
                // OK is pressed only while it is still enabled; otherwise the form is closed and
                // nothing is added.
                if (ok.Enabled)
                    ok.PerformClick();
                else
                    f.Close();
            };
            t.Start();
            // Calling the result also stops the timer, so a dialog that opens later is not filled.
            return () => { t.Dispose(); return shown; };
        }

        /// <summary>Types into a dialog field and notes whether OK is enabled and the field shows an error.</summary>
        private static void Try(ModbusInitForm f, List<string> seen, string field, string text)
        {
            Set(f, field, text);
            // The state is recorded right after the text is set, so each entry reflects that
            // single change.
            seen.Add(field + "=" + text + State(f, field));
        }

        private static string State(ModbusInitForm f, string field)
        {
            // GetError gives an empty string for a control without an error, so any text means the
            // field is flagged.
            string error = ((ErrorProvider)Field(f, "errorProvider")).GetError((Control)Field(f, field));
            return " ok:" + ((Button)Field(f, "ButtonOk")).Enabled + " error:" + (error.Length > 0);
        }

        private static ParameterSet Parameters(Host.Host host, string device)
        {
            return ((Connector)host.FindDevice(device).Connectors[0]).Parameters;
        }

        /// <summary>Replaces the init values the sample stores for a device.</summary>
        private static void Stored(XDocument doc, string device, params XElement[] parameters)
        {
            XElement con = TestHost.Device(doc, device).Element("connector");
            // Removes every parameter with an id from 8020 to 8099 on the device's first connector
            // in the XML and adds the given ones; with none given, the device has no init values.
            con.Elements("parameter").Where(p => (int)p.Attribute("id") >= 8020 && (int)p.Attribute("id") < 8100).Remove();
            con.Add(parameters);
        }

        private static XElement Packed(int id, string name, int fc, int offset, int length, int value, string comment)
        {
            // A CHANNEL_INIT parameter with four member elements, which the loader's SetValues
            // writes into the struct's sub-elements by name.
            return new XElement("parameter", new XAttribute("id", id), new XAttribute("name", name), new XAttribute("type", "localTypes:CHANNEL_INIT"), new XAttribute("comment", comment),
                new[] { "FunctionCode", "WriteOffset", "WriteLength", "InitValue" }.Zip(new[] { fc, offset, length, value },
                    (m, v) => new XElement("member", new XAttribute("name", m), new XAttribute("value", v))));
        }

        private static XElement Legacy(int id, string name, string value, string comment)
        {
            // A quoted STRING; the quotes are added here, so callers pass the value without them.
            return new XElement("parameter", new XAttribute("id", id), new XAttribute("name", name), new XAttribute("type", "std:STRING"),
                new XAttribute("value", "'" + value + "'"), new XAttribute("comment", comment));
        }
    }
}
