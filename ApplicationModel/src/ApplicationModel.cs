/*
 * Keeps the plate's display colours and the recoloured bitmaps derived from them, plus an
 * observable record of one procedure step. PlateConfiguration stores eight valve colours and two
 * pressure colours in the user INI file as integer colour codes. It builds per-well-group
 * WriteableBitmaps by recolouring source images taken from the Experiment singleton. Construct it
 * first, since the constructor loads the colours. Call InitializeWellGroupImages before colour
 * changes can rebuild images, and ClosingExperiment drops them. ProcedureStep raises
 * PropertyChanged for every setter, and OnUpdateProcedureStep only when step content or a valve
 * group changes.
 */
using CommonLibrary;
using DeviceManagerInterface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text;
using ConfigAccess;
using System.Windows.Input;
using System.IO;
using System.Xml.Serialization;

namespace ApplicationModel
{
    /// <summary>
    /// Interpreted the all the possible PDC errors according to error-step, error-type
    /// </summary>
    public class ErrorsAndWarnings
    {
        // time of error happened
        public DateTime ErrorDateTime { get; set; }
        // which step happened
        public int Step { get; set; }
        // which repeat within this step happened
        public int Repeat { get; set; }
        // the type of error, e.g. valve error
        public string Type { get; set; }
        // detailed description of the reason this error was triggered
        public string Reason { get; set; }
        // which actual device caused issue
        public EventType ErrorEventType { get; set; }
        public Boolean IsErrorCleared { get; set; }
    }

    /// <summary>
    /// Stores plate configuration details - plate color, gas source configuration and possible paths.
    /// </summary>
    public class PlateConfiguration : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only from UpdateColorChanged, after a non-default configuration has rebuilt that
        /// well group's images.
        /// </summary>
        public event ChangedPlateColor OnChangedPlateColor;

        /// <summary>
        /// Raised only from UpdatePlatPressureColorChanged, after all eight pressure images of one
        /// kind have been recoloured.
        /// </summary>
        public event ChangedPlatePressureColor OnChangedPlatePressureColor;

        /// <summary>
        /// Sizes every per-channel array; a channel index is always the WellGroup value minus one.
        /// </summary>
        private const int CHANNEL_COUNT = 8;
        /// <summary>
        /// Starts as default Color values, which have alpha 0. Colours read from the INI file have
        /// alpha 255, so the first SetDefaultColors counts every channel as changed.
        /// </summary>
        private Color[] m_ValveColors = new Color[CHANNEL_COUNT];

        /// <summary>
        /// Opened at the user INI path in the constructor; all colour reads and writes in this
        /// class go through it.
        /// </summary>
        ConfigAccess.INIFile m_Objfile;
        /// <summary>
        /// Chooses the branch in setValveColor and the two Update methods. When true, valve colours
        /// are written back to the INI file and no images or events are produced. When false,
        /// images are rebuilt and events raised, but valve colours are not written to the INI file.
        /// </summary>
        private bool m_isDefaultConfig;//changed to make image load only once

        private SolidColorBrush m_PressureXcolor;
        public SolidColorBrush PressureXcolor
        {
            get { return m_PressureXcolor; }
            set
            {
                // SolidColorBrush is compared by reference here, so assigning a new brush with the
                // same colour still counts as a change and rewrites the INI entry. A null value
                // fails on .Color below.
                if (m_PressureXcolor != value)
                {
                    m_PressureXcolor = value;
                    Int32 colorCode;
                    byte[] data = new byte[4];
                    Byte forth = m_PressureXcolor.Color.B;
                    Byte third = m_PressureXcolor.Color.G;
                    Byte second = m_PressureXcolor.Color.R;
                    data[0] = forth;
                    data[1] = third;
                    data[2] = second;
                    // The bytes B, G, R, 0 are read as an Int32 in machine byte order. On
                    // little-endian, R=255, G=128, B=0 gives 0x00FF8000 = 16744448. Alpha is not
                    // stored.
                    colorCode = System.BitConverter.ToInt32(data, 0);
                    // Written whatever m_isDefaultConfig is, unlike valve colours, which
                    // setValveColor persists only for the default configuration.
                    m_Objfile.IniWriteValue("UserPressureColors", "PressureX", colorCode.ToString());
                    // No PropertyChanged is raised for this property; listeners learn of the
                    // change only through OnChangedPlatePressureColor, and only for a non-default
                    // configuration.
                    UpdatePlatPressureColorChanged(true, m_PressureXcolor.Color);
                }
            }
        }

        private SolidColorBrush m_PressureYcolor;
        public SolidColorBrush PressureYcolor
        {
            get { return m_PressureYcolor; }
            set
            {
                // Same reference comparison, encoding and INI handling as PressureXcolor, but uses
                // key PressureY and passes false so only the Y pressure images are rebuilt.
                if (m_PressureYcolor != value)
                {
                    m_PressureYcolor = value;
                    Int32 colorCode;
                    byte[] data = new byte[4];
                    Byte forth = m_PressureYcolor.Color.B;
                    Byte third = m_PressureYcolor.Color.G;
                    Byte second = m_PressureYcolor.Color.R;
                    data[0] = forth;
                    data[1] = third;
                    data[2] = second;

                    colorCode = System.BitConverter.ToInt32(data, 0);
                    m_Objfile.IniWriteValue("UserPressureColors", "PressureY", colorCode.ToString());
                    UpdatePlatPressureColorChanged(false, m_PressureYcolor.Color);
                }
            }
        }

        /// <summary>
        /// WellGroup values are 1-based: WG1 maps to index 0 and WG8 to index 7. Any value outside
        /// 1..CHANNEL_COUNT throws IndexOutOfRangeException.
        /// </summary>
        public Color getValveColor(WellGroup wg)
        {
            return m_ValveColors[(int)wg-1];
        }

        /// <summary>
        /// Does nothing when the stored colour already equals the new one. Otherwise it stores the
        /// colour first so UpdateColorChanged reads the new value through getValveColor. Then it
        /// persists (default configuration) or rebuilds images (non-default configuration), and
        /// finally raises PropertyChanged.
        /// </summary>
        public void setValveColor(WellGroup wg, Color color)
        {
            if (m_ValveColors[(int)wg-1] != color)
            {
                m_ValveColors[(int)wg - 1] = color;
                if (m_isDefaultConfig)
                {
                    // Key is V followed by the WellGroup number, e.g. WG3 writes key V3 in section
                    // UserValveColors, the same key SetDefaultColors reads.
                    SetColorToINIFile("UserValveColors", String.Format("V{0}", (int)wg), color);
                }
                UpdateColorChanged(wg, color);
                // The generated name, e.g. Valve3Color, matches the wrapper properties below, so
                // bindings on those properties refresh.
                Notify(String.Format("Valve{0}Color", (int)wg));
            }
        }

        /// <summary>
        /// Valve1Color to Valve8Color are fixed-channel wrappers over getValveColor/setValveColor,
        /// so a set goes through the full change, persist, rebuild and notify path.
        /// </summary>
        public System.Windows.Media.Color Valve1Color
        {
            get { return getValveColor(WellGroup.WG1); }
            set { setValveColor(WellGroup.WG1, value); }
        }

        public System.Windows.Media.Color Valve2Color
        {
            get { return getValveColor(WellGroup.WG2); }
            set { setValveColor(WellGroup.WG2, value); }
        }

        public System.Windows.Media.Color Valve3Color
        {
            get { return getValveColor(WellGroup.WG3); }
            set { setValveColor(WellGroup.WG3, value); }
        }

        public System.Windows.Media.Color Valve4Color
        {
            get { return getValveColor(WellGroup.WG4); }
            set { setValveColor(WellGroup.WG4, value); }
        }

        public System.Windows.Media.Color Valve5Color
        {
            get { return getValveColor(WellGroup.WG5); }
            set { setValveColor(WellGroup.WG5, value); }
        }

        public System.Windows.Media.Color Valve6Color
        {
            get { return getValveColor(WellGroup.WG6); }
            set { setValveColor(WellGroup.WG6, value); }
        }

        public System.Windows.Media.Color Valve7Color
        {
            get { return getValveColor(WellGroup.WG7); }
            set { setValveColor(WellGroup.WG7, value); }
        }

        public System.Windows.Media.Color Valve8Color
        {
            get { return getValveColor(WellGroup.WG8); }
            set { setValveColor(WellGroup.WG8, value); }
        }

        /// <summary>
        /// Loads colours before allocating the image containers. That order matters: while the
        /// containers are still null, UpdateColorChanged returns at its null guard, so construction
        /// never touches Experiment images.
        /// </summary>
        public PlateConfiguration(bool isDefaultConfig)
        {
            m_isDefaultConfig = isDefaultConfig;
            m_Objfile = new INIFile( ConfigTool.GetUserINIPath());
            SetDefaultColors();
            // The dictionaries start empty, so UpdateColorChanged stays a no-op until
            // InitializeWellGroupImages fills them.
            WellGroupSourceImages = new WriteableBitmap[CHANNEL_COUNT];
            UnitViewValveImage = new WriteableBitmap[CHANNEL_COUNT];
            PressureNegAnimationImages = new Dictionary<WellGroup, List<WriteableBitmap>>();
            PressurePosAnimationImages = new Dictionary<WellGroup, List<WriteableBitmap>>();
            PressureXImages = new WriteableBitmap[CHANNEL_COUNT];
            PressureYImages = new WriteableBitmap[CHANNEL_COUNT];

         }
        /// <summary>
        /// Reverses SetColorToINIFile: the stored text is parsed as an Int32, and Convert.ToInt32
        /// throws FormatException if it is not a valid number.
        /// </summary>
        private Color GetColorFromIniFile(string Section, string Key)
        {
            byte[] dataint = System.BitConverter.GetBytes(Convert.ToInt32(m_Objfile.IniReadValue(Section, Key, "")));
            // Example: 16744448 gives bytes 00 80 FF 00 on little-endian, so R=255, G=128, B=0.
            // FromRgb always sets alpha to 255.
            Color color = Color.FromRgb(dataint[2], dataint[1], dataint[0]);
            return color;
        }

        /// <summary>
        /// Same B, G, R, 0 packing as the pressure colour setters, so GetColorFromIniFile can read
        /// back any key written here.
        /// </summary>
        private void SetColorToINIFile(string Section, string Key, Color color)
        {
            Int32 colorCode;
            byte[] data = new byte[4];
            Byte forth = color.B;
            Byte third = color.G;
            Byte second = color.R;
            data[0] = forth;
            data[1] = third;
            data[2] = second;
            colorCode = System.BitConverter.ToInt32(data, 0);
            m_Objfile.IniWriteValue(Section, Key, colorCode.ToString());
        }
        /// <summary>
        /// Sets the default colors from ini file
        /// </summary>
        public void SetDefaultColors()
        {
            // Goes through setValveColor, so each loaded colour takes the full change path. For
            // the default configuration this writes each value straight back to its key.
            foreach (WellGroup wg in Enum.GetValues(typeof(WellGroup)))
            {
                setValveColor(wg, GetColorFromIniFile("UserValveColors", String.Format("V{0}", (int)wg)));
            }
            // The pressure brushes are assigned to the fields, not the properties, so loading them
            // writes nothing and rebuilds no images. InitializeWellGroupImages later reads their
            // .Color.
            m_PressureXcolor = new SolidColorBrush(GetColorFromIniFile("UserPressureColors", "PressureX"));
            m_PressureYcolor = new SolidColorBrush(GetColorFromIniFile("UserPressureColors", "PressureY"));
        }
        /// <summary>
        /// Rebuilds one well group's valve and animation images from the Experiment source images
        /// using the stored valve colour. It then raises OnChangedPlateColor.
        /// </summary>
        public void UpdateColorChanged(WellGroup well, Color color)
        {
            if (m_isDefaultConfig)//changed to make image load only once
                return;

            // Returns quietly before InitializeWellGroupImages has filled the containers and after
            // ClosingExperiment has nulled them.
            if (WellGroupSourceImages == null || UnitViewValveImage == null || PressureNegAnimationImages == null || PressureNegAnimationImages.Count == 0)
                return;
            int iChannel = (int)well - 1;
            // Source images are indexed by channel, so WG1 reads index 0, and each must be a
            // BitmapImage or the cast throws.
            BitmapImage srcImg =(BitmapImage)Experiment.Instance().WellGroupImgs[iChannel];
            // Recolours with the stored colour, not the color argument. setValveColor stores
            // before calling, so both agree on that path; the event still reports the argument.
            Color valveColor = getValveColor(well);
            WellGroupSourceImages[iChannel] = ChangeColor((BitmapImage)srcImg, valveColor);
            // The UnitViewCollection must hold an entry for this well group; FirstOrDefault
            // returns null otherwise and the next line throws.
            UnitViewData unvd = Experiment.Instance().UnitViewCollection.FirstOrDefault(c => c.UnitWellGroup == well);
            UnitViewValveImage[iChannel] = unvd.UnitValveImage != null ? ChangeColor(unvd.UnitValveImage, valveColor) : null;
            var lst = PressureNegAnimationImages[well];
            // The existing list is cleared and refilled rather than replaced, so anyone holding
            // this list sees the new bitmaps. Null source frames stay as null entries, keeping
            // positions aligned.
            lst.Clear();
            foreach (var img in unvd.PressureXImages)
            {
                var writImg = (img != null) ? ChangeColor(img, valveColor) : null;
                lst.Add(writImg);
            }
            // PressurePosAnimationImages must have a key for this well. InitializeWellGroupImages
            // always adds both dictionaries' keys together, and only that guarantees it.
            var lst1 = PressurePosAnimationImages[well];
            lst1.Clear();
            foreach (var img1 in unvd.PressureYImages)
            {
                var writImg1 = (img1 != null) ? ChangeColor(img1, valveColor) : null;
                lst1.Add(writImg1);
            }

            if (OnChangedPlateColor != null)
            {
                OnChangedPlateColor(well, color);
            }
        }

        /// <summary>
        /// Recolours all eight pressure images of one kind with the given colour, then raises
        /// OnChangedPlatePressureColor. It checks only m_isDefaultConfig, so PressureXImages or
        /// PressureYImages must not be null here.
        /// </summary>
        public void UpdatePlatPressureColorChanged(Boolean isPressureX, Color color)
        {
            if (m_isDefaultConfig)//changed to make image load only once
                return;
            for (int iChannel = 0; iChannel < CHANNEL_COUNT; iChannel++)
            {
                // The same per-channel source image serves both X and Y; only the colour differs.
                BitmapImage srcImg = (BitmapImage)Experiment.Instance().WellGroupPressureImgs[iChannel];
                if (isPressureX)
                    PressureXImages[iChannel] = ChangeColor((BitmapImage)srcImg, color);
                else 
                    PressureYImages[iChannel] = ChangeColor((BitmapImage)srcImg, color);
            }
            if (OnChangedPlatePressureColor != null)
            {
                OnChangedPlatePressureColor(color);
            }
        }
        /// <summary>
        /// Replaces every image container with a new instance. References taken before this call
        /// keep pointing at the old containers. PressureXcolor and PressureYcolor come from the INI
        /// file through SetDefaultColors, since their .Color is read here. Unlike UpdateColorChanged, this does not check
        /// m_isDefaultConfig.
        /// </summary>
        public void InitializeWellGroupImages()
        {
            WellGroupSourceImages = new WriteableBitmap[CHANNEL_COUNT];
            UnitViewValveImage = new WriteableBitmap[CHANNEL_COUNT];
            PressureNegAnimationImages = new Dictionary<WellGroup, List<WriteableBitmap>>();
            PressurePosAnimationImages = new Dictionary<WellGroup, List<WriteableBitmap>>();
            PressureXImages = new WriteableBitmap[CHANNEL_COUNT];
            PressureYImages = new WriteableBitmap[CHANNEL_COUNT];

            for (int iChannel = 0; iChannel < CHANNEL_COUNT; iChannel++)
            {
                // Converts the index back to its WellGroup, e.g. iChannel 2 gives WG3, matching
                // the minus-one indexing elsewhere.
                var well = (WellGroup)(iChannel + 1);
                BitmapImage srcImg = (BitmapImage)Experiment.Instance().WellGroupImgs[iChannel];
                Color valveColor = getValveColor(well);
                WellGroupSourceImages[iChannel] = ChangeColor((BitmapImage)srcImg, valveColor);
                UnitViewData unvd = Experiment.Instance().UnitViewCollection.FirstOrDefault(c => c.UnitWellGroup == well);
                // As in UpdateColorChanged, every well group must have a UnitViewData entry, and a
                // missing unit valve image yields a null slot.
                UnitViewValveImage[iChannel] = unvd.UnitValveImage != null ? ChangeColor(unvd.UnitValveImage, valveColor) : null;

                var lstNeg = new List<WriteableBitmap>();
                var lstPos = new List<WriteableBitmap>();
                foreach (var img in unvd.PressureXImages)
                {
                    var writImg = (img != null) ? ChangeColor(img, valveColor) : null;
                    lstNeg.Add(writImg);
                }
                // Add cannot meet a duplicate key because both dictionaries were just created and
                // each well is visited once.
                PressureNegAnimationImages.Add(well,lstNeg);
                foreach (var img1 in unvd.PressureYImages)
                {
                    var writImg1 = (img1 != null) ? ChangeColor(img1, valveColor) : null;
                    lstPos.Add(writImg1);
                }
                PressurePosAnimationImages.Add(well, lstPos);
                 srcImg = (BitmapImage)Experiment.Instance().WellGroupPressureImgs[iChannel];
                // Both pressure images come from the same source frame, recoloured with the
                // current brush colours loaded by SetDefaultColors in the constructor.
                PressureXImages[iChannel] = ChangeColor((BitmapImage)srcImg, PressureXcolor.Color);
                PressureYImages[iChannel] = ChangeColor((BitmapImage)srcImg, PressureYcolor.Color);
            }
        }
        /// <summary>
        /// Release all image resource from memory
        /// </summary>
        public void ClosingExperiment()
        {
            // Drops all image references and disposes the background images' stream sources.
            // Afterwards UpdateColorChanged is a no-op until InitializeWellGroupImages runs again.
            // InitializeWellGroupImages does not recreate the background images.
            if (WellGroupSourceImages != null && WellGroupSourceImages.Length > 0)
            {
                for (int i = 0; i < WellGroupSourceImages.Length - 1; i++)
                {
                    WellGroupSourceImages[i] = null;
                }
                WellGroupSourceImages = null;
            }
            if (UnitViewValveImage != null && UnitViewValveImage.Length > 0)
            {
                for (int i = 0; i < UnitViewValveImage.Length - 1; i++)
                {
                    UnitViewValveImage[i] = null;
                }
                UnitViewValveImage = null;
            }
            if (PressureNegAnimationImages != null)
            {
                    PressureNegAnimationImages.Clear();
                PressureNegAnimationImages = null;
            }
            if (PressurePosAnimationImages != null)
            {
                PressurePosAnimationImages.Clear();
                PressurePosAnimationImages = null;
            }
            if (PressureXImages != null && PressureXImages.Length > 0)
            {
                for (int i = 0; i < PressureXImages.Length - 1; i++)
                {
                    PressureXImages[i] = null;
                }
                PressureXImages = null;
            }
            if (PressureYImages != null && PressureYImages.Length > 0)
            {
                for (int i = 0; i < PressureYImages.Length - 1; i++)
                {
                    PressureYImages[i] = null;
                }
                PressureYImages = null;
            }
            if (PlateBackgroundImg != null)
            {
                // Disposing the stream releases whatever backs the BitmapImage; the image is then
                // dropped, so nothing here uses it afterwards.
                if (PlateBackgroundImg.StreamSource != null)
                    PlateBackgroundImg.StreamSource.Dispose();
                PlateBackgroundImg = null;
            }
            if (UnitBackgroundImg != null)
            {
                if (UnitBackgroundImg.StreamSource != null)
                    UnitBackgroundImg.StreamSource.Dispose();
                UnitBackgroundImg = null;
            }
        }

        /// <summary>
        /// Recoloured valve images indexed by WellGroup minus one, rebuilt by
        /// InitializeWellGroupImages and UpdateColorChanged.
        /// </summary>
        public WriteableBitmap[] WellGroupSourceImages { get; set; }

        public WriteableBitmap[] UnitViewValveImage { get; set; }

        public WriteableBitmap[] PressureXImages { get; set; }
        public WriteableBitmap[] PressureYImages { get; set; }

        /// <summary>
        /// Keyed by WellGroup; each list parallels that well's UnitViewData.PressureXImages (Neg)
        /// or PressureYImages (Pos) frame for frame, including null frames.
        /// </summary>
        public Dictionary<WellGroup, List<WriteableBitmap>> PressureNegAnimationImages { get; set; }
        public Dictionary<WellGroup, List<WriteableBitmap>> PressurePosAnimationImages { get; set; }

        /// <summary>
        /// Not assigned in this class; ClosingExperiment disposes their stream sources and clears
        /// them.
        /// </summary>
        public BitmapImage PlateBackgroundImg { get; set; }
        public BitmapImage UnitBackgroundImg { get; set; }


        /// <summary>
        /// Changes the color of a BitmapImage to the replaceColor specified
        /// </summary>
        /// <param name="bmpImage">BitMapImage to change color</param>
        /// <param name="replaceColor">Color to change BitmapImage to</param>
        /// <returns>A WriteableBitmap - color has been changed to specified color</returns>
        private WriteableBitmap ChangeColor(BitmapImage bmpImage, Color replaceColor)
        {
            // Every recolouring in this class goes through this call, so changing how images are
            // tinted means changing only this delegation.
            return ImageHandler.ColorizeAlphaW(bmpImage, replaceColor);
        }
        /// <summary>
        /// Changes the color of a BitmapImage to the replaceColor specified
        /// </summary>
        /// <param name="bmpImage">BitMapImage to change color</param>
        /// <param name="replaceColor">Color to change BitmapImage to</param>
        /// <returns>A WriteableBitmap - color has been changed to specified color</returns>
        private WriteableBitmap ChangeColorX(BitmapImage bmpImage, Color replaceColor)
        {
            // Round-trips the image through an in-memory PNG so the decoded frame can be read as
            // raw pixels, recolours them, and writes the result into a new WriteableBitmap.
            using (MemoryStream memStream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmpImage));
                encoder.Save(memStream);
                BitmapDecoder decoder = BitmapDecoder.Create(memStream, BitmapCreateOptions.None, BitmapCacheOption.Default);
                BitmapFrame frame = decoder.Frames[0];
                // Assumes four bytes per pixel; the stride passed to CopyPixels is likewise width
                // times four, read in B, G, R, A order.
                byte[] pixels = new byte[frame.PixelWidth * frame.PixelHeight * 4];
                frame.CopyPixels(pixels, frame.PixelWidth * 4, 0);


                for (int x = 0; x < pixels.Length / 4; x++)
                {
                    byte B = pixels[x * 4];
                    byte G = pixels[x * 4 + 1];
                    byte R = pixels[x * 4 + 2];
                    byte A = pixels[x * 4 + 3];
                    // Keeps pixels that are opaque pure black, or non-transparent grey with equal
                    // non-zero channels. Examples: (B, G, R, A) = (128, 128, 128, 200) is kept,
                    // (0, 0, 0, 255) is kept, (0, 0, 255, 255) and (0, 0, 0, 128) are not.
                    if ((R == 0 && G == 0 && B == 0 && A == 255) || (A != 0 && R == G && G == B && R != 0))
                    {
                        G = 0;
                        B = 0;
                        pixels[x * 4] = replaceColor.B;
                        pixels[x * 4 + 1] = replaceColor.G;
                        pixels[x * 4 + 2] = replaceColor.R;
                        // Kept pixels become the replacement colour at full opacity, whatever
                        // their original alpha or grey level.
                        pixels[x * 4 + 3] = 255;
                    }
                    else
                    {
                        // Every other pixel becomes fully transparent, so only the black or grey
                        // shape survives in the result.
                        pixels[x * 4] = 0;
                        pixels[x * 4 + 1] = 0;
                        pixels[x * 4 + 2] = 0;
                        pixels[x * 4 + 3] = 0;
                    }
                }
                // Pbgra32 is premultiplied. Each written pixel has alpha 255 or is all zeros, so
                // the straight values written above are already valid premultiplied values.
                WriteableBitmap stampEngine = new WriteableBitmap(frame.PixelWidth, frame.PixelHeight, frame.DpiX, frame.DpiY, PixelFormats.Pbgra32, null);
                stampEngine.WritePixels(new System.Windows.Int32Rect(0, 0, frame.PixelWidth, frame.PixelHeight), pixels, frame.PixelWidth * 4, 0);
                return stampEngine;
            }
        }
        #region INotifyPropertyChanged Members

        /// <summary>
        /// Only setValveColor calls this, so PropertyChanged fires for the ValveNColor properties
        /// and for nothing else in this class.
        /// </summary>
        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }

    /// <summary>
    /// Represents a Step in Process/Experiment which contains
    /// duration, type, gas source, gas flow, flow state, wells involved in step and associated actions
    /// to take for that step.
    /// </summary>
    public class ProcedureStep : INotifyPropertyChanged
    {
        /// <summary>
        /// OnUpdateProcedureStep marks a change to step content. Only the equality-checked setters
        /// and valve group changes raise it; display and grouping properties raise PropertyChanged
        /// alone.
        /// </summary>
        public delegate void UpdateProcedureStep(ProcedureStep step);
        public event UpdateProcedureStep OnUpdateProcedureStep;

        /// <summary>
        /// The grouping, Step, Action, repeat, GroupName, TypeOfStep and IsUniversalMode setters
        /// have no equality check. They raise PropertyChanged on every assignment, even with an
        /// unchanged value.
        /// </summary>
        private bool m_isGrouped;
        /// <summary>
        /// Indicates current step is grouped by another step
        /// </summary>
        public bool IsGrouped
        {
            get { return m_isGrouped; }
            set
            {
                m_isGrouped = value;
                Notify("IsGrouped");
            }
        }

        private bool m_IsFirstInGroup;
        /// <summary>
        /// Indicates given step is first in the group
        /// </summary>
        public bool IsFirstInGroup
        {
            get { return m_IsFirstInGroup; }
            set
            {
                m_IsFirstInGroup = value;
                Notify("IsFirstInGroup");
            }
        }

        private bool m_IsLastInGroup;
        /// <summary>
        /// Indicates given step is last in the group
        /// </summary>
        public bool IsLastInGroup
        {
            get { return m_IsLastInGroup; }
            set
            {
                m_IsLastInGroup = value;
                Notify("IsLastInGroup");
            }
        }

        private string m_step;
        /// <summary>
        /// Step number
        /// </summary>
        public string Step
        {
            get { return m_step; }
            set
            {
                m_step = value;
                Notify("Step");
            }
        }

        private string m_comments;
        /// <summary>
        /// Comments for the step
        /// </summary>
        public string Comments
        {
            get { return m_comments; }
            set
            {
                // Content setters like this one do nothing when the value is unchanged; otherwise
                // they raise PropertyChanged for the property and then OnUpdateProcedureStep.
                if (m_comments != value)
                {
                    m_comments = value;
                    Notify("Comments");
                    NotifyChanged();
                }
            }
        }

        private string m_duration;
        /// <summary>
        /// Time for step to execute
        /// </summary>
        public string Duration
        {
            get { return m_duration; }
            set
            {
                if (m_duration != value)
                {
                    m_duration = value;
                    Notify("Duration");
                    NotifyChanged();
                }
            }
        }        
                
        private string m_type;
        /// <summary>
        /// Type of step
        /// </summary>
        public string Type
        {
            get { return m_type; }
            set
            {
                if (m_type != value)
                {
                    m_type = value;
                    Notify("Type");
                    NotifyChanged();
                }
            }
        }

        private bool m_isGasFlowOn;
        /// <summary>
        /// Indicates if gas is flowing into step
        /// </summary>
        public bool IsGasFlowOn
        {
            get { return m_isGasFlowOn; }
            set
            {
                if (m_isGasFlowOn != value)
                {
                    m_isGasFlowOn = value;
                    Notify("IsGasFlowOn");
                    NotifyChanged();
                }
            }
        }

        private string m_gasSource;
        /// <summary>
        /// Gas source for step
        /// </summary>
        public string GasSource
        {
            get { return m_gasSource; }
            set
            {
                if (m_gasSource != value)
                {
                    m_gasSource = value;
                    Notify("GasSource");
                    NotifyChanged();
                }
            }
        }

        private string m_gasFlow;
        /// <summary>
        /// Gas flow for step
        /// </summary>
        public string GasFlow
        {
            get { return m_gasFlow; }
            set
            {
                if (m_gasFlow != value)
                {
                    m_gasFlow = value;
                    Notify("GasFlow");
                    NotifyChanged();
                }
            }
        }

        private string m_action;
        /// <summary>
        /// Action to take place for step
        /// </summary>
        public string Action
        {
            get { return m_action; }
            set
            {
                // Changing Action raises PropertyChanged only, so OnUpdateProcedureStep listeners
                // are not told about it.
                m_action = value;
                Notify("Action");
            }
        }

        private bool m_isRepeatControlVisible;
        /// <summary>
        /// Indicates whether repeat control is visible for step
        /// </summary>
        public bool IsRepeatControlVisible
        {
            get { return m_isRepeatControlVisible; }
            set
            {
                m_isRepeatControlVisible = value;
                Notify("IsRepeatControlVisible");
            }
        }

        private bool m_isRepeatEnabled;
        /// <summary>
        /// Indicates if step repeats.
        /// </summary>
        public bool IsRepeatEnabled
        {
            get { return m_isRepeatEnabled; }
            set
            {
                m_isRepeatEnabled = value;
                Notify("IsRepeatEnabled");
            }
        }

        private int m_repeatCount;
        /// <summary>
        /// How many times to repeat the step.
        /// </summary>
        public int RepeatCount
        {
            get { return m_repeatCount; }
            set
            {
                // Stored without any range check; zero or negative counts are kept as given.
                m_repeatCount = value;
                Notify("RepeatCount");
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null; GroupName below has no check, so null can
        /// still be assigned.
        /// </summary>
        private string m_groupName = string.Empty;

        private bool m_istemperatureOn;
        /// <summary>
        /// Indicates if temperature is applied to step
        /// </summary>
        public bool IstemperatureOn
        {
            get { return m_istemperatureOn; }
            set
            {
                if (m_istemperatureOn != value)
                {
                    m_istemperatureOn = value;
                    Notify("IstemperatureOn");
                    NotifyChanged();
                }
            }
        }

        private double m_temperature;
        /// <summary>
        /// Temperature to apply to step (when temperature is on)
        /// </summary>
        public double Temperature
        {
            get { return m_temperature; }
            set
            {
                // A plain != test: assigning NaN always counts as a change, because NaN never
                // equals itself.
                if (m_temperature != value)
                {
                    m_temperature = value;
                    Notify("Temperature");
                    NotifyChanged();
                }
            }
        }

        private bool m_isKeepFlowOn;
        /// <summary>
        /// Indicates if flow should be kept through a step.
        /// </summary>
        public bool IsKeepFlowOn
        {
            get { return m_isKeepFlowOn; }
            set
            {
                if (m_isKeepFlowOn != value)
                {
                    m_isKeepFlowOn = value;
                    Notify("IsKeepFlowOn");
                    NotifyChanged();
                }
            }
        }

        private double m_pressureX;
        /// <summary>
        /// pressure amount for pressure X (Negitive value)
        /// </summary>
        public double PressureX
        {
            get { return m_pressureX; }
            set
            {
                if (m_pressureX != value)
                {
                    m_pressureX = value;
                    Notify("PressureX");
                    NotifyChanged();
                }
            }
        }

        private double m_pressureY;
        /// <summary>
        /// pressure amount for pressure Y (positive value)
        /// </summary>
        public double PressureY
        {
            get { return m_pressureY; }
            set
            {
                if (m_pressureY != value)
                {
                    m_pressureY = value;
                    Notify("PressureY");
                    NotifyChanged();
                }
            }
        }

        public string GroupName
        {
            get { return m_groupName; }
            set
            {
                m_groupName = value;
                Notify("GroupName");
            }
        }

        /// <summary>
        /// One ValveConfig per well group, indexed by WellGroup minus one. The constructor
        /// subscribes to each of these eight instances.
        /// </summary>
        private ValveConfig[] m_Valves = { new ValveConfig(), new ValveConfig(), new ValveConfig(), new ValveConfig(), new ValveConfig(), new ValveConfig(), new ValveConfig(), new ValveConfig() };

        /// <summary>
        /// Same minus-one indexing as getValveColor, so any WellGroup value outside 1 to 8 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public ValveConfig getValve(WellGroup wg)
        {
            return m_Valves[(int)wg-1];
        }


        /// <summary>
        /// Assigning any ValveN replaces the slot and raises PropertyChanged only. The constructor
        /// subscribed only the instance that was there first, and this setter subscribes nothing.
        /// </summary>
        public ValveConfig Valve1
        {
            get { return m_Valves[(int)WellGroup.WG1-1]; }
            set { m_Valves[(int)WellGroup.WG1 - 1] = value; Notify("Valve1"); } 
        }
        
        public ValveConfig Valve2
        {
            get { return m_Valves[(int)WellGroup.WG2 - 1]; }
            set { m_Valves[(int)WellGroup.WG2 - 1] = value; Notify("Valve2"); }
        }
        
        public ValveConfig Valve3
        {
            get { return m_Valves[(int)WellGroup.WG3 - 1]; } 
            set { m_Valves[(int)WellGroup.WG3 - 1] = value; Notify("Valve3"); }
        }
        
        public ValveConfig Valve4
        {
            get { return m_Valves[(int)WellGroup.WG4 - 1]; }
            set { m_Valves[(int)WellGroup.WG4 - 1] = value; Notify("Valve4"); }
        }
        
        public ValveConfig Valve5
        {
            get { return m_Valves[(int)WellGroup.WG5 - 1]; }
            set { m_Valves[(int)WellGroup.WG5 - 1] = value; Notify("Valve5"); }
        }
        
        public ValveConfig Valve6
        {
            get { return m_Valves[(int)WellGroup.WG6 - 1]; } 
            set { m_Valves[(int)WellGroup.WG6 - 1] = value; Notify("Valve6"); }
        }
        public ValveConfig Valve7
        {
            get { return m_Valves[(int)WellGroup.WG7 - 1]; }
            set { m_Valves[(int)WellGroup.WG7 - 1] = value; Notify("Valve7"); }
        }
        public ValveConfig Valve8
        {
            get { return m_Valves[(int)WellGroup.WG8 - 1]; }
            set { m_Valves[(int)WellGroup.WG8 - 1] = value; Notify("Valve8"); }
        }
        private DeviceManagerInterface.StepType m_typeOfStep;
        public DeviceManagerInterface.StepType TypeOfStep
        {
            get { return m_typeOfStep; }
            set 
            {
                m_typeOfStep = value;
                Notify("TypeOfStep");
            }
        }

        private bool m_IsUniversalMode;
        public bool IsUniversalMode
        {
            get { return m_IsUniversalMode; }
            set 
            {
                m_IsUniversalMode = value;
                Notify("IsUniversalMode");
            }
        }
        /// <summary>
        /// Never empty after construction or assignment: null or empty input is replaced by a fresh
        /// GUID string, and no change notification is raised.
        /// </summary>
        string m_stepKey = string.Empty;
        public string StepKey
        {
            get { return m_stepKey; }
            set 
            {
                m_stepKey = value;
                if (string.IsNullOrEmpty(value))
                {
                    m_stepKey = Guid.NewGuid().ToString(); 
                }
            }
        }


        /// <summary>
        /// Gives each new step a fresh GUID key and routes group changes from each initial valve
        /// into NotifyChanged.
        /// </summary>
        public ProcedureStep()
        {
            m_stepKey = Guid.NewGuid().ToString(); 
            foreach (ValveConfig valve in m_Valves)
            {
                valve.OnStepValveGroupChanged += new ValveConfig.StepValveGroupChanged(OnStepValveGroupChanged);
            }

        }

        /// <summary>
        /// Turns a valve group change into a step content change, so step listeners need not
        /// subscribe to valves themselves.
        /// </summary>
        private void OnStepValveGroupChanged(ValveConfig valve)
        {
            NotifyChanged();
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Public, unlike the PlateConfiguration version, so outside code can raise PropertyChanged
        /// for this step by property name.
        /// </summary>
        public void Notify(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

        }
        /// <summary>
        /// Passes the step itself so one handler can serve many steps.
        /// </summary>
        private void NotifyChanged()
        {
            if (OnUpdateProcedureStep != null)
            {
                OnUpdateProcedureStep(this);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }

}
