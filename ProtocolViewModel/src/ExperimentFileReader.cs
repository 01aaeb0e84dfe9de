using System;
using System.Globalization;
using System.Xml;
using ApplicationModel;
using CommonLibrary;

namespace ProtocolViewModel
{
    /// <summary>
    /// What a .ValvatroExp or .PlateDefinition archive holds, as ProtocolViewControlViewModel
    /// puts it into Experiment. Entry names are those ExperimentArchive writes.
    /// </summary>
    public class ExperimentFileContent
    {
        public XmlDocument PlateDefinitionDoc;
        public XmlDocument ExperimentFile;
        public XmlDocument RunProtocol;
        public XmlDocument LoadCellProtocol;
        public XmlDocument PrimeProtocol;
        public XmlDocument WashProtocol;
        public string RunData = string.Empty;
        public string PlateName = string.Empty;
        public string ManifoldName = string.Empty;
        public string PlateDefinitionFileName = string.Empty;
        public string PlateBarcode = string.Empty;
        public string PlateDescription = string.Empty;
        public double PressureMin;
        public double PressureMax;
        public bool IsDualPressureMode;
        public bool AllWellGroupAccessMode;
        public bool IsRunComplete;
        public DateTime RunStartTime;
        public DateTime RunEndTime;
    }

    /// <summary>
    /// Reads an experiment or plate definition archive (no WPF types; the images are read by the
    /// view model).
    /// </summary>
    public static class ExperimentFileReader
    {
        private const string VALVATRO_NS = "Valvatro";

        public static ExperimentFileContent Read(ZipHelper zip)
        {
            ExperimentFileContent content = new ExperimentFileContent();
            content.PlateDefinitionDoc = zip.GetXmlDocument(ExperimentArchive.PlateDefinitionEntry);
            content.ExperimentFile = zip.GetXmlDocument(ExperimentArchive.ExperimentEntry);
            if (content.ExperimentFile.DocumentElement == null)
            {
                content.ExperimentFile.AppendChild(content.ExperimentFile.CreateElement("Experiment", VALVATRO_NS));
            }
            content.RunProtocol = ReadProtocol(zip, ExperimentArchive.RunProtocolEntry);
            content.LoadCellProtocol = ReadProtocol(zip, ExperimentArchive.LoadCellProtocolEntry);
            content.PrimeProtocol = ReadProtocol(zip, ExperimentArchive.PrimeProtocolEntry);
            content.WashProtocol = ReadProtocol(zip, ExperimentArchive.WashProtocolEntry);
            content.RunData = zip.GetTextFile(ExperimentArchive.RunDataEntry) ?? string.Empty;

            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("on", VALVATRO_NS);
            XmlNode plate = content.PlateDefinitionDoc.SelectSingleNode("on:PlateDefinition", ns);
            if (plate != null && plate.Attributes["Name"] != null)
            {
                content.PlateName = plate.Attributes["Name"].Value;
            }
            XmlNode manifold = content.PlateDefinitionDoc.SelectSingleNode("on:PlateDefinition/on:Manifold/on:ManifoldName", ns);
            if (manifold != null)
            {
                content.ManifoldName = manifold.InnerText.Trim();
                // The manifold's pressure range (kPa), where the plate definition gives one.
                double.TryParse(Text((XmlElement)manifold.ParentNode, "PressureMin", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out content.PressureMin);
                double.TryParse(Text((XmlElement)manifold.ParentNode, "PressureMax", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out content.PressureMax);
            }

            // The experiment's own values, as Experiment writes them beside its Wells.
            XmlElement root = content.ExperimentFile.DocumentElement;
            content.PlateName = Text(root, "PlateName", content.PlateName);
            content.ManifoldName = Text(root, "ManifoldName", content.ManifoldName);
            content.PlateDefinitionFileName = Text(root, "PlateDefinitionFileName", string.Empty);
            content.PlateBarcode = Text(root, "PlateBarcode", string.Empty);
            content.PlateDescription = Text(root, "PlateDescription", string.Empty);
            bool.TryParse(Text(root, "DualPressureMode", "false"), out content.IsDualPressureMode);
            bool.TryParse(Text(root, "AllWellGroupAccessMode", "false"), out content.AllWellGroupAccessMode);
            bool.TryParse(Text(root, "RunComplete", "false"), out content.IsRunComplete);
            // Experiment.xml is saved before the run; the timeline marks the run complete when it
            // starts and from then on writes RunData.txt, so run data means the run was done.
            content.IsRunComplete |= content.RunData.Length > 0;
            DateTime.TryParse(Text(root, "RunStartTime", string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out content.RunStartTime);
            DateTime.TryParse(Text(root, "RunEndTime", string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out content.RunEndTime);
            return content;
        }

        /// <summary>
        /// The protocol entry, or an empty Protocol document when the archive has none.
        /// </summary>
        private static XmlDocument ReadProtocol(ZipHelper zip, string entry)
        {
            XmlDocument doc = zip.GetXmlDocument(entry);
            if (doc.DocumentElement == null)
            {
                doc.AppendChild(doc.CreateElement("Protocol", VALVATRO_NS));
            }
            return doc;
        }

        private static string Text(XmlElement parent, string name, string defaultValue)
        {
            XmlNode node = parent.SelectSingleNode(string.Format("*[local-name()='{0}']", name));
            return (node == null || string.IsNullOrEmpty(node.InnerText)) ? defaultValue : node.InnerText;
        }
    }
}
