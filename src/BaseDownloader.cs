/*
 * Drives a serial-port download session with an instrument. DownloadRaw and DownloadCSV open the
 * port with retries, hand the open port to a HandleComms method, then close it, reporting progress
 * through SetInfoEvent. The raw exchange sends "i" to detect the instrument and reads its reply.
 * It then sends "s" to start the transfer and "n" after each poll, until an end marker arrives or
 * five seconds pass with no data. Waiting is done in busy loops that pump the Windows Forms
 * message queue, so the UI stays responsive and userAbortRequest can be set while a download runs.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BrinoVia
{

    public class BaseDownloader
    {
        protected System.IO.Ports.SerialPort comPort;

        protected int maxRetries;
        protected CSVData _csvData;
        protected string _error;
        /// <summary>
        /// lineDelay adds a half-second pause after each data line, and sendNext makes the raw loop
        /// send "n" after every poll; the constructor turns both on.
        /// </summary>
        protected bool lineDelay, sendNext;

        public delegate void DallenoEventHandler(object sender,
                                 DallenoEventArgs args);
        /// <summary>
        /// SetInfo raises this event without a null check, so a handler must be attached before any
        /// open, close or download call.
        /// </summary>
        public event DallenoEventHandler SetInfoEvent;
        public BrinoVia.SerialPort serialPort { get; set; }
        public bool userAbortRequest { get; set; }

        public CSVData csvData
        {
            get { return _csvData; }
        }

        public BaseDownloader(System.IO.Ports.SerialPort comPort)
        {
            lineDelay = true;
            sendNext = true;
            this.comPort = comPort;
            maxRetries = 10;
            _csvData = new CSVData();
            _error = "";
        }

        /// <summary>
        /// Applied in OpenPort before each open; being protected, a subclass can assign a different
        /// rate.
        /// </summary>
        protected int baud = 9600;

        public virtual string startMessage { get { return "Switch instrument to SND..."; } }

        public bool isPortOpen
        {
            get
            {
                if (comPort == null) { return false; }
                else return (comPort.IsOpen);
            }
        }

        /// <summary>
        /// Returns true at once when the port is already open under the requested name. A port open
        /// under another name is closed and given 0.1 s before reopening. An exception from Open is
        /// written to the console and reported only as false.
        /// </summary>
        public bool OpenPort(BrinoVia.SerialPort port)
        {
            if (comPort != null && comPort.IsOpen)
            {
                if (comPort.PortName == port.name) { return true; }
                else
                {
                    comPort.Close();
                    Delay(0.1);
                }
            }
            if (comPort != null)
            {
                // Checked after any close of a differently named port, so a cancel leaves the port
                // closed and reports "Cancelled".
                if (userAbortRequest) { ClosePort(); SetInfo("Cancelled"); return false; }
                comPort.BaudRate = baud;
                comPort.DataBits = 8;
                comPort.Parity = Parity.None;
                comPort.StopBits = StopBits.One;
                comPort.PortName = port.name;
                try
                {
                    comPort.Open();
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.ToString());
                    return false;
                }
                return comPort.IsOpen;
            }
            else return false;
        }

        /// <summary>
        /// Sends "x" and pauses 0.1 s before closing; write failures are ignored so the close still
        /// goes ahead. comPort must not be null here.
        /// </summary>
        public void ClosePort()
        {
            SetInfo("Closing...");
            if (comPort.IsOpen)
            {
                try
                {
                    comPort.Write("x");
                    Delay(0.1);
                }
                catch (Exception) { }
            }
            comPort.Close();
            // If the port still reports open, a second Close is tried with its errors swallowed.
            if (comPort.IsOpen)
            {
                try { comPort.Close(); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Busy-waits on the wall-clock Timer while pumping UI messages, so event handlers,
        /// including one that sets userAbortRequest, run during the wait. Example: Delay(0.1)
        /// starting at t0 = 100.0 loops until Timer() passes 100.1.
        /// </summary>
        public void Delay(double secs)
        {
            double t0 = Timer();
            while (t0 > Timer() - secs)
            {
                Application.DoEvents();
            }
        }

        public List<string> DownloadRaw(BrinoVia.SerialPort port)
        {
            _error = "";
            List<string> lines = new List<string>();
            // With maxRetries at 10, OpenPort is tried at most 10 times with 20 ms between
            // failures; the count reaches zero on the tenth failure and the loop stops.
            int nRetries = maxRetries;
            while (!OpenPort(port))
            {
                nRetries--;
                if (nRetries <= 0) { break; }
                Delay(0.02);
            }
            // The port state is checked instead of the loop result, since the loop can also end by
            // running out of retries.
            if (isPortOpen)
            {
                SetInfo("Port open");
                lines = HandleCommsRaw();
                ClosePort();
                SetInfo("Finished");
            }
            else
            {
                // SetInfo appends _error, so the status shown reads " - Port Error".
                _error = "Port Error";
                SetInfo("");
            }
            return lines;
        }

        public List<string> DownloadCSV(BrinoVia.SerialPort port)
        {
            _error = "";
            List<string> lines = new List<string>();
            int nRetries = maxRetries;
            // Unlike DownloadRaw, a user abort also ends the retry loop, and it is reported before
            // the port state is checked.
            while (!OpenPort(port) && !userAbortRequest)
            {
                nRetries--;
                if (nRetries <= 0) { break; }
                Delay(0.02);
            }
            if (userAbortRequest) { SetInfo("Cancelled"); return lines; }
            if (isPortOpen)
            {
                SetInfo("Port open");
                CSVData csv = HandleCommsCSV();
                // Lines are converted only when records arrived and no abort was requested;
                // otherwise the empty list is returned.
                if (csv.Count > 0 && !userAbortRequest) { lines = csv.ToCSVLines(); }
                ClosePort();
                SetInfo("Finished");
            }
            else
            {
                SetInfo("Port Error");
            }

            return lines;
        }

        /// <summary>
        /// Detection repeats "i" until bytes arrive, the port closes or the user aborts. The
        /// returned list holds the detection reply followed by the data lines. A write or wait
        /// exception during detection closes the port and sets _error.
        /// </summary>
        protected virtual List<string> HandleCommsRaw()
        {
            List<string> lines = new List<string>();
            SetInfo("Detecting...");

            bool detected = false;
            while (!detected && comPort.IsOpen && !userAbortRequest)
            {
                try
                {
                    comPort.Write("i");
                    WaitForBytesRead();
                }
                catch (Exception) { comPort.Close(); _error = "Port IO Error";  SetInfo(""); return lines; }
                if (comPort.IsOpen)
                {
                    if (comPort.BytesToRead > 0)
                    {
                        detected = true;
                        // The reply to "i" is read line by line with a 0.1 s pause each, so lines
                        // still arriving are picked up.
                        while (comPort.BytesToRead > 0)
                        {
                            string rdLine = ReadNextLine();
                            lines.Add(rdLine);
                            Delay(0.1);
                        }
                        SetInfo("Downloading...");
                        comPort.Write("s");
                        Delay(1.0);
                        // t0 marks when data last arrived; it is reset each time more than one
                        // byte is waiting.
                        double t0 = Timer();
                        bool done = false;
                        do
                        {
                            // More than one byte is required, so a lone waiting byte is left
                            // unread and counts as silence.
                            if (comPort.BytesToRead > 1)
                            {
                                t0 = Timer();
                                WaitForBytesRead();
                                while (comPort.BytesToRead > 0)
                                {
                                    string rdLine = ReadNextLine();
                                    // Handle end of transfer here
                                    if (rdLine.Equals("\0\0") || rdLine.Equals("All results downloaded") || rdLine.Equals("No download in progress"))
                                    {
                                        // These three replies end the transfer and are not added
                                        // to the result.
                                        done = true;
                                        break;
                                    }
                                    lines.Add(rdLine);
                                    if (lineDelay) { Delay(0.5); } // Inter-line delay
                                }
                            }
                            else
                            {
                                // Five seconds with no data since t0 ends the loop even without an
                                // end marker.
                                if (Timer() > t0 + 5.0) { break; }
                            }

                            if (sendNext)
                            {
                                // Send character to request next line.
                                comPort.Write("n");
                                Delay(0.1);
                            }

                        } while (!done);
                    }
                }
            }
            return lines;
        }

        protected virtual CSVData HandleCommsCSV()
        {
            return _csvData;
        }

        /// <summary>
        /// Converts UTC ticks of 100 ns to seconds, so Delay and the timeouts follow wall-clock
        /// time. Example: 12,345,678,900,000 ticks gives 1,234,567.89 s.
        /// </summary>
        protected double Timer()
        {
            long now = DateTimeOffset.UtcNow.UtcTicks;
            return now / 10000000.0;
        }

        /// <summary>
        /// Returns once the count of waiting bytes has stayed unchanged for 0.2 s, meaning the
        /// reply has stopped growing. It also returns on abort or when the port closes. With no
        /// bytes arriving at all, it returns after about 0.2 s.
        /// </summary>
        protected void WaitForBytesRead()
        {
            double t0 = Timer();
            bool working = true;
            int lastBytes = 0;
            while (working && !userAbortRequest && comPort.IsOpen)
            {
                Application.DoEvents();
                if (comPort.IsOpen)
                {
                    if (comPort.BytesToRead == lastBytes)
                    {
                        if (Timer() > t0 + 0.2)
                        {
                            working = false;
                            return;
                        }
                    }
                    else
                    {
                        t0 = Timer();
                        lastBytes = comPort.BytesToRead;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Any pending _error is appended; for example "Finished" with _error "Port IO Error"
        /// becomes "Finished - Port IO Error".
        /// </summary>
        protected void SetInfo(string msg)
        {
            if (_error.Length > 0) { msg = msg + " - " + _error; }
            SetInfoEvent(this, new DallenoEventArgs(msg));
            Application.DoEvents();
        }

        /// <summary>
        /// Strips trailing CR and LF from SerialPort.ReadLine's result. If ReadLine throws, such as
        /// on a timeout with no newline, all bytes currently buffered are returned instead.
        /// </summary>
        protected string ReadNextLine()
        {
            char[] trimChars = { '\r', '\n' };
            string result = "";
            try
            {
                result = comPort.ReadLine();
            }
            catch (Exception)
            {
                while (comPort.BytesToRead > 0)
                {
                    result += comPort.ReadExisting();
                }
            }
            return result.TrimEnd(trimChars);
        }

        /// <summary>
        /// Fills buf.buffer after buf.bufSize, never asking for more than the space left. The 4096
        /// counter stops the loop if the buffer fills while bytes are still waiting.
        /// </summary>
        protected Buffer ReadNextBytes()
        {
            Buffer buf = new Buffer();
            int safetyCounter = 0;
            while (comPort.BytesToRead > 0 && safetyCounter < 4096)
            {
                int nb = comPort.BytesToRead;
                if (nb > buf.Length - buf.bufSize) { nb = buf.Length - buf.bufSize; }
                buf.bufSize += comPort.Read(buf.buffer, buf.bufSize, nb);
                safetyCounter++;
            }
            return buf;
        }



    }
}
