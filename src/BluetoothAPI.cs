/*
 * Lists COM port names of Bluetooth serial devices by walking the BTHENUM device tree in the local
 * machine registry. It reads PortName from the Device Parameters key of each instance under each
 * device ID. Names come back upper-cased, and instances without a non-empty string PortName are
 * skipped.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BrinoVia
{
    public static class BluetoothAPI
    {
        const string root = "HKEY_LOCAL_MACHINE";

        public static List<string> GetBluePorts()
        {
            List<string> blueports = new List<string>();
            List<string> testerDevIDs = EnumKeys(@"SYSTEM\CurrentControlSet\Enum\BTHENUM");
            foreach (var id in testerDevIDs)
            {
                List<string> testerPorts = EnumKeys(@"SYSTEM\CurrentControlSet\Enum\BTHENUM\" + id);
                foreach (var port in testerPorts)
                {
                    // Registry.GetValue takes a full path that starts with the hive name, unlike
                    // OpenSubKey in EnumKeys, hence the root prefix.
                    string keyName = root + @"\SYSTEM\CurrentControlSet\Enum\BTHENUM\" + id + "\\" + port + "\\Device Parameters";
                    Object val = Registry.GetValue(keyName, "PortName", "");
                    if (val is string && val.ToString().Length > 0) { blueports.Add(((string)val).ToUpper()); }
                }
            }
            return blueports;
        }

        /// <summary>
        /// Returns an empty list when the key cannot be opened, so a missing BTHENUM key yields no
        /// ports rather than an error.
        /// </summary>
        private static List<string> EnumKeys(string keyName)
        {
            List<string> keyList = new List<string>();
            using (RegistryKey rKey = Registry.LocalMachine.OpenSubKey(keyName))
            {
                if (rKey != null)
                {
                    foreach (string sk in rKey.GetSubKeyNames())
                    {
                        keyList.Add(sk);
                    }
                }
            }
            return keyList;
        }
    }
}
