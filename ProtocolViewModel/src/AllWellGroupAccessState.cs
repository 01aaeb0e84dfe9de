/*
 * Declares a delegate type whose handlers take one boolean on/off flag and return nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace ProtocolViewModel
{
    public delegate void AllWellGroupAccessState(bool isOn);
}
