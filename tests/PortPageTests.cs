/*
 * Tests for ModbusPortPage, which is passed straight to the window as the editor of connector 1 of
 * Serial_Port. They check that the combo boxes are bound to the parameter enumerations, that
 * read-only parameters disable their controls, that a value which fails to convert logs a message
 * and reloads the stored values, the upper bound on data bits, and the fallback for a baud rate
 * outside the enumeration. Stored values are read back by the ids 1200 to 1204.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using PELTELOR.ElreVia.DeviceEditor.Util;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Host;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    /// <summary>The serial port page, opened alone on Serial_Port as the example's edit does.</summary>
    public class PortPageTests
    {
        /// <summary>
        /// Unlike the master editor, the page itself is the editor here, so the caller gets the
        /// same object that the window hosts.
        /// </summary>
        private static EditorWindow Open(Host.Host host, out ModbusPortPage page)
        {
            page = new ModbusPortPage();
            EditorWindow window = new EditorWindow(host, "Serial_Port", 1, page);
            window.Show();
            Application.DoEvents();
            return window;
        }

        /// <summary>Makes parameters of the sample port's description read-only.</summary>
        private static Action<XDocument> ReadOnly(params string[] ids)
        {
            // Returns a callback for TestHost.Start that sets access to Read on each matching
            // parameter of ModbusSerialPort; ToList is needed because ForEach is defined on List.
            return doc => doc.Descendants("description").First(d => (string)d.Attribute("id") == "ModbusSerialPort")
                .Descendants("parameter").Where(p => ids.Contains((string)p.Attribute("id"))).ToList()
                .ForEach(p => p.SetAttributeValue("access", "Read"));
        }

        [Fact]
        public void EditBaudRateParityAndComPortThenOkStoresThem()
        {
            Host.Host host = TestHost.Start();
            ModbusPortPage page;
            EditorWindow window = Open(host, out page);
            ComboBox baud = TestHost.Find<ComboBox>(page, "_cbBaudrate");
            ComboBox parity = TestHost.Find<ComboBox>(page, "_cbParity");

            // Bound to the parameter's enumeration, stored value selected; the sample's read-only stop bits are disabled.
            Assert.Equal(new[] { "1200 Baud", "2400 Baud", "4800 Baud", "9600 Baud", "19200 Baud", "38400 Baud", "57600 Baud", "115200 Baud" },
                baud.Items.Cast<ExtEnumerationValue<uint>>().Select(v => v.VisibleName));
            // The stored 19200 is selected, and parity and data bits show their stored values.
            Assert.Equal("19200 Baud", baud.Text);
            Assert.Equal("NONE", parity.Text);
            Assert.Equal("8", TestHost.Find<TextBox>(page, "_tbDataBits").Text);
            Assert.False(TestHost.Find<TextBox>(page, "_tbStopBits").Enabled);
            Assert.True(baud.Enabled && parity.Enabled && TestHost.Find<TextBox>(page, "_tbDataBits").Enabled);

            // The value is given as a uint, the value type of the ExtEnumerationValue items the
            // combo box is bound to.
            baud.SelectedValue = 38400u;
            parity.SelectedItem = "EVEN";
            TestHost.Find<NumericUpDown>(page, "ComPortNumericUpDown").Value = 3;
            window.Ok();

            Assert.True(window.Committed);
            // Baud and com port are stored unquoted and parity quoted, and the unchanged data bits
            // 8 and stop bits 1 are written out as they were.
            Assert.Equal("38400", TestHost.Value(host, "Serial_Port", 1200));
            Assert.Equal("'EVEN'", TestHost.Value(host, "Serial_Port", 1201));
            Assert.Equal("8", TestHost.Value(host, "Serial_Port", 1202));
            Assert.Equal("1", TestHost.Value(host, "Serial_Port", 1203));
            Assert.Equal("3", TestHost.Value(host, "Serial_Port", 1204));
        }

        [Fact]
        public void ReadOnlyParametersDisableTheirControls()
        {
            // 1203 is not in the list because stop bits are already read-only in the sample, so
            // all five controls are expected to be disabled.
            Host.Host host = TestHost.Start(ReadOnly("1200", "1201", "1202", "1204"));
            ModbusPortPage page;
            EditorWindow window = Open(host, out page);

            foreach (string name in new[] { "_cbBaudrate", "_cbParity", "_tbDataBits", "_tbStopBits", "ComPortNumericUpDown" })
                Assert.False(TestHost.Find<Control>(page, name).Enabled, name);
            window.Close();
        }

        [Fact]
        public void ValueThatDoesNotConvertShowsMessageAndReloadsStoredValues()
        {
            Host.Host host = TestHost.Start();
            ModbusPortPage page;
            EditorWindow window = Open(host, out page);
            NumericUpDown comPort = TestHost.Find<NumericUpDown>(page, "ComPortNumericUpDown");
            TextBox dataBits = TestHost.Find<TextBox>(page, "_tbDataBits");

            comPort.Value = 5;
            dataBits.Text = "abc";
            // Calls Save(true) directly. "abc" fails to convert, a message is logged and the
            // stored values are reloaded, so the valid com port 5 also reverts to 1.
            page.Save(true);

            Assert.Contains("Information: " + strings.ErrorInvalidParameter, host.MessageService.Log);
            Assert.Equal("8", dataBits.Text);
            Assert.Equal(1, comPort.Value);
            window.Ok();
            Assert.Equal("1", TestHost.Value(host, "Serial_Port", 1204));
            Assert.Equal("8", TestHost.Value(host, "Serial_Port", 1202));
        }

        [Fact]
        public void DataBitsFrom256AreNotTakenAsAChange()
        {
            Host.Host host = TestHost.Start();
            ModbusPortPage page;
            EditorWindow window = Open(host, out page);
            // 256 is not treated as a change and 8 stays stored, while 255 on a second window over
            // the same host is written.
            TestHost.Find<TextBox>(page, "_tbDataBits").Text = "256";
            window.Ok();
            Assert.Equal("8", TestHost.Value(host, "Serial_Port", 1202));

            window = Open(host, out page);
            TestHost.Find<TextBox>(page, "_tbDataBits").Text = "255";
            window.Ok();
            Assert.Equal("255", TestHost.Value(host, "Serial_Port", 1202));
        }

        [Fact]
        public void StoredBaudRateOutsideTheEnumerationIsSavedAs19200()
        {
            // 14400 is not in the enumeration, so nothing is selected (index -1). Changing the com
            // port gives Ok something to save, and the baud rate is then written as 19200.
            Host.Host host = TestHost.Start(doc => TestHost.SetParameter(doc, "Serial_Port", 1, "1200", "14400"));
            ModbusPortPage page;
            EditorWindow window = Open(host, out page);
            Assert.Equal(-1, TestHost.Find<ComboBox>(page, "_cbBaudrate").SelectedIndex);

            TestHost.Find<NumericUpDown>(page, "ComPortNumericUpDown").Value = 2;
            window.Ok();
            Assert.Equal("19200", TestHost.Value(host, "Serial_Port", 1200));
        }
    }
}
