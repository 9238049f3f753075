namespace BrinoVia
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Download class for the MIT330/2
    /// </summary>
    public partial class MIT330Downloader : BaseDownloader
    {
        private string _currentTestType;    // Type of the current test being downloaded
        private string _currentWire;        // Current wire being processed
        private bool _enhancedCSVFormat;    // Select the details of the CSV format

        /// <summary>
        /// Class constructor to build MIT330 downloader, including CSV layout
        /// </summary>
        /// <param name="comPort">Serial Port for Dalleno</param>
        public MIT330Downloader(System.IO.Ports.SerialPort comPort)
            : base(comPort)
        {
            // Create the schema - multiple schemas could be generated depending on results returned
            _enhancedCSVFormat = true;

            if (!_enhancedCSVFormat)
                _csvData.AddSchemaField("TESTNUMBER", "Test Number", "");

            _csvData.AddSchemaField("CYCLE", "Cycle", "", true);
            _csvData.AddSchemaField("JOB", "Job", "", true);
            _csvData.AddSchemaField("DBNO", "Board Number", "", true);
            _csvData.AddSchemaField("CNO", "Circuit Number", "", true);
            _csvData.AddSchemaField("PHASE", "Phase", "", true);

            if (_enhancedCSVFormat)
            {
                _csvData.AddSchemaField("INSRESL-E", "Insulation Resistance L-E", "MOhm");
                _csvData.AddSchemaField("SETVOLTAGEL-E", "Set Voltage L-E", "V");
                _csvData.AddSchemaField("INSRESL-L", "Insulation Resistance L-L", "MOhm");
                _csvData.AddSchemaField("SETVOLTAGEL-L", "Set Voltage L-L", "V");
                _csvData.AddSchemaField("INSRESL-N", "Insulation Resistance L-N", "MOhm");
                _csvData.AddSchemaField("SETVOLTAGEL-N", "Set Voltage L-N", "V");
                _csvData.AddSchemaField("INSRESN-E", "Insulation Resistance N-E", "MOhm");
                _csvData.AddSchemaField("SETVOLTAGEN-E", "Set Voltage N-E", "V");
                _csvData.AddSchemaField("CONTR12", "Continuity R12", "Ohm");
                _csvData.AddSchemaField("CONTOFFSETR12", "Offset Resistance R12", "Ohm");
                _csvData.AddSchemaField("CONTRRN", "Continuity RrN", "Ohm");
                _csvData.AddSchemaField("CONTOFFSETRRN", "Offset Resistance RrN", "Ohm");
                _csvData.AddSchemaField("CONTRR2", "Continuity Rr2", "Ohm");
                _csvData.AddSchemaField("CONTOFFSETRR2", "Offset Resistance Rr2", "Ohm");
                _csvData.AddSchemaField("CONTRR1", "Continuity Rr1", "Ohm");
                _csvData.AddSchemaField("CONTOFFSETRR1", "Offset Resistance Rr1", "Ohm");
                _csvData.AddSchemaField("CONTR1", "Continuity R1", "Ohm");
                _csvData.AddSchemaField("CONTOFFSETR1", "Offset Resistance R1", "Ohm");
                _csvData.AddSchemaField("CONTR2", "Continuity R2", "Ohm");
                _csvData.AddSchemaField("CONTOFFSETR2", "Offset Resistance R2", "Ohm");
            }
            else
            {
                _csvData.AddSchemaField("WIRE", "Wire", "");                                 // L-E | L-L | L-N | N-E | R12 | RRN etc
                _csvData.AddSchemaField("TESTTYPE", "Test Type", "");                        // Continuity or Insulation
                _csvData.AddSchemaField("INSRES", "Insulation Resistance", "MOhm");         // MOhm if insulation
                _csvData.AddSchemaField("SETVOLTAGE", "Set Voltage", "V");                  // Volts if insulation
                _csvData.AddSchemaField("CONT", "Continuity", "Ohm");                       // Ohms if continuity
                _csvData.AddSchemaField("CONTOFFSET", "Offset Resistance", "Ohm");          // Meter offset when measuring continuity
            }

            _csvData.AddSchemaField("MODEL", "", "", true);
            _csvData.AddSchemaField("FVERSION", "Firmware Version", "", true);
            _csvData.AddSchemaField("SERIALNO", "Serial Number", "", true);

            lineDelay = false;
            sendNext = false;
        }

        /// <summary>
        /// Specific communications with the Dalleno MIT330
        /// </summary>
        /// <returns>List of raw records returned from the device</returns>
        protected override List<String> HandleCommsRaw()
        {
            List<String> rawData = new List<String>();

            SetInfo("Detecting...");

            bool looping = true;

            while (looping && comPort.IsOpen && !userAbortRequest)
            {
                // First send the command to test if this is an MIT330/2
                try
                {
                    comPort.Write("i");
                    Delay(0.050);
                    WaitForBytesRead();
                }
                catch (Exception)
                {
                    comPort.Close();
                    _error = "Port IO Error";
                    SetInfo("");
                    return rawData;
                }

                // If the Dalleno device is there then read the input buffer
                if (comPort.IsOpen && comPort.BytesToRead > 50)
                {
                    looping = false;

                    // Read the information header from the device
                    while (comPort.BytesToRead > 0)
                    {
                        string l = ReadNextLine();
                        rawData.Add(l);
                        Delay(0.100);
                    }

                    SetInfo("Downloading...");

                    // Send the command to pull down results - this is terminated with the line 'All results downloaded'
                    comPort.Write("s");

                    Delay(1.000);

                    for(;;)
                    {
                        string l = ReadNextLine();
                        
                        if (l.Equals("All results downloaded") || userAbortRequest)
                            break;
                        
                        rawData.Add(l);
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
            }

            return rawData;
        }

        /// <summary>
        /// Specific communications with the Dalleno MIT330
        /// </summary>
        /// <returns>Returns a CSV object with CSV records and CSV schema</returns>
        protected override CSVData HandleCommsCSV()
        {
            MIT330Header head = new MIT330Header();

            // Ensure the data structure is cleared before we start filling it
            _csvData.ClearRecords();

            List<string> rawData = HandleCommsRaw();
            if (rawData.Count > 3)
            {
                // Decode header
                head = DecodeHeader(rawData.ToArray());
                if (head.valid)
                {
                    // Decode results
                    bool startRecords = true;
                    bool firstRecord = true;

                    foreach (string l in rawData)
                    {
                        if (startRecords)
                        {
                            if (l.Equals("s"))
                                startRecords = false;
                        }
                        else
                        {
                            if (firstRecord)
                            {
                                _csvData.NewRecord();
                                _csvData.SetValue("MODEL", head.model);
                                _csvData.SetValue("FVERSION", head.firmwareVersion);
                                _csvData.SetValue("SERIALNO", head.serial);
                                firstRecord = false;
                            }

                            // When we recognise an end of a record start a new one
                            firstRecord = DecodeResultLine(l);
                        }
                    }
                }
            }

            // Close last record
            _csvData.Close();

            if (_enhancedCSVFormat)
                _csvData.SquishData();

            return _csvData;
        }

        /// <summary>
        /// Decode individual records from the device
        /// </summary>
        /// <param name="line">Line of data to decode</param>
        /// <returns>Boolean indicating end of a record if true</returns>
        private bool DecodeResultLine(string line)
        {
            bool newRecord = false;

            // Is this a normal record line
            if (line.Length > 2)
            {
                // Extract the data from the line
                string[] splitLine = line.Split(':');
                if (splitLine.Length >=2)
                {
                    string itemName = splitLine[0].Trim();
                    string itemValue = splitLine[1].Trim();

                    switch (itemName)
                    {
                        case "Cycle":
                            _csvData.SetValue("CYCLE", itemValue);
                            break;

                        case "Test Number":
                            if (!_enhancedCSVFormat)
                                _csvData.SetValue("TESTNUMBER", itemValue);
                            break;

                        case "Job":
                            _csvData.SetValue("JOB", itemValue);
                            break;

                        case "Board Number":
                            _csvData.SetValue("DBNO", itemValue);
                            break;

                        case "Circuit Number":
                            _csvData.SetValue("CNO", itemValue);
                            break;

                        case "Wire":
                            // If enhanced CSV format the wire forms part of the field label
                            _currentWire = itemValue;

                            if (!_enhancedCSVFormat)
                                _csvData.SetValue("WIRE", itemValue);
                            break;

                        case "Phase":
                            _csvData.SetValue("PHASE", itemValue);
                            break;

                        case "Test Type":
                            if (!_enhancedCSVFormat)
                                _csvData.SetValue("TESTTYPE", itemValue);
                            _currentTestType = itemValue;
                            break;

                        case "Set Voltage":
                            if (_enhancedCSVFormat)
                                _csvData.SetValue("SETVOLTAGE" + _currentWire, itemValue);
                            else
                                _csvData.SetValue("SETVOLTAGE", itemValue);
                            break;

                        case "Measured Resistance":
                            // Set the Insulation or Continuity fields
                            if (_currentTestType.Equals("Insulation"))
                            {
                                if (_enhancedCSVFormat)
                                    _csvData.SetValue("INSRES" + _currentWire, FormatInsulation(itemValue));
                                else
                                    _csvData.SetValue("INSRES", FormatInsulation(itemValue));
                            }
                            if (_currentTestType.Equals("Continuity"))
                            {
                                if (_enhancedCSVFormat)
                                    _csvData.SetValue("CONT" + _currentWire, FormatCont(itemValue));
                                else
                                    _csvData.SetValue("CONT", FormatCont(itemValue));
                            }
                            break;

                        case "Offset Resistance":
                            if (_enhancedCSVFormat)
                                _csvData.SetValue("CONTOFFSET" + _currentWire, FormatCont(itemValue));
                            else
                                _csvData.SetValue("CONTOFFSET", FormatCont(itemValue));
                            break;

                        default: break;
                    }
                }
                else
                {
                    newRecord = true;
                }
            }
            else
                newRecord = true;        // Line was too short

            return newRecord;
        }

        /// <summary>
        /// Move the header fields to the template object and decode them
        /// </summary>
        /// <param name="rawData">Raw data array from the device</param>
        /// <returns>MIT330 header object</returns>
        private MIT330Header DecodeHeader(string[] rawData)
        {
            var header = new MIT330Header();

            header.DecodeModelVersion(rawData[1]);
            header.DecodeSoftwareVersion(rawData[2]);
            header.DecodeSerialNumber(rawData[3]);

            return header;
        }

        /// <summary>
        /// Format insulation values - convert to MOhms
        /// </summary>
        /// <param name="value">Raw value returned by device</param>
        /// <returns>Formatted units</returns>
        private string FormatInsulation(String value)
        {
            MIT330ResultValue decode = new MIT330ResultValue(value);
            return decode.FormatValue(1e-6);
        }

        /// <summary>
        /// Format continuity values to raw numbers
        /// </summary>
        /// <param name="value">Raw value returned by device</param>
        /// <returns>Formatted units</returns>
        private string FormatCont(String value)
        {
            MIT330ResultValue decode = new MIT330ResultValue(value);
            return decode.FormatValue(1);
        }

        /// <summary>
        /// Reduce and process the result values into a CSV
        /// </summary>
        public class MIT330ResultValue
        {
            public String prefix { get; set; }                                  // Prefix (or blank) that should be followed by a number
            public String stringRep { get; set; }                               // String representation without a prefix
            public double numericPart { get; set; }                             // Numeric part of the string rep

            /// <summary>
            /// Decode the raw value from the results into its parts - this is probably overkill for this device
            /// </summary>
            /// <param name="value">Raw string from the tester</param>
            public MIT330ResultValue(String value)
            {
                Regex startsWithDigit = new Regex(@"^\d");
                if (startsWithDigit.IsMatch(value))
                {
                    prefix = "";
                    stringRep = value;
                }
                else
                {
                    prefix = value.Substring(0, 1);
                    stringRep = value.Substring(1);       // The stuff after the prefix
                }

                // Try please - if it fails it will be zero
                double val;
                if (Double.TryParse(stringRep, out val))
                    numericPart = val;
            }

            /// <summary>
            /// Formats the tester result value into CSV output format and units
            /// </summary>
            /// <param name="multiplier">Multiplier value based upon desired formatted output</param>
            /// <returns>Formatted string with prefix</returns>
            public string FormatValue(double multiplier)
            {
                return String.Format("{0}{1}", prefix, numericPart * multiplier);
            }
        }
    }
}
