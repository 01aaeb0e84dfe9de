/*
 * Backs the plate control view for an eight-channel valve plate: it keeps per-well display
 * entries, pressure set-points and dual-pressure state, and turns user actions into events for a
 * remote handler. Load fills ImagesCollection with eight valve entries followed by eight
 * pressure-direction entries, and shares the valve entries with UnitViewImagesCollection. Most
 * other methods locate entries by index (well minus one, plus eight for the pressure entry), so
 * Load must run first. User requests go out through OnWellGroupValveChanged,
 * OnWellGroupValvePressureChanged and OnPressureValueChanged, expanded to whole bonded groups once
 * LoadValves has stored a configuration node. Device state comes back in through UpdateValves and
 * through the pressure setters with IsRefreshing set, while Experiment changes arrive through
 * handlers attached in the constructor and detached in Close.
 */
using ApplicationModel;
using CommonLibrary;
using DeviceManagerInterface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

namespace ProtocolControlsViewModel
{
    public class PlateUnitViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Number of wells handled. After Load, ImagesCollection holds twice this many entries: the
        /// valve entry for a well at index well-1 and its pressure entry at index
        /// well-1+CHANNEL_COUNT.
        /// </summary>
        public const int CHANNEL_COUNT = 8;
        /// <summary>
        /// Captured on the thread that constructs the instance, so UpdateDualPressureMode sets the
        /// bound properties on that thread whichever thread raises the Experiment events.
        /// </summary>
        System.Windows.Threading.Dispatcher m_currentDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        bool m_IsDualPressureModeButtonEnabled = true;
        bool m_isPlateValveControlEnabled = true;
        bool m_isPressureControlEnabled = true;
        /// <summary>
        /// Chooses the path the pressure setters take: true while device readings are written in,
        /// false for user input that is forwarded to OnPressureValueChanged.
        /// </summary>
        public bool IsRefreshing { get; set; }

        #region Events
        public event WellGroupValveChanged OnWellGroupValveChanged;
        public event WellGroupValvePressureChanged OnWellGroupValvePressureChanged;
        public event PressureValueChanged OnPressureValueChanged;
        #endregion

        #region Public Properties

        // My Collection to hold all data objects
        ObservableCollection<PlateData> m_imagesCollection = new ObservableCollection<PlateData>();
        // Public property consumes to my ItemSource collection
        public ObservableCollection<PlateData> ImagesCollection
        {
            get
            {
                return m_imagesCollection;
            }
            set
            {
                m_imagesCollection = value;
            }
        }

        // My Collection to hold all unitView data objects
        ObservableCollection<PlateData> m_unitViewImagesCollection = new ObservableCollection<PlateData>();
        // Public property consumes to my ItemSource collection
        public ObservableCollection<PlateData> UnitViewImagesCollection
        {
            get
            {
                return m_unitViewImagesCollection;
            }
            set
            {
                m_unitViewImagesCollection = value;
            }
        }

        bool m_IsPressureYControlEnabled;
        public bool IsPressureYControlEnabled
        {
            get
            {
                return m_IsPressureYControlEnabled;
            }
            set
            {
                m_IsPressureYControlEnabled = value;
                Notify("IsPressureYControlEnabled");
            }
        }

        public bool IsDualPressureModeButtonAlwaysHidden { get; set; }

        public bool IsDualPressureModeButtonEnabled
        {
            get
            {
                return m_IsDualPressureModeButtonEnabled;
            }
            set
            {
                // The button stays disabled whenever IsDualPressureModeButtonAlwaysHidden is set,
                // whatever value is assigned; setting the hidden flag later does not clear an
                // already enabled value until the next assignment.
                m_IsDualPressureModeButtonEnabled = value && !IsDualPressureModeButtonAlwaysHidden;
                Notify("IsDualPressureModeButtonEnabled");
            }
        }

        public bool IsPlateValveControlEnabled
        {
            get
            {
                return m_isPlateValveControlEnabled;
            }
            set
            {
                m_isPlateValveControlEnabled = value;
                Notify("IsPlateValveControlEnabled");
            }
        }


        public bool IsPressureControlEnabled
        {
            get
            {
                return m_isPressureControlEnabled;
            }
            set
            {
                m_isPressureControlEnabled = value;
                Notify("IsPressureControlEnabled");
            }
        }

        bool mPerfusionOffVisible = true;

        public bool IsPerfusionOffVisible
        {
            get
            {
                return mPerfusionOffVisible;
            }
            set
            {
                mPerfusionOffVisible = value;
                Notify("IsPerfusionOffVisible");
            }
        }

        public DelegateCommand PerfusionOffCommand { get; set; }


        bool m_isUniversalMode;
        public bool IsUniversalMode
        {
            get
            {
                return m_isUniversalMode;
            }
            set
            {
                // Notifies only on an actual change.
                if (m_isUniversalMode != value)
                {
                    m_isUniversalMode = value;
                    Notify("IsUniversalMode");
                }
            }
        }

        DelegateCommand m_dualPressureMode;
        public DelegateCommand DualPressureMode
        {
            get
            {
                // Created on first access and reused afterwards.
                if (m_dualPressureMode == null)
                {
                    m_dualPressureMode = new DelegateCommand(ExecuteDualPressureModeCommand, CanExecuteDualPressureModeCommand);
                }
                return m_dualPressureMode;
            }
        }
        #endregion

        #region Properties

        BitmapImage m_unitViewImage;
        /// <summary>
        /// Static, so it counts Load calls across all instances; each Load names its valve entries
        /// Plate N with the new count, e.g. the third Load anywhere gives Plate 3.
        /// </summary>
        static int m_internalName;
   
        /// <summary>
        /// Null when the experiment's image is not a BitmapImage, because of the as cast.
        /// </summary>
        public BitmapImage BackgroundImage => Experiment.Instance().PlateBackgroundImg as BitmapImage;
        SolidColorBrush m_pressureXcolor;
        SolidColorBrush m_pressureYcolor;
        public SolidColorBrush PressureXcolor
        {
            get { return m_pressureXcolor; }
            set
            {
                m_pressureXcolor = value;
                Notify("PressureXcolor");
            }
        }
        public SolidColorBrush PressureYcolor
        {
            get { return m_pressureYcolor; }
            set
            {
                m_pressureYcolor = value;
                Notify("PressureYcolor");
            }
        }



        double m_pressureXControlValue;
        double m_pressureYControlValue;
        double m_pressureMin;
        double m_pressureMax;
        Visibility m_pressureVisibility;

        public double PressureMin
        {
            get { return m_pressureMin; }
            set
            {
                m_pressureMin = value;
                Notify("PressureMin");
            }
        }
        public double PressureMax
        {
            get { return m_pressureMax; }
            set
            {
                m_pressureMax = value;
                Notify("PressureMax");
            }
        }
        public double TemperatureMin =>  Experiment.Instance().TemperatureMin;
        public double TemperatureMax => Experiment.Instance().TemperatureMax;
        /// <summary>
        /// Time of the last user edit of either pressure value; it starts at MinValue so the first
        /// reading through the refresh path is always accepted.
        /// </summary>
        DateTime m_LastUserInputTimeStamp = DateTime.MinValue;
        /// <summary>
        /// Marks user activity without changing a value, so readings arriving through the refresh
        /// path are held off for the next five seconds.
        /// </summary>
        public void touchScrollers()
        {
            m_LastUserInputTimeStamp = DateTime.Now;
        }
        public double PressureXControlValue
        {
            get
            {
                return m_pressureXControlValue;
            }
            set
            {
                // Refresh path: a device reading is dropped if the user changed a pressure within
                // the last five seconds, so a slider being dragged is not snapped back. E.g. a
                // user edit at 0 s causes a reading at 3 s to be ignored and one at 6 s to be
                // shown. No event is raised here.
                if (IsRefreshing)
                {
                    if ((DateTime.Now - m_LastUserInputTimeStamp).TotalSeconds > 5)
                    {
                        m_pressureXControlValue = value;
                        Notify("PressureXControlValue");
                    }
                }
                else
                {
                    // User path: the timestamp is renewed even when the value is unchanged, and
                    // the remote handler hears of a new value before bindings are notified.
                    m_LastUserInputTimeStamp = DateTime.Now;
                    if (m_pressureXControlValue != value)
                    {
                        m_pressureXControlValue = value;
                        // To notify the remote handler that pressure value is changed
                        if (OnPressureValueChanged != null)
                            OnPressureValueChanged(Pressure.X, value);
                        Notify("PressureXControlValue");
                    }
                }
            }
        }
        public double PressureYControlValue
        {
            get
            {
                return m_pressureYControlValue;
            }
            set
            {
                // Same rules as PressureXControlValue with the shared timestamp, so editing either
                // pressure holds off readings for both.
                if (IsRefreshing)
                {
                    if ((DateTime.Now - m_LastUserInputTimeStamp).TotalSeconds > 5)
                    {
                        m_pressureYControlValue = value;
                        Notify("PressureYControlValue");
                    }
                }
                else
                {
                    m_LastUserInputTimeStamp = DateTime.Now;
                    if (m_pressureYControlValue != value)
                    {
                        m_pressureYControlValue = value;
                        // To notify the remote handler that pressure value is changed
                        if (OnPressureValueChanged != null)
                            OnPressureValueChanged(Pressure.Y, value);
                        Notify("PressureYControlValue");
                    }
                }
            }
        }

        public Visibility PressureVisibility
        {
            get
            {
                return m_pressureVisibility;
            }
            set
            {
                m_pressureVisibility = value;
                Notify("PressureVisibility");
            }
        }
        public BitmapImage UnitViewImage
        {
            get
            {
                if (m_unitViewImage == null)
                {
                    return null;
                }
                return m_unitViewImage;
            }
            set
            {
                m_unitViewImage = value;
                Notify("UnitViewImage");
            }
        }
        string m_stepKey = string.Empty;
        public string StepKey
        {
            get
            {
                return m_stepKey;
            }
            set
            {
                m_stepKey = value;
            }
        }
        #endregion

        #region Constructor
        public PlateUnitViewModel()
        {
            IsRefreshing = false;
            // Removing before adding keeps at most one subscription per handler for this instance;
            // the singleton's events hold a reference to the instance until Close detaches them.
            Experiment.Instance().OnDualPressureModeChanged -= PlateUnitViewModel_OnDualPressureModeChanged;
            Experiment.Instance().OnDualPressureModeChanged += PlateUnitViewModel_OnDualPressureModeChanged;

            Experiment.Instance().PlateConfiguration.OnChangedPlateColor -= PlateConfiguration_OnChangedPlateColor;
            Experiment.Instance().PlateConfiguration.OnChangedPlateColor += PlateConfiguration_OnChangedPlateColor;

            Experiment.Instance().PlateConfiguration.OnChangedPlatePressureColor -= PlateConfiguration_OnChangedPlatePressureColor;
            Experiment.Instance().PlateConfiguration.OnChangedPlatePressureColor += PlateConfiguration_OnChangedPlatePressureColor;
        }

        /// <summary>
        /// A pressure colour change refreshes the pressure colours and entry images through the
        /// same path as a mode change.
        /// </summary>
        private void PlateConfiguration_OnChangedPlatePressureColor(Color color)
        {
            UpdateDualPressureMode();
        }

        /// <summary>
        /// Update the source for each well group.
        /// </summary>
        /// <param name="well"></param>
        /// <param name="color"></param>
        private void PlateConfiguration_OnChangedPlateColor(WellGroup well, Color color)
        {
            // Nothing to update before Load has filled the collections.
            if (ImagesCollection.Count == 0 || UnitViewImagesCollection.Count == 0)
            {
                return;
            }

            // Image arrays are indexed from zero while the wells created by Load start at one,
            // e.g. well 3 uses element 2.
            int index = (int)well - 1;
            var plateData = ImagesCollection.FirstOrDefault(p => p.Well == well && p.IsValveData);

            plateData.ImageObject = Experiment.Instance().PlateConfiguration.WellGroupSourceImages[index];

            // UnitViewImagesCollection holds the same valve objects as ImagesCollection, so this
            // finds the entry already updated above and sets its unit-view valve image and
            // animation lists.
            var plateXYData = UnitViewImagesCollection.FirstOrDefault(p => p.Well == well);

            var singleUnitViewData = Experiment.Instance().UnitViewCollection.FirstOrDefault(c => c.UnitWellGroup == plateXYData.Well);

            plateXYData.UnitViewValveImage = Experiment.Instance().PlateConfiguration.UnitViewValveImage[index];

            // The lists are cleared and refilled in place rather than replaced.
            plateXYData.PressurePosImages.Clear();
            foreach (var values in Experiment.Instance().PlateConfiguration.PressureNegAnimationImages[well])
            {
                plateXYData.PressurePosImages.Add(values);
            }

            var m_pressurePosAnimationImages = Experiment.Instance().PlateConfiguration.PressurePosAnimationImages[well];
            plateXYData.PressureNegImages.Clear();
            foreach (var values in m_pressurePosAnimationImages)
            {
                plateXYData.PressureNegImages.Add(values);
            }
        }

        #endregion


        public void ResetColor(WellGroup WellGroup, SolidColorBrush Color, PlateData plate)
        {
        }

        private void PlateUnitViewModel_OnDualPressureModeChanged(bool isDualPressure)
        {
            UpdateDualPressureMode();
        }

        #region Methods

        /// <summary>
        /// Rebuilds both collections from the experiment configuration; an exception is written to
        /// the console and may leave the collections partly filled.
        /// </summary>
        public void Load()
        {
            try
            {
                bool isDualPressureMode = Experiment.Instance().IsDualPressureMode;

                IsPressureYControlEnabled = isDualPressureMode;
                IsDualPressureModeButtonEnabled = !isDualPressureMode;

                m_internalName = m_internalName + 1;

                m_unitViewImage = Experiment.Instance().UnitBackgroundImg;

                PressureXcolor = Experiment.Instance().PlateConfiguration.PressureXcolor;
                PressureYcolor = Experiment.Instance().PlateConfiguration.PressureYcolor;
                // Assigned to the fields, so no change notification is raised for the pressure
                // range here.
                m_pressureMin = Experiment.Instance().PressureMin;
                m_pressureMax = Experiment.Instance().PressureMax;

                // Clearing first keeps repeated Load calls from accumulating entries; the index
                // layout used elsewhere relies on exactly sixteen entries.
                ImagesCollection.Clear();
                UnitViewImagesCollection.Clear();

                for (int i = 0; i < CHANNEL_COUNT; i++)
                {
                    // Valve entry for well i+1, closed on load; the same object goes into both
                    // collections.
                    PlateData p = new PlateData();
                    p.IsHitTestVisible = true;
                    p.Well = (WellGroup)i + 1;
                    p.IsValveOpen = false;
                    p.ImageObject = Experiment.Instance().PlateConfiguration.WellGroupSourceImages[i];
                    p.IsValveData = true;
                    p.UnitViewValveImage = Experiment.Instance().PlateConfiguration.UnitViewValveImage[i];

                    foreach (var values in Experiment.Instance().PlateConfiguration.PressureNegAnimationImages[p.Well])
                    {
                        p.PressurePosImages.Add(values);
                    }

                    var m_pressurePosAnimationImages = Experiment.Instance().PlateConfiguration.PressurePosAnimationImages[p.Well];
                    foreach (var values in m_pressurePosAnimationImages)
                    {
                        p.PressureNegImages.Add(values);
                    }

                    p.Name = "Plate " + m_internalName;

                    ImagesCollection.Add(p);
                    UnitViewImagesCollection.Add(p);
                }

                for (int i = 0; i < CHANNEL_COUNT; i++)
                {
                    // Pressure-direction entry for well i+1, added only after all eight valve
                    // entries so it sits at index i+CHANNEL_COUNT; it starts X-directed and marked
                    // open.
                    PlateData plateXYData = new PlateData();
                    plateXYData.IsHitTestVisible = true;
                    plateXYData.Well = (WellGroup)i + 1;
                    plateXYData.IsValveYDirected = false;
                    plateXYData.ImageXObject = Experiment.Instance().PlateConfiguration.PressureXImages[i];
                    plateXYData.ImageYObject = Experiment.Instance().PlateConfiguration.PressureYImages[i];
                    plateXYData.IsValveOpen = true;

                    // Update the visible image object to be the X directed pressure image by default
                    if (Experiment.Instance().IsDualPressureMode)
                    {
                        // Dual pressure mode shows the X or Y image; single mode shows no
                        // direction image.
                        plateXYData.ImageObject = plateXYData.IsValveYDirected ? plateXYData.ImageYObject : plateXYData.ImageXObject;
                    }
                    else
                    {
                        plateXYData.ImageObject = null;
                    }
                    plateXYData.IsValveData = false;

                    ImagesCollection.Add(plateXYData);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reads the direction from the well's pressure entry, returning false when there is none,
        /// such as before Load.
        /// </summary>
        public bool GetValveYDirected(WellGroup wellGroup)
        {
            bool isYdirected = false;
            PlateData p = ImagesCollection.FirstOrDefault(item => item.Well == wellGroup && !item.IsValveData);
            if (p != null)
            {
                isYdirected = p.IsValveYDirected;
            }
            return isYdirected;
        }

        /// <summary>
        /// Only requests a change through OnWellGroupValvePressureChanged; the entries' direction
        /// is set by UpdateWellGroup, not here.
        /// </summary>
        public void SetValveYDirected(WellGroup wellGroup, bool isYDirected)
        {
            //If the experiment is not in dual directed pressure mode then bail and leave valves double directed.
            if (!Experiment.Instance().IsDualPressureMode) return;

            // Without a configuration node from LoadValves the request goes out for the single
            // well.
            if (m_wellGroupConfigurationNode == null)
            {
                if (OnWellGroupValvePressureChanged != null)
                    OnWellGroupValvePressureChanged(wellGroup, isYDirected);
                return;
            }

            XmlNamespaceManager nm = GetDocumentManager(m_wellGroupConfigurationNode.OwnerDocument);
            // Finds the BondedValves group listing this well's number and raises the event for
            // every valve in it, the well included; a well in no group raises nothing here. E.g.
            // if a group lists 2 and 5, a request for well 5 raises events for 2 and 5.
            XmlNode node = m_wellGroupConfigurationNode.SelectSingleNode(String.Format("on:BondedValves[on:Valve='{0}']", (int)wellGroup), nm);
            if (node != null)
            {
                XmlNodeList nl = node.SelectNodes("on:Valve", nm);
                WellGroup newValve;
                foreach (XmlNode n in nl)
                {
                    // Valve texts that parse as neither a WellGroup name nor a number are skipped.
                    if (Enum.TryParse<WellGroup>(n.InnerText, out newValve))
                    {
                        if (OnWellGroupValvePressureChanged != null)
                            OnWellGroupValvePressureChanged(newValve, isYDirected);
                    }
                }
            }


        }

        /// <summary>
        /// False both for a closed valve and for a well with no valve entry.
        /// </summary>
        public bool GetValveOpen(WellGroup wellGroup)
        {
            bool isValveOpen = false;
            PlateData p = ImagesCollection.FirstOrDefault(item => item.Well == wellGroup && item.IsValveData);
            if (p == null) return false;
            isValveOpen = p.IsValveOpen;
            return isValveOpen;
        }

        /// <summary>
        /// Bind function for key down events on shortcut keys used in Plate Control View
        /// </summary>
        /// <param name="key"></param>
        public void SetValueStateOnShortcutKeys(Key key)
        {

            bool isValveEnabled = false;
            bool isValveOpen = false;
            // Validate whether the pressed key is a shortcut key or not 
            switch (key)
            {
                case Key.F1:
                case Key.F2:
                case Key.F3:
                case Key.F4:
                case Key.F5:
                case Key.F6:
                case Key.F7:
                case Key.F8:
                    {
                        // WPF numbers F1 to F8 consecutively from 90, so F1 gives 0 and well 1,
                        // and F8 gives 7 and well 8.
                        int val = (int)key - 90;
                        WellGroup wellGroup = (WellGroup)(1 + val);
                        isValveEnabled = this.GetValveEnabled(wellGroup);
                        // Disabled wells ignore the key; enabled ones toggle their current open
                        // state through SetValveOpen.
                        if (isValveEnabled)
                        {
                            isValveOpen = this.GetValveOpen(wellGroup);
                            this.SetValveOpen(wellGroup, !isValveOpen);
                        }
                        break;
                    }
            }

            return;
        }

        public bool GetValveEnabled(WellGroup wellGroup)
        {
            bool isValveEnabled = false;
            PlateData p = ImagesCollection.FirstOrDefault(item => item.Well == wellGroup && item.IsValveData);
            if (p == null) return false;
            isValveEnabled = p.IsValveEnable;
            return isValveEnabled;
        }

        /// <summary>
        /// Like SetValveYDirected it only raises events and leaves the entries alone;
        /// isBondedValveOpen set to true suppresses every event in both branches.
        /// </summary>
        public void SetValveOpen(WellGroup wellGroup, bool isValveOpen, bool isBondedValveOpen = false)
        {
            if (m_wellGroupConfigurationNode == null)
            {
                if (OnWellGroupValveChanged != null && isBondedValveOpen == false)
                    OnWellGroupValveChanged(wellGroup, isValveOpen);
                return;
            }

            XmlNamespaceManager nm = GetDocumentManager(m_wellGroupConfigurationNode.OwnerDocument);
            // Same bonded-group expansion as SetValveYDirected: one event per valve in the group
            // containing this well, none if the well is in no group.
            XmlNode node = m_wellGroupConfigurationNode.SelectSingleNode(String.Format("on:BondedValves[on:Valve='{0}']", (int)wellGroup), nm);
            if (node != null)
            {
                XmlNodeList nl = node.SelectNodes("on:Valve", nm);
                WellGroup newValve;
                foreach (XmlNode n in nl)
                {
                    if (Enum.TryParse<WellGroup>(n.InnerText, out newValve))
                    {
                        if (OnWellGroupValveChanged != null && isBondedValveOpen == false)
                            OnWellGroupValveChanged(newValve, isValveOpen);
                    }
                }
            }
        }


        public SolidColorBrush GetColor(WellGroup wellGroup)
        {
            return Experiment.Instance().GetColor(wellGroup);
        }

        /// <summary>
        /// Derives one well's open state and direction from the two device status words through
        /// WellGroupUtil and applies them to the entries.
        /// </summary>
        private void UpdateWellGroup(short MBR_FM_1_16, short MBR_FM_17_26, int valveIndex)
        {
            // valveIndex picks the enum value at that position of Enum.GetValues, which lists
            // values in ascending order, so index 0 is the lowest WellGroup value.
            WellGroup wg = (WellGroup)Enum.GetValues(typeof(WellGroup)).GetValue(valveIndex);

            bool isOpen = WellGroupUtil.IsWellGroupOpen(MBR_FM_1_16, wg);
            bool isYDirected = WellGroupUtil.IsWellGroupY(MBR_FM_1_16, MBR_FM_17_26, wg);

            PlateData p = ImagesCollection.ElementAt(valveIndex);

            // The enabled state is only refreshed when LoadValves has been given a node, because
            // this dereferences the stored configuration node.
            if (m_wellGroupConfigurationNode != null)
            {
                XmlNamespaceManager nm = GetDocumentManager(m_wellGroupConfigurationNode.OwnerDocument);

                // A well is enabled when it belongs to a bonded group, or whenever plate valve
                // control is switched off. SetValveEnable also clears the open flag, which the
                // call below sets again.
                bool isEnable = IsValveBounded(wg, m_wellGroupConfigurationNode, nm) || (!IsPlateValveControlEnabled);
                SetValveEnable(wg, isEnable);
            }


            UpdateWellGroup(wg, isOpen, isYDirected);
        }

        public void UpdateWellGroup(WellGroup wg, bool isOpen, bool isDirectedY)
        {
            // A well the device reports open while its valve entry is disabled switches the view
            // into universal mode and enables the entry.
            if (isOpen == true && GetValveEnabled(wg) == false)
            {
                IsUniversalMode = true;
                SetValveEnable(wg, true);

            }

            // Needs the sixteen entries from Load, as ElementAt throws ArgumentOutOfRangeException
            // otherwise; well 3 uses entries 2 and 10.
            int i = ((int)wg - 1);

            var valvePlate = ImagesCollection.ElementAt(i);
            // Must come after SetValveEnable above, which resets IsValveOpen to false.
            valvePlate.IsValveOpen = isOpen;

            var valvePressurePlate = ImagesCollection.ElementAt(i + CHANNEL_COUNT);

            if (Experiment.Instance().IsDualPressureMode)
            {
                valvePressurePlate.ImageObject = isDirectedY ? valvePressurePlate.ImageYObject : valvePressurePlate.ImageXObject;
            }
            else
            {
                valvePressurePlate.ImageObject = null;
            }
            // The direction is stored on both entries even in single pressure mode, so a later
            // switch to dual mode shows the matching image.
            valvePressurePlate.IsValveYDirected = isDirectedY;
            valvePlate.IsValveYDirected = isDirectedY;

        }

        /// <summary>
        /// Applies the same two status words to each of the eight wells in turn.
        /// </summary>
        public void UpdateValves(short MBR_FM_1_16, short MBR_FM_17_26)
        {
            for (int valveIndex = 0; valveIndex < CHANNEL_COUNT; valveIndex++)
            {
                UpdateWellGroup(MBR_FM_1_16, MBR_FM_17_26, valveIndex);
            }
        }

        /// <summary>
        /// One-way switch: after the user confirms, dual pressure mode is set on the experiment and
        /// the view refreshed; answering No changes nothing. Exceptions go to the console.
        /// </summary>
        public void ExecuteDualPressureModeCommand(object sender)
        {
            try
            {
                var dialogResult = CommonUIControl.ValvatroMessageBox.Show("This will enable the secondary pressure control for this experiment. Once activated it is not possible to switch this experiment back to single pressure mode. Would you like to continue?",
                    "VALVATRO2", CommonUIControl.Buttons.YesNo, CommonUIControl.Icons.Warning);

                if (dialogResult == CommonUIControl.ValvatroDialogResult.No) return;

                Experiment.Instance().IsDualPressureMode = true;
                UpdateDualPressureMode();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public void UpdateDualPressureMode()
        {
            // Invoke is synchronous, so a call from another thread returns only after the
            // properties below are updated.
            m_currentDispatcher.Invoke(new Action(() =>
            {
                bool isDualPressureMode = Experiment.Instance().IsDualPressureMode;
                IsPressureYControlEnabled = isDualPressureMode;
                IsDualPressureModeButtonEnabled = !isDualPressureMode;

                // The enable flags change even before Load, but entries are rewritten only when
                // the collection has been filled.
                if (ImagesCollection.Count == 0)
                {
                    return;
                }

                PressureXcolor = Experiment.Instance().PlateConfiguration.PressureXcolor;
                PressureYcolor = Experiment.Instance().PlateConfiguration.PressureYcolor;

                // Rewrites the pressure entries at indices 8 to 15 with fresh images, keeping each
                // entry's stored direction.
                for (int i = 0; i < 8; i++)
                {
                    var valvePressureControlPlate = ImagesCollection.ElementAt(i + CHANNEL_COUNT);

                    valvePressureControlPlate.IsHitTestVisible = true;
                    valvePressureControlPlate.Well = (WellGroup)i + 1;
                    valvePressureControlPlate.ImageXObject = Experiment.Instance().PlateConfiguration.PressureXImages[i];
                    valvePressureControlPlate.ImageYObject = Experiment.Instance().PlateConfiguration.PressureYImages[i];
                    if (Experiment.Instance().IsDualPressureMode)
                    {
                        valvePressureControlPlate.ImageObject = valvePressureControlPlate.IsValveYDirected ? valvePressureControlPlate.ImageYObject : valvePressureControlPlate.ImageXObject;
                    }
                    else
                    {
                        valvePressureControlPlate.ImageObject = null;
                    }

                    valvePressureControlPlate.IsValveData = false;
                }
            }));

        }

        /// <summary>
        /// Always true; the button's enabled state is carried by IsDualPressureModeButtonEnabled
        /// instead.
        /// </summary>
        public bool CanExecuteDualPressureModeCommand(object sender)
        {
            return true;
        }
        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion


        /// <summary>
        /// Sets the enable flag on both entries of a well and always closes the valve entry. Each
        /// step returns early when the collection is too short, so before Load nothing happens, and
        /// a collection holding only valve entries updates just the valve entry.
        /// </summary>
        public void SetValveEnable(WellGroup wellGroup, bool isEnable)
        {
            int i = ((int)wellGroup - 1);

            if (ImagesCollection.Count <= i) return;

            var valvePlate = ImagesCollection.ElementAt(i);
            valvePlate.IsValveEnable = isEnable;
            valvePlate.IsValveOpen = false;

            if (ImagesCollection.Count <= i + CHANNEL_COUNT) return;
            valvePlate = ImagesCollection.ElementAt(i + CHANNEL_COUNT);
            valvePlate.IsValveEnable = isEnable;
        }


        /// <summary>
        /// Detaches from the Experiment events, drops image references and sets both collection
        /// fields to null, so afterwards ImagesCollection and UnitViewImagesCollection return null.
        /// Exceptions are rethrown unchanged.
        /// </summary>
        public void Close()
        {
            try
            {
                if (m_currentDispatcher != null)
                {
                    m_currentDispatcher = null;
                }
                Experiment.Instance().OnDualPressureModeChanged -= PlateUnitViewModel_OnDualPressureModeChanged;
                Experiment.Instance().PlateConfiguration.OnChangedPlateColor -= PlateConfiguration_OnChangedPlateColor;
                Experiment.Instance().PlateConfiguration.OnChangedPlatePressureColor -= PlateConfiguration_OnChangedPlatePressureColor;

                PressureXcolor = null;
                PressureYcolor = null;
                m_unitViewImage = null;

                //Clearing my first collection
                if (ImagesCollection != null)
                {
                    // Each entry's lists are cleared and then set to null;
                    // UnitViewImagesCollection shares the valve entries, so they are cleaned here
                    // as well.
                    foreach (var plateData in ImagesCollection)
                    {
                        plateData.ImageObject = null;
                        plateData.ImageXObject = null;
                        plateData.ImageYObject = null;
                        plateData.UnitViewValveImage = null;
                        plateData.PressurePosImages.Clear();
                        plateData.PressurePosImages = null;
                        plateData.PressureNegImages.Clear();
                        plateData.PressureNegImages = null;
                    }
                    ImagesCollection.Clear();
                    m_imagesCollection = null;
                }

                //Clearing my second collection
                if (m_unitViewImagesCollection != null)
                {
                    m_unitViewImagesCollection.Clear();
                    m_unitViewImagesCollection = null;
                }
            }
            catch
            {
                throw;
            }
        }

        XmlNode m_wellGroupConfigurationNode;
        /// <summary>
        /// Stores the bonded-valve configuration used by SetValveOpen, SetValveYDirected and
        /// UpdateWellGroup; null clears it so those fall back to per-well behaviour.
        /// </summary>
        public void LoadValves(XmlNode wellGroupsNode)
        {
            m_wellGroupConfigurationNode = wellGroupsNode;
            if (wellGroupsNode == null)
                return;

            XmlNamespaceManager nm = GetDocumentManager(wellGroupsNode.OwnerDocument);
            // Snapshot taken before SetValveEnable resets open flags; it takes every entry with
            // IsValveOpen set, pressure entries included, so a well may appear twice.
            var plates = ImagesCollection.Where(item => item.IsValveOpen).Select(item => new { item.Well, item.IsValveOpen }).ToList();

            // Disables each well that is listed in no bonded group.
            foreach (WellGroup wg in Enum.GetValues(typeof(WellGroup)))
            {
                if (!IsValveBounded(wg, wellGroupsNode, nm))
                {
                    SetValveEnable(wg, false);
                }
            }

            // Enables each well listed in some group, skipping those already enabled so their open
            // state is not reset.
            XmlNodeList nl = wellGroupsNode.SelectNodes("on:BondedValves/on:Valve", nm);
            PlateData plateEnable;

            foreach (XmlNode n in nl)
            {
                WellGroup wellGroupEnum;
                if (Enum.TryParse<WellGroup>(n.InnerText, out wellGroupEnum))
                {
                    plateEnable = ImagesCollection.FirstOrDefault(p => p.Well == wellGroupEnum && p.IsValveData);
                    if (plateEnable != null && plateEnable.IsValveEnable == false)
                        SetValveEnable(wellGroupEnum, true);
                }
            }



            // For wells that were open and are now disabled, tells the handler to close them; the
            // lookup by Well alone returns the valve entry because valve entries come first.
            foreach (var plate in plates)
            {
                var valvePlate = ImagesCollection.FirstOrDefault(p => p.Well == plate.Well);
                if (!valvePlate.IsValveEnable)
                    if (OnWellGroupValveChanged != null)
                        OnWellGroupValveChanged(valvePlate.Well, false);
            }
        }
        /// <summary>
        /// Determines if a well is on a bonded valve.
        /// </summary>
        /// <param name="well"></param>
        /// <param name="wellGroup"></param>
        /// <param name="manager"></param>
        private bool IsValveBounded(WellGroup well, XmlNode wellGroup, XmlNamespaceManager manager)
        {
            // True when any BondedValves group lists the well by its integer value, e.g. well 4
            // matches a Valve with text 4; the elements must be in the namespace mapped to the on
            // prefix.
            XmlNode node = wellGroup.SelectSingleNode(String.Format("on:BondedValves/on:Valve[text()='{0}']", (int)well), manager);

            if (node == null) return false;

            return true; // At least in one bonded node
        }

        private XmlNamespaceManager GetDocumentManager(XmlDocument document)
        {
            if (document == null) { return null; }

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(document.NameTable);
            // All XPath queries use the "on" prefix, so protocol elements must be in the "Valvatro"
            // namespace to be found.
            nsmgr.AddNamespace("on", "Valvatro");
            nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            nsmgr.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");

            return nsmgr;
        }

        /// <summary>
        /// Raises notifications without changing values, so bindings re-read the unit-view
        /// collection and both pressure values.
        /// </summary>
        public void RefreshUnitView()
        {
            Notify("UnitViewImagesCollection");
            Notify("PressureXControlValue");
            Notify("PressureYControlValue");
        }
    }
}
