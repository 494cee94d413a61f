/*
 * Tests for the TCP slave editor opened on TCP_Slave. Its first page is ModbusSlavePage, which
 * holds the address and timeout boxes, and its second is ModbusSlaveChannelPage. The tests check
 * that a new address is saved, which values the two boxes accept, that the online lock lasts only
 * until Cancel, and how errors from the channel page come out of Save and Reload.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PELTELOR.ElreVia.DeviceEditorModbus.EditorPages;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Host;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    /// <summary>The settings page (EditorPages.ModbusSlavePage) of the TCP slave editor as the host opens it.</summary>
    public class SlaveSettingsPageTests
    {
        /// <summary>
        /// Opens connector 2 by default; the last test passes 99 to open a connector that does not
        /// exist.
        /// </summary>
        private static EditorWindow Open(Host.Host host, out ModbusTCPSlaveEditorBase editor, int connectorId = 2)
        {
            editor = new ModbusTCPSlaveEditorBase();
            EditorWindow window = new EditorWindow(host, "TCP_Slave", connectorId, editor);
            window.Show();
            Application.DoEvents();
            return window;
        }

        /// <summary>
        /// Finds a text box on the control of the first page.
        /// </summary>
        private static TextBox Box(ModbusTCPSlaveEditorBase editor, string name)
        {
            return TestHost.Find<TextBox>(editor.Pages[0].Control, name);
        }

        [Fact]
        public void EditorSavesTheNewAddressToTheSlaveConnector()
        {
            Host.Host host = TestHost.Start();
            ModbusTCPSlaveEditorBase editor;
            EditorWindow window = Open(host, out editor);
            Assert.IsType<ModbusSlavePage>(editor.Pages[0]);
            Assert.Equal("2", Box(editor, "_tbSlaveAddress").Text);
            Assert.Equal("1000", Box(editor, "_tbResponseTimeOut").Text);

            Box(editor, "_tbSlaveAddress").Text = "12";
            window.Ok();

            Assert.True(window.Committed);
            Assert.Equal("12", TestHost.Value(host, "TCP_Slave", ModbusConstants.PARAM_ID_SLAVEADDRESS));
            Assert.Equal("1000", TestHost.Value(host, "TCP_Slave", ModbusConstants.PARAM_ID_SLAVERESPONSETIMEOUT));
            Assert.Empty(host.MessageService.Log);
        }

        [Fact]
        public void OutOfRangeAddressOrTimeoutIsRefusedAndNothingIsWritten()
        {
            Host.Host host = TestHost.Start();
            ModbusTCPSlaveEditorBase editor;
            EditorWindow window = Open(host, out editor);
            ErrorProvider errors = (ErrorProvider)typeof(ModbusSlavePage).GetField("errorProvider1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(editor.Pages[0]);
            TextBox address = Box(editor, "_tbSlaveAddress"), timeout = Box(editor, "_tbResponseTimeOut");
            // Sets the text and asserts that the box's error is empty exactly when valid is true;
            // the box name and text label any failure.
            Action<TextBox, string, bool> check = (box, text, valid) =>
            {
                box.Text = text;
                Assert.True(valid == (errors.GetError(box) == string.Empty), box.Name + " " + text);
            };

            // The address accepts 1 and 247 and refuses 248, "x" and 0; the timeout accepts 2 and
            // 65535 and refuses 1 and 65536. The last step leaves the address invalid before Ok.
            check(address, "247", true);
            check(address, "248", false);
            check(address, "x", false);
            check(address, "1", true);
            check(timeout, "2", true);
            check(timeout, "1", false);
            check(timeout, "65536", false);
            check(timeout, "65535", true);
            check(address, "0", false);
            window.Ok();

            // Exactly one message is logged, and both stored values stay unchanged.
            Assert.Equal(new[] { "Information: " + strings.ErrorInvalidParameter }, host.MessageService.Log);
            Assert.Equal("2", TestHost.Value(host, "TCP_Slave", ModbusConstants.PARAM_ID_SLAVEADDRESS));
            Assert.Equal("1000", TestHost.Value(host, "TCP_Slave", ModbusConstants.PARAM_ID_SLAVERESPONSETIMEOUT));
        }

        [Fact]
        public void OnlineLockReachesThePageThroughTheRegistrationUntilItIsDisposed()
        {
            Host.Host host = TestHost.Start();
            ModbusTCPSlaveEditorBase editor;
            EditorWindow window = Open(host, out editor);
            TextBox address = Box(editor, "_tbSlaveAddress"), timeout = Box(editor, "_tbResponseTimeOut");

            window.SetOnline(true);
            Assert.False(address.Enabled);
            Assert.False(timeout.Enabled);
            window.SetOnline(false);
            Assert.True(address.Enabled);
            Assert.True(timeout.Enabled);

            // Once Cancel has disposed the registration, going online no longer disables the
            // address box.
            window.Cancel();
            window.SetOnline(true);
            Assert.True(address.Enabled);
        }

        [Fact]
        public void SaveLetsAPageErrorThroughAfterTheSettingsAndReloadShowsOne()
        {
            Host.Host host = TestHost.Start();
            ModbusTCPSlaveEditorBase editor;
            EditorWindow window = Open(host, out editor);
            Box(editor, "_tbSlaveAddress").Text = "12";
            // Places an exception in the channel page's private _ex field by reflection.
            typeof(ModbusSlaveChannelPage).GetField("_ex", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(editor.Pages[1], new InvalidOperationException("mapping failed"));

            // Save throws that exception, but the address 12 is already on connector 2, so the
            // settings page has been saved before the channel page's error comes through.
            Assert.Throws<InvalidOperationException>(() => editor.Save(true));
            Assert.Equal("12", window.GetConnector(2, false).HostParameterSet.GetParameter(ModbusConstants.PARAM_ID_SLAVEADDRESS).Value);
            window.Cancel();

            // No such connector: Reload fails inside and shows the exception instead of throwing.
            window = Open(host, out editor, 99);
            // Reload on the missing connector logs a NullReferenceException as an error message
            // and does not throw.
            Assert.Contains(host.MessageService.Log, m => m.StartsWith("Error: System.NullReferenceException"));
            window.Close();
        }
    }
}
