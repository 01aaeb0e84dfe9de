/*
 * Builds the About window and fills its version line from the client application's
 * ApplicationVersion.
 */
using System.Windows;

namespace PlatesConfigurationView
{
    /// <summary>
    /// Help > About: the client's version.
    /// </summary>
    public partial class AboutWindowView : Window
    {
        public AboutWindowView()
        {
            this.InitializeComponent();
            VersionText.Text = "Version " + ClientApplication.ClientApplication.Instance().ApplicationVersion;
        }
    }
}
