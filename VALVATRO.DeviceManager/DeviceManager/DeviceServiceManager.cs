/*
 * Creates and owns the device service that talks to a simulator, using an XML settings file in the
 * user settings folder to choose between a Modbus COM port connection and a direct simulator
 * connection. Loading that settings file also registers this instance in a shared Simulator.xml
 * list, giving it the next free MBI_HW_PN number and a matching name. CloseSimulatorInstance
 * removes the entry whose number equals the current MBI_HW_PN. ConfigureConnectionSettings is the
 * entry point: it stops any earlier service, reads the log flags and the connection choice, then
 * builds and configures a new service and keeps its port text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ConfigAccess;
using VALVATRO.DeviceComCommunication;
using VALVATRO.DeviceManagerInterface;
using VALVATRO.SimulatorInterface;

namespace VALVATRO.DeviceManager
{
    public class DeviceServiceManager
    {
        /// <summary>
        /// Gets the device service.
        /// </summary>
        /// <value>
        /// The device service.
        /// </value>
        public IDeviceService DeviceService
        {
            get
            {
                return m_deviceService;
            }
        }

        /// <summary>
        /// Gets the connection details.
        /// </summary>
        /// <value>
        /// The connection details.
        /// </value>
        public string ConnectionDetails
        {
            get { return m_connectionDetails; }
        }
        //Data members
        private IDeviceService m_deviceService;
        private ISimulator m_simulator;
        string m_connectionDetails = string.Empty;
        /// <summary>
        /// Stays empty until the first registration; once set, later calls to
        /// GetSimulatorInstanceName add no further entry.
        /// </summary>
        string m_SimulatorName = string.Empty;
        /// <summary>
        /// Starts at 100 and is overwritten when this instance registers; CloseSimulatorInstance
        /// uses it to find the entry to delete.
        /// </summary>
        public short MBI_HW_PN = 100;

        public DeviceServiceManager(ISimulator simulator)
        {
            m_simulator = simulator;
        }

        /// <summary>
        /// Loads the simulator configuration, creating it when missing.
        /// </summary>
        private XmlDocument GetConfiguration()
        {
            XmlDocument configurationdoc = new XmlDocument();
            string filePath = ConfigTool.GetUserSettingsPath();
            // Registration runs as a side effect of every configuration load, but only the first
            // call per instance writes a new Simulator entry.
            GetSimulatorInstanceName(filePath);
            filePath += "\\SimulatorConfig.xml";
            if (!File.Exists(filePath))
            {
                // When the file is missing, ConfigTool.CreateConfig fills configurationdoc, and
                // that document is returned without a Load.
                ConfigTool.CreateConfig(configurationdoc, filePath);
            }
            else
                configurationdoc.Load(filePath);
            return configurationdoc;
        }

        private void GetSimulatorInstanceName(string currentPath)
        {
            string SimulatorPath = currentPath + "\\Simulator.xml";
            XmlDocument doc = new XmlDocument();
            if (!File.Exists(SimulatorPath))
            {
                //Create a XmlDocument
                ConfigTool.CreateSimulatorReference(doc, SimulatorPath);
            }
            else
                doc.Load(SimulatorPath);

            XmlNode SimulatorInstanceNode = doc.SelectSingleNode("SimulatorInstance");
            if (string.IsNullOrEmpty(m_SimulatorName))
            {
                List<int> listOfNames = new List<int>();
                XmlNodeList SimulatorNodes = doc.SelectNodes("SimulatorInstance/Simulator");
                int indexValue = 0;

                foreach (XmlNode node in SimulatorNodes)
                {
                    // If the attribute text does not parse, TryParse sets indexValue to 0, and
                    // that 0 is still added to the list.
                    int.TryParse(node.Attributes["MBI_HW_PN"].Value, out indexValue);
                    listOfNames.Add(indexValue);
                }
                // For example, registered numbers 100 and 102 give 103 and the name SIMULATOR103,
                // while an empty list keeps 100 and gives SIMULATOR100.
                int MaxValue = 100;
                if (listOfNames.Count > 0)
                    MaxValue = listOfNames.Max() + 1;

                m_SimulatorName = string.Format("SIMULATOR{0}", MaxValue);
                // The cast to short keeps only the low 16 bits, so values above 32767 come out as
                // different numbers.
                MBI_HW_PN = (short)MaxValue;
                XmlElement RecentlyAddedSimulator = doc.CreateElement("Simulator");
                RecentlyAddedSimulator.SetAttribute("Name", m_SimulatorName);
                RecentlyAddedSimulator.SetAttribute("MBI_HW_PN", MBI_HW_PN.ToString());
                SimulatorInstanceNode.AppendChild(RecentlyAddedSimulator);
                doc.Save(SimulatorPath);
            }

        }


        public void CloseSimulatorInstance()
        {
            XmlDocument doc = new XmlDocument();
            string currentPath = ConfigTool.GetUserSettingsPath();
            string SimulatorPath = currentPath + "\\Simulator.xml";
            XmlDocument docx = new XmlDocument();
            docx.Load(SimulatorPath);
            XmlNode SimulatorInstanceNode = docx.SelectSingleNode("SimulatorInstance");
            // The XPath compares the attribute as text, so the entry is found only if its stored
            // text equals MBI_HW_PN.ToString().
            XmlNode child = SimulatorInstanceNode.SelectSingleNode(string.Format("Simulator[@MBI_HW_PN='{0}']", MBI_HW_PN));
            SimulatorInstanceNode.RemoveChild(child);
            docx.Save(SimulatorPath);
        }

        /// <summary>
        /// Configures the connection settings.
        /// </summary>
        public void ConfigureConnectionSettings()
        {
            // The old server is stopped before a new service is created, so two services never run
            // side by side.
            if (m_deviceService != null)
            {
                m_deviceService.StopServer();
                m_deviceService = null;
            }
            XmlDocument configurationdoc = GetConfiguration();
            if (configurationdoc == null)
                return;
            XmlNode readLogNode = configurationdoc.SelectSingleNode("Preference/ReadLog");
            // ToUpper makes the check case-insensitive, so "true" and "True" both turn logging on,
            // and a missing node means off.
            bool logRead = readLogNode != null && readLogNode.InnerText.ToUpper() == "TRUE";
            XmlNode writeLogNode = configurationdoc.SelectSingleNode("Preference/WriteLog");
            bool logWrite = writeLogNode != null && writeLogNode.InnerText.ToUpper() == "TRUE";

            XmlNode connectionNodes = configurationdoc.SelectSingleNode("Preference/ModbusConnection");
            // The Modbus path is used only when an IsSelected attribute equals TRUE in any letter
            // case. In every other case control falls through to the DirectSimulator settings.
            if (connectionNodes != null && connectionNodes.Attributes["IsSelected"] != null && connectionNodes.Attributes["IsSelected"].Value.ToUpper() == "TRUE")
            {
                XmlNode comPortNode = connectionNodes.SelectSingleNode("ComPort");

                m_deviceService = new DeviceComService(m_simulator);
                // The two paths differ only in this second ConfigurePort argument, false here and
                // true for the direct simulator, and in which node gives the port text.
                m_deviceService.ConfigurePort(comPortNode.InnerText, false);
                m_deviceService.LogReadData = logRead;
                m_deviceService.LogWriteData = logWrite;
                m_connectionDetails = comPortNode.InnerText;
                return;

            }
            // The direct simulator path is the default whenever the Modbus connection is absent or
            // not selected.
            XmlNode directSimNode = configurationdoc.SelectSingleNode("Preference/DirectSimulator");
            XmlNode simulatorNode = directSimNode.SelectSingleNode("Simulator");

            m_deviceService = new DeviceComService(m_simulator);
            m_deviceService.ConfigurePort(simulatorNode.InnerText, true);
            m_deviceService.LogReadData = logRead;
            m_deviceService.LogWriteData = logWrite;
            m_connectionDetails = simulatorNode.InnerText;

        }
    }
}
