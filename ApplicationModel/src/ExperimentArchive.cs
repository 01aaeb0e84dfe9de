using CommonLibrary;
using ConfigAccess;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace ApplicationModel
{
    /// <summary>
    /// The experiment file (.ValvatroExp): a zip archive, read and written through ZipHelper, that
    /// holds at its root what the experiment's plate definition archive holds (PlateDefinition.xml
    /// and the images beside it) plus the experiment's own entries: Experiment.xml (root
    /// Experiment in namespace "Valvatro": plate and manifold names, barcode, description, modes,
    /// run times and Wells/Well{UnitIndex, WellGroupIndex, Contents}), the four protocol documents
    /// (root Protocol, as RunProtocolSequence reads them) and, once a run started, RunData.txt.
    /// Experiment saves through it and the loader reads the same entries back. No WPF type is
    /// used here.
    /// </summary>
    public static class ExperimentArchive
    {
        public const string PlateDefinitionEntry = "PlateDefinition.xml";
        public const string ExperimentEntry = "Experiment.xml";
        public const string RunProtocolEntry = "Protocol.xml";
        public const string LoadCellProtocolEntry = "LoadCellProtocol.xml";
        public const string PrimeProtocolEntry = "PrimeProtocol.xml";
        public const string WashProtocolEntry = "WashProtocol.xml";
        public const string RunDataEntry = "RunData.txt";

        /// <summary>
        /// Writes the archive at path: every entry of source (the open experiment or the plate
        /// definition archive) except RunData.txt, then the documents given (null ones are left
        /// out) and the run data when there is any. The source is read into memory first, so it
        /// may be the file being overwritten; it is disposed. Returns the new archive, open.
        /// </summary>
        public static ZipHelper Save(string path, ZipHelper source, IDictionary<string, XmlDocument> documents, string runData)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "ValvatroExp_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try
            {
                if (source != null)
                {
                    foreach (string entry in source.FindFilesEndingWith(string.Empty))
                    {
                        if (entry.EndsWith("/") || string.Equals(entry.TrimStart('/'), RunDataEntry, StringComparison.InvariantCultureIgnoreCase))
                            continue;
                        string file = Path.Combine(tempDir, entry.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.WriteAllBytes(file, source.GetBinaryFile(entry));
                    }
                    source.Dispose();
                }

                foreach (KeyValuePair<string, XmlDocument> document in documents)
                {
                    if (document.Value != null && document.Value.DocumentElement != null)
                    {
                        document.Value.Save(Path.Combine(tempDir, document.Key));
                    }
                }

                if (!string.IsNullOrEmpty(runData))
                {
                    File.WriteAllBytes(Path.Combine(tempDir, RunDataEntry), Encoding.ASCII.GetBytes(runData));
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return new ZipHelper(path, tempDir);
            }
            finally
            {
                Directory.Delete(tempDir, true);
            }
        }

        /// <summary>
        /// Puts file first in the INI's RecentFiles File1..File3 (the keys the main window's menu
        /// reads), moving it up when it is already listed and dropping the oldest.
        /// </summary>
        public static void SaveRecentFile(INIFile iniFile, string file)
        {
            List<string> files = new List<string>();
            files.Add(file);
            for (int i = 1; i <= 3; i++)
            {
                string recent = iniFile.IniReadValue("RecentFiles", "File" + i, string.Empty);
                if (!string.IsNullOrEmpty(recent) && !string.Equals(recent, file, StringComparison.InvariantCultureIgnoreCase))
                {
                    files.Add(recent);
                }
            }
            for (int i = 1; i <= 3; i++)
            {
                iniFile.IniWriteValue("RecentFiles", "File" + i, i <= files.Count ? files[i - 1] : string.Empty);
            }
        }
    }
}
