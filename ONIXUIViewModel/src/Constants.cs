/*
 * Maps each window name, written as the string form of a WindowName value, to a ScreenDetails
 * record that gives the screen's name, a fully qualified type name and the assembly holding that
 * type. A static initializer builds the table once, with six entries. Five entries point to types
 * in the ProtocolView assembly, and the start screen points to a type in an executable.
 */
using System.Collections.Generic;
using NavigatorInterface;
using ClientApplication;

namespace ONIXUIViewModel
{
    /// <summary>
    /// Each entry's key equals its ScreenName, so a screen is looked up with
    /// WindowName.X.ToString(). A new window needs an entry whose key matches that enum string.
    /// </summary>
    public class Constants
    {
        //define all windows details which will be helpful for ScreenNavigation
        public static Dictionary<string, ScreenDetails> Screens = new Dictionary<string, ScreenDetails>
        {
            {NavigatorInterface.WindowName.PROCEDURE_EDITOR.ToString(),new ScreenDetails() { ScreenName = NavigatorInterface.WindowName.PROCEDURE_EDITOR.ToString(),ScreenType = "ProtocolView.ProcedureEditor",AssemblyName = "ProtocolView"}},
            {NavigatorInterface.WindowName.START_SCREEN.ToString(),new ScreenDetails() { ScreenName = NavigatorInterface.WindowName.START_SCREEN.ToString(),ScreenType = "ONIXG2.StartScreenView",AssemblyName = "VALVATRO2.exe"}},
            {NavigatorInterface.WindowName.MANUALMODE_EDITOR.ToString(),new ScreenDetails() { ScreenName = NavigatorInterface.WindowName.MANUALMODE_EDITOR.ToString(),ScreenType = "ProtocolView.ManualModeEditor",AssemblyName = "ProtocolView"}},
            {NavigatorInterface.WindowName.PROTOCOL_VIEW_CONTROL.ToString(),new ScreenDetails() { ScreenName = NavigatorInterface.WindowName.PROTOCOL_VIEW_CONTROL.ToString(),ScreenType = "ProtocolView.ProtocolViewControl",AssemblyName = "ProtocolView"}},
            {NavigatorInterface.WindowName.PLATE_LAYOUT.ToString(),new ScreenDetails() { ScreenName = NavigatorInterface.WindowName.PLATE_LAYOUT.ToString(),ScreenType = "ProtocolView.PlateLayoutView",AssemblyName = "ProtocolView"}},
            {NavigatorInterface.WindowName.DATA_VIEW.ToString(),new ScreenDetails() { ScreenName = NavigatorInterface.WindowName.DATA_VIEW.ToString(),ScreenType = "ProtocolView.StartRunView",AssemblyName = "ProtocolView"}}
        };
    } 
}
