/*
 * Resolves and prepares the folders and files the application uses, under machine-wide app data,
 * per-user app data, the user's documents folder and the application's base directory. Most
 * getters combine fixed path segments and create the folder on first use, so callers get a path
 * that already exists. GetUserINIPath and CreateSimulatorConfig also seed default settings files,
 * but only when none exist yet. Everything is static, and the only shared state is the set of
 * path-segment fields.
 */
using System;
using System.IO;
using System.Reflection;

namespace ConfigAccess
{
    public class ConfigTool
    {
        /// <summary>
        /// Both roots are resolved once, when the type is first used. The string fields below are
        /// path segments combined beneath these roots.
        /// </summary>
        private static string COMMONAPPLICATIONPATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static string APPLICATIONPATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        private static string SYNEVEL = "Synevel";
        private static string IXRANO = "IxraNo";
        private static string ONIXG2 = "VALVATRO2";
        private static string EXPERIMENTS = "Experiments";
        private static string PLATES = "Plates";
        private static string HELP = "Help";
        private static string PDF = "PdfFiles";
        private static string INSTRUMENTLOG = "Instrument Log";
        private static string INIFILE = "VALVATRO2.ini";

        /// <summary>
        /// The manifold bounds are fixed at 20 and 45 and are not read from the ini file. Changing
        /// the range means changing these two methods.
        /// </summary>
        public static double getMinManifoldTemperature()
        {
            return 20.0;
        }

        public static double getMaxManifoldTemperature()
        {
            return 45.0;
        }

        /// <summary>
        /// CodeBase is a file URI, Uri.LocalPath turns it into an OS path, and FileInfo.Name keeps
        /// only the file name with its extension.
        /// </summary>
        public static string GetCurrentAssemblyName()
        {
            return new FileInfo(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath).Name;
        }


        public static string GetCurrentAssemblyDirPath()
        {
            return new FileInfo(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath).Directory.FullName;
        }


        public static string GetCommonInstrumentLogPath(string instrumentSerialNumber)
        {
            // Directory.CreateDirectory also builds any missing parent folders. The first call for
            // a serial number therefore creates the whole chain, and the path exists on return.
            string path = Path.Combine(COMMONAPPLICATIONPATH, ONIXG2, INSTRUMENTLOG, instrumentSerialNumber);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }


        public static string GetSelfCheckReportPath(string instrumentSerialNumber)
        {
            // The folder name includes DateTime.Today.Year, so reports go into a new folder each
            // calendar year. An empty serial makes the log path the shared instrument-log folder
            // itself, and the year folder is then returned without being created.
            string path = Path.Combine(GetCommonInstrumentLogPath(instrumentSerialNumber), string.Format("Self Check Reports for {0}", DateTime.Today.Year));
            if ((!string.IsNullOrEmpty(instrumentSerialNumber)) && (!Directory.Exists(path)))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        /// <summary>
        ///  Get help path in the local application folder: Help
        /// </summary>
        public static string GetHelpPath()
        {
            // The Help, PdfFiles and Plates paths are relative to the AppDomain base directory and
            // are never created here. Callers must cope with a missing folder.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, HELP);
            return path;
        }

        /// <summary>
        /// Get pdf path in the local application folder: PdfFiles
        /// </summary>
        public static string GetPdfPath()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PDF);
            return path;
        }

        public static string GetUserExperimentPath()
        {
            // SpecialFolder.Personal is the user's documents folder. Experiments therefore live
            // per user, not beside the program.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ONIXG2, EXPERIMENTS);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        public static string GetUserSettingsPath()
        {
            string path = Path.Combine(APPLICATIONPATH, SYNEVEL, IXRANO, ONIXG2);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        public static string GetPlatesPath()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PLATES);
            return path;
        }

        public static string PlaceFileInDefaultFolderIfNeeded(string fileName, string defaultPath)
        {
            // Only a bare file name gets the default folder. For example, "run.xml" with
            // defaultPath "C:\Data" becomes "C:\Data\run.xml", while "D:\x\run.xml" keeps its own
            // folder.
            string folder = Path.GetDirectoryName(fileName);
            fileName = Path.GetFileName(fileName);

            if (string.IsNullOrEmpty(folder))
            {
                folder = defaultPath;
            }

            fileName = Path.Combine(folder, fileName);
            return fileName;
        }

        public static string GetUserINIPath()
        {
            // This builds the same folder as GetUserSettingsPath, so the ini file sits beside the
            // simulator settings.
            string userSettingsPath = Path.Combine(APPLICATIONPATH, SYNEVEL, IXRANO, ONIXG2);
            if (!Directory.Exists(userSettingsPath))
            {
                Directory.CreateDirectory(userSettingsPath);
            }

            string iniPath = Path.Combine(userSettingsPath, INIFILE);

            // Defaults are written only when the file is missing. An existing file is never
            // overwritten or merged, so keys added to this block don't reach users who already
            // have an ini file.
            if (!File.Exists(iniPath))
            {
                INIFile iniFile = new INIFile(iniPath);
                // Plate, gas, COM port and save-folder entries start empty. This lets later
                // readers tell "not yet chosen" apart from a real value.
                iniFile.IniWriteValue("SelectedPlateType", "PlateFileName", "");

                iniFile.IniWriteValue("AvailablePlateNames", "PlateNames", "");

                // The eight valve colours V1 to V8 and the two pressure colours are stored as
                // decimal integer strings, not as colour names.
                iniFile.IniWriteValue("UserValveColors", "V1", "13517365");
                iniFile.IniWriteValue("UserValveColors", "V2", "5016144");
                iniFile.IniWriteValue("UserValveColors", "V3", "3823780");
                iniFile.IniWriteValue("UserValveColors", "V4", "14320696");
                iniFile.IniWriteValue("UserValveColors", "V5", "6041228");
                iniFile.IniWriteValue("UserValveColors", "V6", "9120549");
                iniFile.IniWriteValue("UserValveColors", "V7", "10371216");
                iniFile.IniWriteValue("UserValveColors", "V8", "11579441");

                iniFile.IniWriteValue("UserPressureColors", "PressureX", "32768");
                iniFile.IniWriteValue("UserPressureColors", "PressureY", "16729344");

                iniFile.IniWriteValue("DefaultSaveExperimentPath", "FolderPath", "");

                iniFile.IniWriteValue("GasName", "GasA", "");
                iniFile.IniWriteValue("GasName", "GasB", "");
                iniFile.IniWriteValue("ComPortSelection", "ComPort", "");

                //email config
                iniFile.IniWriteValue("Address", "EmailServer", "smtp.gmail.com");

                //port value
                iniFile.IniWriteValue("Port", "SelectedPort", "587");

                //selected events
                iniFile.IniWriteValue("Events", "Error", "False");
                iniFile.IniWriteValue("Events", "Warnings", "False");
                iniFile.IniWriteValue("Events", "WaitAndPause", "False");

                //user name password
                iniFile.IniWriteValue("EmailDetails", "Password", "");
                iniFile.IniWriteValue("EmailDetails", "UserName", "");

                //Recipements
                iniFile.IniWriteValue("RecipientList", "R1", "");

                //Recent Files
                iniFile.IniWriteValue("RecentFiles", "File1", "");
                iniFile.IniWriteValue("RecentFiles", "File2", "");
                iniFile.IniWriteValue("RecentFiles", "File3", "");

                //Automatically save experiment 
                iniFile.IniWriteValue("SaveExperimentReport", "AutomaticSaveToPDF", "False");

                //Automation
                iniFile.IniWriteValue("Automation", "IsWebServiceEnable", "False");
                // Both automation servers start disabled. The web service port is stored as the
                // string "8888" like every other value.
                iniFile.IniWriteValue("Automation", "WebServicePort", "8888");
                iniFile.IniWriteValue("Automation", "IsOCXServerEnabled", "False");
            }
            return iniPath;
        }

        /// <summary>
        /// Fills the given document with the simulator's default preferences (no logging, direct
        /// simulator link SIM1 selected) and saves it to path.
        /// </summary>
        public static void CreateConfig(System.Xml.XmlDocument doc, string path)
        {
            // The document must have no root element yet, because an XmlDocument allows only one.
            // Passing a document that already has a root throws at this AppendChild.
            System.Xml.XmlElement preference = doc.CreateElement("Preference");
            doc.AppendChild(preference);

            System.Xml.XmlElement readLog = doc.CreateElement("ReadLog");
            readLog.InnerText = "False";
            preference.AppendChild(readLog);

            System.Xml.XmlElement writeLog = doc.CreateElement("WriteLog");
            writeLog.InnerText = "False";
            preference.AppendChild(writeLog);

            // Exactly one connection is marked selected. Modbus is off with an empty ComPort
            // child, and DirectSimulator is on with simulator SIM1.
            System.Xml.XmlElement modbusConnection = doc.CreateElement("ModbusConnection");
            modbusConnection.SetAttribute("IsSelected", "False");
            modbusConnection.AppendChild(doc.CreateElement("ComPort"));
            preference.AppendChild(modbusConnection);

            System.Xml.XmlElement directSimulator = doc.CreateElement("DirectSimulator");
            directSimulator.SetAttribute("IsSelected", "True");
            System.Xml.XmlElement simulator = doc.CreateElement("Simulator");
            simulator.InnerText = "SIM1";
            directSimulator.AppendChild(simulator);
            preference.AppendChild(directSimulator);

            doc.Save(path);
        }

        /// <summary>
        /// Creates the empty registry of running simulator instances and saves it to path.
        /// </summary>
        public static void CreateSimulatorReference(System.Xml.XmlDocument doc, string path)
        {
            // This has the same empty-document precondition as CreateConfig. The saved file holds
            // only an empty SimulatorInstance root.
            doc.AppendChild(doc.CreateElement("SimulatorInstance"));
            doc.Save(path);
        }

        /// <summary>
        /// Makes sure the simulator's settings file and its snapshot folder exist.
        /// </summary>
        public static void CreateSimulatorConfig()
        {
            // Calling GetUserSettingsPath first guarantees the folder exists before the XML is
            // saved into it.
            string settingsPath = GetUserSettingsPath();
            string configPath = Path.Combine(settingsPath, "SimulatorConfig.xml");
            // An existing SimulatorConfig.xml is kept as is, so user changes survive and only a
            // missing file gets the defaults.
            if (!File.Exists(configPath))
            {
                CreateConfig(new System.Xml.XmlDocument(), configPath);
            }

            string snapshotPath = Path.Combine(settingsPath, "SimulatorSnapshots");
            // The snapshot folder is created beside the config file but left empty.
            if (!Directory.Exists(snapshotPath))
            {
                Directory.CreateDirectory(snapshotPath);
            }
        }
    }
}
