using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share the current folder, HOME, the registry and the port name COM5.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrinoVia.Tests
{
    /// <summary>
    /// A pseudo-terminal named COM5 in a scratch folder, made the current folder and HOME (so the
    /// Downloads folder is there), that socat joins to a command: the instrument stand-in, or one
    /// that answers nothing
    /// </summary>
    sealed class InstrumentPort : IDisposable
    {
        public const string name = "COM5";
        public static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string folder = Path.Combine(Path.GetTempPath(), "brinovia-" + Guid.NewGuid().ToString("N"));
        readonly string previousFolder = Environment.CurrentDirectory;
        readonly string previousHome = Environment.GetEnvironmentVariable("HOME");
        readonly Process socat;

        /// <summary>
        /// The instrument stand-in in a mode (mk1, mk2, mit330) with a data file, by default the
        /// example of stubs/instrument
        /// </summary>
        public static InstrumentPort Instrument(string mode, string dataFile = null)
        {
            return new InstrumentPort(string.Format("EXEC:mono {0} {1} {2}", Path.Combine(bin, "Instrument.exe"),
                mode, dataFile ?? Path.Combine(bin, mode + ".txt")));
        }

        public InstrumentPort(string address)
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            Environment.SetEnvironmentVariable("HOME", folder);
            socat = Process.Start(new ProcessStartInfo("socat",
                "PTY,link=" + name + ",raw,echo=0 \"" + address + "\"") { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(name); i++) Thread.Sleep(50);
        }

        public void Dispose()
        {
            if (!socat.HasExited) socat.Kill();
            socat.WaitForExit();
            Environment.CurrentDirectory = previousFolder;
            Environment.SetEnvironmentVariable("HOME", previousHome);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Puts a registry key back as it was: the values it held, or, where the key or a parent was
    /// missing, no key from the first missing one down
    /// </summary>
    sealed class RegistryRestore : IDisposable
    {
        readonly RegistryKey hive;
        readonly string path;
        readonly string missing;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public RegistryRestore(RegistryKey hive, string path)
        {
            this.hive = hive;
            this.path = path;
            string[] parts = path.Split('\\');
            for (int i = 1; i <= parts.Length && missing == null; i++)
            {
                string part = string.Join("\\", parts, 0, i);
                using (RegistryKey key = hive.OpenSubKey(part))
                {
                    if (key == null) missing = part;
                    else if (i == parts.Length)
                        foreach (string name in key.GetValueNames()) values[name] = key.GetValue(name);
                }
            }
        }

        public void Dispose()
        {
            if (missing != null)
            {
                hive.DeleteSubKeyTree(missing, false);
                return;
            }
            using (RegistryKey key = hive.CreateSubKey(path))
            {
                foreach (string name in key.GetValueNames())
                    if (!values.ContainsKey(name)) key.DeleteValue(name);
                foreach (var value in values) key.SetValue(value.Key, value.Value);
            }
        }
    }
}
