/*
 * Builds a grid of the plate definitions found in the plates folder and saves the user's checked
 * plate and manifold pairs to the user INI file. Initialize reads the saved value from
 * AvailablePlateNames/PlateNames and loads every *.PlateDefinition file into PlateTypes.
 * PlateTypes has one row per plate Name and one boolean column per manifold. When nothing was
 * saved, every available cell is checked and saved at once; otherwise the saved checks are
 * restored. ExecuteOkCommand turns the checked cells back into comma-separated "full
 * name/manifold/file" entries. PlateType is a bindable item whose list is read only by
 * GetCheckedItems.
 */
using CommonLibrary;
using CommonUIControl;
using ConfigAccess;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;

namespace PlatesConfigurationView
{
    public class PlateTypesViewModel : INotifyPropertyChanged
    {

        private DelegateCommand m_okCommand;

        /// <summary>
        /// Items read by GetCheckedItems; the grid itself is held in PlateTypes, not in this list.
        /// </summary>
        private ObservableCollection<PlateType> m_plateTypeList = new ObservableCollection<PlateType>();

        /// <summary>
        /// Holds the document most recently read by AddPlateTypes; it is replaced for each file.
        /// </summary>
        private XmlDocument m_plateDefinition;

        private DelegateCommand m_selectAllCommand;

        /// <summary>
        /// Set to true when AddPlateTypes fails; nothing in this class sets it back to false.
        /// </summary>
        public bool CheckErrorFlag;
        public bool IsPlateNameChecked;

        /// <summary>
        /// Raw INI value: comma-separated entries of the form "plate full name/manifold/file name".
        /// </summary>
        private string m_savedIniPlate;

        private DataTable m_PlateTypes;

        public PlateTypesViewModel()
        {
            m_plateDefinition = new XmlDocument();
        }

        /// <summary>
        /// Created on first read with three text columns. LoadPlateTypes later adds one boolean
        /// column per manifold. In those columns a DBNull cell means the plate has no file for that
        /// manifold, false means the manifold is available but unchecked, and true means it is
        /// checked.
        /// </summary>
        public DataTable PlateTypes
        {
            get
            {
                if (m_PlateTypes == null)
                {
                    m_PlateTypes = new DataTable();
                    m_PlateTypes.Columns.Add("PlateName", typeof(string)).Caption = "Plate Name";
                    m_PlateTypes.Columns.Add("PlateFullName", typeof(string)).Caption = "Plate Name";
                    m_PlateTypes.Columns.Add("PlateFilePath", typeof(string)).Caption = "PlateFilePath";                    
                }
                return m_PlateTypes;
            }
            set
            {
                m_PlateTypes = value;
                // Raising the notification lets bindings pick up columns that were added after the
                // grid first bound.
                this.Notify("PlateTypes");
            }
        }

        public string SavedIniPlate
        {
            get
            {
                return this.m_savedIniPlate;
            }
            set
            {
                this.m_savedIniPlate = value;
                this.Notify("SavedIniPlate");
            }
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


        public DelegateCommand SelectAllCommand
        {
            get
            {
                if (this.m_selectAllCommand == null)
                {
                    this.m_selectAllCommand = new DelegateCommand(new Action<object>(this.ExecuteSelectAllCommand), new Predicate<object>(this.CanExecuteSelectAllCommand));
                }
                return this.m_selectAllCommand;
            }
        }

        public ObservableCollection<PlateType> PlateTypeList
        {
            get
            {
                return this.m_plateTypeList;
            }
            set
            {
                this.m_plateTypeList = value;
            }
        }

        #region Methods

        /// <summary>
        /// The order matters. The saved value must be read before the branch below, and the table
        /// must be filled before SetCheckedItems can match rows and columns. With an empty saved
        /// value, every available manifold is checked and written straight back, so the INI file
        /// gets seeded.
        /// </summary>
        public void Initialize()
        {            
            this.GetSavedValues();
            this.AddPlateTypes();

            if (string.IsNullOrEmpty(SavedIniPlate))
            {
                this.ExecuteSelectAllCommand(SavedIniPlate);
                this.ExecuteOkCommand(SavedIniPlate);                
            }
            else
            {
                this.SetCheckedItems();
            }
        }

        /// <summary>
        /// Loads each *.PlateDefinition file through ZipHelper, which supplies its
        /// PlateDefinition.xml, and merges it into the table. LoadPlateTypes swallows its own
        /// errors. An exception here comes from listing or opening a file: it stops the loop, keeps
        /// the rows already loaded, shows a warning and sets CheckErrorFlag.
        /// </summary>
        private void AddPlateTypes()
        {
            ZipHelper zipHelper;
            string errorLine = string.Empty;
            try
            {
                string[] files = Directory.GetFiles(ConfigTool.GetPlatesPath(), "*.PlateDefinition");
                
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    zipHelper = new ZipHelper(file);
                    m_plateDefinition = zipHelper.GetXmlDocument("PlateDefinition.xml");
                    
                    this.LoadPlateTypes(this.m_plateDefinition, fileInfo);
                    zipHelper.Dispose();
                    zipHelper = null;
                }
                // Assigning the same table to itself runs the setter, which raises PlateTypes so
                // the grid rebinds after columns were added.
                this.PlateTypes = this.PlateTypes;
            }
            catch (Exception ex)
            {
                ValvatroMessageBox.Show(" Invalid File " + errorLine, "VALVATRO2", CommonUIControl.Buttons.OK, CommonUIControl.Icons.Warning);
                CheckErrorFlag = true;
            }
        }

        /// <summary>
        /// Merges one plate definition into the table. Rows are keyed by the Name attribute, so
        /// files that share a plate name but differ in manifold fill the same row. A missing
        /// PlateDefinition or ManifoldName node throws a NullReferenceException, which the empty
        /// catch swallows.
        /// </summary>
        private void LoadPlateTypes(XmlDocument PlateDefinitionDoc, FileInfo File)
        {
            try
            {
                bool PlateAdded = false;
                XmlNamespaceManager ns = new XmlNamespaceManager(PlateDefinitionDoc.NameTable);
                ns.AddNamespace("on", "Valvatro");
                ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                ns.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");


                // Only the "on" prefix is used in these queries.
                XmlNode plateDefinition = PlateDefinitionDoc.SelectSingleNode("on:PlateDefinition", ns);

                string plateName = plateDefinition.Attributes["Name"] != null ? plateDefinition.Attributes["Name"].Value : string.Empty;
                string plateFullName = plateDefinition.Attributes["FullName"] != null ? plateDefinition.Attributes["FullName"].Value : string.Empty;


                XmlNode manifoldNode = PlateDefinitionDoc.SelectSingleNode("on:PlateDefinition/on:Manifold/on:ManifoldName", ns);
                PlateType plate = new PlateType();
                // For example, Name "P96" with manifold "Std" gives "P96/Std".
                string strPlateName = string.Format("{0}/{1}", plateName, manifoldNode.InnerText);
                plate.PlateName = strPlateName;
                plate.ManifoldType = manifoldNode.InnerText;
                plate.FileName = File.Name;

                // The column name is the trimmed manifold text, while the caption keeps the
                // untrimmed text.
                if (!PlateTypes.Columns.Contains(manifoldNode.InnerText.Trim()))
                {
                    PlateTypes.Columns.Add(manifoldNode.InnerText.Trim(), typeof(bool)).Caption = manifoldNode.InnerText;
                    PlateTypes.Columns[manifoldNode.InnerText.Trim()].DefaultValue = null;                  
                }

                DataRow dataRow;
                // Single quotes are doubled so the name stays valid inside the filter string. For
                // example, A'B becomes 'A''B'.
                if (PlateTypes.Select("PlateName='" + plateName.Replace("'", "''") + "'").Count() > 0)
                {
                    PlateAdded = true;
                    dataRow = PlateTypes.Select("PlateName='" + plateName.Replace("'", "''") + "'").FirstOrDefault();
                }
                else
                {
                    dataRow = PlateTypes.NewRow();
                    PlateTypes.Rows.Add(dataRow);
                }
               
                dataRow["PlateName"] = plateName;                
                dataRow["PlateFullName"] = string.Format("{0} - {1}", plateName, plateFullName);
                // PlateFilePath collects "manifold|file" pairs, with the newest first. For
                // example, "Std|p1.PlateDefinition" followed by a second file with manifold Deep
                // becomes "Deep|p2.PlateDefinition,Std|p1.PlateDefinition". ExecuteOkCommand trims
                // the manifold part when it compares.
                dataRow["PlateFilePath"] = PlateAdded ? manifoldNode.InnerText + "|" + File.Name + "," + dataRow["PlateFilePath"] : manifoldNode.InnerText + "|" + File.Name;
                // Storing 0 gives false, which marks this manifold as available but unchecked. The
                // row's other manifold cells stay DBNull.
                dataRow[manifoldNode.InnerText.Trim()] = 0;
                                
                PlateAdded = false;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Restores the checks from the saved entries "full name/manifold/file". A row is matched
        /// by PlateFullName, and then the cell in the column named by the manifold is set to true.
        /// An entry without '/' throws an IndexOutOfRangeException at the split below.
        /// </summary>
        private void SetCheckedItems()
        {
            if (!string.IsNullOrEmpty(SavedIniPlate))
            {
                string[] platelist = SavedIniPlate.Split(',');
                string manifoldValue;

                foreach (string plate in platelist)
                {
                    manifoldValue = plate.Split('/')[1];
                    if (!string.IsNullOrEmpty(manifoldValue))
                    {
                        foreach (DataRow row in PlateTypes.Rows)
                        {
                            if (row["PlateFullName"].ToString() == plate.Split('/')[0])
                            {
                                foreach (DataColumn column in PlateTypes.Columns)
                                {
                                    // DBNull prints as an empty string, so only manifolds the
                                    // plate actually has can be checked.
                                    if (!string.IsNullOrEmpty(row[column].ToString()) && string.Equals(manifoldValue, column.ColumnName))
                                    {
                                        row[column] = true;                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each checked cell is written back as "PlateFullName/manifold/file", and the entries are
        /// joined with ','. For example, with full name "P96 - Deep Well", PlateFilePath
        /// "Deep|p2,Std|p1" and only Std checked, the entry is "P96 - Deep Well/Std/p1". The value
        /// is saved even when it is empty, and the next Initialize then checks everything again.
        /// </summary>
        public void ExecuteOkCommand(object sender)
        {
            bool AddValue = false;
            bool SingleValue = false;
            string csvPlateFiles = string.Empty;
            foreach (DataRow row in PlateTypes.Rows)
            {
                AddValue = false;
                SingleValue = false;
                string itemValue = string.Empty;                
                foreach (DataColumn column in PlateTypes.Columns)
                {
                    // A true boolean cell prints as "True". False and DBNull cells do not match.
                    if (row[column].ToString() == "True")
                    {
                        if (string.IsNullOrEmpty(itemValue))
                        {
                            // itemValue becomes a '|'-joined list of the checked column names.
                            // SingleValue means at least one column is checked, and AddValue means
                            // more than one.
                            itemValue = column.ColumnName;
                            AddValue = false;
                            SingleValue = true;
                        }
                        else
                        {
                            itemValue = itemValue + "|" + column.ColumnName;
                            AddValue = true;
                            SingleValue = true;
                        }
                    }
                }
                // SingleValue is set whenever any column is checked, so this test passes exactly
                // when the row has a checked column.
                if (SingleValue || AddValue)
                {
                    string[] PlateFilePathValues = row["PlateFilePath"].ToString().Split(',');
                    foreach (string PlatePath in PlateFilePathValues)
                    {
                        if (AddValue)
                        {
                            string[] values = itemValue.Split('|');
                            foreach (string str in values)
                            {
                                // The checked name is compared with the trimmed manifold part of
                                // the "manifold|file" entry.
                                if (PlatePath.Split('|')[0].Trim() == str)
                                {
                                    csvPlateFiles = string.IsNullOrEmpty(csvPlateFiles) ? row["PlateFullName"] + @"/" + str + @"/" + PlatePath.Split('|')[1] : csvPlateFiles + "," + row["PlateFullName"] + @"/" + str + @"/" + PlatePath.Split('|')[1];
                                }
                            }
                        }
                        else if (SingleValue && PlatePath.Split('|')[0].Trim() == itemValue)
                        {
                            csvPlateFiles = string.IsNullOrEmpty(csvPlateFiles) ? row["PlateFullName"] + @"/" + itemValue + @"/" + PlatePath.Split('|')[1] : csvPlateFiles + "," + row["PlateFullName"] + @"/" + itemValue + @"/" + PlatePath.Split('|')[1];
                        }
                    }
                }
            }
            
            this.SaveDataToXml("AvailablePlateNames", "PlateNames", csvPlateFiles);
        }

        /// <summary>
        /// Joins "PlateName/FileName" for each item in PlateTypeList, or only for the checked items
        /// when VerifyCheckedItems is true. The trailing comma is removed, so an empty result is
        /// "".
        /// </summary>
        public string GetCheckedItems(bool VerifyCheckedItems)
        {
            StringBuilder checkedItems = new StringBuilder();
            foreach (PlateType plateType in m_plateTypeList)
            {
                if (VerifyCheckedItems)
                {
                    if (plateType.IsChecked)
                        checkedItems.Append(string.Format("{0}/{1},", plateType.PlateName, plateType.FileName));
                }
                else
                {
                    checkedItems.Append(string.Format("{0}/{1},", plateType.PlateName, plateType.FileName));
                }
            }
            return checkedItems.ToString().TrimEnd(',');
        }

        /// <summary>
        /// Writes one key to the user INI file, creating a new INIFile for each call.
        /// </summary>
        private void SaveDataToXml(string Section, string Key, string Value)
        {
            INIFile iNIFile = new INIFile(ConfigAccess.ConfigTool.GetUserINIPath());
            iNIFile.IniWriteValue(Section, Key, Value);
        }

        private void GetSavedValues()
        {
            INIFile iNIFile = new INIFile(ConfigAccess.ConfigTool.GetUserINIPath());
            SavedIniPlate = iNIFile.IniReadValue("AvailablePlateNames", "PlateNames", "");
        }

        public bool CanExecuteOkCommand(object sender)
        {
            return true;
        }

        
        /// <summary>
        /// Sets every available manifold cell to "True", which the boolean column stores as true.
        /// DBNull cells stay unset, so plates are never given manifolds they lack.
        /// </summary>
        public void ExecuteSelectAllCommand(object sender)
        {
            foreach (DataRow row in PlateTypes.Rows)
            {
                foreach (DataColumn column in PlateTypes.Columns)
                {
                    if (column.DataType == typeof(System.Boolean))                    
                        if (!string.IsNullOrEmpty(row[column].ToString())) row[column] = "True";
                }
            }
        }

        public bool CanExecuteSelectAllCommand(object sender)
        {
            return true;
        }

        #endregion

        #region INotifyPropertyChanged Members

        private void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion        
    }

    /// <summary>
    /// Bindable plate entry; each setter raises PropertyChanged with its own property name.
    /// </summary>
    public class PlateType : INotifyPropertyChanged
    {
        private string _plateName;

        private string _manifoldType;

        private bool isChecked;

        private string _fileName;

        public string PlateName
        {
            get
            {
                return this._plateName;
            }
            set
            {
                this._plateName = value;
                this.Notify("PlateName");
            }
        }

        public string ManifoldType
        {
            get
            {
                return this._manifoldType;

            }
            set
            {
                this._manifoldType = value;                
                this.Notify("ManifoldType");
            }
        }

        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }
            set
            {
                this.isChecked = value;
                this.Notify("IsChecked");
            }
        }

        public string FileName
        {
            get
            {
                return this._fileName;
            }
            set
            {
                this._fileName = value;
                this.Notify("FileName");
            }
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
