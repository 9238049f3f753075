/*
 * Drives the main window through its named controls, as a user would, and checks what it shows and
 * writes. The checks cover how it lists instruments and ports, how it remembers a port for each
 * instrument, how it saves downloads, and how it handles a cancel or a missing answer. Each test
 * opens a form with Start, looks up controls with Find, and then sets selections or clicks
 * buttons. Registry keys it touches are wrapped in RegistryRestore, and InstrumentPort supplies
 * COM5 plus a scratch folder that serves as both the current folder and HOME. Results are asserted
 * as soon as PerformClick returns, so by then each download must have finished, been cancelled or
 * been refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BrinoVia.Tests
{
    /// <summary>
    /// The main window, driven through its controls
    /// </summary>
    public class FormTests
    {
        /// <summary>
        /// Device key in the local-machine hive; a PortName written below it is expected to tag
        /// that port entry with "(Bluetooth)".
        /// </summary>
        const string bluetooth = @"SYSTEM\CurrentControlSet\Enum\BTHENUM\BrinoViaTest";
        /// <summary>
        /// Device key whose PortName is expected to tag that port entry with "(TI)".
        /// </summary>
        const string ti = @"SYSTEM\CurrentControlSet\Enum\USB\VID_0451&PID_3410\BrinoViaTest";
        /// <summary>
        /// Per-user settings key; each instrument's chosen port is stored here under the
        /// instrument's display name followed by " port".
        /// </summary>
        const string settings = @"Software\BrinoVia";

        /// <summary>
        /// Searches the whole control tree, children included, for the name. If nothing matches,
        /// indexing [0] throws IndexOutOfRangeException; if the match has another type, the cast
        /// throws.
        /// </summary>
        static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Showing the form raises its Load event, so start-up work is done before a test reads any
        /// control. Every caller disposes the form.
        /// </summary>
        static FrmUI Start()
        {
            var form = new FrmUI();
            form.Show();
            return form;
        }

        [Fact]
        public void StartListsInstrumentsAndPortsWithTheirFlags()
        {
            // Both device keys are snapshotted before they are written. On disposal they are
            // restored, or deleted again if they did not exist before.
            using (new RegistryRestore(Registry.LocalMachine, bluetooth))
            using (new RegistryRestore(Registry.LocalMachine, ti))
            {
                // The value is written as lower-case com7, yet the expected entry is "COM7
                // (Bluetooth)", so the entry is tagged even though the case differs.
                using (var key = Registry.LocalMachine.CreateSubKey(bluetooth + @"\Port\Device Parameters"))
                    key.SetValue("PortName", "com7");
                using (var key = Registry.LocalMachine.CreateSubKey(ti + @"\Device Parameters"))
                    key.SetValue("PortName", "COM8");
                // The form is created after both keys exist, so its start-up scan can see them.
                using (var form = Start())
                {
                    var ports = Find<ComboBox>(form, "cboPort").Items.Cast<object>().Select(p => p.ToString()).ToList();

                    Assert.Equal(new[] { "MIT430 + MIT485 (series 1)", "MIT430/2, MIT485/2 + MIT2500", "MIT330 (To be used with TI driver)" },
                        Find<ComboBox>(form, "cboInstrument").Items.Cast<object>().Select(i => i.ToString()));
                    // The list covers COM1 to COM127, and index i holds COM(i+1): ports[6] is COM7
                    // and ports[126] is COM127.
                    Assert.Equal(127, ports.Count);
                    Assert.Equal(new[] { "COM1", "COM7 (Bluetooth)", "COM8 (TI)", "COM127" },
                        new[] { ports[0], ports[6], ports[7], ports[126] });
                    // The version label must show the assembly's informational version exactly.
                    Assert.Equal(typeof(FrmUI).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion,
                        Find<Label>(form, "lblVersion").Text);
                }
            }
        }

        [Fact]
        public void PortIsRememberedPerInstrument()
        {
            using (new RegistryRestore(Registry.CurrentUser, settings))
            {
                // Deleting the settings tree means no port is remembered before the first
                // selection.
                Registry.CurrentUser.DeleteSubKeyTree(settings, false);
                using (var form = Start())
                {
                    var instrument = Find<ComboBox>(form, "cboInstrument");
                    var port = Find<ComboBox>(form, "cboPort");
                    instrument.SelectedIndex = 0;
                    // Index 6 is COM7. Selecting it stores the port at once, with no other action
                    // needed.
                    port.SelectedIndex = 6;
                    Assert.Equal("COM7", Registry.GetValue(@"HKEY_CURRENT_USER\" + settings, "MIT430 + MIT485 (series 1) port", null));

                    instrument.SelectedIndex = 1;
                    // Switching to an instrument with nothing stored clears the port selection
                    // (-1).
                    Assert.Equal(-1, port.SelectedIndex);
                    instrument.SelectedIndex = 0;
                    Assert.Equal("COM7", port.Text);
                }
                // A second window reads the stored value back, so the choice survives closing the
                // form.
                using (var form = Start())
                {
                    Find<ComboBox>(form, "cboInstrument").SelectedIndex = 0;
                    Assert.Equal("COM7", Find<ComboBox>(form, "cboPort").Text);
                }
            }
        }

        [Fact]
        public void DownloadSavesTheNextNewDownloadFileInDownloads()
        {
            using (new RegistryRestore(Registry.CurrentUser, settings))
            using (var port = InstrumentPort.Instrument("mk1"))
            using (var form = Start())
            {
                Find<ComboBox>(form, "cboInstrument").SelectedIndex = 0;
                Find<ComboBox>(form, "cboPort").SelectedIndex = 4;
                Find<Button>(form, "cmdDownload").PerformClick();
                // A second click must not overwrite the first file; it gets the next free number,
                // giving "New Download 2.csv".
                Find<Button>(form, "cmdDownload").PerformClick();

                // The Downloads folder lies in the scratch folder, because InstrumentPort made
                // that folder HOME.
                string[] first = File.ReadAllLines(Path.Combine(port.folder, "Downloads", "New Download 1.csv"));
                Assert.Equal(7, first.Length);
                // The line after the header starts with test 1's fields in the mk1 insulation
                // format that RuleTests checks.
                Assert.StartsWith("\"1\",\"MOhm, 500V\",\"INS\"", first[1]);
                Assert.Equal(first, File.ReadAllLines(Path.Combine(port.folder, "Downloads", "New Download 2.csv")));
                // After the download the label reads Finished and the button label is back to
                // Download.
                Assert.Equal("Finished", Find<Label>(form, "lblInfo").Text);
                Assert.Equal("Download", Find<Button>(form, "cmdDownload").Text);
            }
        }

        [Fact]
        public void CancelWhileTheInstrumentDoesNotAnswerEndsTheDownload()
        {
            // The port is joined to cat writing to /dev/null, so nothing the program sends is ever
            // answered.
            using (new RegistryRestore(Registry.CurrentUser, settings))
            using (var port = new InstrumentPort("SYSTEM:cat > /dev/null"))
            using (var form = Start())
            using (var timer = new Timer { Interval = 2000 })
            {
                var button = Find<Button>(form, "cmdDownload");
                string textWhileDownloading = null;
                // The handler stops the timer so it fires once per Start. It records the button
                // label mid-download, then clicks again to cancel.
                timer.Tick += (sender, args) =>
                {
                    timer.Stop();
                    textWhileDownloading = button.Text;
                    button.PerformClick();
                };
                // Each of the three instruments (indices 0 to 2) must support cancelling a silent
                // port.
                for (int instrument = 0; instrument < 3; instrument++)
                {
                    Find<ComboBox>(form, "cboInstrument").SelectedIndex = instrument;
                    Find<ComboBox>(form, "cboPort").SelectedIndex = 4;
                    // The timer is restarted before every click, so each instrument gets its own
                    // 2-second delay before the cancel.
                    timer.Start();
                    button.PerformClick();

                    Assert.Equal("Cancel", textWhileDownloading);
                    Assert.Equal("Cancelled", Find<Label>(form, "lblInfo").Text);
                    Assert.Equal("Download", button.Text);
                }
                // No download finished, so no Downloads folder may exist.
                Assert.False(Directory.Exists(Path.Combine(port.folder, "Downloads")));
            }
        }

        [Fact]
        public void CancelWhileTheMit330StopsBeforeItsEndLineEndsTheDownload()
        {
            // Answers i with the header and s with one line, then sends nothing more
            string script = Path.GetTempFileName();
            // Each head -c 1 waits for one byte from the program before the next reply is printed.
            // sleep 60 keeps the link open well past the 6-second cancel.
            File.WriteAllText(script, "head -c 1 >/dev/null; printf 'i\\r\\nInstrument: MIT330\\r\\nSoftware version: 1.02\\r\\n"
                + "Serial Number: 101987654\\r\\n'; head -c 1 >/dev/null; printf 's\\r\\nTest Number: 1\\r\\n'; sleep 60\n");
            try
            {
                using (new RegistryRestore(Registry.CurrentUser, settings))
                using (var port = new InstrumentPort("SYSTEM:sh " + script))
                using (var form = Start())
                using (var timer = new Timer { Interval = 6000 })
                {
                    var button = Find<Button>(form, "cmdDownload");
                    timer.Tick += (sender, args) => { timer.Stop(); button.PerformClick(); };
                    // Index 2 is the MIT330 entry, the only instrument this script's replies are
                    // written for.
                    Find<ComboBox>(form, "cboInstrument").SelectedIndex = 2;
                    Find<ComboBox>(form, "cboPort").SelectedIndex = 4;
                    timer.Start();
                    button.PerformClick();

                    Assert.Equal("Cancelled", Find<Label>(form, "lblInfo").Text);
                    Assert.False(Directory.Exists(Path.Combine(port.folder, "Downloads")));
                }
            }
            finally { File.Delete(script); }
        }

        [Fact]
        public void NoInstrumentPortOrResultsShowsNoDataAndWritesNoFile()
        {
            string empty = Path.GetTempFileName();
            File.WriteAllLines(empty, new[] { "MIT485 v2.01", "101123456", "" });
            try
            {
                using (new RegistryRestore(Registry.CurrentUser, settings))
                using (var port = InstrumentPort.Instrument("mk1", empty))
                using (var form = Start())
                {
                    var info = Find<Label>(form, "lblInfo");
                    var button = Find<Button>(form, "cmdDownload");
                    // The first click comes before any instrument is chosen, and must still give
                    // "No Data!".
                    button.PerformClick();
                    Assert.Equal("No Data!", info.Text);

                    Find<ComboBox>(form, "cboInstrument").SelectedIndex = 0;
                    // No port, then COM9 with nothing behind it, then COM5 with no stored results
                    foreach (int portIndex in new[] { -1, 8, 4 })
                    {
                        // -1 clears the port selection; index 8 is COM9.
                        Find<ComboBox>(form, "cboPort").SelectedIndex = portIndex;
                        // The label is cleared so each assertion sees only the text set by this
                        // click.
                        info.Text = "";
                        button.PerformClick();
                        Assert.Equal("No Data!", info.Text);
                    }
                    // None of the four cases may create the Downloads folder.
                    Assert.False(Directory.Exists(Path.Combine(port.folder, "Downloads")));
                }
            }
            finally { File.Delete(empty); }
        }
    }
}
