/*
 * Checks the rules the downloads rest on, without the window. It covers how MK1 record lines and
 * MK2 result items become range names, test types and rounded text, how CSVData merges rows of one
 * circuit, and how Buffer splits received bytes into lines. Mk1 builds a record from chosen
 * numbers, so each case sets only the fields it checks. The other types are built directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ResultItem = BrinoVia.M400MK2Result.M400MK2ResultItem;

namespace BrinoVia.Tests
{
    /// <summary>
    /// The rules that the downloads rest on: the instruments' record formats and the CSV table
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// An MK1 record line: test number, range, flag and six floats as comma-separated hex bytes
        /// </summary>
        static M400MK1Downloader.M400MK1Result Mk1(int range, int flag, params float[] floats)
        {
            // Four header bytes: 9 then 0, followed by the range and flag. The record line is 28
            // bytes in all.
            var bytes = new List<byte> { 9, 0, (byte)range, (byte)flag };
            // Pads with zero floats to six. Each float adds four bytes in the machine's byte
            // order.
            foreach (float f in floats.Concat(new float[6 - floats.Length])) bytes.AddRange(BitConverter.GetBytes(f));
            // Each byte becomes two upper-case hex digits, so 9 becomes "09".
            return new M400MK1Downloader.M400MK1Result(string.Join(",", bytes.Select(b => b.ToString("X2"))), "MIT485");
        }

        [Fact]
        public void Mk1ContinuityVoltageAndCapacitanceRanges()
        {
            // Range 3 is Ohm. 0.004 is below the shown limit and reads "<0.01". Flag 1 sets
            // contNull to True.
            var ohm = Mk1(3, 1, 0.004f, 205);
            Assert.Equal(new[] { "Ohm", "True", "<0.01", "205" }, new[] { ohm.range, ohm.contNull, ohm.cont, ohm.contI });
            // 150 is above 100 and reads ">100".
            Assert.Equal(">100", Mk1(3, 0, 150).cont);
            Assert.Equal("False", Mk1(3, 0, 1).contNull);

            var kOhm = Mk1(4, 0, 12346);
            // Range 4 is kOhm, so 12346 is shown divided by 1000 and rounded to two places: 12.35.
            Assert.Equal(new[] { "kOhm", "12.35" }, new[] { kOhm.range, kOhm.contK });

            var dc = Mk1(5, 0, 0.5f, 12.3456f, 1, 0);
            // Range 5 with flag 0 is DC. 12.3456 becomes 12.346 to three places, and a fourth
            // float of 0 leaves ACDC empty.
            Assert.Equal(new[] { "DC", "0.5", "12.346", "0", "" }, new[] { dc.testType, dc.TRMSVolt, dc.DCVolt, dc.freq, dc.ACDC });
            // Flag 1 gives Trms. A voltage of 700 is over 600 and shows ">600", and a fourth float
            // of 3 makes ACDC "Err".
            Assert.Equal(new[] { "Trms", ">600", "Err" }, new[] { Mk1(5, 1, 700, 0, 50, 3).testType, Mk1(5, 1, 700).TRMSVolt, Mk1(5, 1, 700, 0, 50, 3).ACDC });

            var cap = Mk1(6, 0, 2.5e-6f, 0, 50);
            // Range 6 is µF, so 2.5e-6 shows as 2.5. A third float of 50 appears as the constant
            // and the metric distance, and 50 m is 164 ft when rounded (50 / 0.3048 = 164.04).
            Assert.Equal(new[] { "µF", "2.5", "50", "50", "164" }, new[] { cap.range, cap.cap, cap.capConst, cap.capDistMet, cap.capDistImp });
            // 12e-6 is 12 µF, above 9.99, so it reads ">9.99".
            Assert.Equal(">9.99", Mk1(6, 0, 12e-6f).cap);
            // With flag 1, the second float (0.9) is shown unchanged as the imperial distance.
            Assert.Equal("0.9", Mk1(6, 1, 0.45e-6f, 0.9f).capDistImp);
        }

        [Fact]
        public void Mk1InsulationRoundsToTheNearestStepOfItsRange()
        {
            var ins = Mk1(12, 4, 152.3e6f, 512, 3.36e-6f);
            // Range 12 is "MOhm, 500V" and flag 4 is INS. 152.3e6 shows as 152 MOhm and 3.36e-6 as
            // 3.36 µA.
            Assert.Equal(new[] { "MOhm, 500V", "INS", "152", "512", "3.36" }, new[] { ins.range, ins.testType, ins.t1, ins.t1V, ins.t1I });
            Assert.Equal("5.55", Mk1(12, 4, 5.55e6f).t1);
            // The same range keeps 5.55 but gives 3330 for 3333 and 12.3 for 12.34.
            Assert.Equal("3330", Mk1(12, 4, 3333e6f).t1);
            // 2e11 is 200000 MOhm, above the top, so it reads ">100000".
            Assert.Equal(">100000", Mk1(12, 4, 2e11f).t1);
            Assert.Equal("50.5", Mk1(15, 4, 1e6f, 50.54f).t1V);
            Assert.Equal("12.3", Mk1(12, 4, 12.34e6f).t1);
            // 2.5e-3 A is 2500 µA and must read "2000". The call runs on a task with a 10-second
            // wait, so a conversion that never ends fails the test instead of hanging it.
            var overCurrent = Task.Run(() => Mk1(12, 4, 0.2e6f, 505, 2.5e-3f).t1I);
            Assert.True(overCurrent.Wait(10000), "a current over 2000 µA never finished");
            Assert.Equal("2000", overCurrent.Result);

            // Range 11 with flag 1 is PI. The index is t2 / t1 = 2730 / 1250 = 2.184, which shows
            // as 2.18.
            var pi = Mk1(11, 1, 1250e6f, 1021, 2730e6f, 1024, 0.82e-6f, 0.37e-6f);
            Assert.Equal(new[] { "PI", "1250", "2730", "0.82", "0.37", "2.18" }, new[] { pi.testType, pi.t1, pi.t2, pi.t1I, pi.t2I, pi.pi });
            // Adding 128 sets the top bit of the range byte, and then pi reads "---".
            Assert.Equal("---", Mk1(128 + 11, 1, 1250e6f, 1000, 2730e6f).pi);
            // DAR is 97.5 / 88 = 1.108, which shows as 1.11. A second reading of 0.1e6 gives a
            // ratio below 0.01.
            Assert.Equal(new[] { "Dar", "1.11" }, new[] { Mk1(13, 2, 88e6f, 262, 97.5e6f).testType, Mk1(13, 2, 88e6f, 262, 97.5e6f).dar });
            Assert.Equal("<0.01", Mk1(13, 2, 88e6f, 262, 0.1e6f).dar);
            Assert.Equal("---", Mk1(128 + 13, 2, 88e6f, 262, 97.5e6f).dar);
        }

        [Fact]
        public void Mk2ResultItemScalesSignsAndConvertsToTheColumnUnit()
        {
            var ins = new ResultItem(0xC8, 0, 1, 0x40 | 4, (int)M400MK2TestType.INSULATION, 1);
            Assert.Equal(new[] { "INS", ">2000000" }, new[] { ins.csvField, ins.resultValue });
            // 245 with 0xFF shows one decimal place, 24.5; the 0x80 bit in the fourth argument
            // adds the minus sign.
            Assert.Equal("-24.5", new ResultItem(245, 0, 0xFF, 0x80 | 1, (int)M400MK2TestType.RESISTANCE, 1).resultValue);
            Assert.Equal("<.005", new ResultItem(5, 0, 0xFD, 0x20 | 1, (int)M400MK2TestType.RESISTANCE, 1).resultValue);
            Assert.Equal("1.2E-06", new ResultItem(12, 0, 0xFF, 1, (int)M400MK2TestType.INSULATION, 2).resultValue);
            Assert.Equal(new[] { "CAPFTDIST", "1.5" }, new[] {
                new ResultItem(15, 0, 0xFF, 4, (int)M400MK2TestType.CAPACITANCE, 3).csvField,
                new ResultItem(15, 0, 0xFF, 4, (int)M400MK2TestType.CAPACITANCE, 3).resultValue });
            // The same digits scale differently with the other arguments and the column: 45 gives
            // 450, 215 gives 0.0215, and 15 gives 1500.
            Assert.Equal("450", new ResultItem(45, 0, 0xFE, 2, (int)M400MK2TestType.RESISTANCE, 1).resultValue);
            Assert.Equal("0.0215", new ResultItem(215, 0, 0xFF, 1, (int)M400MK2TestType.CAPACITANCE, 1).resultValue);
            Assert.Equal("1500", new ResultItem(15, 0, 0xFF, 2, (int)M400MK2TestType.CAPACITANCE, 4).resultValue);
            // A fourth argument of 1 selects CAPMDIST, where 4 selected CAPFTDIST.
            Assert.Equal(new[] { "CAPMDIST", "1.25" }, new[] {
                new ResultItem(0xE2, 4, 0, 1, (int)M400MK2TestType.CAPACITANCE, 3).csvField,
                new ResultItem(0xE2, 4, 0, 1, (int)M400MK2TestType.CAPACITANCE, 3).resultValue });

            var dar = new ResultItem(131, 0, 0xFE, 1, (int)M400MK2TestType.DAR, 1);
            // 131 with 0xFE shows as 1.31.
            Assert.Equal(new[] { "DAR", "1.31" }, new[] { dar.csvField, dar.resultValue });
            var noUnit = new ResultItem(131, 0, 0, 0, (int)M400MK2TestType.DAR, 1);
            // A fourth argument of 0 leaves both the field and the value empty.
            Assert.Equal(new[] { "", "" }, new[] { noUnit.csvField, noUnit.resultValue });
            var noMeasurement = new ResultItem(131, 0, 0, 2, (int)M400MK2TestType.DC_VOLTAGE, 2);
            // For DC_VOLTAGE, column 2 yields neither a field nor a value.
            Assert.Equal(new[] { "", "" }, new[] { noMeasurement.csvField, noMeasurement.resultValue });
        }

        [Fact]
        public void SquishDataMergesRowsOfTheSameCircuitWhereNoDataClashes()
        {
            var csv = new CSVData();
            // CNO is the only field passed true. Rows are merged only when their CNO values match.
            csv.AddSchemaField("CNO", "Circuit", "", true);
            csv.AddSchemaField("INS", "Insulation", "");
            csv.AddSchemaField("CONT", "Continuity", "");
            foreach (var row in new[] { "1,100,", "1,,0.2", "2,50,", "1,120,", "2,,0.3" })
            {
                string[] v = row.Split(',');
                csv.NewRecord();
                csv.SetValue("CNO", v[0]);
                csv.SetValue("INS", v[1]);
                csv.SetValue("CONT", v[2]);
            }
            // The record set is closed before it is merged, the same order the download uses.
            csv.Close();
            csv.SquishData();

            // Circuit 1's 100 row and its 0.2 row fill each other's blanks. The 120 row clashes
            // with 100, so it stays separate with an empty Continuity. Circuit 2 merges into 50
            // and 0.3, and rows come out sorted by circuit. The header uses display names and
            // every value is quoted.
            Assert.Equal(new[] { "\"Circuit\",\"Insulation\",\"Continuity\"", "\"1\",\"100\",\"0.2\"", "\"1\",\"120\",\"\"", "\"2\",\"50\",\"0.3\"" },
                csv.ToCSVLines());
        }

        [Fact]
        public void BufferToLinesSplitsOnLineFeedsAndDropsCarriageReturns()
        {
            var buffer = new Buffer();
            byte[] bytes = Encoding.UTF8.GetBytes("MIT430/2 v1.10\r\n101654321\r\n\r\nend");
            Array.Copy(bytes, buffer.buffer, bytes.Length);
            // The bytes are placed in the raw array and bufSize is set by hand, so ToLines reads
            // only those bytes.
            buffer.bufSize = bytes.Length;

            // The blank line between two line feeds survives as "", and trailing text with no line
            // feed still becomes the last line.
            Assert.Equal(new[] { "MIT430/2 v1.10", "101654321", "", "end" }, buffer.ToLines());
        }
    }
}
