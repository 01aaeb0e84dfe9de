using System;
using System.Windows;

namespace CommonUIControl
{
    /// <summary>
    /// Modal message box of the application, owned by the main window; returns the button pressed.
    /// A static class apart from its window, so code that only shows a message on some path
    /// doesn't need the window type until it does.
    /// </summary>
    public static class ValvatroMessageBox
    {
        public static ValvatroDialogResult Show(string message)
        {
            return Show(message, string.Empty, Buttons.OK, Icons.None);
        }

        public static ValvatroDialogResult Show(string message, string caption, Icons icon)
        {
            return Show(message, caption, Buttons.OK, icon);
        }

        public static ValvatroDialogResult Show(string message, string caption, Buttons buttons)
        {
            return Show(message, caption, buttons, Icons.None);
        }

        public static ValvatroDialogResult Show(string message, string caption, Buttons buttons, Icons icon)
        {
            Window owner = ClientApplication.ClientApplication.Instance().MainWindowRef as Window;
            // The box belongs to the main window's thread; a call from another thread waits there.
            if (owner != null && !owner.Dispatcher.CheckAccess())
            {
                return (ValvatroDialogResult)owner.Dispatcher.Invoke(new Func<ValvatroDialogResult>(() => Show(message, caption, buttons, icon)));
            }

            ValvatroMessageBoxWindow box = new ValvatroMessageBoxWindow(message, caption, buttons, icon);
            if (owner != null && owner.IsLoaded)
            {
                box.Owner = owner;
            }
            else
            {
                box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            box.ShowDialog();
            return box.m_result;
        }
    }
}
