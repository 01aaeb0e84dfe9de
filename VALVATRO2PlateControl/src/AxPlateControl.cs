/*
 * Declares the COM contract of the plate control: a dual interface with the properties and methods
 * hosts call, and an IDispatch source interface with the two events the control raises. The
 * example program reads KnownPlateTypes as a newline-separated list and sets PlateType. It sets
 * OpenWellGroups to a string such as "X0Y00000" and handles ControlClicked calls named
 * "WellGroupOpen" plus a well-group number, whose value bool.Parse reads.
 */
using System;
using System.Runtime.InteropServices;

namespace Falcon_2Plate_Control
{
    /// <summary>
    /// COM interface of VALVATRO2PlateControl: the public members its COM hosts call.
    /// </summary>
    [ComVisible(true)]
    [Guid("75F3AB4E-7FCE-4514-A495-29B941F6B0F4")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface AxPlateControl
    {
        /// <summary>
        /// Member order fixes the vtable slots that early-bound hosts use, so reordering or
        /// inserting members breaks hosts compiled against this interface.
        /// </summary>
        int ForeColor { get; set; }
        int BackColor { get; set; }
        string PlateType { get; set; }
        string KnownPlateTypes { get; }
        string OpenWellGroups { get; set; }
        int WellGroupColor1 { get; set; }
        int WellGroupColor2 { get; set; }
        int WellGroupColor3 { get; set; }
        int WellGroupColor4 { get; set; }
        int WellGroupColor5 { get; set; }
        int WellGroupColor6 { get; set; }
        int WellGroupColor7 { get; set; }
        int WellGroupColor8 { get; set; }
        int PressureColorX { get; set; }
        int PressureColorY { get; set; }
        void UseValvatro2AppColors();
        void EnableDualPressureMode();
        void SetWellGroupOpen(int wg, bool isOpen);
        bool IsWellGroupOpen(int wg);
        void SetWellGroupXY(int wg, bool isY);
        bool isWellGroupXY(int wg);
        string GetBondedWellGroups(int wg);
    }

    /// <summary>
    /// The control's events as a COM source interface (connection point) for its hosts.
    /// </summary>
    [ComVisible(true)]
    [Guid("E336001E-7042-4941-8EBD-EE9890D2FF38")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface AxPlateControlEvents
    {
        /// <summary>
        /// Host event sinks are called by these DispIds, so changing them breaks hosts that already
        /// handle the events.
        /// </summary>
        [DispId(1)]
        void PropertyChanged(string propertyName, string value);
        [DispId(2)]
        void ControlClicked(string controlName, string value);
    }
}
