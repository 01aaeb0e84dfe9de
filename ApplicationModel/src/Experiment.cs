/*
 * Holds the single open experiment that the whole client shares: the XML documents that make up
 * its archive, the plate configuration and images, the run data, the modes, and the paths it was
 * loaded from and is saved to. Instance creates it lazily under a lock. Screens fill its
 * properties and listen to its events for colour, mode, layout and mini-view changes.
 * SaveExperimentFileConfirmation asks for a path when none is set; SaveExperimentFile then writes
 * names and modes into the experiment document and hands every document, the current source
 * archive and the run text to ExperimentArchive.Save, keeping the returned archive open.
 * CloseExperiment releases the archive and resets documents, images and run data.
 */
using CommonLibrary;
using ConfigAccess;
using DeviceManagerInterface;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

namespace ApplicationModel
{
    /// <summary>
    /// The open experiment: its files, plate, protocols, run data and state. The screens fill it
    /// when an experiment or plate definition is loaded; it saves itself as a .ValvatroExp
    /// archive (see ExperimentArchive).
    /// </summary>
    public class Experiment
    {
        /// <summary>
        /// Namespace of the experiment document's root; SetElement also creates new root children
        /// in it.
        /// </summary>
        private const string VALVATRO_NS = "Valvatro";

        /// <summary>
        /// Created by the first Instance call and kept for the life of the process; every caller
        /// gets the same object.
        /// </summary>
        private static Experiment m_uniqueInstance = null;
        /// <summary>
        /// Guards only the creation in Instance; the properties are read and written without any
        /// lock.
        /// </summary>
        private static object m_lock = new object();

        public event OnWellGroupColorChangedEvent OnWellGroupColorChangedEvent;
        public event AllWellGroupAccessModeChanged OnAllWellGroupAccessModeChanged;
        public event DualPressureModeChanged OnDualPressureModeChanged;
        public event OpenPlateUnitMiniView OnOpenPlateUnitMiniView;
        public event PlateLayoutSolutionChanged OnPlateLayoutSolutionChanged;

        private bool m_isDualPressureMode;
        private bool m_allWellGroupAccessMode;
        private XmlDocument m_experimentFile;

        /// <summary>
        /// Private so that Instance is the only way to get an experiment; ExperimentFile is set
        /// through its property, so the layout handlers are attached to the first empty document.
        /// </summary>
        private Experiment()
        {
            SelectedFilePath = string.Empty;
            SelectedSaveExperimentFilePath = string.Empty;
            SelectedPlateName = string.Empty;
            SelectedManiFoldName = string.Empty;
            SelectedPlateDefinitionFileName = string.Empty;
            PlateBarcode = string.Empty;
            PlateDescription = string.Empty;
            RunDatatxtfileData = string.Empty;
            ErrorWarningsList = new ObservableCollection<ErrorsAndWarnings>();
            RunProtocolData = new Protocol();
            WellGroupImgs = new List<BitmapImage>();
            WellGroupPressureImgs = new List<BitmapImage>();
            UnitViewCollection = new ObservableCollection<UnitViewData>();
            // The temperature limits come from configuration here, while PressureMin and
            // PressureMax stay at zero until set.
            TemperatureMin = ConfigTool.getMinManifoldTemperature();
            TemperatureMax = ConfigTool.getMaxManifoldTemperature();
            ExperimentFile = NewExperimentDocument();

            PlateConfiguration = new PlateConfiguration(false);
            // Only this configuration forwards its colour changes as OnWellGroupColorChangedEvent;
            // changes to DefaultPlateConfiguration raise nothing here.
            PlateConfiguration.OnChangedPlateColor += PlateConfiguration_OnChangedPlateColor;
            DefaultPlateConfiguration = new PlateConfiguration(true);
        }

        public static Experiment Instance()
        {
            // Waits at most 15 seconds for the lock, then throws ApplicationException instead of
            // blocking forever.
            if (!Monitor.TryEnter(m_lock, TimeSpan.FromSeconds(15)))
                throw new ApplicationException("Timeout occurred waiting for the lock (getting the Experiment instance)");
            try
            {
                // Checked inside the lock, so two threads calling at once still create only one
                // instance.
                if (m_uniqueInstance == null)
                    m_uniqueInstance = new Experiment();
                return m_uniqueInstance;
            }
            finally
            {
                Monitor.Exit(m_lock);
            }
        }

        #region Files and names
        /// <summary>
        /// The file the experiment was loaded from (.ValvatroExp or .PlateDefinition) and, once
        /// saved, the experiment file that run data is added to.
        /// </summary>
        public string SelectedFilePath { get; set; }
        public string SelectedSaveExperimentFilePath { get; set; }
        /// <summary>
        /// Plate definition file name without its .PlateDefinition extension.
        /// </summary>
        public string SelectedPlateDefinitionFileName { get; set; }
        public string SelectedPlateName { get; set; }
        public string SelectedManiFoldName { get; set; }
        public string PlateBarcode { get; set; }
        public string PlateDescription { get; set; }
        /// <summary>
        /// The open experiment archive; run data is written into it during a run.
        /// </summary>
        public ZipHelper objValvatroZip { get; set; }
        #endregion

        #region State
        /// <summary>
        /// These flags raise no event; only the two modes below notify listeners.
        /// </summary>
        public bool IsProcedureModeRunSequenseRunning { get; set; }
        public bool IsExperimentFileChanged { get; set; }
        public bool IsExperimentRunComplete { get; set; }
        public bool IsExperimentBasedOnPrevious { get; set; }
        public bool IsTemperatureControl { get; set; }

        /// <summary>
        /// Raises OnDualPressureModeChanged with the new value only on a real change; setting false
        /// while already false notifies no one.
        /// </summary>
        public bool IsDualPressureMode
        {
            get { return m_isDualPressureMode; }
            set
            {
                if (m_isDualPressureMode != value)
                {
                    m_isDualPressureMode = value;
                    if (OnDualPressureModeChanged != null)
                        OnDualPressureModeChanged(value);
                }
            }
        }

        /// <summary>
        /// Same pattern as IsDualPressureMode: the event fires only when the value differs from the
        /// stored one.
        /// </summary>
        public bool AllWellGroupAccessMode
        {
            get { return m_allWellGroupAccessMode; }
            set
            {
                if (m_allWellGroupAccessMode != value)
                {
                    m_allWellGroupAccessMode = value;
                    if (OnAllWellGroupAccessModeChanged != null)
                        OnAllWellGroupAccessModeChanged(value);
                }
            }
        }

        /// <summary>
        /// Goes through the property, so listeners are told only when the mode was on.
        /// </summary>
        public void ResetDualPressureMode()
        {
            IsDualPressureMode = false;
        }
        #endregion

        #region Documents and run data
        /// <summary>
        /// The experiment document (root Experiment in namespace "Valvatro"). A change to its
        /// Wells (the plate layout's contents) raises OnPlateLayoutSolutionChanged.
        /// </summary>
        public XmlDocument ExperimentFile
        {
            get { return m_experimentFile; }
            // Handlers leave the old document before the new one is stored, so a replaced document
            // stops raising layout events; one handler serves changes, insertions and removals.
            // Assigning the same document again still leaves one subscription of each.
            set
            {
                if (m_experimentFile != null)
                {
                    m_experimentFile.NodeChanged -= ExperimentFile_NodeChanged;
                    m_experimentFile.NodeInserted -= ExperimentFile_NodeChanged;
                    m_experimentFile.NodeRemoved -= ExperimentFile_NodeChanged;
                }
                m_experimentFile = value;
                if (m_experimentFile != null)
                {
                    m_experimentFile.NodeChanged += ExperimentFile_NodeChanged;
                    m_experimentFile.NodeInserted += ExperimentFile_NodeChanged;
                    m_experimentFile.NodeRemoved += ExperimentFile_NodeChanged;
                }
            }
        }

        /// <summary>
        /// Each document is saved as the archive entry of the same meaning; one left null is not
        /// written.
        /// </summary>
        public XmlDocument PlateDefinitionDoc { get; set; }
        public XmlDocument RunProtocol { get; set; }
        public XmlDocument LoadCellProtocol { get; set; }
        public XmlDocument PrimeProtocol { get; set; }
        public XmlDocument WashProtocol { get; set; }
        public Protocol RunProtocolData { get; set; }

        /// <summary>
        /// Written to the archive as RunData.txt on save, but only when not empty.
        /// </summary>
        public string RunDatatxtfileData { get; set; }
        public ObservableCollection<ErrorsAndWarnings> ErrorWarningsList { get; set; }
        public DateTime RunStartTime { get; set; }
        public DateTime RunEndTime { get; set; }
        #endregion

        #region Plate
        public PlateConfiguration PlateConfiguration { get; private set; }
        /// <summary>
        /// The user's default colours, written back to the INI file when changed.
        /// </summary>
        public PlateConfiguration DefaultPlateConfiguration { get; private set; }
        public BitmapImage PlateBackgroundImg { get; set; }
        public BitmapImage UnitBackgroundImg { get; set; }
        /// <summary>
        /// Mask image of each well group, index 0 for WG1 to 7 for WG8.
        /// </summary>
        public List<BitmapImage> WellGroupImgs { get; set; }
        public List<BitmapImage> WellGroupPressureImgs { get; set; }
        /// <summary>
        /// One entry per well group.
        /// </summary>
        public ObservableCollection<UnitViewData> UnitViewCollection { get; set; }
        public double PressureMin { get; set; }
        public double PressureMax { get; set; }
        public double TemperatureMin { get; set; }
        public double TemperatureMax { get; set; }

        /// <summary>
        /// Builds a new brush on each call from the current valve colour, so brushes already handed
        /// out keep the old colour after a change.
        /// </summary>
        public SolidColorBrush GetColor(WellGroup wellGroup)
        {
            return new SolidColorBrush(PlateConfiguration.getValveColor(wellGroup));
        }

        public void OpenPlateUnitMiniView()
        {
            if (OnOpenPlateUnitMiniView != null)
                OnOpenPlateUnitMiniView();
        }

        /// <summary>
        /// Turns the configuration's colour into a brush for the listeners; with no listener
        /// nothing is built.
        /// </summary>
        private void PlateConfiguration_OnChangedPlateColor(WellGroup well, Color color)
        {
            if (OnWellGroupColorChangedEvent != null)
                OnWellGroupColorChangedEvent(well, new SolidColorBrush(color));
        }

        private void ExperimentFile_NodeChanged(object sender, XmlNodeChangedEventArgs e)
        {
            // Starts at the parent the node was inserted into or removed from, or at the node
            // itself, and walks up to the document; the first ancestor with local name Wells, in
            // any namespace, raises the event once and ends the walk. New Contents text under
            // Wells/Well triggers it. Values that UpdateExperimentDocument writes under PlateName
            // and the other root children reach only Experiment and the document node, so saving
            // raises nothing. Because the walk starts at the parent, inserting or removing a whole
            // Wells element directly under the root raises nothing either.
            XmlNode node = e.NewParent ?? e.OldParent ?? e.Node;
            for (; node != null; node = node.ParentNode)
            {
                if (node.LocalName == "Wells")
                {
                    if (OnPlateLayoutSolutionChanged != null)
                        OnPlateLayoutSolutionChanged();
                    return;
                }
            }
        }
        #endregion

        #region Settings
        /// <summary>
        /// Opens the user INI on every call; a missing section or key gives an empty string.
        /// </summary>
        public string GetCurrentGasName(string section, string key)
        {
            return new INIFile(ConfigTool.GetUserINIPath()).IniReadValue(section, key, string.Empty);
        }

        /// <summary>
        /// Sends a notification e-mail to the recipients of the e-mail settings. Callers decide
        /// whether the user asked for it; failures are only written to the console, since this
        /// runs on a worker thread.
        /// </summary>
        public void SendEmail(string body, string subject)
        {
            ClientApplication.ClientApplication client = ClientApplication.ClientApplication.Instance();
            try
            {
                // With no recipients or no server, it returns without trying to send.
                if (client.RecipientList.Count == 0 || string.IsNullOrEmpty(client.EmailServer))
                    return;

                string serverName = client.EmailServer.Substring(client.EmailServer.IndexOf(".") + 1);
                string senderId = client.UserEmailId.Contains("@") ? client.UserEmailId : string.Format("{0}@{1}", client.UserEmailId, serverName);

                MailMessage mail = new MailMessage();
                SmtpClient smtpServer = new SmtpClient(client.EmailServer);
                // The timeout is in milliseconds, so Send gives up after five seconds.
                smtpServer.Timeout = 5000;
                smtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;

                mail.From = new MailAddress(senderId);
                foreach (string recipient in client.RecipientList)
                {
                    mail.To.Add(recipient);
                }
                mail.Subject = subject;
                // An empty body is replaced by the subject, so the message always has text.
                mail.Body = string.IsNullOrEmpty(body) ? subject : body;

                // A port that is not a number makes Convert.ToInt32 throw; like every failure
                // here, it ends in the catch and no mail is sent.
                smtpServer.Port = Convert.ToInt32(client.Port);
                smtpServer.UseDefaultCredentials = false;
                // Logs in with the user id as stored, not with the completed sender address; SSL
                // is always on.
                smtpServer.Credentials = new NetworkCredential(client.UserEmailId, client.Password);
                smtpServer.EnableSsl = true;
                smtpServer.Send(mail);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Sending e-mail failed: " + ex.Message);
            }
        }
        #endregion

        #region Save and close
        /// <summary>
        /// Saves the experiment to SelectedSaveExperimentFilePath, which then is also the
        /// SelectedFilePath that run data goes to. False when no path is set or writing fails.
        /// </summary>
        public bool SaveExperimentFile()
        {
            string path = SelectedSaveExperimentFilePath;
            // Without a save path nothing is written and no state changes.
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                // The open archive is taken out of the field first, because Save reads and then
                // disposes it; the field gets the new open archive only when Save returns.
                ZipHelper source = objValvatroZip;
                objValvatroZip = null;
                if (source == null)
                {
                    string plateFile = SelectedFilePath;
                    // else the plate definition: the experiment's, or the plate type selected in
                    // the settings, as the protocol view loads it
                    if (string.IsNullOrEmpty(plateFile) || !File.Exists(plateFile))
                        plateFile = Path.Combine(ConfigTool.GetPlatesPath(), string.IsNullOrEmpty(SelectedPlateDefinitionFileName) ?
                            new INIFile(ConfigTool.GetUserINIPath()).IniReadValue("SelectedPlateType", "PlateFileName", string.Empty) :
                            SelectedPlateDefinitionFileName + ".PlateDefinition");
                    // When no candidate file exists, the source stays null and the archive holds
                    // only the documents and run text. For example,
                    // SelectedPlateDefinitionFileName Plate1 gives Plate1.PlateDefinition in the
                    // plates folder.
                    if (File.Exists(plateFile))
                        source = new ZipHelper(plateFile);
                }

                // Runs before the dictionary is built, so Experiment.xml carries the current
                // names, modes and run times.
                UpdateExperimentDocument();

                // Keys are entry names inside the archive; Save skips documents that are null or
                // have no root.
                Dictionary<string, XmlDocument> documents = new Dictionary<string, XmlDocument>();
                documents.Add(ExperimentArchive.PlateDefinitionEntry, PlateDefinitionDoc);
                documents.Add(ExperimentArchive.ExperimentEntry, ExperimentFile);
                documents.Add(ExperimentArchive.RunProtocolEntry, RunProtocol);
                documents.Add(ExperimentArchive.LoadCellProtocolEntry, LoadCellProtocol);
                documents.Add(ExperimentArchive.PrimeProtocolEntry, PrimeProtocol);
                documents.Add(ExperimentArchive.WashProtocolEntry, WashProtocol);

                objValvatroZip = ExperimentArchive.Save(path, source, documents, RunDatatxtfileData);
                SelectedFilePath = path;
                // The changed flag is cleared only on success; a failed save leaves it as it was.
                IsExperimentFileChanged = false;
                return true;
            }
            catch (Exception ex)
            {
                // After a failure here, objValvatroZip can be null because it was cleared before
                // saving.
                Console.WriteLine("Saving the experiment failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks for a file name when the experiment has none yet, then saves it and lists it in
        /// the recent files. False when the user cancels or the save fails.
        /// </summary>
        public bool SaveExperimentFileConfirmation()
        {
            // Asks only when no save path is set; after that, calls save straight back to that
            // path with no dialog.
            if (string.IsNullOrEmpty(SelectedSaveExperimentFilePath))
            {
                INIFile iniFile = new INIFile(ConfigTool.GetUserINIPath());
                // The last folder the user saved to, or else the user's experiment folder.
                string folder = iniFile.IniReadValue("DefaultSaveExperimentPath", "FolderPath", string.Empty);
                SaveFileDialog sf = new SaveFileDialog();
                sf.InitialDirectory = string.IsNullOrEmpty(folder) ? ConfigTool.GetUserExperimentPath() : folder;
                sf.Filter = "Experiment Files (*.valvatroExp)|*.ValvatroExp";
                sf.FilterIndex = 1;
                sf.DefaultExt = ".ValvatroExp";
                // Suggests yyyy-MM-dd_HH-mm_ followed by the selected plate file name, whose last
                // extension GetFileNameWithoutExtension drops: plate file Plate1.PlateDefinition
                // gives a name ending in _Plate1, and the dialog adds .ValvatroExp.
                sf.FileName = Path.GetFileNameWithoutExtension(DateTime.Now.ToString("yyyy-MM-dd") + "_" +
                    DateTime.Now.ToString("HH-mm") + "_" +
                    iniFile.IniReadValue("SelectedPlateType", "PlateFileName", string.Empty));

                // Always-on-top windows are disallowed only while the modal dialog is open.
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
                bool? result = sf.ShowDialog(ClientApplication.ClientApplication.Instance().MainWindowRef as Window);
                ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
                // A null result (dialog closed) and false (cancelled) both count as cancel.
                if (result != true)
                    return false;

                // Path and folder are stored before saving, so if the save then fails, the next
                // call saves to this path without asking.
                SelectedSaveExperimentFilePath = sf.FileName;
                iniFile.IniWriteValue("DefaultSaveExperimentPath", "FolderPath", Path.GetDirectoryName(sf.FileName));
            }

            if (!SaveExperimentFile())
                return false;

            // The file is added to the recent files only after a successful save.
            SaveRecentFiles();
            return true;
        }

        public void SaveRecentFiles()
        {
            // Prefers the save path and falls back to the loaded file. Only .ValvatroExp names,
            // compared without case, are listed, so a plate definition the experiment started from
            // never appears.
            string file = string.IsNullOrEmpty(SelectedSaveExperimentFilePath) ? SelectedFilePath : SelectedSaveExperimentFilePath;
            if (string.IsNullOrEmpty(file) || !file.EndsWith(".ValvatroExp", StringComparison.InvariantCultureIgnoreCase))
                return;
            ExperimentArchive.SaveRecentFile(new INIFile(ConfigTool.GetUserINIPath()), file);
        }

        /// <summary>
        /// Releases the open archive, the images and the run data; the callers reset the paths
        /// and names.
        /// </summary>
        public void CloseExperiment()
        {
            // Disposing the archive releases its file so that it can be opened or overwritten
            // again.
            if (objValvatroZip != null)
            {
                objValvatroZip.Dispose();
                objValvatroZip = null;
            }
            PlateConfiguration.ClosingExperiment();
            PlateBackgroundImg = null;
            UnitBackgroundImg = null;
            // Replaced by new empty collections rather than cleared, so code still holding the old
            // ones keeps their items.
            WellGroupImgs = new List<BitmapImage>();
            WellGroupPressureImgs = new List<BitmapImage>();
            UnitViewCollection = new ObservableCollection<UnitViewData>();

            // Set through the property, so the layout handlers move to the new empty document and
            // the old one stops raising events.
            ExperimentFile = NewExperimentDocument();
            PlateDefinitionDoc = null;
            RunProtocol = null;
            LoadCellProtocol = null;
            PrimeProtocol = null;
            WashProtocol = null;
            RunProtocolData = new Protocol();

            // The modes, run times and every flag except IsExperimentRunComplete are left as they
            // are.
            RunDatatxtfileData = string.Empty;
            ErrorWarningsList = new ObservableCollection<ErrorsAndWarnings>();
            IsExperimentRunComplete = false;
            PlateBarcode = string.Empty;
            PlateDescription = string.Empty;
            ClientApplication.ClientApplication.Instance().IsExperimentOpen = false;
        }

        /// <summary>
        /// An Experiment root in the Valvatro namespace with no children and no XML declaration;
        /// UpdateExperimentDocument fills it on save.
        /// </summary>
        private static XmlDocument NewExperimentDocument()
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("Experiment", VALVATRO_NS));
            return doc;
        }

        /// <summary>
        /// Writes the experiment's names, modes and run times into Experiment.xml, beside its
        /// Wells.
        /// </summary>
        private void UpdateExperimentDocument()
        {
            // A missing or rootless document is replaced through the property, so the new one has
            // the change handlers.
            if (ExperimentFile == null || ExperimentFile.DocumentElement == null)
                ExperimentFile = NewExperimentDocument();
            XmlElement root = ExperimentFile.DocumentElement;
            SetElement(root, "PlateName", SelectedPlateName);
            SetElement(root, "ManifoldName", SelectedManiFoldName);
            SetElement(root, "PlateDefinitionFileName", SelectedPlateDefinitionFileName);
            SetElement(root, "PlateBarcode", PlateBarcode);
            SetElement(root, "PlateDescription", PlateDescription);
            // Booleans are stored as True or False; times use the round-trip "o" format, which
            // keeps fractions of a second and the DateTime kind.
            SetElement(root, "DualPressureMode", IsDualPressureMode.ToString());
            SetElement(root, "AllWellGroupAccessMode", AllWellGroupAccessMode.ToString());
            SetElement(root, "RunComplete", IsExperimentRunComplete.ToString());
            SetElement(root, "RunStartTime", RunStartTime.ToString("o"));
            SetElement(root, "RunEndTime", RunEndTime.ToString("o"));
        }

        private static void SetElement(XmlElement parent, string name, string value)
        {
            // Matches the first direct child by local name in any namespace, so an existing
            // element is updated instead of being duplicated. The name goes into the XPath as is;
            // every caller here passes a fixed literal.
            XmlNode node = parent.SelectSingleNode(string.Format("*[local-name()='{0}']", name));
            // A missing element is appended last, in the parent's namespace.
            if (node == null)
                node = parent.AppendChild(parent.OwnerDocument.CreateElement(name, parent.NamespaceURI));
            // InnerText replaces all of the element's content; null is written as an empty
            // element.
            node.InnerText = value ?? string.Empty;
        }
        #endregion
    }
}
