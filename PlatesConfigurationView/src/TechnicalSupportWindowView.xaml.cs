using System.Windows;

namespace PlatesConfigurationView
{
    /// <summary>
    /// Help > Technical Support: the client version and the connected instrument's serial number.
    /// </summary>
    public partial class TechnicalSupportWindowView : Window
    {
        public TechnicalSupportWindowView()
        {
            this.InitializeComponent();
            ClientApplication.ClientApplication client = ClientApplication.ClientApplication.Instance();
            VersionText.Text = "VALVATRO2 version " + client.ApplicationVersion;
            SerialNumberText.Text = "Instrument serial number: " + client.InstrumentSerialNumber;
        }
    }
}
