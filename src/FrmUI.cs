/*
 * Runs the main window: it registers the supported instrument downloaders, lists COM1 to COM127
 * with Bluetooth and TI flags, remembers a port per instrument, and drives a download into a CSV
 * file in the Downloads folder. The download runs on the UI thread; SetInfo pumps window messages
 * with DoEvents, so while the downloader reports status a second click on the same button can set
 * the abort flag that the running download sees. dloader is non-null only during a click, which
 * limits CancelDownload to a download in progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace BrinoVia
{
    public partial class FrmUI : Form
    {
        /// <summary>
        /// Drivers keyed by display name; a repeated name makes Add throw.
        /// </summary>
        Dictionary<string, SupportedDriver> _drivers;
        bool downloading;
        BaseDownloader dloader;

        public FrmUI()
        {
            InitializeComponent();
            ClearInfo();

            this.BackColor = Color.FromArgb(255, 192, 0, 0);
            _drivers = new Dictionary<string, SupportedDriver>();

            // Add supported instruments here
            //
            SupportedDriver d1 = new SupportedDriver("MIT430 + MIT485 (series 1)", new M400MK1Downloader(serialPort1));
            SupportedDriver d2 = new SupportedDriver("MIT430/2, MIT485/2 + MIT2500", new M400MK2Downloader(serialPort1));
            SupportedDriver d3 = new SupportedDriver("MIT330 (To be used with TI driver)", new MIT330Downloader(serialPort1));

            // Wire the info calls           
            d1.dloader.SetInfoEvent += new BaseDownloader.DallenoEventHandler(dloader_SetInfoEvent);
            d2.dloader.SetInfoEvent += new BaseDownloader.DallenoEventHandler(dloader_SetInfoEvent);
            d3.dloader.SetInfoEvent += new BaseDownloader.DallenoEventHandler(dloader_SetInfoEvent);

            _drivers.Add(d1.name, d1);
            _drivers.Add(d2.name, d2);
            _drivers.Add(d3.name, d3);

            // Replaces the designer's placeholder items with the driver objects, so SelectedItem
            // can be cast to SupportedDriver.
            cboInstrument.Items.Clear();
            foreach (SupportedDriver driver in _drivers.Values)
            {
                cboInstrument.Items.Add(driver);
            }


        }



        private void FrmUI_Load(object sender, EventArgs e)
        {
            RefreshPorts();
            lblVersion.Text = Application.ProductVersion;
        }



        private void RefreshPorts()
        {
            List<String> bluePorts = BluetoothAPI.GetBluePorts();
            List<String> tiPorts = TIUSBAPI.GetTIPorts();

            cboPort.Items.Clear(); 
           
            // Every number from 1 to 127 is listed whether or not the port exists; the two lists
            // only mark which are Bluetooth or TI ports.
            for (int i = 1; i <= 127; i++)
            {
                SerialPort p = new SerialPort(i, "COM" + i.ToString());
                if (bluePorts.Contains(p.name)) p.isBluetooth = true;
                if (tiPorts.Contains(p.name)) p.isTI = true;
                cboPort.Items.Add(p);
            }
        }

        private void cmdDownload_Click(object sender, EventArgs e)
        {
            // While a download runs the button reads Cancel, and a click here only raises the
            // abort flag for the running downloader.
            if (downloading)
            {
                CancelDownload();
                return;
            }

            dloader = null;
            if (cboInstrument.SelectedIndex > -1)
            {
                dloader = ((SupportedDriver)cboInstrument.SelectedItem).dloader;
                // Clears an abort left over from an earlier cancelled download.
                dloader.userAbortRequest = false;
            }
            
            if (dloader != null && cboPort.SelectedIndex > -1)
            {
                StartDownloading();
                SetInfo(dloader.startMessage);
                List<string> lines = dloader.DownloadCSV((SerialPort)cboPort.SelectedItem);

                if (lines.Count > 0)
                {
                    String downloadsFolder = WinAPI.GetDownloadsFolder();
                    SaveFile saveFile = new SaveFile(downloadsFolder, "New Download", ".csv");
                    // Explorer is shown only when the save reports success.
                    if (saveFile.SaveLines(lines)) WinAPI.ShowExplorerFile(saveFile.fileName);
                }
                else
                {
                    SetInfo("No Data!");
                }

                // Must run before dloader is cleared, since it reads the abort flag to show
                // Cancelled.
                FinishedDownloading();
            }
            else
            {
                SetInfo("No Data!");
            }

            dloader = null;

        }

        void dloader_SetInfoEvent(object sender, DallenoEventArgs args)
        {
            SetInfo(args.msg);
        }

        private void ClearInfo()
        {
            lblInfo.Text = "";
        }

        private void SetInfo(string msg)
        {
            lblInfo.Text = msg;
            // DoEvents lets queued input, including a Cancel click or the window closing, run in
            // the middle of a download.
            System.Windows.Forms.Application.DoEvents();
        }

        private void cboInstrument_SelectedIndexChanged(object sender, EventArgs e)
        {
            AutoLoadComPort();
        }

        private void cboPort_SelectedIndexChanged(object sender, EventArgs e)
        {
            String instrument = cboInstrument.Text;
            if (instrument.Length > 0)
            {
                // The setting key is the instrument text plus " port", e.g. "MIT330 (To be used
                // with TI driver) port", and the value is the port name such as COM3.
                if (cboPort.SelectedIndex > -1)
                {
                    // save the port for this instrument
                    //
                    DallenoSettings.SaveSetting(instrument+" port", ((SerialPort)cboPort.SelectedItem).name);
                }
            }
        }

        private void AutoLoadInstrument()
        {
        }

        private void AutoLoadComPort()
        {
            // load the saved port for this instrument
            //
            if (cboInstrument.SelectedIndex > -1)
            {
                string savedPort;
                String instrument = cboInstrument.Text;
                savedPort = DallenoSettings.LoadSetting(instrument + " port");
                if (savedPort != null && savedPort.Length > 0)
                {

                    foreach (SerialPort port in cboPort.Items)
                    {
                        if (port.name.Equals(savedPort))
                        {
                            cboPort.SelectedItem = port;
                            return;
                        }
                    }
                }
            }
            // No saved port, or one no longer in the list, leaves no port selected, so clicking
            // Download then shows No Data!.
            cboPort.SelectedIndex = -1;
        }

        private void FrmUI_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only flags the abort; closing the window is not held back.
            CancelDownload();
        }

        private void CancelDownload()
        {
            if(downloading && dloader != null)
            {
                dloader.userAbortRequest = true;
            }

        }

        private void StartDownloading()
        {
            downloading = true;
            cmdDownload.Text = "Cancel";
        }


        private void FinishedDownloading()
        {
            downloading = false;
            cmdDownload.Text = "Download";
            if(dloader != null && dloader.userAbortRequest)
            {
                SetInfo("Cancelled");
            }
        }
    }
}
