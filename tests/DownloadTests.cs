using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace BrinoVia.Tests
{
    /// <summary>
    /// Downloads from the instrument stand-in, joined as FrmUI joins them: a serial port set as
    /// serialPort1, the driver, a status handler and a port from the list
    /// </summary>
    public class DownloadTests
    {
        static System.IO.Ports.SerialPort Port()
        {
            return new System.IO.Ports.SerialPort
            {
                DtrEnable = true, Handshake = Handshake.RequestToSend, PortName = "COM0", ReadBufferSize = 8192,
                ReadTimeout = 2000, RtsEnable = true, WriteBufferSize = 1, WriteTimeout = 2000
            };
        }

        /// <summary>
        /// DownloadCSV from the instrument stand-in in a mode, with its example data or a data file
        /// </summary>
        static List<string> Download(BaseDownloader driver, string mode, List<string> status, string dataFile = null)
        {
            // The handler is attached before the download starts so that every status message is
            // kept in order, which the MK1 test compares in full.
            driver.SetInfoEvent += (sender, args) => status.Add(args.msg);
            using (InstrumentPort.Instrument(mode, dataFile))
                return driver.DownloadCSV(new BrinoVia.SerialPort(5, InstrumentPort.name));
        }

        /// <summary>
        /// The cell of a CSV line under a heading of the header line
        /// </summary>
        static string Cell(List<string> lines, int row, string heading)
        {
            string[] headings = lines[0].Trim('"').Split(new[] { "\",\"" }, StringSplitOptions.None);
            return lines[row].Trim('"').Split(new[] { "\",\"" }, StringSplitOptions.None)[Array.IndexOf(headings, heading)];
        }

        [Fact]
        public void Mk1DownloadDecodesEachRecord()
        {
            var status = new List<string>();
            List<string> lines = Download(new M400MK1Downloader(Port()), "mk1", status);

            // Seven lines are the heading line plus one row for each of the six records.
            Assert.Equal(7, lines.Count);
            Assert.Equal("152", Cell(lines, 1, "T1 M Ohms"));
            Assert.Equal("3.36", Cell(lines, 1, "T1 Current µA"));
            Assert.Equal("2.18", Cell(lines, 2, "Polarisation Index"));
            Assert.Equal("1.11", Cell(lines, 3, "Dielectric Absorption Ratio"));
            Assert.Equal("0.45", Cell(lines, 4, "Continuity Ohms"));
            Assert.Equal("230", Cell(lines, 5, "TRMS Voltage component V"));
            Assert.Equal("0.9", Cell(lines, 6, "Distance km"));
            Assert.Equal(new[] { "MIT485", "2.01", "101123456" },
                new[] { Cell(lines, 6, "MODEL"), Cell(lines, 6, "Firmware Version"), Cell(lines, 6, "Serial Number") });
            // The status messages must appear in exactly this order, with nothing in between.
            Assert.Equal(new[] { "Port open", "Detecting...", "Downloading...", "Closing...", "Finished" }, status);
        }

        [Fact]
        public void Mk2DownloadDecodesEachBlock()
        {
            BaseDownloader driver = new M400MK2Downloader(Port());
            List<string> lines = Download(driver, "mk2", new List<string>());

            Assert.Equal("Switch instrument to PC Mode...", driver.startMessage);
            // The heading line plus five block rows.
            Assert.Equal(6, lines.Count);
            Assert.Equal("245.0", Cell(lines, 1, "Insulation MOhms"));
            Assert.Equal("1.2E-06", Cell(lines, 1, "Insulation Leakage mA"));
            Assert.Equal("T-G / A-E", Cell(lines, 1, "Terminals Used"));
            Assert.Equal("2.15", Cell(lines, 2, "Polarisation Index"));
            Assert.Equal("2730", Cell(lines, 2, "Polarisation Index Resistance 2 MOhms"));
            Assert.Equal("50.0", Cell(lines, 3, "Frequency Hz"));
            // An over-range insulation reading is written with a leading ">" instead of a number.
            Assert.Equal(">2000000", Cell(lines, 5, "Insulation MOhms"));
            Assert.Equal(new[] { "MIT430/2", "1.10", "101654321", "DB 1.04", "BT 2.00" },
                new[] { Cell(lines, 5, "MODEL"), Cell(lines, 5, "Firmware Version"), Cell(lines, 5, "Serial Number"),
                    Cell(lines, 5, "DB Version"), Cell(lines, 5, "BT Version") });
        }

        [Fact]
        public void Mit330DownloadGivesOneRowPerCircuit()
        {
            List<string> lines = Download(new MIT330Downloader(Port()), "mit330", new List<string>());

            // The heading line plus one row for each of the two circuits.
            Assert.Equal(3, lines.Count);
            Assert.Equal(">299", Cell(lines, 1, "Insulation Resistance L-E MOhm"));
            Assert.Equal("500", Cell(lines, 1, "Set Voltage L-E V"));
            Assert.Equal("0.27", Cell(lines, 1, "Continuity R12 Ohm"));
            Assert.Equal("2", Cell(lines, 2, "Circuit Number"));
            Assert.Equal("45", Cell(lines, 2, "Insulation Resistance L-N MOhm"));
            Assert.Equal(new[] { "MIT330", "1.02", "101987654" },
                new[] { Cell(lines, 2, "MODEL"), Cell(lines, 2, "Firmware Version"), Cell(lines, 2, "Serial Number") });
        }

        [Fact]
        public void DownloadRawGivesHeaderThenEachBlockAsHex()
        {
            var driver = new M400MK2Downloader(Port());
            driver.SetInfoEvent += (sender, args) => { };
            List<string> lines;
            using (InstrumentPort.Instrument("mk2"))
                lines = driver.DownloadRaw(new BrinoVia.SerialPort(5, InstrumentPort.name));

            // Five header lines, a blank line, then one hex line for each of the five blocks.
            Assert.Equal(11, lines.Count);
            Assert.Equal(new[] { "MIT430/2 v1.10", "101654321", "DB 1.04", "BT 2.00", "OK", "" }, lines.GetRange(0, 6));
            Assert.Equal(25, lines[6].Split(',').Length);
            Assert.StartsWith("01,00,0A,05,92,09,FF,03", lines[6]);
        }

        [Fact]
        public void CorruptMk2BlockEndsTheDownloadAfterTheRecordsBeforeIt()
        {
            var status = new List<string>();
            List<string> lines;
            string[] data = File.ReadAllLines(Path.Combine(InstrumentPort.bin, "mk2.txt"));
            string dataFile = Path.GetTempFileName();
            // The second record loses a byte, so its block is one short.
            data[7] = data[7].Substring(3);
            File.WriteAllLines(dataFile, data);
            try
            {
                lines = Download(new M400MK2Downloader(Port()), "mk2", status, dataFile);
            }
            finally { File.Delete(dataFile); }

            // Only the heading line and the first record survive.
            Assert.Equal(2, lines.Count);
            Assert.Equal("1", Cell(lines, 1, "Test Number"));
            // The timeout is reported as the last status message.
            Assert.Contains(" - Timeout", status[status.Count - 1]);
        }

        [Fact]
        public void Mk2ReplyOfFewerThanFourLinesIsNoMeterAndDetectingGoesOnUntilCancel()
        {
            var driver = new M400MK2Downloader(Port());
            List<string> lines;
            string dataFile = Path.GetTempFileName();
            File.WriteAllLines(dataFile, new[] { "MIT430/2 v1.10", "101654321" });
            try
            {
                // Detection repeats while the reply is too short. The timer sets userAbortRequest
                // after 3000 ms, which is the only thing that ends the download, leaving no lines.
                using (new Timer(state => driver.userAbortRequest = true, null, 3000, Timeout.Infinite))
                    lines = Download(driver, "mk2", new List<string>(), dataFile);
            }
            finally { File.Delete(dataFile); }

            Assert.Empty(lines);
        }
    }
}
