/*
 * Holds the display state for one unit: its well group, two lists of bitmap images for pressure
 * along X and Y, and one valve image. The setters only swap the stored reference, and this class
 * raises no change notification, so a bound view sees item changes inside a collection but not a
 * replaced collection.
 */
using DeviceManagerInterface;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
namespace ApplicationModel
{
    public class UnitViewData
    {
        #region Properties
        /// <summary>
        /// Defaults to WG1 until a caller assigns the unit's group.
        /// </summary>
        private WellGroup m_wellGroup = WellGroup.WG1;
        public WellGroup UnitWellGroup
        {
            get { return m_wellGroup; }
            set { m_wellGroup = value; }
        }
        /// <summary>
        /// Both image lists start empty, not null, so callers can add images at once.
        /// </summary>
        private ObservableCollection<BitmapImage> m_pressureXImages = new ObservableCollection<BitmapImage>();
        public ObservableCollection<BitmapImage> PressureXImages
        {
            get { return m_pressureXImages; }
            set { m_pressureXImages = value; }
        }
        private ObservableCollection<BitmapImage> m_pressureYImages = new ObservableCollection<BitmapImage>();
        public ObservableCollection<BitmapImage> PressureYImages
        {
            get { return m_pressureYImages; }
            set { m_pressureYImages = value; }
        }
        /// <summary>
        /// Starts as a BitmapImage with no source assigned, not null.
        /// </summary>
        private BitmapImage m_unitValveImage = new BitmapImage();
        public BitmapImage UnitValveImage
        {
            get { return m_unitValveImage; }
            set { m_unitValveImage = value; }
        }
        #endregion
    }
}
