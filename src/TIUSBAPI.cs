namespace BrinoVia
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;

    /// <summary>
    ///  Club class for TI USB access API
    /// </summary>
    public static class TIUSBAPI
    {
        private const string root = "HKEY_LOCAL_MACHINE";

        /// <summary>
        /// Return TI device assigned Windows COM ports into a list
        /// </summary>
        /// <returns>List of Windows COM ports</returns>
        public static List<string> GetTIPorts()
        {
            var portList = new List<string>();

            // Classes for standard comms
            var driverKeys = EnumKeys(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0451&PID_3410");

            foreach (string item in driverKeys)
            {
                // Keys contain child item driver description and a COM port - not sure how resistant to change this is...
                var deviceNameKey = root + @"\SYSTEM\CurrentControlSet\Enum\USB\VID_0451&PID_3410\" + item + @"\Device Parameters";
                var comPort = Registry.GetValue(deviceNameKey, "PortName", ""); //optional - you can set the default value to be returned by GetValue, if the value isn't found

                if (comPort is string && ((string)comPort).Length > 0)
                {
                    portList.Add(((string)comPort).ToUpper());
                }
            }

            return portList;
        }

        /// <summary>
        /// Process a Windows registry key tree entry
        /// </summary>
        /// <param name="keyName">Top level keyname from Windows registry</param>
        /// <returns>List of keys in that section of the registry</returns>
        static List<string> EnumKeys(string keyName)
        {
            var keys = new List<string>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                if (key != null)
                {
                    var subKeys = key.GetSubKeyNames();
                    foreach (var s in subKeys)
                    {
                        keys.Add(s);
                    }
                }
            }
            return keys;
        }
    }
}
