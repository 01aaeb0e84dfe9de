/*
 * Lets the user pick a plate type and a manifold from the list saved under
 * AvailablePlateNames/PlateNames in the user INI file. It then saves the matching plate file name
 * under SelectedPlateType/PlateFileName and navigates to the protocol view in manual mode. The
 * constructor loads that list, and if it is empty, first builds it from every *.PlateDefinition
 * file. SetDefaultPlateType fills the plate names. Setting SelectedPlateType refills the manifold
 * choices through LoadManifoldType. Entries have the form "plate full name/manifold names
 * separated by '|'/file name", joined by ','.
 */
using CommonLibrary;
using CommonUIControl;
using ConfigAccess;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;

namespace PlatesConfigurationViewModel
{
    public class PlateTypeSelectorViewModel : INotifyPropertyChanged
    {
        private DelegateCommand m_okCommand;

        private string m_errorMessage;

        private string m_plateName;

        private string m_manifoldName;

        /// <summary>
        /// Raw INI list shared by SetDefaultPlateType and LoadManifoldType; its setter raises no
        /// notification.
        /// </summary>
        private string _plateType;

        private string m_SelectedPlateType;

        private string m_SelectedManifoldType;
        
        private List<string> m_selectedPlateList = new List<string>();

        private List<string> m_selectedManifoldList = new List<string>();

        private Visibility m_ValidationLabelVisibility = Visibility.Collapsed;

        private Visibility m_ManifoldVisible;

        /// <summary>
        /// BeginWaiting and EndWaiting are paired around the OK handler.
        /// </summary>
        private CommonUIControl.ProgressManager progressManager = new CommonUIControl.ProgressManager();

        /// <summary>
        /// The prompt texts are set before loading, so they remain only when no saved or generated
        /// list exists.
        /// </summary>
        public PlateTypeSelectorViewModel()
        {
            PlateName = "Select Plate Type";
            ManifoldName = "Select Manifold Type";
            this.LoadSelectedPlateType();
        }


        public DelegateCommand OkCommand
        {
            get
            {
                if (this.m_okCommand == null)
                {
                    this.m_okCommand = new DelegateCommand(new Action<object>(this.ExecuteOkCommand), new Predicate<object>(this.CanExecuteOkCommand));
                }
                return this.m_okCommand;
            }
        }

        /// <summary>
        /// Validates the two selections, looks up the file name and navigates. The early returns
        /// still pass through finally, so EndWaiting runs on every path. The lookup uses PlateName
        /// and ManifoldName, while the checks test SelectedPlateType and SelectedManifoldType.
        /// </summary>
        public void ExecuteOkCommand(object sender)
        {
            try
            {
                progressManager.BeginWaiting();
                this.ShowError(false);
                if (string.IsNullOrEmpty(this.SelectedPlateType))
                {
                    this.ShowError(true);
                    this.ErrorMessage = "Please select both plate type and manifold type";
                    return;
                }
                if (string.IsNullOrEmpty(this.SelectedManifoldType))
                {
                    this.ShowError(true);
                    this.ErrorMessage = "Please select manifold type";
                    return;
                }

                INIFile iNIFile = new INIFile(ConfigAccess.ConfigTool.GetUserINIPath());
                var lstPlateNames = iNIFile.IniReadValue("AvailablePlateNames", "PlateNames", "").Split(',');
                // Takes the file name of the first entry that starts with the part of PlateName
                // before the first '-' and whose manifold field names ManifoldName. For
                // example, PlateName "P96 - Deep Well" gives the prefix "P96 " with its trailing
                // space kept. With ManifoldName "Std" that prefix matches "P96 - Deep
                // Well/Std/p96.PlateDefinition" and yields "p96.PlateDefinition". The manifold
                // must be one of the field's '|'-separated names. No match gives null. An entry
                // with fewer than two '/' throws and ends in the catch below.
                var plateFilename = (from item in lstPlateNames where (item.StartsWith(PlateName.Split('-')[0]) && item.Split('/')[1].Split('|').Contains(ManifoldName)) select item.Split('/')[2]).FirstOrDefault();
                this.SaveDataToIniFile("SelectedPlateType", "PlateFileName", plateFilename);
                var parameter = new object[] { "ManualMode" };
                // The protocol view receives "ManualMode" as its only navigation argument.
                ClientApplication.ClientApplication.Instance().Navigate("PROTOCOL_VIEW_CONTROL", parameter);
            }
            catch (Exception ex)
            {
                // Any exception in the lookup, the INI write or the navigation shows this same
                // message.
                CommonUIControl.ValvatroMessageBox.Show("The selected file does not exist.Please select another file", "VALVATRO2", CommonUIControl.Buttons.OK, CommonUIControl.Icons.Error);
            }
            finally
            {
                progressManager.EndWaiting();
            }
        }

        void SaveDataToIniFile(string Section, string Key, string Value)
        {
            INIFile iNIFile = new INIFile(ConfigAccess.ConfigTool.GetUserINIPath());            
            iNIFile.IniWriteValue(Section, Key, Value);
        }


        public string ManifoldName
        {
            get
            {
                return this.m_manifoldName;
            }
            set
            {
                this.m_manifoldName = value;
                this.Notify("ManifoldName");
            }
        }

        public string ErrorMessage
        {
            get
            {
                return this.m_errorMessage;
            }
            set
            {
                this.m_errorMessage = value;
                this.Notify("ErrorMessage");
            }
        }

        /// <summary>
        /// The ValidationLabelVisibility setter already notifies, so the second call raises the
        /// event twice.
        /// </summary>
        private void ShowError(bool show)
        {
            this.ValidationLabelVisibility = (show ? Visibility.Visible : Visibility.Collapsed);
            this.Notify("ValidationLabelVisibility");
        }

        public bool CanExecuteOkCommand(object sender)
        {
            return true;
        }

        public List<string> SelectedPlateTypeList
        {
            get
            {
                return this.m_selectedPlateList;
            }
            set
            {
                this.m_selectedPlateList = value;
                this.Notify("SelectedPlateTypeList");
            }
        }

        public Visibility ValidationLabelVisibility
        {
            get
            {
                return this.m_ValidationLabelVisibility;
            }
            set
            {
                this.m_ValidationLabelVisibility = value;
                this.Notify("ValidationLabelVisibility");
            }
        }

        public List<string> SelectedManifoldTypeList
        {
            get
            {
                return this.m_selectedManifoldList;
            }
            set
            {
                this.m_selectedManifoldList = value;
                this.Notify("SelectedManifoldTypeList");
            }
        }

        public string PlateType
        {
            get
            {
                return _plateType;
            }
            set
            {
                _plateType = value;
            }
        }

        public string PlateName
        {
            get
            {
                return this.m_plateName;
            }
            set
            {
                this.m_plateName = value;
                this.Notify("PlateName");
            }
        }

        /// <summary>
        /// Reads the saved list. When it is empty, the list is generated from the plate files and
        /// read again. If it is still empty, the lists stay empty and the prompt texts remain.
        /// </summary>
        public void LoadSelectedPlateType()
        {
            ConfigAccess.INIFile iNIFile = new ConfigAccess.INIFile((ConfigAccess.ConfigTool.GetUserINIPath()));

            PlateType = iNIFile.IniReadValue("AvailablePlateNames", "PlateNames", "");

            if (!string.IsNullOrEmpty(PlateType))
            {
                SetDefaultPlateType();
            }
            else
            {
                AddPlateTypes();
                PlateType = iNIFile.IniReadValue("AvailablePlateNames", "PlateNames", "");
                if (!string.IsNullOrEmpty(PlateType))
                {
                    SetDefaultPlateType();
                }
            }
        }

        /// <summary>
        /// Writes one entry per file as "Name - FullName/manifold/file". For example, Name "P96",
        /// FullName "Deep Well", manifold "Std" and file "p96.PlateDefinition" give "P96 - Deep
        /// Well/Std/p96.PlateDefinition". Any exception stops the whole loop and nothing is saved.
        /// </summary>
        private void AddPlateTypes()
        {
            string iniEntryValue = string.Empty;
            try
            {
                string[] files = Directory.GetFiles(ConfigTool.GetPlatesPath(), "*.PlateDefinition");
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    ZipHelper zipHelper = new ZipHelper(file);                    
                    XmlDocument PlateDefinitionDoc = zipHelper.GetXmlDocument("PlateDefinition.xml");

                    XmlNamespaceManager ns = new XmlNamespaceManager(PlateDefinitionDoc.NameTable);
                    ns.AddNamespace("on", "Valvatro");
                    ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    ns.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");

                    var lstPlateNames = new List<string>();

                    XmlNode plateDefinition = PlateDefinitionDoc.SelectSingleNode("on:PlateDefinition", ns);

                    string plateName = plateDefinition.Attributes["Name"] != null ? plateDefinition.Attributes["Name"].Value : string.Empty;
                    string plateFullName = plateDefinition.Attributes["FullName"] != null ? plateDefinition.Attributes["FullName"].Value : string.Empty;


                    XmlNode manifoldNode = PlateDefinitionDoc.SelectSingleNode("on:PlateDefinition/on:Manifold/on:ManifoldName", ns);
                  
                    iniEntryValue += string.Format("{0} - {1}/{2}/{3},", plateName, plateFullName, manifoldNode.InnerText, fileInfo.Name);
                }

                // Drops the trailing comma left by the loop.
                iniEntryValue = iniEntryValue.Remove(iniEntryValue.Length - 1);
                SaveDataToIniFile("AvailablePlateNames", "PlateNames", iniEntryValue);
            }
            catch (Exception ex)
            {
                ValvatroMessageBox.Show(" Invalid File ", "VALVATRO2", CommonUIControl.Buttons.OK, CommonUIControl.Icons.Warning);
            }
        }

        /// <summary>
        /// Collects the plate part of each entry into SelectedPlateTypeList. PlateName becomes the
        /// plate part of the last entry and falls back to the first list item only when that part
        /// is empty. An entry with no '/' throws at platestrings[1], and nothing here catches it.
        /// </summary>
        private void SetDefaultPlateType()
        {
            string[] platelist = PlateType.Trim().Split(',');
            string plateName = string.Empty;
            string manifoldName = string.Empty;
            for (int i = 0; i < platelist.Length; i++)
            {
                string[] platestrings = platelist[i].Split('/');
                plateName = platestrings[0];
                manifoldName = platestrings[1];
                this.SelectedPlateTypeList.Add(plateName);
            }

            // Assigning through the setter raises SelectedPlateTypeList, which the Add calls
            // above, on a plain List, do not.
            this.SelectedPlateTypeList = this.SelectedPlateTypeList.Distinct().ToList();

            ConfigAccess.INIFile iNIFile = new ConfigAccess.INIFile(ConfigAccess.ConfigTool.GetUserINIPath());

            PlateName = plateName;

            if (string.IsNullOrEmpty(PlateName))
            {
                this.PlateName = this.SelectedPlateTypeList.FirstOrDefault();
            }
        }

        public string SelectedPlateType
        {
            get
            {
                return this.m_SelectedPlateType;
            }
            // LoadManifoldType runs before the field changes, and only when the value differs, so
            // an unchanged selection keeps the current manifold list.
            set
            {
                if (this.m_SelectedPlateType != value)
                {
                    this.LoadManifoldType(value);
                }
                this.m_SelectedPlateType = value;
                this.Notify("SelectedPlateType");
            }
        }

        public string SelectedManifoldType
        {
            get
            {
                return this.m_SelectedManifoldType;
            }
            set
            {
                this.m_SelectedManifoldType = value;
                this.Notify("SelectedManifoldType");
            }
        }

        public Visibility IsManifoldVisible
        {
            get
            {
                return this.m_ManifoldVisible;
            }
            set
            {
                this.m_ManifoldVisible = value;
                this.Notify("IsManifoldVisible");
            }
        }

        /// <summary>
        /// Gathers the manifolds of every entry whose plate part equals plateType exactly, then
        /// removes duplicates and sorts them. For example, "P96 - Deep Well/Std/a,P96 - Deep
        /// Well/Deep/b" gives ["Deep","Std"] and makes the selector visible. If ManifoldName is not
        /// in the list, it becomes the first item, or null when the list is empty.
        /// </summary>
        private List<string> LoadManifoldType(string plateType)
        {
            if (this.SelectedManifoldTypeList != null)
            {
                this.SelectedManifoldTypeList.Clear();
            }
            else
            {
                this.SelectedManifoldTypeList = new List<string>();
            }

            string[] platelist = PlateType.Trim().Split(',');

            string plateName = string.Empty;
            for (int i = 0; i < platelist.Length; i++)
            {
                string[] platestrings = platelist[i].Split('/');
                plateName = platestrings[0];
                string[] manifoldType = platestrings[1].Split('|');
                string plateIniNameValue = plateType;
                if (plateIniNameValue == plateName)
                {
                    SelectedManifoldTypeList.AddRange(manifoldType);
                }
            }

            SelectedManifoldTypeList = SelectedManifoldTypeList.Distinct().ToList();
            SelectedManifoldTypeList.Sort();

            if (!SelectedManifoldTypeList.Contains(ManifoldName))
            {
                ManifoldName = SelectedManifoldTypeList.FirstOrDefault();
            }

            // The manifold selector is shown only when there is more than one manifold to choose
            // from.
            IsManifoldVisible = (SelectedManifoldTypeList.Count > 1) ? Visibility.Visible : Visibility.Collapsed;

            return SelectedManifoldTypeList;
        }

        private void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;       
    }
}
