/*
 * Creates the App with MainWindow.xaml as its startup window and runs it on an STA thread.
 */
using System;
using System.Windows;

namespace VALVATRO.Simulator
{
    public static class AppStarter
    {
        [STAThread]
        public static void Main()
        {
            new App()
                {
                    StartupUri = new Uri("MainWindow.xaml", UriKind.Relative)
                }.Run();
        }
    }
}
