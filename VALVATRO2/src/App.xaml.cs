using System.Reflection;
using System.Windows;

namespace ONIXG2
{
    /// <summary>
    /// The VALVATRO2 client: tells the client core its version, then the main window starts the rest.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            ClientApplication.ClientApplication.Instance().ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            base.OnStartup(e);
        }
    }
}
