/*
 * Drives a serial download from an instrument and turns it into either raw text lines or CSV
 * records. Both paths send "i" until an identification reply arrives, send "s" to start the
 * results, answer the blocks they handle with "n", and stop at a two-byte all-zero block.
 * M400MK2Result splits each 25-byte block into a test number, a test type, terminal text and five
 * value items. Each M400MK2ResultItem rebuilds its decimal string from mantissa, exponent and flag
 * bytes, picks a unit and a CSV column from the test type and its slot, and rescales the value
 * into that column's unit. DallenoSettings reads and writes string settings in the current user's
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BrinoVia
{
    public class M400MK2Downloader : BaseDownloader
    {
        /// <summary>
        /// Registers every column up front. The ids here are the keys used by HandleCommsCSV and
        /// returned by DetermineColumn, and the instrument header columns are registered after all
        /// the measurement columns.
        /// </summary>
        public M400MK2Downloader(System.IO.Ports.SerialPort comPort) : base(comPort)
        {
            _csvData.AddSchemaField("TESTNUMBER", "Test Number", "");
            _csvData.AddSchemaField("TESTTYPE", "Test Type", "");
            _csvData.AddSchemaField("TERMINALS", "Terminals Used", "");
            _csvData.AddSchemaField("TRMSVOLT", "TRMS Voltage", "V");
            _csvData.AddSchemaField("DCVOLT", "DC Voltage", "V");
            _csvData.AddSchemaField("ACVOLT", "AC Voltage", "V");
            _csvData.AddSchemaField("FREQ", "Frequency", "Hz");
            _csvData.AddSchemaField("TRMSI", "TRMS Current", "mA");
            _csvData.AddSchemaField("DCI", "DC Current", "mA");
            _csvData.AddSchemaField("ACI", "AC Current", "mA");
            _csvData.AddSchemaField("DAR", "Dielectric Absorption Ratio", "");
            _csvData.AddSchemaField("DARR1", "Dielectric Absorption Ratio Resistance 1", "MOhms");
            _csvData.AddSchemaField("DARV1", "Dielectric Absorption Ratio Voltage 1", "V");
            _csvData.AddSchemaField("DARR2", "Dielectric Absorption Ratio Resistance 2", "MOhms");
            _csvData.AddSchemaField("DARV2", "Dielectric Absorption Ratio Voltage 2", "V");
            _csvData.AddSchemaField("PI", "Polarisation Index", "");
            _csvData.AddSchemaField("PIR1", "Polarisation Index Resistance 1", "MOhms");
            _csvData.AddSchemaField("PIV1", "Polarisation Index Voltage 1", "V");
            _csvData.AddSchemaField("PIR2", "Polarisation Index Resistance 2", "MOhms");
            _csvData.AddSchemaField("PIV2", "Polarisation Index Voltage 2", "V");
            _csvData.AddSchemaField("TIMEDINSR", "Timed Insulation Resistance", "MOhms");
            _csvData.AddSchemaField("TIMEDINSLEAK", "Timed Insulation Leakage", "mA");
            _csvData.AddSchemaField("TIMEDINSV", "Timed Insulation Voltage", "V");
            _csvData.AddSchemaField("INS", "Insulation", "MOhms");
            _csvData.AddSchemaField("INSLEAK", "Insulation Leakage", "mA");
            _csvData.AddSchemaField("INSV", "Insulation Voltage", "V");
            _csvData.AddSchemaField("RES", "Resistance", "Ohms");
            _csvData.AddSchemaField("RESSCC", "Resistance Short-Circuit current", "mA");
            _csvData.AddSchemaField("RESNULL", "R(null)", "Ohms");
            _csvData.AddSchemaField("REL1", "Relative Ohms 1", "Ohms");
            _csvData.AddSchemaField("REL2", "Relative Ohms 2", "Ohms");
            _csvData.AddSchemaField("CAP", "Capacitance", "µF");
            _csvData.AddSchemaField("CAPNULL", "C(null)", "µF");
            _csvData.AddSchemaField("CAPFTDIST", "Distance", "kft");
            _csvData.AddSchemaField("CAPFTCONST", "Distance Cable constant", "nF/kft");
            _csvData.AddSchemaField("CAPMDIST", "Distance", "km");
            _csvData.AddSchemaField("CAPMCONST", "Distance Cable constant", "nF/km");
            _csvData.AddSchemaField("RENRES", "REN by Resistance", "");
            _csvData.AddSchemaField("RENCAP", "REN by Capacitance", "");
            // Header fields
            _csvData.AddSchemaField("MODEL", "", "");
            _csvData.AddSchemaField("FVERSION", "Firmware Version", "");
            _csvData.AddSchemaField("SERIALNO", "Serial Number", "");
            _csvData.AddSchemaField("DVERSION", "DB Version", "");
            _csvData.AddSchemaField("BVERSION", "BT Version", "");
        }

        public override string startMessage
        {
            get { return "Switch instrument to PC Mode..."; }
        }

        /// <summary>
        /// Returns the exchange as text lines: the identification lines, one empty separator line,
        /// then one line per block received after "s". A block that passes CheckBlock gives its raw
        /// string, and one that fails gives a corrupt-record marker. Port exceptions are not caught
        /// here, and the receive loop ends only on the end-of-data block or userAbortRequest.
        /// </summary>
        protected override List<string> HandleCommsRaw()
        {
            var retVal = new List<string>();
            // Starts empty, so the length test below fails until a reply has actually been read.
            string[] headerInfo = new string[0];

            // Start communication
            Delay(1);
            SetInfo("Detecting...");
            bool detecting = true;
            // Each pass resends "i" and, when bytes are waiting, replaces headerInfo with the
            // latest reply. A short reply therefore leads to another request rather than being
            // combined with the next one.
            while (detecting && !userAbortRequest)
            {
                // Send start command
                comPort.Write("i");
                Delay(0.5);
                WaitForBytesRead();

                if ((comPort.IsOpen) && (comPort.BytesToRead > 0))
                {
                    var buffer = ReadNextBytes();
                    headerInfo = buffer.ToLines();
                }

                // A reply of more than four lines is taken as the supported meter. Anything
                // shorter leaves detecting true and the loop asks again.
                if (headerInfo.Length > 4)
                {
                    // OUR SUPPORTED METER
                    retVal.AddRange(headerInfo);
                    // The empty entry separates the header lines from the record lines in the
                    // returned list.
                    retVal.Add(""); // Add an empty string between Header Info and results
                    detecting = false;
                    // Sent once after detection. From here on, each received block is answered
                    // with "n".
                    this.comPort.Write("s");

                    bool receiving = true;
                    while (receiving && !userAbortRequest)
                    {
                        Delay(0.5);
                        WaitForBytesRead();
                        if (comPort.IsOpen && comPort.BytesToRead > 0)
                        {
                            var buffer = ReadNextBytes();
                            // Prints one "!" per received buffer as console progress.
                            Console.WriteLine("!");
                            // Two zero bytes alone mark the end of data. This test comes before
                            // CheckBlock, which would reject a 2-byte buffer anyway.
                            if (buffer.bufSize == 2 && buffer.buffer[0] == 0 && buffer.buffer[1] == 0)
                            {
                                // End of Data
                                receiving = false;
                                break;
                            }
                            else if (CheckBlock(buffer))
                            {
                                retVal.Add(buffer.ToRawRecordString());
                                // After the acknowledgement the loop waits again before the next
                                // poll, as it does at the top of each pass.
                                comPort.Write("n");
                                Delay(0.5);
                                WaitForBytesRead();
                            }
                            else
                            {
                                // A failed block still gets "n", so the raw list keeps one line
                                // for every block received, with a marker in place of the data.
                                retVal.Add("//// Corrupt Record \\\\");
                                comPort.Write("n");
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Accepts only 25-byte blocks whose bytes add to zero modulo 256, because checksum is a
        /// byte and wraps on overflow. For example, if the first 24 bytes sum to 499 (243 after
        /// wrapping), a last byte of 13 brings the total to 512, which wraps to 0 and passes.
        /// </summary>
        private bool CheckBlock(Buffer buffer)
        {
            var retVal = false;
            if (buffer.bufSize == 25)
            {
                byte checksum = 0;
                for (int i = 0; i < buffer.bufSize; i++)
                {
                    checksum += buffer.buffer[i];
                }
                if (checksum == 0)
                {
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Fills _csvData with one record per accepted block and closes it on every return path.
        /// That includes a port write error or a timeout, in which case the reason is left in
        /// _error. The header is decoded once and then copied into each record.
        /// </summary>
        protected override CSVData HandleCommsCSV()
        {
            M400MK2Header header = new M400MK2Header();
            // Records from any earlier download are cleared, so the returned data holds only this
            // session.
            _csvData.ClearRecords();

            // One-second pause before the first "i", the same as in the raw path.
            Delay(1);
            SetInfo("Detecting...");
            bool detecting = true;
            while (detecting && !userAbortRequest)
            {
                // Send start command
                try
                {
                    comPort.Write("i");
                    Delay(0.5);
                    WaitForBytesRead();
                }
                catch (Exception)
                {
                    comPort.Close();
                    _error = "Port IO Error";
                    SetInfo("");
                    _csvData.Close();
                    return _csvData;
                }

                if ((comPort.IsOpen) && (comPort.BytesToRead > 0))
                {
                    var buffer = ReadNextBytes();
                    // DecodeHeader returns an empty header for replies under four lines. In that
                    // case header.valid stays false and the outer loop sends "i" again.
                    header = DecodeHeader(buffer.ToLines());
                }

                if (header.valid)
                {
                    // A valid header ends detection. "s" is sent once, and everything after it is
                    // read as result blocks.
                    SetInfo("Downloading...");

                    detecting = false;
                    this.comPort.Write("s");

                    bool receiving = true;
                    int timeout = 0;
                    // This loop does not check userAbortRequest. It ends on the end-of-data block,
                    // or after more than 100 consecutive polls in which no bytes arrived, each
                    // poll lasting however long WaitForBytesRead waits.
                    while (receiving)
                    {
                        WaitForBytesRead();
                        if ((comPort.IsOpen) && (comPort.BytesToRead > 0))
                        {
                            // Any received buffer resets the idle count, so only consecutive empty
                            // polls lead to the timeout.
                            timeout = 0;
                            var buffer = ReadNextBytes();
                            // Two zero bytes alone end the download; this comes before CheckBlock,
                            // which would reject a 2-byte buffer. A buffer that is neither this
                            // nor a valid block matches no branch. It is dropped without sending
                            // "n", and polling carries on until more bytes arrive or the idle
                            // limit is reached.
                            if (buffer.bufSize == 2 && buffer.buffer[0] == 0 && buffer.buffer[1] == 0)
                            {
                                // End of Data
                                receiving = false;
                                break;
                            }
                            else if (CheckBlock(buffer))
                            {
                                M400MK2Result r = new M400MK2Result(buffer);
                                // Each accepted block becomes its own record. The model, firmware,
                                // serial and version strings from the single header are repeated
                                // into every record, so each row stands alone.
                                _csvData.NewRecord();

                                // Save Header items for each record
                                _csvData.SetValue("MODEL", header.model);
                                _csvData.SetValue("FVERSION", header.firmwareVersion);
                                _csvData.SetValue("SERIALNO", header.serial);
                                _csvData.SetValue("DVERSION", header.dbversion);
                                _csvData.SetValue("BVERSION", header.btversion);

                                // Save Result items
                                _csvData.SetValue("TESTNUMBER", r.testNumber);
                                _csvData.SetValue("TESTTYPE", r.testType);
                                _csvData.SetValue("TERMINALS", r.terminals);
                                // Each of the five slots is offered to SaveResultItem. Slots whose
                                // csvField stayed empty (zero unit bits, or a test type and slot
                                // pair with no mapping) write nothing, leaving that column
                                // untouched in this record.
                                SaveResultItem(r.result1);
                                SaveResultItem(r.result2);
                                SaveResultItem(r.result3);
                                SaveResultItem(r.result4);
                                SaveResultItem(r.result5);

                                // Only blocks that were stored are acknowledged with "n".
                                comPort.Write("n");
                                WaitForBytesRead();
                            }
                        }
                        else
                        {
                            timeout++;
                            // More than 100 empty polls sets _error to "Timeout". The break leaves
                            // the receive loop, and since detecting is already false, the method
                            // closes the data and returns the records collected so far.
                            if (timeout > 100)
                            {
                                _error = "Timeout";
                                SetInfo("");
                                break;
                            }
                        }
                    }
                }
            }
            _csvData.Close();
            return _csvData;
        }

        /// <summary>
        /// Writes the value only when the item resolved to a column. An empty csvField means the
        /// slot has nothing to export.
        /// </summary>
        private void SaveResultItem(M400MK2Result.M400MK2ResultItem resultItem)
        {
            if (resultItem.csvField.Length > 0)
            {
                _csvData.SetValue(resultItem.csvField, resultItem.resultValue);
            }
        }

        private M400MK2Header DecodeHeader(string[] header)
        {
            M400MK2Header retVal = new M400MK2Header();
            if (header.Length < 4) return retVal;
            retVal.DecodeModelVersion(header[0]);
            retVal.serial = header[1];
            retVal.dbversion = header[2];
            retVal.btversion = header[3];
            return retVal;
        }
    }

    public class M400MK2Header : InstrumentHeader
    {
        public string dbversion { get; set; }
        public string btversion { get; set; }
        public string defective_db { get; set; }
        public string defective_meas { get; set; }

        public M400MK2Header()
        {
        }
    }

    /// <summary>
    /// Splits a 25-byte result block. Bytes 0–1 hold the test number with the low byte first, byte
    /// 2 the test type, byte 3 the terminal bits, and bytes 4–23 five 4-byte value items in the
    /// order low, high, exponent, flags. Byte 24 only takes part in CheckBlock's sum.
    /// </summary>
    public class M400MK2Result
    {
        public string testNumber { get; set; }
        public string testType { get; set; }
        public string terminals { get; set; }

        public M400MK2ResultItem result1 { get; set; }
        public M400MK2ResultItem result2 { get; set; }
        public M400MK2ResultItem result3 { get; set; }
        public M400MK2ResultItem result4 { get; set; }
        public M400MK2ResultItem result5 { get; set; }

        public M400MK2Result(Buffer buffer)
        {
            // Little-endian: bytes 44 and 1 give 44 + 256 = 300.
            testNumber = $"{buffer.buffer[0] + 256 * buffer.buffer[1]}";
            // The raw type number is kept and passed to every item, because each item's unit and
            // column depend on the test type as well as its slot.
            int test = buffer.buffer[2];
            testType = DecodeTestType(test);
            terminals = DecodeTerminals(buffer.buffer[3]);
            // Slot numbers 1 to 5 follow byte order, and the slot decides which measurement an
            // item holds for the given test type.
            result1 = new M400MK2ResultItem(buffer.buffer[4], buffer.buffer[5], buffer.buffer[6], buffer.buffer[7], test, 1);
            result2 = new M400MK2ResultItem(buffer.buffer[8], buffer.buffer[9], buffer.buffer[10], buffer.buffer[11], test, 2);
            result3 = new M400MK2ResultItem(buffer.buffer[12], buffer.buffer[13], buffer.buffer[14], buffer.buffer[15], test, 3);
            result4 = new M400MK2ResultItem(buffer.buffer[16], buffer.buffer[17], buffer.buffer[18], buffer.buffer[19], test, 4);
            result5 = new M400MK2ResultItem(buffer.buffer[20], buffer.buffer[21], buffer.buffer[22], buffer.buffer[23], test, 5);
        }

        /// <summary>
        /// Turns the type number into display text only. Numbers outside the listed test types give
        /// "Invalid", while the items keep working from the raw number.
        /// </summary>
        private string DecodeTestType(int typeEnum)
        {
            string retVal = "";
            switch (typeEnum)
            {
                case (byte)M400MK2TestType.NONE:
                    retVal = "(None)"; break; // Returned if no measurement has been made/displayed
                case (byte)M400MK2TestType.TRMS_VOLTAGE:
                    retVal = "TRMS Voltage"; break;
                case (byte)M400MK2TestType.DC_VOLTAGE:
                    retVal = "DC Voltage"; break;
                case (byte)M400MK2TestType.AC_VOLTAGE:
                    retVal = "AC Voltage"; break;
                case (byte)M400MK2TestType.TRMS_CURRENT:
                    retVal = "TRMS Current"; break;
                case (byte)M400MK2TestType.DC_CURRENT:
                    retVal = "DC Current"; break;
                case (byte)M400MK2TestType.AC_CURRENT:
                    retVal = "AC Current"; break;
                case (byte)M400MK2TestType.DAR:
                    retVal = "DAR"; break;
                case (byte)M400MK2TestType.PI:
                    retVal = "PI"; break;
                case (byte)M400MK2TestType.TIMED_INSULATION:
                    retVal = "Timed Insulation"; break;
                case (byte)M400MK2TestType.INSULATION:
                    retVal = "Insulation"; break;
                case (byte)M400MK2TestType.RESISTANCE:
                    retVal = "Resistance"; break;
                case (byte)M400MK2TestType.RELATIVE_OHM:
                    retVal = "Relative Ohm"; break;
                case (byte)M400MK2TestType.CAPACITANCE:
                    retVal = "Capacitance"; break;
                case (byte)M400MK2TestType.STRESS_TEST:
                    retVal = "Stress Test"; break;
                case (byte)M400MK2TestType.SUPER_STRESS_TEST:
                    retVal = "Super Stress Test"; break;
                case (byte)M400MK2TestType.REN:
                    retVal = "REN"; break;
                case (byte)M400MK2TestType.RESERVED:
                    retVal = "(Reserved)"; break;
                default:
                    retVal = "Invalid"; break;
            }
            return retVal;
        }

        /// <summary>
        /// Each of bits 2, 1 and 0 names a terminal twice, first as T, R or G and again as A, B or
        /// E. For example, 0x06 gives "T-R / A-B" and 0x01 gives "G / E". A byte with none of these
        /// bits gives an empty string, because the second half is added only when the first is
        /// non-empty.
        /// </summary>
        private string DecodeTerminals(byte bufByte)
        {
            string retVal = "";
            // Bit 2 = TERM_T, Bit 1 = TERM_R
            if ((bufByte & 0x04) > 0) retVal += "T-";
            if ((bufByte & 0x02) > 0) retVal += "R-";
            if ((bufByte & 0x01) > 0) retVal += "G-";
            retVal = retVal.TrimEnd('-');
            if (retVal.Length > 0)
            {
                retVal += " / ";
                if ((bufByte & 0x04) > 0) retVal += "A-";
                if ((bufByte & 0x02) > 0) retVal += "B-";
                if ((bufByte & 0x01) > 0) retVal += "E-";
                retVal = retVal.TrimEnd('-');
            }
            return retVal;
        }

        /// <summary>
        /// One 4-byte value slot. After construction, csvField is the target column id or empty,
        /// and resultValue is text already rescaled into that column's unit, with any sign or bound
        /// prefix in front.
        /// </summary>
        public class M400MK2ResultItem
        {
            public string csvField { get; set; }
            public string resultUnit { get; set; }
            public string resultValue { get; set; }

            public M400MK2ResultItem(byte lowByte, byte highByte, byte exponentByte, byte flags, int testTypeEnum, int resultIndex)
            {
                csvField = "";
                // The mantissa is unsigned with the low byte first; the sign comes from the flags
                // byte instead. For example, bytes 210 and 4 give 210 + 1024 = 1234.
                int v = lowByte + 256 * highByte;
                resultValue = $"{v}";
                int ex = exponentByte;
                // The exponent byte is two's complement. For example, 0xFE becomes -((0xFE ^ 0xFF)
                // + 1) = -(1 + 1) = -2, while bytes below 0x80 are used as they are.
                if ((exponentByte & 0x80) > 0)
                {
                    ex = -((ex ^ 0xff) + 1);
                }
                // A negative exponent moves the decimal point left within the digit string: 1234
                // with -2 gives "12.34". A value of 5 with -3 is padded to "005" and split at
                // index 0, giving ".005" with no leading zero.
                if (ex < 0)
                {
                    // Add leading zeroes if negative exponent
                    while (resultValue.Length + 1 <= Math.Abs(ex))
                    {
                        resultValue = "0" + resultValue;
                    }
                    int i = resultValue.Length + ex;
                    resultValue = resultValue.Substring(0, i) + "." + resultValue.Substring(i);
                }
                // A positive exponent appends zeros instead, so 12 with exponent 2 becomes "1200".
                // The value stays an exact digit string with no floating-point rounding.
                while (ex > 0)
                {
                    resultValue += "0";
                    ex--;
                }
                // Prefixes are added in the order sign, then >, then <, so a value with all three
                // flags set reads "<>-12.34". ConvertUnit sets aside only the first prefix
                // character.
                if ((flags & 0x80) > 0) resultValue = "-" + resultValue;

                // At this point, we need to know the Meas Type and MetricsType and decode appropriately
                if ((flags & 0x40) > 0)
                    resultValue = ">" + resultValue;
                if ((flags & 0x20) > 0)
                    resultValue = "<" + resultValue;

                // The low three flag bits select the unit within the measurement type. Zero means
                // no reading, so the value is cleared and csvField stays empty.
                byte unitsValue = (byte)(flags & 0x07);

                if (unitsValue == 0)
                {
                    resultValue = ""; // Wipe out value
                }
                else
                {
                    // The unit is resolved before DetermineColumn runs, because the capacitance
                    // and REN branches there choose their columns from resultUnit.
                    var measType = DetermineMeasType(testTypeEnum, resultIndex);
                    resultUnit = DetermineResultUnit(measType, unitsValue);
                    // A measurement type of 0 is what DetermineMeasType returns for test type and
                    // slot pairs it does not map. It clears both the value and the unit and leaves
                    // csvField empty.
                    if (measType == 0)
                    {
                        resultValue = "";
                        resultUnit = "";
                        return;
                    }

                    csvField = DetermineColumn(testTypeEnum, resultIndex);
                }
            }

            /// <summary>
            /// Maps test type and slot number to a schema column id and to the unit that column
            /// uses, then calls ConvertUnit to rescale resultValue into that unit. A pair with no
            /// mapping gives an empty id. Because resultValue changes but resultUnit does not, this
            /// is meant to run once per item.
            /// </summary>
            public string DetermineColumn(int testTypeEnum, int resultIndex)
            {
                string retVal = "";
                string csvUnit = "";
                switch (testTypeEnum)
                {
                    case (byte)M400MK2TestType.TRMS_VOLTAGE:
                        {
                            // For TRMS and AC voltage, slot 2 carries the frequency reading, so
                            // those two tests share the FREQ column.
                            if (resultIndex == 1)
                            {
                                retVal = "TRMSVOLT";
                                csvUnit = "V";
                            }
                            if (resultIndex == 2)
                            {
                                retVal = "FREQ";
                                csvUnit = "Hz";
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.DC_VOLTAGE:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = "DCVOLT";
                                csvUnit = "V";
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.AC_VOLTAGE:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = "ACVOLT";
                                csvUnit = "V";
                            }
                            if (resultIndex == 2)
                            {
                                retVal = "FREQ";
                                csvUnit = "Hz";
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.TRMS_CURRENT:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = "TRMSI";
                                csvUnit = "mA";
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.DC_CURRENT:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = "DCI";
                                csvUnit = "mA";
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.AC_CURRENT:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = "ACI";
                                csvUnit = "mA";
                            }
                            break;
                        }
                    // DAR and PI share one layout and differ only in the column prefix. Slot 1 is
                    // the unitless ratio, slots 2 and 4 are resistances in MR, and slots 3 and 5
                    // are voltages in V, so PI slot 4 maps to PIR2.
                    case (byte)M400MK2TestType.DAR:
                    case (byte)M400MK2TestType.PI:
                        {
                            var columnPrefix = "";
                            if (testTypeEnum == (byte)M400MK2TestType.DAR) columnPrefix = "DAR";
                            if (testTypeEnum == (byte)M400MK2TestType.PI) columnPrefix = "PI";
                            if (resultIndex == 1)
                            {
                                retVal = columnPrefix;
                                csvUnit = "";
                            }
                            if (resultIndex == 2)
                            {
                                retVal = columnPrefix + "R1";
                                csvUnit = "MR";
                            }
                            if (resultIndex == 3)
                            {
                                retVal = columnPrefix + "V1";
                                csvUnit = "V";
                            }
                            if (resultIndex == 4)
                            {
                                retVal = columnPrefix + "R2";
                                csvUnit = "MR";
                            }
                            if (resultIndex == 5)
                            {
                                retVal = columnPrefix + "V2";
                                csvUnit = "V";
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.TIMED_INSULATION:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = "TIMEDINSR";
                                csvUnit = "MR";
                            }
                            if (resultIndex == 2)
                            {
                                retVal = "TIMEDINSLEAK";
                                csvUnit = "mA";
                            }
                            if (resultIndex == 3)
                            {
                                retVal = "TIMEDINSV";
                                csvUnit = "V";
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.INSULATION:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = "INS";
                                csvUnit = "MR";
                            }
                            if (resultIndex == 2)
                            {
                                retVal = "INSLEAK";
                                csvUnit = "mA";
                            }
                            if (resultIndex == 3)
                            {
                                retVal = "INSV";
                                csvUnit = "V";
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.RESISTANCE:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = "RES";
                                csvUnit = "R";
                            }
                            if (resultIndex == 2)
                            {
                                retVal = "RESSCC";
                                csvUnit = "mA";
                            }
                            if (resultIndex == 3)
                            {
                                retVal = "RESNULL";
                                csvUnit = "R";
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.RELATIVE_OHM:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = "REL1";
                                csvUnit = "R";
                            }
                            if (resultIndex == 2)
                            {
                                retVal = "REL2";
                                csvUnit = "R";
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.CAPACITANCE:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = "CAP";
                                csvUnit = "µF";
                            }
                            if (resultIndex == 2)
                            {
                                retVal = "CAPNULL";
                                csvUnit = "µF";
                            }
                            // Slots 3 and 4 go to the foot or the metre columns according to the
                            // unit read for that slot. For slots 1 and 2 the unit is a
                            // capacitance, so the else branch runs but sets nothing further.
                            if (resultUnit.EndsWith("ft"))
                            {
                                if (resultIndex == 3)
                                {
                                    retVal = "CAPFTDIST";
                                    csvUnit = "kft";
                                }
                                if (resultIndex == 4)
                                {
                                    retVal = "CAPFTCONST";
                                    csvUnit = "nF/kft";
                                }
                            }
                            else
                            {
                                if (resultIndex == 3)
                                {
                                    retVal = "CAPMDIST";
                                    csvUnit = "km";
                                }
                                if (resultIndex == 4)
                                {
                                    retVal = "CAPMCONST";
                                    csvUnit = "nF/km";
                                }
                            }
                            break;
                        }
                    // REN slot 1 can carry either of two units, and the unit alone picks RENRES or
                    // RENCAP. Since csvUnit then equals resultUnit, ConvertUnit leaves the value
                    // as it is.
                    case (byte)M400MK2TestType.REN:
                        {
                            if (resultUnit.Equals("MOhms"))
                            {
                                if (resultIndex == 1)
                                {
                                    retVal = "RENRES";
                                    csvUnit = "MOhms";
                                }
                            }
                            if (resultUnit.Equals("µF"))
                            {
                                if (resultIndex == 1)
                                {
                                    retVal = "RENCAP";
                                    csvUnit = "µF";
                                }
                            }
                            break;
                        }
                    default:
                        {
                            retVal = "";
                            break;
                        }
                }
                // ConvertUnit runs even when no column matched. Its result is then not exported,
                // because csvField stays empty.
                ConvertUnit(csvUnit);
                return retVal;
            }

            /// <summary>
            /// Rewrites resultValue from resultUnit into csvUnit. A single leading non-digit
            /// character, such as -, &gt; or &lt;, is set aside while KConvert rescales the number.
            /// For example, "&gt;1.5" in kR converted to MR gives "&gt;0.0015". Matching units
            /// leave the value untouched.
            /// </summary>
            private void ConvertUnit(string csvUnit)
            {
                // Extract any Mathematical symbols from resultValue, then convert to csvUnit and re-append to resultValue
                Regex re = new Regex(@"^[^\d.]");
                string prefix = "";
                string retVal = "";
                if (!(resultUnit.Equals(csvUnit)))
                {
                    // An empty value, as left by a zero unit field, is not converted at all.
                    if (resultValue.Length > 0)
                    {
                        if (re.IsMatch(resultValue))
                        {
                            prefix = resultValue.Substring(0, 1);
                            // TrimStart removes every leading copy of that character, not just
                            // one, before the rest is parsed.
                            resultValue = resultValue.TrimStart(prefix[0]);
                        }

                        // The outer case is the column's unit and the inner case is the unit read
                        // from the instrument. Each KConvert step is a factor of 1000, so R to MR
                        // uses -2 and 2500 R becomes 0.0025. A listed target unit with an unlisted
                        // source unit leaves retVal empty, so resultValue ends up as the prefix
                        // alone.
                        switch (csvUnit)
                        {
                            case "M":
                            case "MR":
                                switch (resultUnit)
                                {
                                    case "R":
                                        retVal = KConvert(-2); break;
                                    case "kR":
                                        retVal = KConvert(-1); break;
                                    case "G":
                                    case "GR":
                                        retVal = KConvert(1); break;
                                    default:
                                        break;
                                }
                                break;
                            case "R":
                                switch (resultUnit)
                                {
                                    case "k":
                                    case "kR":
                                        retVal = KConvert(1); break;
                                    case "M":
                                    case "MR":
                                        retVal = KConvert(2); break;
                                    case "G":
                                    case "GR":
                                        retVal = KConvert(3); break;
                                    default:
                                        break;
                                }
                                break;
                            case "kA":
                                switch (resultUnit)
                                {
                                    case "A":
                                        retVal = KConvert(-1); break;
                                }
                                break;
                            case "mA":
                                switch (resultUnit)
                                {
                                    case "A":
                                        retVal = KConvert(1); break;
                                    case "uA":
                                    case "µA":
                                        retVal = KConvert(-1); break;
                                    case "nA":
                                        retVal = KConvert(-2); break;
                                    default:
                                        break;
                                }
                                break;
                            case "ms":
                                switch (resultUnit)
                                {
                                    case "S":
                                        retVal = KConvert(1); break;
                                }
                                break;
                            case "u":
                            case "µ":
                                switch (resultUnit)
                                {
                                    case "u":
                                    case "µ":
                                        // Identity cases copy the value, because u and µ spellings
                                        // of one unit are different strings and would not pass the
                                        // equality check above.
                                        retVal = resultValue; break;
                                }
                                break;
                            case "uA":
                            case "µA":
                                switch (resultUnit)
                                {
                                    case "uA":
                                    case "µA":
                                        retVal = resultValue; break;
                                    case "A":
                                        retVal = KConvert(2); break;
                                }
                                break;
                            case "uF":
                            case "µF":
                                switch (resultUnit)
                                {
                                    case "uF":
                                    case "µF":
                                        retVal = resultValue; break;
                                    case "nF":
                                        retVal = KConvert(-1); break;
                                    case "mF":
                                        retVal = KConvert(1); break;
                                    default:
                                        break;
                                }
                                break;
                            case "V":
                                switch (resultUnit)
                                {
                                    case "mV":
                                        retVal = KConvert(-1); break;
                                    case "kV":
                                        retVal = KConvert(1); break;
                                    default:
                                        break;
                                }
                                break;
                            case "k":
                            case "kR":
                                switch (resultUnit)
                                {
                                    case "M":
                                    case "MR":
                                        retVal = KConvert(1); break;
                                    case "R":
                                        retVal = KConvert(-1); break;
                                    default:
                                        break;
                                }
                                break;
                            case "Hz":
                                switch (resultUnit)
                                {
                                    case "kHz":
                                        retVal = KConvert(1); break;
                                }
                                break;
                            case "pF":
                            case "pF/Feet":
                            case "pF/Metre":
                                switch (resultUnit)
                                {
                                    case "nF":
                                    case "nF/Metre":
                                    case "nF/Feet":
                                        retVal = KConvert(1); break;
                                }
                                break;
                            case "nF/kft":
                            case "nF/km":
                                switch (resultUnit)
                                {
                                    case "nF/m":
                                    case "nF/ft":
                                        retVal = KConvert(1); break;
                                }
                                break;
                            // Distances read in m or ft are divided by 1000 for the km or kft
                            // columns, so 2500 m becomes 2.5.
                            case "kft":
                            case "km":
                                switch (resultUnit)
                                {
                                    case "ft":
                                    case "m":
                                        retVal = KConvert(-1); break;
                                }
                                break;
                            // An unlisted column unit keeps the value as read and writes the unit
                            // pair to the console.
                            default:
                                Console.WriteLine("Unhandled conversion: from {0} to {1}", resultUnit, csvUnit);
                                retVal = resultValue;
                                break;
                        }
                        resultValue = prefix + retVal;
                    }
                }
            }

            /// <summary>
            /// Scales resultValue by 1000 to the power k: k = 1 turns 1.5 into 1500, and k = -1
            /// turns 1500 into 1.5. The result is returned as text, and text that double.TryParse
            /// cannot read, such as a value still carrying a second prefix character, is returned
            /// unchanged.
            /// </summary>
            private string KConvert(int k)
            {
                double d;
                if (double.TryParse(resultValue, out d))
                {
                    while (k > 0)
                    {
                        d = d * 1000;
                        k -= 1;
                    }
                    while (k < 0)
                    {
                        d = d / 1000;
                        k += 1;
                    }
                    return d.ToString();
                }
                return resultValue;
            }

            /// <summary>
            /// Turns the 3-bit unit code into a unit string for the measurement type. A code not
            /// listed under that type, or a type not listed here, gives an empty unit. Resistance
            /// uses R as the ohm symbol (kR, MR, GR), which is what ConvertUnit matches against.
            /// </summary>
            private string DetermineResultUnit(int measTypeEnum, byte unitsValue)
            {
                string retVal = "";
                switch (measTypeEnum)
                {
                    case (byte)M400MK2MeasTypes.RESISTANCE:
                        {
                            if (unitsValue == (byte)M400MK2ResistanceMetrics.OHM) retVal = "R";
                            if (unitsValue == (byte)M400MK2ResistanceMetrics.KILOHM) retVal = "kR";
                            if (unitsValue == (byte)M400MK2ResistanceMetrics.MEGOHM) retVal = "MR";
                            if (unitsValue == (byte)M400MK2ResistanceMetrics.GIGOHM) retVal = "GR";
                            break;
                        }
                    case (byte)M400MK2MeasTypes.VOLTAGE:
                        {
                            if (unitsValue == (byte)M400MK2VoltageMetrics.MILLIVOLTS) retVal = "mV";
                            if (unitsValue == (byte)M400MK2VoltageMetrics.VOLTS) retVal = "V";
                            if (unitsValue == (byte)M400MK2VoltageMetrics.KILOVOLTS) retVal = "kV";
                            break;
                        }
                    case (byte)M400MK2MeasTypes.CURRENT:
                        {
                            if (unitsValue == (byte)M400MK2CurrentMetrics.NANOAMP) retVal = "nA";
                            if (unitsValue == (byte)M400MK2CurrentMetrics.MICROAMP) retVal = "µA";
                            if (unitsValue == (byte)M400MK2CurrentMetrics.MILLIAMP) retVal = "mA";
                            if (unitsValue == (byte)M400MK2CurrentMetrics.AMP) retVal = "A";
                            break;
                        }
                    case (byte)M400MK2MeasTypes.CAPACITANCE:
                        {
                            if (unitsValue == (byte)M400MK2CapacitanceMetrics.NANOFARAD) retVal = "nF";
                            if (unitsValue == (byte)M400MK2CapacitanceMetrics.MICROFARAD) retVal = "µF";
                            break;
                        }
                    case (byte)M400MK2MeasTypes.FREQUENCY:
                        {
                            if (unitsValue == (byte)M400MK2FrequencyMetrics.HERTZ) retVal = "Hz";
                            if (unitsValue == (byte)M400MK2FrequencyMetrics.KILOHERTZ) retVal = "kHz";
                            break;
                        }
                    case (byte)M400MK2MeasTypes.DB:
                        {
                            // Any nonzero code gives dB for this type.
                            retVal = "dB";
                            break;
                        }
                    case (byte)M400MK2MeasTypes.DISTANCE:
                        {
                            if (unitsValue == (byte)M400MK2DistanceMetrics.METRE) retVal = "m";
                            if (unitsValue == (byte)M400MK2DistanceMetrics.FOOT) retVal = "ft";
                            if (unitsValue == (byte)M400MK2DistanceMetrics.KILOMETRE) retVal = "km";
                            if (unitsValue == (byte)M400MK2DistanceMetrics.KILOFOOT) retVal = "kft";
                            break;
                        }
                    case (byte)M400MK2MeasTypes.CAPACITANCE_PER_UNIT:
                        {
                            // Capacitance per length reuses the distance codes, so the code that
                            // means km for a distance gives nF/km here.
                            if (unitsValue == (byte)M400MK2DistanceMetrics.METRE) retVal = "nF/m";
                            if (unitsValue == (byte)M400MK2DistanceMetrics.FOOT) retVal = "nF/ft";
                            if (unitsValue == (byte)M400MK2DistanceMetrics.KILOMETRE) retVal = "nF/km";
                            if (unitsValue == (byte)M400MK2DistanceMetrics.KILOFOOT) retVal = "nF/kft";
                            break;
                        }
                    case (byte)M400MK2MeasTypes.REN:
                        {
                            if (unitsValue == (byte)M400MK2RENMetrics.RESISTANCE) retVal = "MOhms";
                            if (unitsValue == (byte)M400MK2RENMetrics.CAPACITANCE) retVal = "µF";
                            break;
                        }
                    case (byte)M400MK2MeasTypes.NONE:
                        {
                            retVal = "";
                            break;
                        }
                }
                return retVal;
            }

            /// <summary>
            /// Gives the measurement type of each slot for a test type. Slots a test does not use,
            /// and test types without a case, stay 0, which the constructor treats as no reading.
            /// </summary>
            private int DetermineMeasType(int testTypeEnum, int resultIndex)
            {
                int retVal = 0;

                switch (testTypeEnum)
                {
                    case (byte)M400MK2TestType.TRMS_VOLTAGE:
                    case (byte)M400MK2TestType.AC_VOLTAGE:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.VOLTAGE;
                            }
                            if (resultIndex == 2)
                            {
                                retVal = (byte)M400MK2MeasTypes.FREQUENCY;
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.DC_VOLTAGE:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.VOLTAGE;
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.TRMS_CURRENT:
                    case (byte)M400MK2TestType.AC_CURRENT:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.CURRENT;
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.DC_CURRENT:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.CURRENT;
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.DAR:
                    case (byte)M400MK2TestType.PI:
                        {
                            // Slot 1 of DAR and PI is the ratio itself and is typed NONE, which
                            // gets an empty unit string.
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.NONE;
                            }
                            if (resultIndex == 2)
                            {
                                retVal = (byte)M400MK2MeasTypes.RESISTANCE;
                            }
                            if (resultIndex == 3)
                            {
                                retVal = (byte)M400MK2MeasTypes.VOLTAGE;
                            }
                            if (resultIndex == 4)
                            {
                                retVal = (byte)M400MK2MeasTypes.RESISTANCE;
                            }
                            if (resultIndex == 5)
                            {
                                retVal = (byte)M400MK2MeasTypes.VOLTAGE;
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.TIMED_INSULATION:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.RESISTANCE;
                            }
                            if (resultIndex == 2)
                            {
                                retVal = (byte)M400MK2MeasTypes.CURRENT;
                            }
                            if (resultIndex == 3)
                            {
                                retVal = (byte)M400MK2MeasTypes.VOLTAGE;
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.INSULATION:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.RESISTANCE;
                            }
                            if (resultIndex == 2)
                            {
                                retVal = (byte)M400MK2MeasTypes.CURRENT;
                            }
                            if (resultIndex == 3)
                            {
                                retVal = (byte)M400MK2MeasTypes.VOLTAGE;
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.RESISTANCE:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.RESISTANCE;
                            }
                            if (resultIndex == 2)
                            {
                                retVal = (byte)M400MK2MeasTypes.CURRENT;
                            }
                            if (resultIndex == 3)
                            {
                                retVal = (byte)M400MK2MeasTypes.RESISTANCE;
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.RELATIVE_OHM:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.RESISTANCE;
                            }
                            if (resultIndex == 2)
                            {
                                retVal = (byte)M400MK2MeasTypes.RESISTANCE;
                            }
                            break;
                        }
                    // Slots 1 and 2 are both capacitances, slot 3 is the distance and slot 4 the
                    // capacitance per length, matching the columns DetermineColumn picks.
                    case (byte)M400MK2TestType.CAPACITANCE:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.CAPACITANCE;
                            }
                            if (resultIndex == 2)
                            {
                                retVal = (byte)M400MK2MeasTypes.CAPACITANCE;
                            }
                            if (resultIndex == 3)
                            {
                                retVal = (byte)M400MK2MeasTypes.DISTANCE;
                            }
                            if (resultIndex == 4)
                            {
                                retVal = (byte)M400MK2MeasTypes.CAPACITANCE_PER_UNIT;
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.STRESS_TEST:
                    // Stress tests give only a dB value in slot 1. DetermineColumn has no case for
                    // these test types, so the value gets no column and is not exported.
                    case (byte)M400MK2TestType.SUPER_STRESS_TEST:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.DB;
                            }
                            break;
                        }
                    case (byte)M400MK2TestType.REN:
                        {
                            if (resultIndex == 1)
                            {
                                retVal = (byte)M400MK2MeasTypes.REN;            // Can have multiple units
                            }
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
                return retVal;
            }
        }
    }

    /// <summary>
    /// Carries one message string to event handlers.
    /// </summary>
    public class DallenoEventArgs : EventArgs
    {
        public string msg { get; set; }

        public DallenoEventArgs(string msg)
        {
            this.msg = msg;
        }
    }

    /// <summary>
    /// Stores settings as string values under a fixed subkey of the current user's registry hive,
    /// using the static Microsoft.Win32.Registry helpers that take a full key path.
    /// </summary>
    public static class DallenoSettings
    {
        const string root = "HKEY_CURRENT_USER";
        const string subKey = "\\Software\\BrinoVia\\";

        public static string LoadSetting(string key)
        {
            var keyName = root + subKey;
            string retVal = "";
            // GetValue returns null when the key path does not exist and the supplied default ""
            // when only the value is missing, so a missing setting reads as an empty string either
            // way.
            if (Microsoft.Win32.Registry.GetValue(keyName, key, "") != null)
            {
                retVal = Microsoft.Win32.Registry.GetValue(keyName, key, "").ToString();
            }
            return retVal;
        }

        public static void SaveSetting(string key, string newValue)
        {
            var keyName = root + subKey;
            // SetValue creates the subkey if it is missing and stores newValue as a string value.
            Microsoft.Win32.Registry.SetValue(keyName, key, newValue);
        }
    }
}
