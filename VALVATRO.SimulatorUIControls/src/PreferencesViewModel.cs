/*
 * Backs a preferences dialog that chooses between a Modbus serial connection and a direct
 * simulator, and sets read and write logging flags. Initialize must run first: it stores the
 * dialog window, fills the port list from the machine's serial ports and five fixed simulator
 * entries, then LoadConfiguration reads SimulatorConfig.xml from the user settings folder and sets
 * the selections by matching saved names against those lists. The configure command checks the
 * chosen target, SaveConfig writes the values into the same XmlDocument that was loaded, and the
 * window closes with DialogResult true. Cancel closes it with false and writes nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml;
using System.IO.Ports;
using VALVATRO.CommonLibrary;
using CommonLibrary;
using System.Runtime.CompilerServices;

namespace VALVATRO.SimulatorUIControls
{
    class PreferencesViewModel : INotifyPropertyChanged
    {
        #region Declarations

        /// <summary>
        /// Filled only by Initialize, which appends; calling Initialize twice would list each port
        /// twice.
        /// </summary>
        private ObservableCollection<ComPort> m_comPortCollection = new ObservableCollection<ComPort>();
        private ObservableCollection<ComPort> m_simCollection = new ObservableCollection<ComPort>();
        /// <summary>
        /// Assigned only at the end of LoadConfiguration; while it is null, SaveConfig writes
        /// nothing.
        /// </summary>
        XmlDocument m_configDocument = null;
        bool m_IsReadLogChecked = false;
        bool m_IsWriteLogChecked = false;
        bool m_IsModbusConnectionSelected = false;
        bool m_IsDirectSimualtorSelected = false;
        /// <summary>
        /// Both selections start as empty ComPort objects, so the checks in
        /// ExecuteConfigureSettingCommand can read their names before the user picks anything.
        /// </summary>
        ComPort m_SelectedComPort = new ComPort();
        ComPort m_SelectedSim = new ComPort();

        /// <summary>
        /// Kept as object and used only when it is a Window, which both commands check before
        /// closing it.
        /// </summary>
        private object m_parentWindow = null;
        private DelegateCommand m_configureSettingCommand;
        private DelegateCommand m_cancelCommand;
        #endregion

        #region Properties
        public ComPort SelectedComPort
        {
            get { return m_SelectedComPort; }
            set
            {
                m_SelectedComPort = value;
                Notify("SelectedComPort");
            }
        }

        public ComPort SelectedSim
        {
            get { return m_SelectedSim; }
            set
            {
                m_SelectedSim = value;
                Notify("SelectedSim");
            }
        }

        /// <summary>
        /// The setter raises no change notification; Initialize fills the backing field's
        /// collection rather than replacing it.
        /// </summary>
        public ObservableCollection<ComPort> ComPortCollection
        {
            get { return m_comPortCollection; }
            set { m_comPortCollection = value; }
        }

        public ObservableCollection<ComPort> SimCollection
        {
            get { return m_simCollection; }
            set { m_simCollection = value; }
        }

        /// <summary>
        /// Created on first read and then reused; its can-execute callback always returns true.
        /// </summary>
        public DelegateCommand ConfigureSettingCommand
        {
            get
            {
                if (m_configureSettingCommand == null)
                {
                    m_configureSettingCommand = new DelegateCommand(ExecuteConfigureSettingCommand, CanExecuteConfigureSettingCommand);
                }

                return m_configureSettingCommand;
            }
        }

        public DelegateCommand CancelCommand
        {
            get
            {
                if (m_cancelCommand == null)
                {
                    m_cancelCommand = new DelegateCommand(ExecuteCancelCommand, CanExecuteCancelCommand);
                }

                return m_cancelCommand;
            }
        }

        public bool IsReadLogChecked
        {
            get { return m_IsReadLogChecked; }
            set
            {
                m_IsReadLogChecked = value;
                Notify("IsReadLogChecked");
            }
        }

        public bool IsWriteLogChecked
        {
            get { return m_IsWriteLogChecked; }
            set
            {
                m_IsWriteLogChecked = value;
                Notify("IsWriteLogChecked");
            }
        }

        public bool IsModbusConnectionSelected
        {
            get { return m_IsModbusConnectionSelected; }
            set
            {
                m_IsModbusConnectionSelected = value;
                Notify("IsModbusConnectionSelected");
            }
        }

        public bool IsDirectSimualtorSelected
        {
            get { return m_IsDirectSimualtorSelected; }
            set
            {
                m_IsDirectSimualtorSelected = value;
                Notify("IsDirectSimualtorSelected");
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// The Modbus check runs first, so a missing port name is reported before the simulator is
        /// looked at; either failed check shows a message and returns without saving or closing.
        /// The empty catch discards any exception, so if saving throws, the dialog stays open and
        /// shows no message.
        /// </summary>
        public void ExecuteConfigureSettingCommand(object sender)
        {
            try
            {
                if (IsModbusConnectionSelected && string.IsNullOrEmpty(SelectedComPort.ComPortName))
                {
                    MessageBox.Show("Select Modbus Comport", "VALVATRO2", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                else if (IsDirectSimualtorSelected && string.IsNullOrEmpty(SelectedSim.ComPortDescription))
                {
                    MessageBox.Show("Select Simulator", "VALVATRO2", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                // Returns without writing when no document was loaded, but the window still closes
                // with DialogResult true.
                SaveConfig();

                if (m_parentWindow != null && m_parentWindow is Window)
                {
                    Window parentWindow = m_parentWindow as Window;
                    parentWindow.DialogResult = true;
                    parentWindow.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes without saving; property changes made in the dialog remain only in this view
        /// model.
        /// </summary>
        public void ExecuteCancelCommand(object sender)
        {
            if (m_parentWindow != null && m_parentWindow is Window)
            {
                Window parentWindow = m_parentWindow as Window;
                parentWindow.DialogResult = false;
                parentWindow.Close();
            }
        }

        public bool CanExecuteConfigureSettingCommand(object sender)
        {
            return true;
        }

        public bool CanExecuteCancelCommand(object sender)
        {
            return true;
        }

        /// <summary>
        /// sender should be the dialog window. The port and simulator lists must be filled before
        /// LoadConfiguration, because it finds the saved selections by searching them.
        /// </summary>
        public void Initialize(object sender)
        {
            m_parentWindow = sender;

            string[] comPorts = SerialPort.GetPortNames();
            foreach (string comPort in comPorts)
            {
                // Name and description are both the port name the OS reports, for example "COM3".
                m_comPortCollection.Add(new ComPort() { ComPortName = comPort, ComPortDescription = comPort });
            }

            // These names are what SaveConfig stores in the Simulator node and what
            // LoadConfiguration matches on the next load.
            m_simCollection.Add(new ComPort() { ComPortName = "SIM1", ComPortDescription = "SIM1", IsDirectConnect = true });
            m_simCollection.Add(new ComPort() { ComPortName = "SIM2", ComPortDescription = "SIM2", IsDirectConnect = true });
            m_simCollection.Add(new ComPort() { ComPortName = "SIM3", ComPortDescription = "SIM3", IsDirectConnect = true });
            m_simCollection.Add(new ComPort() { ComPortName = "SIM4", ComPortDescription = "SIM4", IsDirectConnect = true });
            m_simCollection.Add(new ComPort() { ComPortName = "SIM5", ComPortDescription = "SIM5", IsDirectConnect = true });

            LoadConfiguration();

            // Keeps the port the settings name; an empty one stands when none was loaded.
            if (SelectedComPort == null)
                SelectedComPort = new ComPort();

        }
        #region Read & Write Config
        /// <summary>
        /// Load the configuration
        /// </summary>
        private void LoadConfiguration()
        {
            XmlDocument configDocument = GetConfiguration();

            if (configDocument == null) return;
            XmlNode readLogNode = configDocument.SelectSingleNode("Preference/ReadLog");
            // ToUpper makes the match case-insensitive, so "True" (what SaveConfig writes) and
            // "TRUE" both count; a missing node gives false.
            IsReadLogChecked = (readLogNode != null && readLogNode.InnerText.ToUpper() == "TRUE");

            XmlNode writeLogNode = configDocument.SelectSingleNode("Preference/WriteLog");
            IsWriteLogChecked = (writeLogNode != null && writeLogNode.InnerText.ToUpper() == "TRUE");

            XmlNode modbusNode = configDocument.SelectSingleNode("Preference/ModbusConnection");

            ComPort config = null;
            // Modbus mode is chosen only when the ModbusConnection node's IsSelected attribute
            // reads true. In every other case the simulator branch runs, whatever the
            // DirectSimulator node's own IsSelected says.
            if (modbusNode != null && modbusNode.Attributes["IsSelected"] != null
                && modbusNode.Attributes["IsSelected"].Value.ToUpper() == "TRUE")
            {
                // comport collection
                XmlNode comNode = modbusNode.SelectSingleNode("ComPort");
                // When the saved port is not among the current ports (for example, "COM5" saved
                // but only "COM3" present), this yields null. Initialize then replaces it with an
                // empty ComPort, so the configure command asks for a port.
                config = m_comPortCollection.FirstOrDefault(c => c.ComPortName == comNode.InnerText);
                SelectedComPort = config;

                IsModbusConnectionSelected = true;
                IsDirectSimualtorSelected = false;
            }
            else
            {
                XmlNode directSimNode = configDocument.SelectSingleNode("Preference/DirectSimulator");
                IsModbusConnectionSelected = false;
                IsDirectSimualtorSelected = true;

                // simulator collection
                XmlNode comNode = directSimNode.SelectSingleNode("Simulator");
                var selectedSim = m_simCollection.FirstOrDefault(c => c.ComPortName == comNode.InnerText);
                // Falls back to the first entry, SIM1, when the saved simulator name matches none.
                SelectedSim = selectedSim != null ? selectedSim : m_simCollection.FirstOrDefault();
            }

            m_configDocument = configDocument;
        }

        /// <summary>
        /// Gets configuration document
        /// </summary>
        /// <returns></returns>
        private XmlDocument GetConfiguration()
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Same path that SaveConfig writes to: the user settings folder plus
            // "\SimulatorConfig.xml".
            string storePath = ConfigAccess.ConfigTool.GetUserSettingsPath();
            storePath += "\\SimulatorConfig.xml";
            if (!System.IO.File.Exists(storePath))
            {
                // When the file is absent, the empty document is passed to CreateConfig, and that
                // same document is returned for LoadConfiguration to read.
                ConfigAccess.ConfigTool.CreateConfig(xmlDoc, storePath);
            }
            else
            {
                xmlDoc.Load(storePath);
            }

            return xmlDoc;
        }
        /// <summary>
        /// Save the configuration
        /// </summary>
        private void SaveConfig()
        {
            if (m_configDocument == null) return;

            XmlNode readLogNode = m_configDocument.SelectSingleNode("Preference/ReadLog");
            // bool.ToString writes "True" or "False", which LoadConfiguration's uppercase
            // comparison reads back correctly.
            readLogNode.InnerText = IsReadLogChecked.ToString();

            XmlNode writeLogNode = m_configDocument.SelectSingleNode("Preference/WriteLog");
            writeLogNode.InnerText = IsWriteLogChecked.ToString();

            XmlNode modbusNode = m_configDocument.SelectSingleNode("Preference/ModbusConnection");
            // Both connection nodes get their IsSelected value and their stored name on every
            // save, whichever mode is chosen; an unselected placeholder writes an empty name.
            modbusNode.Attributes["IsSelected"].Value = IsModbusConnectionSelected.ToString();
            XmlNode comNode = modbusNode.SelectSingleNode("ComPort");
            comNode.InnerText = SelectedComPort.ComPortName;

            XmlNode directSimNode = m_configDocument.SelectSingleNode("Preference/DirectSimulator");
            directSimNode.Attributes["IsSelected"].Value = IsDirectSimualtorSelected.ToString();
            XmlNode simNode = directSimNode.SelectSingleNode("Simulator");
            simNode.InnerText = SelectedSim.ComPortName;

            string m_preferencePath = ConfigAccess.ConfigTool.GetUserSettingsPath();
            m_preferencePath += "\\SimulatorConfig.xml";
            // Overwrites the file that GetConfiguration read, with every node that was not changed
            // here kept as loaded.
            m_configDocument.Save(m_preferencePath);
        }
        #endregion
        #endregion

        #region Implements INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
