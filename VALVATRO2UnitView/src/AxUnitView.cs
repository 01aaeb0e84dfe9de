/*
 * Declares the dual COM interface of the unit view, which hosts set up like the plate control
 * through PlateType, OpenWellGroups and the colours. The example program gives it the plate
 * control's OpenWellGroups and repeats each SetWellGroupOpen call on it.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// COM interface of VALVATRO2UnitView: the public members its COM hosts call.
/// </summary>
[ComVisible(true)]
[Guid("CC4FECD7-E07D-4184-B540-B1E83FF9D5F6")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface AxUnitView
{
  int ForeColor { get; set; }
  int BackColor { get; set; }
  string PlateType { get; set; }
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
  /// <summary>
  /// PressureX and PressureY are declared only on this interface, not on the plate control's.
  /// </summary>
  double PressureX { get; set; }
  double PressureY { get; set; }
  void UseValvatro2AppColors();
  void SetWellGroupOpen(int wg, bool isOpen);
}
