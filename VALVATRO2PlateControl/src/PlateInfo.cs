using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml;
using ConfigAccess;
using DeviceManagerInterface;

namespace CommonLibrary
{
    /// <summary>
    /// The catalogue of plate definitions the ActiveX controls draw: every *.PlateDefinition archive in
    /// the plates folder (ConfigTool.GetPlatesPath), each a zip holding PlateDefinition.xml and the
    /// plate's images. A plate type is named "Name/ManifoldName" from PlateDefinition.xml, as the
    /// plate-types list of the client shows it.
    /// </summary>
    /// <remarks>
    /// Lives with the plate control (it needs DeviceManagerInterface's WellGroup, and
    /// DeviceManagerInterface itself references the CommonLibrary assembly), in the namespace its
    /// callers import. Images are PNG entries of the archive's Images folder:
    /// PlateBackground.png, UnitBackground.png, WellGroup1..8.png (well-group masks),
    /// WellGroupPressure1..8.png (pressure masks), UnitValve1..8.png, and the flow animation frames
    /// UnitValveArrowNegative{valve}_{frame}.png / UnitValveArrowPositive{valve}_{frame}.png with
    /// frames counted from 1. Bonded valves are the BondedValves groups of the manifold's
    /// PerfusionPressureWellGroups.
    /// </remarks>
    public class PlateInfo
    {
        private const int VALVE_COUNT = 8;
        private const string PLATE_DEFINITION_EXTENSION = "*.PlateDefinition";
        private const string PLATE_DEFINITION_XML = "PlateDefinition.xml";
        private const string IMAGES = "Images/";

        private static SortedDictionary<string, PlateInfo> sPlates = new SortedDictionary<string, PlateInfo>(StringComparer.OrdinalIgnoreCase);

        private readonly string mPlateType;
        private readonly string mFilePath;
        private readonly DateTime mFileTime;
        private bool mLoaded;

        private PlateInfo(string plateType, string filePath)
        {
            mPlateType = plateType;
            mFilePath = filePath;
            mFileTime = File.GetLastWriteTimeUtc(filePath);
        }

        public BitmapImage PlateBackgroundImg { get; private set; }
        public BitmapImage UnitBackgroundImg { get; private set; }
        public IList<BitmapImage> WellGroupImgs { get; private set; }
        public IList<BitmapImage> WellGroupPressureImgs { get; private set; }
        public IList<BitmapImage> UnitValveImgs { get; private set; }
        public IList<List<BitmapImage>> UnitValveArrowNegativePressureImgs { get; private set; }
        public IList<List<BitmapImage>> UnitValveArrowPositivePressureImgs { get; private set; }

        /// <summary>
        /// For each valve in a bonded group, all valves of that group (itself included).
        /// </summary>
        public Dictionary<WellGroup, List<WellGroup>> BondedValves { get; private set; }

        /// <summary>
        /// Rescans the plates folder. Plates whose archive is unchanged keep what they have loaded; an
        /// archive that can't be read is left out. A missing folder gives an empty catalogue.
        /// </summary>
        public static void update()
        {
            SortedDictionary<string, PlateInfo> plates = new SortedDictionary<string, PlateInfo>(StringComparer.OrdinalIgnoreCase);
            string platesPath = ConfigTool.GetPlatesPath();
            string[] files = Directory.Exists(platesPath) ? Directory.GetFiles(platesPath, PLATE_DEFINITION_EXTENSION) : new string[0];
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            foreach (string file in files)
            {
                PlateInfo known = sPlates.Values.FirstOrDefault(p => p.mFilePath == file && p.mFileTime == File.GetLastWriteTimeUtc(file));
                if (known != null)
                {
                    plates[known.mPlateType] = known;
                    continue;
                }

                string plateType = ReadPlateType(file);
                if (plateType != null && !plates.ContainsKey(plateType))
                {
                    plates[plateType] = new PlateInfo(plateType, file);
                }
            }
            sPlates = plates;
        }

        /// <summary>
        /// The plate of that type; an unknown type throws.
        /// </summary>
        public static PlateInfo find(string plateType)
        {
            PlateInfo plateInfo;
            if (plateType == null || !sPlates.TryGetValue(plateType, out plateInfo))
            {
                throw new ArgumentException(string.Format("Unknown plate type \"{0}\". Known plate types: {1}",
                    plateType, string.Join(", ", sPlates.Keys)), "plateType");
            }
            return plateInfo;
        }

        public static string[] getPlateTypeList()
        {
            return sPlates.Keys.ToArray();
        }

        /// <summary>
        /// Reads the plate's images and bonded valves from its archive, once.
        /// </summary>
        public void load()
        {
            if (mLoaded)
            {
                return;
            }

            ZipHelper zipHelper = new ZipHelper(mFilePath);
            try
            {
                PlateBackgroundImg = zipHelper.GetImage(IMAGES + "PlateBackground.png");
                UnitBackgroundImg = zipHelper.GetImage(IMAGES + "UnitBackground.png");

                List<BitmapImage> wellGroupImgs = new List<BitmapImage>();
                List<BitmapImage> wellGroupPressureImgs = new List<BitmapImage>();
                List<BitmapImage> unitValveImgs = new List<BitmapImage>();
                List<List<BitmapImage>> negativeImgs = new List<List<BitmapImage>>();
                List<List<BitmapImage>> positiveImgs = new List<List<BitmapImage>>();
                for (int valve = 1; valve <= VALVE_COUNT; valve++)
                {
                    wellGroupImgs.Add(zipHelper.GetImage(string.Format(IMAGES + "WellGroup{0}.png", valve)));
                    wellGroupPressureImgs.Add(zipHelper.GetImage(string.Format(IMAGES + "WellGroupPressure{0}.png", valve)));
                    unitValveImgs.Add(zipHelper.GetImage(string.Format(IMAGES + "UnitValve{0}.png", valve)));
                    negativeImgs.Add(ReadFrames(zipHelper, IMAGES + "UnitValveArrowNegative", valve));
                    positiveImgs.Add(ReadFrames(zipHelper, IMAGES + "UnitValveArrowPositive", valve));
                }
                WellGroupImgs = wellGroupImgs;
                WellGroupPressureImgs = wellGroupPressureImgs;
                UnitValveImgs = unitValveImgs;
                UnitValveArrowNegativePressureImgs = negativeImgs;
                UnitValveArrowPositivePressureImgs = positiveImgs;

                BondedValves = ReadBondedValves(zipHelper.GetXmlDocument(PLATE_DEFINITION_XML));
                mLoaded = true;
            }
            finally
            {
                zipHelper.Dispose();
            }
        }

        private static List<BitmapImage> ReadFrames(ZipHelper zipHelper, string prefix, int valve)
        {
            List<BitmapImage> frames = new List<BitmapImage>();
            for (int frame = 1; zipHelper.ContainsEntry(string.Format("{0}{1}_{2}.png", prefix, valve, frame)); frame++)
            {
                frames.Add(zipHelper.GetImage(string.Format("{0}{1}_{2}.png", prefix, valve, frame)));
            }
            return frames;
        }

        private static XmlNamespaceManager GetNamespaceManager(XmlDocument doc)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("on", "Valvatro");
            return ns;
        }

        /// <summary>
        /// "Name/ManifoldName" of the archive's PlateDefinition.xml, or null when it has none.
        /// </summary>
        private static string ReadPlateType(string file)
        {
            try
            {
                ZipHelper zipHelper = new ZipHelper(file);
                try
                {
                    XmlDocument doc = zipHelper.GetXmlDocument(PLATE_DEFINITION_XML);
                    XmlNamespaceManager ns = GetNamespaceManager(doc);
                    XmlNode plateDefinition = doc.SelectSingleNode("on:PlateDefinition", ns);
                    XmlAttribute name = plateDefinition == null ? null : plateDefinition.Attributes["Name"];
                    if (name == null || name.Value == "")
                    {
                        return null;
                    }
                    XmlNode manifoldNode = doc.SelectSingleNode("on:PlateDefinition/on:Manifold/on:ManifoldName", ns);
                    return manifoldNode == null ? name.Value : name.Value + "/" + manifoldNode.InnerText.Trim();
                }
                finally
                {
                    zipHelper.Dispose();
                }
            }
            catch (Exception)
            {
                // Not a readable plate definition: left out of the catalogue.
                return null;
            }
        }

        private static Dictionary<WellGroup, List<WellGroup>> ReadBondedValves(XmlDocument doc)
        {
            Dictionary<WellGroup, List<WellGroup>> bondedValves = new Dictionary<WellGroup, List<WellGroup>>();
            XmlNamespaceManager ns = GetNamespaceManager(doc);
            XmlNodeList groups = doc.SelectNodes("on:PlateDefinition/on:Manifold/on:PerfusionPressureWellGroups/on:BondedValves", ns);
            foreach (XmlNode group in groups)
            {
                List<WellGroup> valves = new List<WellGroup>();
                foreach (XmlNode valveNode in group.SelectNodes("on:Valve", ns))
                {
                    WellGroup valve;
                    if (Enum.TryParse<WellGroup>(valveNode.InnerText.Trim(), out valve))
                    {
                        valves.Add(valve);
                    }
                }
                foreach (WellGroup valve in valves)
                {
                    bondedValves[valve] = valves;
                }
            }
            return bondedValves;
        }
    }
}
