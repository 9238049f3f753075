namespace BrinoVia
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Windows API access
    /// </summary>
    public static class WinAPI
    {
        private static readonly Guid Downloads = Guid.Parse("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// Known folder DLL path
        /// </summary>
        /// <param name="rfid">Known folder identifier</param>
        /// <param name="dwFlags">Retrieval flags</param>
        /// <param name="hToken">Access token of the user, or zero for the current user</param>
        /// <param name="pszPath">Receives the folder path</param>
        /// <returns>Zero on success</returns>
        [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
        static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        /// <summary>
        /// Return downloads folder where file will be saved
        /// </summary>
        /// <returns>Path or empty string</returns>
        public static string GetDownloadsFolder()
        {
            IntPtr outPath;
            if (SHGetKnownFolderPath(Downloads, 0, IntPtr.Zero, out outPath) == 0)
            {
                string path = Marshal.PtrToStringUni(outPath);
                Marshal.FreeCoTaskMem(outPath);
                return path;
            }
            return "";
        }

        /// <summary>
        /// Select and highlight a file so the user can see it and do other actions with it
        /// Typically show it in the windows file explorer
        /// </summary>
        /// <param name="fileName">Full path to file</param>
        public static void ShowExplorerFile(string fileName)
        {
            string arguments = string.Format("/select, \"{0}\"", fileName);
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "explorer";
            info.Arguments = arguments;
            Process.Start(info);
        }
    }
}
