using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using ApplicationModel;
using DeviceManagerInterface;

namespace ProtocolViewModel
{
    /// <summary>
    /// DataContext of the plate layout: the plate image with one coloured mask per valve (well
    /// group), the contents of each unit's well groups (A1..D8: unit A to D, well group 1 to 8,
    /// kept in Experiment.ExperimentFile's Wells), the plate serial number and description, and
    /// the valve colours, which are saved with the plate definition.
    /// </summary>
    public class PlateLayoutViewModel : INotifyPropertyChanged
    {
        private const string VALVATRO_NS = "Valvatro";
        private const int CHANNEL_COUNT = 8;
        private const string UNITS = "ABCD";

        private int m_currentMaskIndex;
        private Color m_selectedColorPickerColor;

        public PlateLayoutViewModel()
        {
        }

        #region Properties
        /// <summary>
        /// Index (0 for well group 1) of the valve mask last hit.
        /// </summary>
        public int CurrentMaskIndex
        {
            get { return m_currentMaskIndex; }
            set { m_currentMaskIndex = value; Notify("CurrentMaskIndex"); }
        }

        public Color SelectedColorPickerColor
        {
            get { return m_selectedColorPickerColor; }
            set { m_selectedColorPickerColor = value; Notify("SelectedColorPickerColor"); }
        }

        public BitmapImage PlateBackgroundImage
        {
            get { return Experiment.Instance().PlateBackgroundImg; }
        }

        /// <summary>
        /// The valve masks in their valve colours (the plain masks until the coloured ones exist).
        /// </summary>
        public BitmapSource[] ValveMaskImages
        {
            get
            {
                BitmapSource[] images = new BitmapSource[CHANNEL_COUNT];
                WriteableBitmap[] coloured = Experiment.Instance().PlateConfiguration.WellGroupSourceImages;
                List<BitmapImage> masks = Experiment.Instance().WellGroupImgs;
                for (int i = 0; i < CHANNEL_COUNT; i++)
                {
                    if (coloured != null && coloured[i] != null)
                        images[i] = coloured[i];
                    else if (masks != null && i < masks.Count)
                        images[i] = masks[i];
                }
                return images;
            }
        }

        public BitmapSource Valve1MaskImage
        {
            get { return ValveMaskImages[0]; }
        }

        public string PlateBarcode
        {
            get { return Experiment.Instance().PlateBarcode; }
            set
            {
                Experiment.Instance().PlateBarcode = value;
                Experiment.Instance().IsExperimentFileChanged = true;
                Notify("PlateBarcode");
            }
        }

        public string PlateDescription
        {
            get { return Experiment.Instance().PlateDescription; }
            set
            {
                Experiment.Instance().PlateDescription = value;
                Experiment.Instance().IsExperimentFileChanged = true;
                Notify("PlateDescription");
            }
        }

        /// <summary>
        /// Contents of a well group of a unit, keyed "A1" (unit A, well group 1) to "D8".
        /// </summary>
        public string this[string well]
        {
            get
            {
                XmlNode contents = FindWell(well, false);
                return contents == null ? string.Empty : contents.InnerText;
            }
            set
            {
                XmlNode contents = FindWell(well, true);
                if (contents != null && contents.InnerText != (value ?? string.Empty))
                {
                    contents.InnerText = value ?? string.Empty;
                    Experiment.Instance().IsExperimentFileChanged = true;
                    Notify("Item[]");
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// True when pixel (x, y) of a valve mask is not transparent; that valve becomes the
        /// current one and its colour the colour picker's.
        /// </summary>
        public bool IsValveMaskHit(int x, int y)
        {
            List<BitmapImage> masks = Experiment.Instance().WellGroupImgs;
            for (int i = 0; masks != null && i < masks.Count && i < CHANNEL_COUNT; i++)
            {
                BitmapSource mask = masks[i];
                if (mask == null || x < 0 || y < 0 || x >= mask.PixelWidth || y >= mask.PixelHeight)
                    continue;
                byte[] pixel = new byte[4];
                new FormatConvertedBitmap(mask, PixelFormats.Bgra32, null, 0).CopyPixels(new System.Windows.Int32Rect(x, y, 1, 1), pixel, 4, 0);
                if (pixel[3] > 0)
                {
                    CurrentMaskIndex = i;
                    SelectedColorPickerColor = Experiment.Instance().PlateConfiguration.getValveColor((WellGroup)(i + 1));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives valve index (0 for well group 1) a new colour; the coloured masks follow.
        /// </summary>
        public void SetValveMaskImageColor(int index, Color color)
        {
            Experiment.Instance().PlateConfiguration.setValveColor((WellGroup)(index + 1), color);
            SelectedColorPickerColor = color;
            Notify("ValveMaskImages");
            Notify("Valve1MaskImage");
        }

        /// <summary>
        /// Writes the colour of valve index into the plate definition (ValveColors/ValveColor
        /// with its Index), which is saved with the experiment.
        /// </summary>
        public void SaveWellColorsToXmlData(int index)
        {
            XmlDocument doc = Experiment.Instance().PlateDefinitionDoc;
            if (doc == null || doc.DocumentElement == null)
                return;
            WellGroup wellGroup = (WellGroup)(index + 1);
            XmlElement root = doc.DocumentElement;
            XmlNode colors = root.SelectSingleNode("*[local-name()='ValveColors']");
            if (colors == null)
                colors = root.AppendChild(doc.CreateElement("ValveColors", root.NamespaceURI));
            XmlElement color = (XmlElement)colors.SelectSingleNode(string.Format("*[local-name()='ValveColor' and @Index='{0}']", (int)wellGroup));
            if (color == null)
            {
                color = (XmlElement)colors.AppendChild(doc.CreateElement("ValveColor", root.NamespaceURI));
                color.SetAttribute("Index", ((int)wellGroup).ToString());
            }
            color.InnerText = Experiment.Instance().PlateConfiguration.getValveColor(wellGroup).ToString(CultureInfo.InvariantCulture);
            Experiment.Instance().IsExperimentFileChanged = true;
        }

        /// <summary>
        /// Colours the masks with the current valve colours.
        /// </summary>
        public void UpdateWellGroupMaskImageColors()
        {
            List<BitmapImage> masks = Experiment.Instance().WellGroupImgs;
            if (masks != null && masks.Count >= CHANNEL_COUNT && !masks.Exists(m => m == null)
                && Experiment.Instance().PlateConfiguration.WellGroupSourceImages == null)
            {
                Experiment.Instance().PlateConfiguration.InitializeWellGroupImages();
            }
            Notify("PlateBackgroundImage");
            Notify("ValveMaskImages");
            Notify("Valve1MaskImage");
        }

        public void OnClosingExperiment()
        {
            PropertyChanged = null;
        }

        /// <summary>
        /// The valve colours saved in a plate definition by SaveWellColorsToXmlData.
        /// </summary>
        public static Dictionary<WellGroup, Color> ReadValveColors(XmlDocument plateDefinition)
        {
            Dictionary<WellGroup, Color> colors = new Dictionary<WellGroup, Color>();
            if (plateDefinition == null || plateDefinition.DocumentElement == null)
                return colors;
            foreach (XmlNode node in plateDefinition.DocumentElement.SelectNodes("*[local-name()='ValveColors']/*[local-name()='ValveColor']"))
            {
                int index;
                XmlAttribute indexAttribute = node.Attributes["Index"];
                if (indexAttribute != null && int.TryParse(indexAttribute.Value, out index) && Enum.IsDefined(typeof(WellGroup), index))
                {
                    try
                    {
                        colors[(WellGroup)index] = (Color)ColorConverter.ConvertFromString(node.InnerText);
                    }
                    catch (FormatException)
                    {
                        // not a colour: the default stays
                    }
                }
            }
            return colors;
        }

        /// <summary>
        /// The Contents node of the Well for key ("A1".."D8"), created when asked for.
        /// </summary>
        private XmlNode FindWell(string well, bool create)
        {
            if (string.IsNullOrEmpty(well) || well.Length < 2)
                return null;
            int unitIndex = UNITS.IndexOf(char.ToUpper(well[0])) + 1;
            int wellGroupIndex;
            if (unitIndex == 0 || !int.TryParse(well.Substring(1), out wellGroupIndex))
                return null;

            XmlDocument doc = Experiment.Instance().ExperimentFile;
            if (doc == null || doc.DocumentElement == null)
                return null;
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("on", VALVATRO_NS);
            XmlNode contents = doc.SelectSingleNode(string.Format("on:Experiment/on:Wells/on:Well[on:UnitIndex='{0}' and on:WellGroupIndex='{1}']/on:Contents", unitIndex, wellGroupIndex), ns);
            if (contents != null || !create)
                return contents;

            XmlElement root = doc.DocumentElement;
            XmlNode wells = root.SelectSingleNode("on:Wells", ns) ?? root.AppendChild(doc.CreateElement("Wells", VALVATRO_NS));
            XmlNode wellNode = wells.AppendChild(doc.CreateElement("Well", VALVATRO_NS));
            wellNode.AppendChild(doc.CreateElement("UnitIndex", VALVATRO_NS)).InnerText = unitIndex.ToString();
            wellNode.AppendChild(doc.CreateElement("WellGroupIndex", VALVATRO_NS)).InnerText = wellGroupIndex.ToString();
            return wellNode.AppendChild(doc.CreateElement("Contents", VALVATRO_NS));
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
