using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CommonLibrary
{
    /// <summary>
    /// Helpers for WinForms UserControls exported as ActiveX controls (VALVATRO2PlateControl,
    /// VALVATRO2UnitView): the registry entries that mark a COM class as a control, and the VB6-style
    /// focus and validation handling.
    /// </summary>
    public static class ActiveXCtrlHelper
    {
        // OLEMISC flags of the MiscStatus key.
        private const int OLEMISC_RECOMPOSEONRESIZE = 0x1;
        private const int OLEMISC_CANTLINKINSIDE = 0x10;
        private const int OLEMISC_INSIDEOUT = 0x80;
        private const int OLEMISC_ACTIVATEWHENVISIBLE = 0x100;
        private const int OLEMISC_SETCLIENTSITEFIRST = 0x20000;

        /// <summary>
        /// Called from the control's [ComRegisterFunction] while regasm registers it: regasm has
        /// written HKCR\CLSID\{guid}; the Control, MiscStatus, TypeLib and Version keys added here let
        /// ActiveX hosts list and insert it.
        /// </summary>
        public static void RegasmRegisterControl(Type t)
        {
            CheckControlType(t);
            using (RegistryKey keyCLSID = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + t.GUID.ToString("B")))
            {
                using (keyCLSID.CreateSubKey("Control")) { }

                using (RegistryKey key = keyCLSID.CreateSubKey("MiscStatus"))
                {
                    int miscStatus = OLEMISC_RECOMPOSEONRESIZE | OLEMISC_CANTLINKINSIDE | OLEMISC_INSIDEOUT |
                                     OLEMISC_ACTIVATEWHENVISIBLE | OLEMISC_SETCLIENTSITEFIRST;
                    key.SetValue("", miscStatus.ToString(), RegistryValueKind.String);
                }

                using (RegistryKey key = keyCLSID.CreateSubKey("TypeLib"))
                {
                    Guid libId = Marshal.GetTypeLibGuidForAssembly(t.Assembly);
                    key.SetValue("", libId.ToString("B"), RegistryValueKind.String);
                }

                using (RegistryKey key = keyCLSID.CreateSubKey("Version"))
                {
                    int major, minor;
                    Marshal.GetTypeLibVersionForAssembly(t.Assembly, out major, out minor);
                    key.SetValue("", String.Format("{0}.{1}", major, minor), RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Called from the control's [ComUnregisterFunction]: removes the control's CLSID key with the
        /// entries RegasmRegisterControl added.
        /// </summary>
        public static void RegasmUnregisterControl(Type t)
        {
            CheckControlType(t);
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + t.GUID.ToString("B"), false);
        }

        /// <summary>
        /// Attaches the validation handler to the LostFocus event of ctl and all its children, so the
        /// hosting control can raise Leave/Validating/Validated when focus leaves it, as VB6 hosts expect.
        /// </summary>
        public static void WireUpHandlers(Control ctl, EventHandler validationHandler)
        {
            if (ctl == null)
            {
                return;
            }
            ctl.LostFocus += validationHandler;
            foreach (Control child in ctl.Controls)
            {
                WireUpHandlers(child, validationHandler);
            }
        }

        /// <summary>
        /// Called when the control loses focus. An ActiveX host does not tell the control that focus
        /// moved on, so once focus is outside the control its active child is released; the next
        /// WM_SETFOCUS then enters the control afresh.
        /// </summary>
        public static void HandleFocus(UserControl f)
        {
            if (!f.ContainsFocus)
            {
                f.ActiveControl = null;
            }
        }

        private static void CheckControlType(Type t)
        {
            if (t == null)
            {
                throw new ArgumentNullException("t");
            }
            if (!typeof(Control).IsAssignableFrom(t))
            {
                throw new ArgumentException("Type argument must be a Windows Forms control.", "t");
            }
        }
    }
}
