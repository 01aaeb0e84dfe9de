/*
 * Declares the navigation contract: switching screens by key, optionally with parameters,
 * refreshing, and loading windows by type and assembly name.
 */
using System;

namespace NavigatorInterface
{
    public interface INavigator
    {
        void Navigate(String screenKey);
        void Navigate(String screenKey, object[] param);
        void Refresh();

        System.Windows.Window GetWindow(String windowType, String windowAssemblyName);
        IWindowControl GetCustomWindow(String windowType, String windowAssemblyName);
        event Navigating OnScreenNavigating;
    }
}
