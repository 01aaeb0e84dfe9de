/*
 * Holds one selectable connection target for binding: a name, a display description and a
 * direct-connect flag. Each setter raises PropertyChanged with its property's name, even when the
 * new value equals the old one.
 */
namespace VALVATRO.SimulatorUIControls
{
    using System.ComponentModel;
    public class ComPort : INotifyPropertyChanged
    {
        private string m_ComPortName = string.Empty;
        private string m_ComPortDescription = string.Empty;
        private bool isDirectConnect;

        #region Implements INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; the null check avoids a
        /// NullReferenceException when nothing is bound yet.
        /// </summary>
        private void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Property
        public string ComPortName
        {
            get
            {
                return m_ComPortName;
            }
            set
            {
                m_ComPortName = value;
                Notify("ComPortName");
            }
        }

        public string ComPortDescription
        {
            get
            {
                return m_ComPortDescription;
            }
            set
            {
                m_ComPortDescription = value;
                Notify("ComPortDescription");
            }
        }

        public bool IsDirectConnect
        {
            get
            {
                return isDirectConnect;
            }
            set
            {
                isDirectConnect = value;
                Notify("IsDirectConnect");
            }
        }
        #endregion
    }
}
