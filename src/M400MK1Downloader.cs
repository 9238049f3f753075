/*
 * Turns text rows read from a serial-connected instrument into CSV records, one per stored test
 * result. HandleCommsCSV gets the raw rows, reads the first two as a header (model and version,
 * then serial number), and hands every later row to M400MK1Result. M400MK1Result decodes the
 * comma-separated hex bytes into a test number, a range code, a flag and six floats. It then
 * dispatches on the range code to one formatting routine per measurement kind, which fills string
 * properties that are copied into the record beside the header values. The shared _csvData is
 * cleared at the start of each download and closed at the end. Within a result, the lastDP and
 * insulationDP fields carry decimal-place choices from one formatting call to the next, so the
 * order of those calls matters.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.IO;

namespace BrinoVia
{
    public class M400MK1Downloader : BaseDownloader
    {
        /// <summary>
        /// Registers every column the downloader can fill, each as a key, a caption and a unit
        /// string; the keys passed to SetValue in HandleCommsCSV must match these exactly.
        /// </summary>
        public M400MK1Downloader(System.IO.Ports.SerialPort comPort) : base(comPort)
        {
            this._csvData.AddSchemaField("TESTNUMBER", "Test Number", "");
            this._csvData.AddSchemaField("RANGE", "Range", "");
            this._csvData.AddSchemaField("TESTTYPE", "Test Type", "");
            this._csvData.AddSchemaField("TRMSVOLT", "TRMS Voltage component", "V");
            this._csvData.AddSchemaField("DCVOLT", "DC Voltage component", "V");
            this._csvData.AddSchemaField("FREQ", "Frequency", "Hz");
            this._csvData.AddSchemaField("ACDC", "AC/DC polarity", "");
            this._csvData.AddSchemaField("T1", "T1", "M Ohms");
            this._csvData.AddSchemaField("T1V", "T1 Voltage", "V");
            this._csvData.AddSchemaField("T1I", "T1 Current", "µA");
            this._csvData.AddSchemaField("T2", "T2", "M Ohms");
            this._csvData.AddSchemaField("T2V", "T2 Voltage", "V");
            this._csvData.AddSchemaField("T2I", "T2 Current", "µA");
            this._csvData.AddSchemaField("DAR", "Dielectric Absorption Ratio", "");
            this._csvData.AddSchemaField("PI", "Polarisation Index", "");
            this._csvData.AddSchemaField("CONTNULL", "Continuity Lead Null", "");
            this._csvData.AddSchemaField("CONT", "Continuity", "Ohms");
            this._csvData.AddSchemaField("CONTI", "Continuity Current", "mA");
            this._csvData.AddSchemaField("CONTK", "Continuity k", "k Ohms");
            this._csvData.AddSchemaField("CAP", "Capacitance", "µF");
            this._csvData.AddSchemaField("CAPCONST", "Cable Constant", "nF/km");
            this._csvData.AddSchemaField("CAPDISTIMP", "Distance", "k Ft");
            this._csvData.AddSchemaField("CAPDISTMET", "Distance", "km");
            this._csvData.AddSchemaField("MODEL", "", "");
            this._csvData.AddSchemaField("FVERSION", "Firmware Version", "");
            this._csvData.AddSchemaField("SERIALNO", "Serial Number", "");
        }

        /// <summary>
        /// Builds the CSV data for one download; records are added only when more than two rows
        /// arrive and the decoded header reports itself valid, otherwise the cleared, empty data is
        /// still closed and returned.
        /// </summary>
        protected override CSVData HandleCommsCSV()
        {
            M400MK1Header header = new M400MK1Header();

            // Clears records left from any earlier download, because _csvData is a field reused
            // across calls.
            this._csvData.ClearRecords();
            List<string> rawData = HandleCommsRaw();
            // Two rows are needed for the header, so at least one result row must follow before
            // anything is decoded.
            if (rawData.Count > 2)
            {
                //first 2 recs are headers
                header = DecodeHeader(rawData.ToArray());
                if (header.valid)
                {
                    // Countdown that skips the two header rows, since the foreach walks the whole
                    // list again from its start.
                    int currentRec = 2;
                    foreach (string row in rawData)
                    {
                        if (currentRec > 0)
                        {
                            //Header
                            currentRec--;
                        }
                        else
                        {
                            // Blank rows and a trailing row starting with "End" carry no result
                            // and are skipped.
                            if (row.Length > 0 && !row.StartsWith("End"))
                            {
                                //Result
                                M400MK1Result result = new M400MK1Result(row, header.model);
                                // Every property of the result is written, so columns for other
                                // test kinds receive whatever the result left unset.
                                this._csvData.NewRecord();
                                this._csvData.SetValue("TESTNUMBER", result.testNumber);
                                this._csvData.SetValue("RANGE", result.range);
                                this._csvData.SetValue("TESTTYPE", result.testType);

                                //Continuity Results
                                this._csvData.SetValue("CONTNULL", result.contNull);
                                this._csvData.SetValue("CONT", result.cont);
                                this._csvData.SetValue("CONTI", result.contI);
                                this._csvData.SetValue("CONTK", result.contK);

                                //Volt Results
                                this._csvData.SetValue("TRMSVOLT", result.TRMSVolt);
                                this._csvData.SetValue("DCVOLT", result.DCVolt);
                                this._csvData.SetValue("FREQ", result.freq);
                                this._csvData.SetValue("ACDC", result.ACDC);

                                //Capacitance Results
                                this._csvData.SetValue("CAP", result.cap);
                                this._csvData.SetValue("CAPCONST", result.capConst);
                                this._csvData.SetValue("CAPDISTMET", result.capDistMet);
                                this._csvData.SetValue("CAPDISTIMP", result.capDistImp);

                                //Insulation Results
                                this._csvData.SetValue("T1", result.t1);
                                this._csvData.SetValue("T1V", result.t1V);
                                this._csvData.SetValue("T1I", result.t1I);

                                this._csvData.SetValue("T2", result.t2);
                                this._csvData.SetValue("T2V", result.t2V);
                                this._csvData.SetValue("T2I", result.t2I);

                                this._csvData.SetValue("PI", result.pi);
                                this._csvData.SetValue("DAR", result.dar);

                                // The header values are repeated on every record, so each row
                                // stands alone.
                                this._csvData.SetValue("MODEL", header.model);
                                this._csvData.SetValue("FVERSION", header.firmwareVersion);
                                this._csvData.SetValue("SERIALNO", header.serial);
                            }
                        }
                    }
                }
            }

            // Close runs on every path, including when no record was added.
            this._csvData.Close();
            return this._csvData;
        }
        /// <summary>
        /// Reads a text file into a list of its non-empty lines, in file order; the reader is
        /// disposed even if reading throws.
        /// </summary>
        private List<string> GetFileRaw(string filename)
        {
            List<string> rawData = new List<string>();
            using (StreamReader sr = new StreamReader(filename))
            {
                while (!sr.EndOfStream)
                {
                    string row = sr.ReadLine();
                    if (row.Length > 0)
                    {
                        rawData.Add(row);
                    }
                }
            }
            return rawData;
        }

        //M400MK1
        private M400MK1Header DecodeHeader(string[] rawData)
        {
            M400MK1Header header = new M400MK1Header();
            header.DecodeModelVersion(rawData[0]);
            header.serial = rawData[1];
            return header;
        }
        /// <summary>
        /// Adds nothing to InstrumentHeader; it only gives this downloader its own header type.
        /// </summary>
        public class M400MK1Header : InstrumentHeader
        {
            public M400MK1Header() : base()
            {

            }
        }

        //M400MK1
        public class M400MK1Result
        {
            /// <summary>
            /// Upper-cased copy of the header model, compared against a model string in ProcessCap.
            /// </summary>
            private string _model;
            /// <summary>
            /// Decimal places chosen by the latest FormatRange call; FormatVoltage reads it so the
            /// DC reading matches the resolution of the TRMS reading formatted just before.
            /// </summary>
            private int lastDP;
            /// <summary>
            /// Decimal places chosen by FormatInsulation or FormatCurrent and used for their final
            /// rounding; it keeps its value between calls when a parse fails.
            /// </summary>
            private int insulationDP;

            public string testNumber { get; set; }
            public string range { get; set; }
            public string testType { get; set; }
            public string contNull { get; set; }
            public string cont { get; set; }
            public string contI { get; set; }
            public string contK { get; set; }
            public string TRMSVolt { get; set; }
            public string DCVolt { get; set; }
            public string freq { get; set; }
            public string ACDC { get; set; }
            public string cap { get; set; }
            public string capConst { get; set; }
            public string capDistMet { get; set; }
            public string capDistImp { get; set; }
            public string t1 { get; set; }
            public string t1V { get; set; }
            public string t1I { get; set; }
            public string t2 { get; set; }
            public string t2V { get; set; }
            public string t2I { get; set; }
            public string pi { get; set; }
            public string dar { get; set; }

            /// <summary>
            /// Field layout: 0 and 1 are the test number bytes, 2 the range code, 3 the flag, and 4
            /// to 27 six floats of four hex bytes each, so 28 fields are the minimum.
            /// </summary>
            public M400MK1Result(string rawLine, string model)
            {
                // Upper-casing makes the model comparison in ProcessCap ignore case.
                this._model = model.ToUpper();
                bool overrange = false;
                string[] values = rawLine.Split(',');
                if (values.Length > 27)
                {
                    testNumber = this.DecodeShort(values[0], values[1]);
                    int rng = this.DecodeHexValue(values[2]);
                    // The top bit of the range byte marks an over-range reading; for example 0x8B
                    // (139) becomes range 11 with overrange set.
                    if (rng >= 128)
                    {
                        rng -= 128;
                        overrange = true;
                    }
                    int flag = this.DecodeHexValue(values[3]);
                    // Which slots mean what depends on the range code; each Process method reads
                    // its own subset.
                    float[] floats = new float[6];
                    floats[0] = this.DecodeFloat(values[4], values[5], values[6], values[7]);
                    floats[1] = this.DecodeFloat(values[8], values[9], values[10], values[11]);
                    floats[2] = this.DecodeFloat(values[12], values[13], values[14], values[15]);
                    floats[3] = this.DecodeFloat(values[16], values[17], values[18], values[19]);
                    floats[4] = this.DecodeFloat(values[20], values[21], values[22], values[23]);
                    floats[5] = this.DecodeFloat(values[24], values[25], values[26], values[27]);

                    // Runs only for rows long enough to decode, so shorter rows produce an empty
                    // result.
                    ProcessData(rng, overrange, flag, floats);
                }
            }
            /// <summary>
            /// Selects the formatting routine by range code; codes not listed leave every property
            /// unset, and the five insulation codes first set range to the text that ProcessIns and
            /// FormatInsulation switch on.
            /// </summary>
            private void ProcessData(int range, bool overRange, int flag, float[] floats)
            {
                switch (range)
                {
                    case 3:
                        //Ohm
                        this.ProcessOhm(overRange, flag, floats);
                        break;
                    case 4:
                        //kOhm
                        this.ProcessKOhm(overRange, flag, floats);
                        break;
                    case 5:
                        //Voltage
                        this.ProcessVoltage(overRange, flag, floats);
                        break;
                    case 6:
                        //Capacitance
                        this.ProcessCap(overRange, flag, floats);
                        break;
                    case 11:
                        //MOhm, 1kV
                        this.range = "MOhm, 1kV";
                        this.ProcessIns(overRange, flag, floats);
                        break;
                    case 12:
                        //MOhm, 500V
                        this.range = "MOhm, 500V";
                        this.ProcessIns(overRange, flag, floats);
                        break;
                    case 13:
                        //MOhm, 250V
                        this.range = "MOhm, 250V";
                        this.ProcessIns(overRange, flag, floats);
                        break;
                    case 14:
                        //MOhm, 100V
                        this.range = "MOhm, 100V";
                        this.ProcessIns(overRange, flag, floats);
                        break;
                    case 15:
                        //MOhm, 50V
                        this.range = "MOhm, 50V";
                        this.ProcessIns(overRange, flag, floats);
                        break;
                }
            }
            /// <summary>
            /// Formats insulation results: a single reading for test type "INS", or two timed
            /// readings for the others, plus a ratio for PI and DAR tests.
            /// </summary>
            private void ProcessIns(bool overRange, int flag, float[] floats)
            {
                // Decimal places for the test voltage: one on the two lowest voltage ranges, none
                // otherwise.
                int dp = 0;

                switch (range)
                {
                    case "MOhm, 100V":
                    case "MOhm, 50V":
                        dp = 1;
                        break;
                }

                this.testType = "";
                // Any flag other than 1 to 4 leaves testType empty, which follows the two-reading
                // branch below without producing a ratio.
                switch (flag)
                {
                    case 1:
                        this.testType = "PI";
                        break;
                    case 2:
                        this.testType = "Dar";
                        break;
                    case 3:
                        this.testType = "T";
                        break;
                    case 4:
                        this.testType = "INS";
                        break;
                }

                // A negative first reading leaves every insulation property unset.
                if (floats[0] >= 0)
                {
                    if (this.testType.Equals("INS"))
                    {
                        // Single test: slots 0, 1 and 2 are resistance, voltage and current;
                        // resistance is scaled from ohms to megohms and current from amps to
                        // microamps.
                        this.t1 = this.FormatInsulation(this.ConvertUnit(floats[0], "R", "M"));
                        // With a cutoff and over-range of 9999 the voltage keeps dp places unless
                        // it exceeds 9999, which gives ">9999".
                        this.t1V = this.FormatRange(this.ConvertUnit(floats[1], "V", "V"), 9999, dp, dp, 9999, 0);
                        this.t1I = this.FormatCurrent(this.ConvertUnit(floats[2], "A", "uA"));
                    }
                    else
                    {
                        // Two-reading tests: slots 0, 1 and 4 describe the first reading and slots
                        // 2, 3 and 5 the second.
                        this.t1 = this.FormatInsulation(ConvertUnit(floats[0], "R", "M"));
                        this.t1V = this.FormatRange(ConvertUnit(floats[1], "V", "V"), 9999, dp, dp, 9999, 0);
                        this.t1I = this.FormatCurrent(ConvertUnit(floats[4], "A", "uA"));

                        this.t2 = this.FormatInsulation(ConvertUnit(floats[2], "R", "M"));
                        this.t2V = this.FormatRange(ConvertUnit(floats[3], "V", "V"), 9999, dp, dp, 9999, 0);
                        this.t2I = this.FormatCurrent(ConvertUnit(floats[5], "A", "uA"));
                        if (this.testType.Equals("PI"))
                        {
                            if (overRange)
                            {
                                this.pi = "---";
                            }
                            else
                            {
                                // PI and DAR are the second reading divided by the first, on the
                                // raw ohm values; for example 500 over 200 gives "2.5".
                                this.pi = this.FormatPIDAR(floats[2], floats[0]);
                            }
                        }
                        else if (this.testType.Equals("Dar"))
                        {
                            if (overRange)
                            {
                                this.dar = "---";
                            }
                            else
                            {
                                this.dar = this.FormatPIDAR(floats[2], floats[0]);
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Rounds a ratio to three significant-looking places: two decimals below 10, one below
            /// 100, none above; a zero divisor gives an empty string.
            /// </summary>
            private string FormatPIDAR(float value1, float value2)
            {
                var ratio = .0;
                if (value2 == 0) return "";
                var val = value1 / value2;

                if (val < 10)
                {
                    ratio = Math.Round(val, 2);
                }
                else if (val < 100)
                {
                    ratio = Math.Round(val, 1);
                }
                else
                {
                    ratio = Math.Round(val, 0);
                }
                // For DAR tests only, a ratio that rounds below 0.01 is shown as "<0.01" rather
                // than 0.
                if(this.testType.Equals("Dar") && (ratio < 0.01))
                {
                    return "<0.01";
                }
                return ratio.ToString();
            }
            /// <summary>
            /// Rounds a current in microamps to the nearest point of a display grid that steps by
            /// 0.01 up to 10, by 0.1 up to 100 and by 1 up to about 2000, and keeps the decimal
            /// places of the chosen point.
            /// </summary>
            private string FormatCurrent(string strValue)
            {
                double iTest = 0;
                double iLower, higherDiff;
                double last = 9999999;
                int lowerDP = -1, higherDP = -1;

                int DP = 0;
                double result = 0;
                double candidate = -1;

                // Text that does not parse skips the search, so the result is 0 rounded with
                // whatever insulationDP already holds.
                if (double.TryParse(strValue, out candidate))
                {
                    // Anything under 0.005 would round to zero on the finest grid step, so it is
                    // reported as "<0.01".
                    if (candidate < 0.005)
                    {
                        return "<0.01";
                    }
                    else
                    {
                        iTest = 0.01;
                        iLower = iTest;
                        last = iTest;

                        // Walks the grid upward: iLower tracks the highest point not above the
                        // reading, and the loop stops at the first point at or above it, or when
                        // the grid passes 1999.
                        do
                        {
                            DP = 0;
                            if (iTest <= 9.99)
                            {
                                iTest += 0.01;
                                DP = 2;
                            }
                            else if (iTest <= 99.9)
                            {
                                iTest += 0.1;
                                DP = 1;
                            }
                            else if (iTest <= 1999)
                            {
                                iTest += 1;
                                DP = 0;
                            }
                            else
                            {
                                break;
                            }
                            if (iTest <= candidate)
                            {
                                iLower = iTest;
                                lowerDP = DP;
                            }

                        }
                        while (candidate > iTest);

                        // last is the grid point where the walk stopped and higherDP its decimal
                        // places; the next lines choose between it and iLower.
                        last = iTest;
                        higherDP = DP;
                    }
                    // Differences are rounded to five places so accumulated floating-point error
                    // in the grid does not decide the choice; a tie goes to the higher point. For
                    // example 12.34 lies between 12.3 and 12.4 on the 0.1 grid, and 12.3 is
                    // nearer, giving "12.3".
                    double lowerDiff = Math.Round(Math.Abs(iLower - candidate), 5);
                    higherDiff = Math.Round(Math.Abs(last - candidate), 5);
                    if (lowerDiff > higherDiff)
                    {
                        result = last;
                        this.insulationDP = higherDP;
                    }
                    else if (higherDiff > lowerDiff)
                    {
                        result = iLower;
                        this.insulationDP = lowerDP;
                    }
                    else
                    {
                        result = last;
                        this.insulationDP = higherDP;
                    }
                }
                // lowerDP stays -1 when no grid step was at or below the reading; for example
                // 0.012 picks the starting 0.01, and the places fall back to the last step's DP of
                // 2.
                if (this.insulationDP < 0)
                {
                    if (DP > 0)
                    {
                        this.insulationDP = (DP);
                    }
                    else
                    {
                        this.insulationDP = 0;
                    }
                }

                return (Math.Round(result, this.insulationDP).ToString());
            }

            /// <summary>
            /// Rounds a resistance in megohms to the nearest point of a coarsening display grid,
            /// returning "&gt;limit" above the range's limit and "&lt;0" for negative readings.
            /// </summary>
            private string FormatInsulation(string strValue)
            {
                double testVal, insLower, higherDiff;
                double last = 9999999;
                int lowerDP = -1, higherDP = -1;
                int DP = 0;
                double result = 0;
                double candidate = -1;

                if (double.TryParse(strValue, out candidate))
                {
                    // insulationDP is reset on these early returns so a stale value is not left
                    // for later calls.
                    if (candidate < 0)
                    {
                        this.insulationDP = 0;
                        return ("<0");
                    }

                    //Get limits
                    switch (this.range)
                    {
                        case "MOhm, 50V":
                            last = 10000;
                            break;
                        case "MOhm, 100V":
                            last = 20000;
                            break;
                        case "MOhm, 250V":
                            last = 50000;
                            break;
                        case "MOhm, 500V":
                            last = 100000;
                            break;
                        case "MOhm, 1kV":
                            last = 200000;
                            break;
                    }

                    // For example 150000 on the 500V range returns ">100000" without searching the
                    // grid.
                    if (candidate > last)
                    {
                        this.insulationDP = 0;
                        return (">" + last);
                    }

                    last = 0.01;
                    // Readings from 9.99 upward start the walk at 9.9 instead of stepping through
                    // the whole 0.01 grid.
                    if (candidate < 9.99)
                        last = 0.01;
                    else last = 9.9;

                    if (last < 0.01)
                        last = 0.01;

                    insLower = last;
                    testVal = insLower;
                    last = insLower;
                    // Set when the walk runs past the grid's last point, so last is not moved onto
                    // a value outside the grid.
                    bool capped = false;
                    // Grid: 0.01 steps to 10, 0.1 steps to 100, 1 to 1000, 10 to 4000, then 4050,
                    // 50 steps to 5000, then 5100, 100 steps to 10000, then 10500, 500 steps to
                    // 20000, 1000 steps to 30000, then 35000, 5000 steps to 50000, then 60000,
                    // 10000 steps to 100000, then 120000, 150000 and 200000.
                    do
                    {
                        // DP is reset each pass, so every band above 100 uses no decimal places.
                        DP = 0;
                        if (testVal <= 9.99)
                        {
                            testVal += 0.01;
                            DP = 2;
                        }
                        else if (testVal <= 99.9)
                        {
                            testVal += 0.1;
                            DP = 1;
                        }
                        else if (testVal <= 999)
                        {
                            // For example a reading of 250.4 is passed by steps of one, landing
                            // between 250 and 251; 250 is nearer, giving "250".
                            testVal += 1;
                        }
                        else if (testVal <= 4000)
                        {
                            testVal += 10;
                            if (testVal > 4000)
                            {
                                // Each jump here and below puts an uneven point at the edge of a
                                // band before the next, coarser step size takes over.
                                testVal = 4050;
                            }
                        }
                        else if (testVal <= 5000)
                        {
                            testVal += 50;
                            if (testVal > 5000)
                            {
                                testVal = 5100;
                            }
                        }
                        else if (testVal <= 10000)
                        {
                            testVal += 100;
                            if (testVal > 10000)
                            {
                                testVal = 10500;
                            }
                        }
                        else if (testVal <= 19500)
                        {
                            testVal += 500;
                        }
                        else if (testVal <= 30000)
                        {
                            testVal += 1000;
                            if (testVal > 30000)
                            {
                                testVal = 35000;
                            }
                        }
                        else if (testVal <= 50000)
                        {
                            testVal += 5000;
                            if (testVal > 50000)
                            {
                                testVal = 60000;
                            }
                        }
                        else if (testVal <= 100000)
                        {
                            testVal += 10000;
                            if (testVal > 100000)
                            {
                                testVal = 120000;
                            }
                        }
                        else if (testVal == 120000)
                        {
                            testVal = 150000;
                        }
                        else if (testVal == 150000)
                        {
                            testVal = 200000;
                        }
                        else
                        {
                            capped = true;
                            break;
                        }
                        // insLower always holds the highest grid point not above the reading, with
                        // its decimal places.
                        if (testVal <= candidate)
                        {
                            insLower = testVal;
                            lowerDP = DP;
                        }

                    }
                    while (candidate > testVal);

                    if (!capped)
                    {
                        last = testVal;
                        higherDP = DP;
                    }

                    // As in FormatCurrent, differences are rounded to five places and a tie picks
                    // the higher point.
                    double lowerDiff = Math.Round(Math.Abs(insLower - candidate), 5);
                    higherDiff = Math.Round(Math.Abs(last - candidate), 5);
                    if (lowerDiff > higherDiff)
                    {
                        result = last;
                        this.insulationDP = higherDP;
                    }
                    else if (higherDiff > lowerDiff)
                    {
                        result = insLower;
                        this.insulationDP = lowerDP;
                    }
                    else
                    {
                        result = last;
                        this.insulationDP = higherDP;
                    }
                }
                // When no grid point was at or below the reading, the places fall back to those of
                // the last step taken.
                if (this.insulationDP < 0)
                {
                    if (DP > 0)
                    {
                        this.insulationDP = (DP);
                    }
                    else
                    {
                        this.insulationDP = 0;
                    }
                }
                return (Math.Round(result, this.insulationDP)).ToString();
            }
            /// <summary>
            /// Formats a capacitance reading; for one model it also fills cable constant and
            /// distance in metric and imperial form.
            /// </summary>
            private void ProcessCap(bool overRange, int flag, float[] floats)
            {
                this.range = "µF";
                this.testType = "";

                // Slot 0 is scaled by 1,000,000 (KConvert with k of 2) before formatting.
                this.cap = this.FormatCapacitance(this.ConvertUnit(floats[0], "mF", "uF"));

                switch (this._model)
                {
                    case "MIT485":
                        this.capConst = floats[2].ToString();
                        // A zero cable constant means slot 1 already holds a distance, written to
                        // the metric column when the flag is 0 and to the imperial column
                        // otherwise.
                        if (floats[2] == 0)
                        {
                            switch (flag)
                            {
                                case 0:
                                    this.capDistMet = this.FormatDistance(floats[1]);
                                    break;
                                default:
                                    this.capDistImp = this.FormatDistance(floats[1]);
                                    break;
                            }
                        }
                        else
                        {
                            // Otherwise both distances are derived from the formatted capacitance
                            // and the constant in slot 2.
                            this.capDistMet = this.CalcDistance(this.cap, floats[2], true);
                            this.capDistImp = this.CalcDistance(this.cap, floats[2], false);
                        }
                        break;
                }
            }
            /// <summary>
            /// Shows four decimals below 0.09995, three below 0.9995, two below 9.995, and
            /// "&gt;9.99" above; text that does not parse gives an empty string.
            /// </summary>
            private string FormatCapacitance(string strValue)
            {
                double result = -1;

                if (double.TryParse(strValue, out result))
                {
                    if (result < 0.09995)
                    {
                        return Math.Round(result, 4).ToString();
                    }
                    else if (result < 0.9995)
                    {
                        return Math.Round(result, 3).ToString();
                    }
                    else if (result < 9.995)
                    {
                        return Math.Round(result, 2).ToString();
                    }
                    else if (result > 9.995)
                    {
                        return ">9.99";
                    }
                }
                return "";
            }
            /// <summary>
            /// Shows two decimals below 9.995, one below 99.95, none below 999.5, and an empty
            /// string from 999.5 upward.
            /// </summary>
            private string FormatDistance(float value)
            {
                if (value < 9.995)
                {
                    return Math.Round(value, 2).ToString();
                }
                else if (value < 99.95)
                {
                    return Math.Round(value, 1).ToString();
                }
                else if (value < 999.5)
                {
                    return Math.Round(value, 0).ToString();
                }
                return "";
            }
            /// <summary>
            /// Distance is capacitance times 1000 divided by the cable constant, giving kilometres,
            /// or thousands of feet after multiplying by 3.2808...; for example "1.5" with constant
            /// 50 gives 30, or 98.4 in imperial form.
            /// </summary>
            private string CalcDistance(string strValue, float constant, bool metric)
            {
                // Distance at the 9.995 capacitance limit, shown when the capacitance text is not
                // a number, such as ">9.99"; with constant 50 it is 199.9, shown as ">200".
                double constMin = 9995f / constant;
                if (!metric)
                {
                    constMin = constMin * 3.280839895013124;
                }

                double result;
                if (double.TryParse(strValue, out result))
                {
                    double distanceMetric = (result * 1000 / constant);
                    if (!metric)
                    {
                        distanceMetric = distanceMetric * 3.280839895013124;
                    }
                    if (result < 9.995)
                    {
                        return FormatDistance((float)distanceMetric);
                    }
                }
                return String.Format(">{0}", FormatDistance((float)constMin));
            }
            /// <summary>
            /// Formats voltage readings: slot 0 TRMS, slot 1 DC, slot 2 frequency and slot 3 an
            /// AC/DC code.
            /// </summary>
            private void ProcessVoltage(bool overRange, int flag, float[] floats)
            {
                this.range = "V";
                switch (flag)
                {
                    case 0:
                        this.testType = "DC"; //DC
                        break;
                    case 1:
                        this.testType = "Trms"; //TRMS
                        break;
                }

                // TRMS must be formatted first, because it sets lastDP and the DC reading is then
                // rounded to the same places.
                this.TRMSVolt = FormatVoltage(floats[0], false);
                this.DCVolt = FormatVoltage(floats[1], true);

                // Frequencies of 2 Hz or less are shown as "0"; above that, one decimal up to
                // 99.9, none above, ">450" over 450 and "<15" under 15; for example 50.04 gives
                // "50.0".
                if (floats[2] <= 2)
                    this.freq = "0";
                else
                    this.freq = FormatRange(ConvertUnit(floats[2], "Hz", "Hz"), 99.9, 1, 0, 450, 15);


                // Codes 0 and 1 both leave the column empty, 2 marks AC, and any other value gives
                // "Err".
                switch ((int)floats[3])
                {
                    case 0:
                        this.ACDC = ""; //DC
                        break;
                    case 1:
                        this.ACDC = ""; //DC
                        break;
                    case 2:
                        this.ACDC = "AC"; //AC
                        break;
                    default:
                        this.ACDC = "Err";
                        break;
                }
            }
            /// <summary>
            /// With forceLastRes true the value is rounded to lastDP and capped at "&gt;600"; false
            /// or null picks places from the magnitude.
            /// </summary>
            private string FormatVoltage(float value, bool? forceLastRes)
            {
                string retVal = "";

                if (forceLastRes.HasValue)
                {
                    if (forceLastRes.GetValueOrDefault())
                    {
                        // For example TRMS 12.345 sets lastDP to 1, so DC 5.678 becomes 5.7.
                        var rVal = Math.Round(value, this.lastDP);
                        if (Math.Abs(rVal) > 600)
                            return ">600";
                        return rVal.ToString();
                    }
                }

                // Below about 1 V: four decimals up to 0.09999, three above it.
                if (Math.Round(Math.Abs(value), 4) <= 0.9994)
                {
                    retVal = FormatRange(value.ToString(), 0.09999d, 4, 3);
                }
                else if (Math.Round(Math.Abs(value), 2) <= 99.94)
                {
                    retVal = FormatRange(value.ToString(), 9.99, 2, 1);
                }
                else
                {
                    // 100 V and above: no decimals, and anything over 600 gives ">600".
                    retVal = FormatRange(value.ToString(), 600, 0, 0, 600);
                }
                return retVal;
            }
            /// <summary>
            /// Scales slot 0 from ohms to kilohms and shows two decimals; for example 2500 gives
            /// "2.5", and anything over 1000 gives "&gt;1000".
            /// </summary>
            private void ProcessKOhm(bool overRange, int flag, float[] floats)
            {
                this.range = "kOhm";
                this.testType = "";
                this.contK = this.FormatRange(this.ConvertUnit(floats[0], "R", "k"), 1000, 2, 2, 1000);
            }
            /// <summary>
            /// Formats continuity: flag 1 marks that the lead null was applied, slot 0 is
            /// resistance in ohms and slot 1 current in milliamps.
            /// </summary>
            private void ProcessOhm(bool overRange, int flag, float[] floats)
            {
                this.range = "Ohm";
                this.testType = "";


                if (flag == 1)
                {
                    contNull = "True";
                }
                else
                {
                    contNull = "False";
                }
                // Two decimals up to 9.99 and one above, ">100" over 100, "<0.01" under 0.01; for
                // example 0.005 gives "<0.01".
                this.cont = FormatRange(ConvertUnit(floats[0], "R", "R"), 9.99, 2, 1, 100, 0.01);

                // Source and target units match, so the current is passed through as the float's
                // plain text.
                this.contI = ConvertUnit(floats[1], "mA", "mA");
            }
            /// <summary>
            /// Rounds to dp1 places when the magnitude is at most cutoff and dp2 above it, then
            /// applies optional over and under limits to the signed value; unparsable text gives an
            /// empty string.
            /// </summary>
            private string FormatRange(string resultValue, double cutoff, int dp1, int dp2, double? overRange = null, double? underRange = null)
            {
                double val = 0;
                string val2 = "";
                if (double.TryParse(resultValue, out val))
                {
                    if (Math.Abs(val) > cutoff)
                    {
                        val2 = Math.Round(val, dp2).ToString();
                        // lastDP is stored before the limit checks, so even a ">" or "<" result
                        // updates it.
                        this.lastDP = dp2;
                    }
                    else
                    {
                        val2 = Math.Round(val, dp1).ToString();
                        this.lastDP = dp1;
                    }

                    if (overRange.HasValue)
                        if (val > overRange.Value)
                            return (">" + overRange);
                    if (underRange.HasValue)
                        if (val < underRange.Value)
                            return ("<" + underRange);
                }
                return val2;
            }
            /// <summary>
            /// Scales a reading between units by powers of 1000 through KConvert; identical units
            /// return the float's text, a target not listed is logged and passed through, and a
            /// source not listed under a known target gives an empty string.
            /// </summary>
            private string ConvertUnit(float value, string resultUnit, string csvUnit)
            {
                string retUnit = "";
                string retVal = "";
                string resultValue = value.ToString();
                if (!resultUnit.Equals(csvUnit) && resultValue.Length > 0)
                {
                    switch (csvUnit)
                    {
                        case "M":
                        case "MR":
                            //M
                            switch (resultUnit)
                            {
                                case "R":
                                    // Ohms to megohms divides by 1000 twice.
                                    retVal = KConvert(resultValue, -2);
                                    break;
                                case "kR":
                                    retVal = KConvert(resultValue, -1);
                                    break;
                                case "G":
                                case "GR":
                                    retVal = KConvert(resultValue, 1);
                                    break;
                            }
                            break;
                        case "R":
                            switch (resultUnit)
                            {
                                case "k":
                                case "kR":
                                    retVal = KConvert(resultValue, 1);
                                    break;
                                case "M":
                                case "MR":
                                    retVal = KConvert(resultValue, 2);
                                    break;
                                case "G":
                                case "GR":
                                    retVal = KConvert(resultValue, 3);
                                    break;
                            }
                            break;
                        case "kA":
                            switch (resultUnit)
                            {
                                case "A":
                                    retVal = KConvert(resultValue, -1);
                                    break;
                            }
                            break;
                        case "mA":
                            switch (resultUnit)
                            {
                                case "A":
                                    retVal = KConvert(resultValue, 1);
                                    break;
                                case "uA":
                                case "µA":
                                    retVal = KConvert(resultValue, -1);
                                    break;
                                case "nA":
                                    retVal = KConvert(resultValue, -2);
                                    break;
                            }
                            break;
                        case "ms":
                            switch (resultUnit)
                            {
                                case "S":
                                    retVal = KConvert(resultValue, 1);
                                    break;
                            }
                            break;
                        case "u":
                        case "µ":
                            switch (resultUnit)
                            {
                                case "u":
                                case "µ":
                                    retVal = resultValue;
                                    break;
                            }
                            break;
                        case "uA":
                        case "µA":
                            switch (resultUnit)
                            {
                                case "uA":
                                case "µA":
                                    retVal = resultValue;
                                    break;
                                case "A":
                                    // Amps to microamps multiplies by 1000 twice; for example
                                    // 0.0000012 becomes 1.2.
                                    retVal = KConvert(resultValue, 2);
                                    break;
                            }
                            break;
                        case "uF":
                        case "µF":
                            switch (resultUnit)
                            {
                                case "uF":
                                case "µF":
                                    retVal = resultValue;
                                    break;
                                case "nF":
                                    retVal = KConvert(resultValue, 1);
                                    break;
                                case "mF":
                                    retVal = KConvert(resultValue, 2);
                                    break;
                            }
                            break;
                        case "V":
                            switch (resultUnit)
                            {
                                case "mV":
                                    retVal = KConvert(resultValue, -1);
                                    break;
                                case "kV":
                                    retVal = KConvert(resultValue, 1);
                                    break;
                            }
                            break;
                        case "k":
                        case "kR":
                            switch (resultUnit)
                            {
                                case "M":
                                case "MR":
                                    retVal = KConvert(resultValue, 1);
                                    break;
                                case "R":
                                    retVal = KConvert(resultValue, -1);
                                    break;
                            }
                            break;
                        case "Hz":
                            switch (resultUnit)
                            {
                                case "kHz":
                                    retVal = KConvert(resultValue, 1);
                                    break;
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
                                    retVal = KConvert(resultValue, 1);
                                    break;
                            }
                            break;
                        case "nF/kft":
                        case "nF/km":
                            switch (resultUnit)
                            {
                                case "nF/m":
                                case "nF/ft":
                                    retVal = KConvert(resultValue, -1);
                                    break;
                            }
                            break;
                        default:
                            //no conversion, log it
                            Console.WriteLine("Unhandled conversion: from {0} to {1}", resultUnit, csvUnit);
                            retVal = resultValue;
                            break;
                    }
                    // retUnit is never assigned, so only the converted number is returned.
                    return (retUnit + retVal);
                }
                return resultValue;
            }
            /// <summary>
            /// Multiplies by 1000 once per positive k or divides once per negative k; text that
            /// does not parse is returned unchanged.
            /// </summary>
            private string KConvert(string resultValue, int k)
            {
                double val;
                if (Double.TryParse(resultValue, out val))
                {
                    for (; k > 0; k--)
                    {
                        val = val * 1000;
                    }
                    for (; k < 0; k++)
                    {
                        val = val / 1000;
                    }
                    return (val.ToString());
                }
                return resultValue;
            }
            /// <summary>
            /// Builds a single-precision float from four hex byte fields in the given order;
            /// BitConverter reads them in the machine's byte order.
            /// </summary>
            private float DecodeFloat(string hexValue1, string hexValue2, string hexValue3, string hexValue4)
            {
                byte[] floatVals = new byte[4];
                floatVals[0] = (byte)DecodeHexValue(hexValue1);
                floatVals[1] = (byte)DecodeHexValue(hexValue2);
                floatVals[2] = (byte)DecodeHexValue(hexValue3);
                floatVals[3] = (byte)DecodeHexValue(hexValue4);
                return BitConverter.ToSingle(floatVals, 0);
            }
            /// <summary>
            /// Combines two hex bytes as low byte then high byte; for example "0A" and "01" give 10
            /// + 256, shown as "266".
            /// </summary>
            private string DecodeShort(string hexValue1, string hexValue2)
            {
                var byte1 = DecodeHexValue(hexValue1);
                var byte2 = DecodeHexValue(hexValue2);
                // Only non-negative byte values pass; anything else gives an empty string.
                if (byte1 > -1 && byte2 > -1)
                {
                    return String.Format("{0}", byte1 + (256 * byte2));
                }
                return "";
            }
            /// <summary>
            /// Parses hex text with the invariant culture; when parsing fails int.TryParse sets
            /// result to 0, so unparsable text yields 0 and not the initial -1.
            /// </summary>
            private int DecodeHexValue(string hexValue)
            {
                int result = -1;
                int.TryParse(hexValue, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out result);
                return result;
            }
        }
    }
}
