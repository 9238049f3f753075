namespace BrinoVia
{
    using System;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Download class for the MIT330/2
    /// </summary>
    public partial class MIT330Downloader 
    {
        /// <summary>
        /// Decode header information from unit
        /// </summary>
        public class MIT330Header : InstrumentHeader
        {
            /// <summary>
            /// Overridden Model decode
            /// </summary>
            /// <param name="testerValue">Model string from the device - this includes the string "Instrument: "</param>
            public override void DecodeModelVersion(string testerValue)
            {
                Regex prefix = new Regex(@"^Instrument:\s", RegexOptions.IgnoreCase);
                model = prefix.Replace(testerValue, "");
            }

            /// <summary>
            /// Software version decode
            /// </summary>
            /// <param name="softwareValue">Software value from the device - this includes the string "Software version: "</param>
            public void DecodeSoftwareVersion(string softwareValue)
            {
                Regex prefix = new Regex(@"^Software version:\s", RegexOptions.IgnoreCase);
                firmwareVersion = prefix.Replace(softwareValue, "");
            }

            /// <summary>
            /// Serial number decode
            /// </summary>
            /// <param name="serialValue">Serial number from the device - this includes the string "Serial Number: "</param>
            public void DecodeSerialNumber(string serialValue)
            {
                Regex prefix = new Regex(@"^Serial Number:\s", RegexOptions.IgnoreCase);
                serial = prefix.Replace(serialValue, "");
            }
        }

        /// <summary>
        /// Dalleno MIT330 results structure
        /// </summary>
        public class MIT330Result
        {
            private string _model;

            public string testNumber { get; set; }
        }
    }
}
