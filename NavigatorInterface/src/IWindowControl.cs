/*
 * Declares the screen contract (initialize, execute a command, refresh) and the navigation event
 * delegates, which carry a control and a screen name.
 */
using System;

namespace NavigatorInterface
{
    public delegate void Navigated(object sender);
    public delegate void Navigating(IWindowControl control, string screenName);

    public interface IWindowControl
    {
        void Initialize(object[] param);
        void Execute(String command, String message);
        void Refresh();

    }
}
