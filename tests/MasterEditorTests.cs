/*
 * Tests that open the TCP master editor in an EditorWindow on a freshly started host, change the
 * page's controls, commit with Ok or drop with Cancel, and then read the stored connector
 * parameters back with TestHost.Value. Some tests first edit the sample project XML through the
 * callback given to TestHost.Start. Between them they cover defaults and saving, validation
 * through the page's error provider, parameters missing from the description, and the locking of
 * inputs while online.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Host;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    /// <summary>The TCP master editor (ModbusTCPMasterEditorBase with its ModbusMasterPage) as the host opens it.</summary>
    public class MasterEditorTests
    {
        /// <summary>
        /// Builds the editor for connector 1 of TCP_Master, hands its page out to the caller, then
        /// shows the window and pumps pending messages before any control is read or changed.
        /// </summary>
        private static EditorWindow Open(Host.Host host, out ModbusMasterPage page)
        {
            ModbusTCPMasterEditorBase editor = new ModbusTCPMasterEditorBase();
            EditorWindow window = new EditorWindow(host, "TCP_Master", 1, editor);
            // Single throws unless the editor has exactly one page, so the cast also checks that
            // the page is a ModbusMasterPage.
            page = (ModbusMasterPage)editor.Pages.Single();
            window.Show();
            Application.DoEvents();
            return window;
        }

        /// <summary>
        /// Deletes the parameter definitions with the given ids from the ModbusTCPMaster
        /// description in the project XML; First throws if no description has that id.
        /// </summary>
        private static void RemoveFromDescription(XDocument doc, params string[] ids)
        {
            doc.Descendants("description").First(d => (string)d.Attribute("id") == "ModbusTCPMaster")
                .Descendants("parameter").Where(p => ids.Contains((string)p.Attribute("id"))).Remove();
        }

        [Fact]
        public void EditorSavesChangedTimeoutModeAndAutoReconnect()
        {
            Host.Host host = TestHost.Start();
            ModbusMasterPage page;
            EditorWindow window = Open(host, out page);
            // Defaults from the sample project: a 1000 response timeout and RTU transmission.
            Assert.Equal("1000", TestHost.Find<TextBox>(page, "_tbResponseTimeOut").Text);
            Assert.True(TestHost.Find<RadioButton>(page, "_rbTransRTU").Checked);

            TestHost.Find<TextBox>(page, "_tbResponseTimeOut").Text = "2500";
            TestHost.Find<RadioButton>(page, "_rbTransASCII").Checked = true;
            TestHost.Find<CheckBox>(page, "_autoAckCheckBox").Checked = true;
            window.Ok();

            Assert.True(window.Committed);
            Assert.Equal("2500", TestHost.Value(host, "TCP_Master", ModbusConstants.PARAM_ID_RESPONSETIMEOUT));
            // Time between frames was not touched and keeps 10; the mode is stored quoted as
            // 'ASCII' and the checkbox as TRUE.
            Assert.Equal("10", TestHost.Value(host, "TCP_Master", ModbusConstants.PARAM_ID_TIMEBETWEENFRAMES));
            Assert.Equal("'ASCII'", TestHost.Value(host, "TCP_Master", ModbusConstants.PARAM_ID_TRANSMISSION));
            Assert.Equal("TRUE", TestHost.Value(host, "TCP_Master", ModbusConstants.PARAM_ID_RTU_AUTO_RESTART));
        }

        [Fact]
        public void StoredAsciiShowsCheckedAndAnUnchangedOkWritesNothing()
        {
            // Stored without quotes: any save would rewrite it as 'ASCII'.
            Host.Host host = TestHost.Start(d => TestHost.SetParameter(d, "TCP_Master", 1, "1100", "ASCII"));
            ModbusMasterPage page;
            EditorWindow window = Open(host, out page);

            Assert.True(TestHost.Find<RadioButton>(page, "_rbTransASCII").Checked);
            Assert.False(TestHost.Find<RadioButton>(page, "_rbTransRTU").Checked);
            window.Ok();

            // The unquoted value survives, which shows that an Ok with no change writes nothing
            // back.
            Assert.Equal("ASCII", TestHost.Value(host, "TCP_Master", ModbusConstants.PARAM_ID_TRANSMISSION));
        }

        [Fact]
        public void InvalidFieldSetsTheErrorIconShowsTheMessageAndWritesNothing()
        {
            Host.Host host = TestHost.Start();
            ModbusMasterPage page;
            EditorWindow window = Open(host, out page);
            // Reads the page's private errorProvider1 field by reflection so the test can read
            // each control's error text.
            ErrorProvider errors = (ErrorProvider)typeof(ModbusMasterPage).GetField("errorProvider1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);
            TextBox frames = TestHost.Find<TextBox>(page, "_tbTimeBetweenFrames");

            // 65535 leaves no error, while -1 and 65536 each set one.
            frames.Text = "65535";
            Assert.Equal(string.Empty, errors.GetError(frames));
            frames.Text = "-1";
            Assert.NotEqual(string.Empty, errors.GetError(frames));
            // A valid edit of one field does not get written while the other is invalid.
            TestHost.Find<TextBox>(page, "_tbResponseTimeOut").Text = "2500";
            frames.Text = "65536";
            Assert.NotEqual(string.Empty, errors.GetError(frames));
            window.Ok();

            // Ok with an invalid field logs the information message and writes neither field, so
            // the valid 2500 is lost and 1000 and 10 remain.
            Assert.Contains("Information: " + strings.ErrorInvalidParameter, host.MessageService.Log);
            Assert.Equal("1000", TestHost.Value(host, "TCP_Master", ModbusConstants.PARAM_ID_RESPONSETIMEOUT));
            Assert.Equal("10", TestHost.Value(host, "TCP_Master", ModbusConstants.PARAM_ID_TIMEBETWEENFRAMES));
        }

        [Fact]
        public void ParametersAbsentFromTheConnectorKeepTheirDefaultsAndStayAbsent()
        {
            // Ids 1101 and 1104 are removed from the description. The page still shows the 1000
            // default and disables the checkbox, and after Ok only the time between frames is
            // written while the other two stay absent.
            Host.Host host = TestHost.Start(d => RemoveFromDescription(d, "1101", "1104"));
            ModbusMasterPage page;
            EditorWindow window = Open(host, out page);

            Assert.Equal("1000", TestHost.Find<TextBox>(page, "_tbResponseTimeOut").Text);
            Assert.False(TestHost.Find<CheckBox>(page, "_autoAckCheckBox").Enabled);
            Assert.False(TestHost.Find<CheckBox>(page, "_autoAckCheckBox").Checked);
            TestHost.Find<TextBox>(page, "_tbTimeBetweenFrames").Text = "20";
            window.Ok();

            Assert.Equal("20", TestHost.Value(host, "TCP_Master", ModbusConstants.PARAM_ID_TIMEBETWEENFRAMES));
            Assert.Null(TestHost.Value(host, "TCP_Master", ModbusConstants.PARAM_ID_RESPONSETIMEOUT));
            Assert.Null(TestHost.Value(host, "TCP_Master", ModbusConstants.PARAM_ID_RTU_AUTO_RESTART));
        }

        [Fact]
        public void OnlineLocksEveryInputUntilOfflineAndClosingUndoesTheRegistration()
        {
            Host.Host host = TestHost.Start();
            ModbusMasterPage page;
            EditorWindow window = Open(host, out page);
            // Every input on the page that online mode is expected to lock.
            Control[] inputs = { TestHost.Find<TextBox>(page, "_tbResponseTimeOut"), TestHost.Find<TextBox>(page, "_tbTimeBetweenFrames"),
                TestHost.Find<RadioButton>(page, "_rbTransRTU"), TestHost.Find<RadioButton>(page, "_rbTransASCII"), TestHost.Find<CheckBox>(page, "_autoAckCheckBox") };

            window.SetOnline(true);
            Assert.All(inputs, c => Assert.False(c.Enabled));
            window.SetOnline(false);
            Assert.All(inputs, c => Assert.True(c.Enabled));

            // Cancel clears ConnectorEditorFrame, so a later SetOnline(true) no longer reaches the
            // page and the first input stays enabled.
            window.Cancel();
            Assert.Null(page.ConnectorEditorFrame);
            window.SetOnline(true);
            Assert.True(inputs[0].Enabled);
        }

        [Fact]
        public void OfflineKeepsTheModeLockedWithExtendedFunctionCodesAndNoAscii()
        {
            // Stores 1103 as FALSE and 1002 as TRUE on connector 1, and with these values the
            // ASCII button is already disabled when the page opens.
            Host.Host host = TestHost.Start(d =>
            {
                TestHost.SetParameter(d, "TCP_Master", 1, "1103", "FALSE");
                TestHost.SetParameter(d, "TCP_Master", 1, "1002", "TRUE");
            });
            ModbusMasterPage page;
            EditorWindow window = Open(host, out page);
            Assert.False(TestHost.Find<RadioButton>(page, "_rbTransASCII").Enabled);

            // After an online and offline cycle the timeout box is enabled again, but both
            // transmission buttons stay disabled, so going offline does not release the locked
            // mode.
            window.SetOnline(true);
            window.SetOnline(false);

            Assert.True(TestHost.Find<TextBox>(page, "_tbResponseTimeOut").Enabled);
            Assert.False(TestHost.Find<RadioButton>(page, "_rbTransRTU").Enabled);
            Assert.False(TestHost.Find<RadioButton>(page, "_rbTransASCII").Enabled);
            window.Close();
        }
    }
}
