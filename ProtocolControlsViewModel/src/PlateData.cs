/*
 * Holds the bindable state of one plate or valve position: its well group, several valve flags, an
 * image for each orientation, and lists of positive and negative pressure images. Most setters
 * raise PropertyChanged through Notify so bound views refresh. Turning IsValveEnable off also
 * forces IsValveOpen off. Nothing is computed here: callers fill the properties after the
 * parameterless constructor.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using ClientApplication;
using DeviceManagerInterface;
using CommonLibrary;
using System.Collections.ObjectModel;

namespace ProtocolControlsViewModel
{
    public class PlateData :INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        private bool m_isValveData;
        public bool IsValveData
        {
            get
            {
                return m_isValveData;
            }
            set
            {
                m_isValveData = value;
                Notify("IsValveData");
            }
        }

        /// <summary>
        /// A public field rather than a property, so changing it raises no PropertyChanged and WPF
        /// bindings cannot use it as a path.
        /// </summary>
        public string Name = string.Empty;

        private WellGroup m_well;
        public WellGroup Well
        {
            get
            {
                return m_well;
            }
            set
            {
                m_well = value;
                Notify("Well");
            }
        }

        private Boolean m_isValveOpen;
        public Boolean IsValveOpen
        {
            get
            {
                return m_isValveOpen;
            }
            set
            {
                // The field is written only when the value differs, but Notify runs on every set,
                // so assigning the same value still tells bindings to refresh.
                if (m_isValveOpen != value)
                {
                    m_isValveOpen = value;
                }
                Notify("IsValveOpen");
            }
        }

        private Boolean m_isvalveEnabled;
        public Boolean IsvalveEnabled
        {
            get
            {
                return m_isvalveEnabled;
            }
            set
            {
                // Same pattern as IsValveOpen: the value is stored only on change, but
                // notification runs on every set. This flag is separate from IsValveEnable, and
                // neither setter touches the other.
                if (m_isvalveEnabled != value)
                {
                    m_isvalveEnabled = value;
                }
                Notify("IsvalveEnabled");
            }
        }

        private Boolean m_isValveYDirected = false;
        public Boolean IsValveYDirected
        {
            get
            {
                return m_isValveYDirected;
            }
            set
            {
                m_isValveYDirected = value;
                Notify("IsValveYDirected");
            }
        }

        private Boolean m_isValveEnable;
        public Boolean IsValveEnable
        {
            get
            {
                return m_isValveEnable;
            }
            set
            {

                m_isValveEnable = value;
                // Disabling forces the valve closed through the IsValveOpen setter. As a result,
                // IsValveOpen's notification fires before this property's own. Enabling leaves
                // IsValveOpen as it was.
                if (value == false)
                {
                    IsValveOpen = false;
                }
                Notify("IsValveEnable");
            }
        }

        private System.Windows.Media.Imaging.BitmapSource m_ImageObject;
        public System.Windows.Media.Imaging.BitmapSource ImageObject
        {
            get { return m_ImageObject; }
            set
            {
                m_ImageObject = value;
                Notify("ImageObject");
            }
        }

        private BitmapSource m_ImageXObject;
        public BitmapSource ImageXObject
        {
            get { return m_ImageXObject; }
            set
            {
                m_ImageXObject = value;
                Notify("ImageXObject");
            }
        }


        /// <summary>
        /// Starts as an empty collection, so it is never null unless a caller assigns null. Adding
        /// or removing items notifies through ObservableCollection, but the setter raises no
        /// PropertyChanged, so a view bound to the old instance keeps showing it.
        /// </summary>
        private ObservableCollection<BitmapSource> m_pressurePosImages = new ObservableCollection<BitmapSource>();
        public ObservableCollection<BitmapSource> PressurePosImages
        {
            get
            {
                return m_pressurePosImages;
            }
            set { m_pressurePosImages = value; }
        }

        private ObservableCollection<BitmapSource> m_pressureNegImages = new ObservableCollection<BitmapSource>();
        public ObservableCollection<BitmapSource> PressureNegImages
        {
            get
            {
                return m_pressureNegImages;
            }
            set
            {
                m_pressureNegImages = value;
            }
        }

        private BitmapSource m_ImageYObject;
        public BitmapSource ImageYObject
        {
            get { return m_ImageYObject; }
            set
            {
                m_ImageYObject = value;
                Notify("ImageYObject");
            }

        }

        private BitmapSource m_UnitViewValveImage;
        public BitmapSource UnitViewValveImage
        {
            get
            {
                return m_UnitViewValveImage;
            }
            set
            {
                // Unlike the other image properties, this setter raises no PropertyChanged, so a
                // bound view only sees the new image when it reads the property again.
                m_UnitViewValveImage = value;
            }
        }

        private bool  m_isHitTestVisible;
        public bool IsHitTestVisible
        {
            get 
            {
                return m_isHitTestVisible;
            }
            set 
            { 
                 m_isHitTestVisible = value;
                 Notify("IsHitTestVisible");
            }
        }



        /// <summary>
        /// Leaves every member at its default: all flags false, images and Well null, Name empty,
        /// and both pressure lists empty.
        /// </summary>
        public PlateData()
        {

        }

        /// <summary>
        /// Notify
        /// </summary>
        /// <param name="propertyName"></param>
        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
