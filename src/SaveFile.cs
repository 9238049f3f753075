namespace BrinoVia
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Save the results from the currently downloader to a file
    /// </summary>
    public class SaveFile
    {
        private string _folder;
        private string _filePrefix;
        private string _fileSuffix;
        private string _fileName;

        /// <summary>
        /// Return filename from a unique set of built-in rules
        /// </summary>
        public string fileName { get { return _fileName; } }

        /// <summary>
        /// Save directory and filename
        /// </summary>
        /// <param name="folder">Save location on the computer</param>
        /// <param name="prefix">Text at the start of the file name</param>
        /// <param name="suffix">Text at the end of the file name, e.g. the extension</param>
        public SaveFile(string folder, string prefix, string suffix)
        {
            _folder = folder;
            _filePrefix = prefix;
            _fileSuffix = suffix;
        }

        /// <summary>
        /// Take a list of raw output lines and save to the currently selected location unless another file exists - in which case save with a number appended
        /// </summary>
        /// <param name="lines">List of strings</param>
        /// <returns>True if the file was written</returns>
        public bool SaveLines(List<string> lines)
        {
            bool bSuccess = false;

            string fileName = NextFile();
            if (fileName !=null)
            {
                _fileName = fileName;           // Save it so we can open it in Explorer

                using (var output = new StreamWriter(fileName, false, Encoding.UTF8))
                {
                    foreach (string l in lines)
                        output.WriteLine(l);
                }
                bSuccess = true;
            }

            return bSuccess;
        }

        /// <summary>
        ///  Return the next sequential file name available
        /// </summary>
        /// <returns>String with full file path or null</returns>
        string NextFile()
        {
            int fileCounter = 1;
            string fileName = "";

            if (Directory.Exists(_folder))
            {
                bool looping = true;
                while (looping)
                {
                    fileName = string.Format("{0} {1}{2}", Path.Combine(_folder, _filePrefix), fileCounter.ToString(), _fileSuffix);

                    // See if the FileName is already taken
                    looping = File.Exists(fileName);
                    fileCounter++;
                }
                return fileName;
            }
            else
                return null;
        }
    }
}
