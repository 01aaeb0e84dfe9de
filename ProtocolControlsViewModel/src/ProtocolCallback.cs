/*
 * Declares the callback signatures in this namespace for well group valve, pressure, error,
 * logging, plate manifold, run timer and run sequence events; every delegate returns void.
 */
using DeviceManagerInterface;

namespace ProtocolControlsViewModel
{
    public delegate void WellGroupValveChanged(WellGroup wellGroup, bool isOpen);
    public delegate void WellGroupValvePressureChanged(WellGroup wellGroup, bool isDirectedTo_Y);
    public delegate void PressureValueChanged(Pressure pressure, double value);
    /// <summary>
    /// This and the next several delegates take no arguments, so a handler must read any state it
    /// needs from its own context.
    /// </summary>
    public delegate void OnLoadControls();
    public delegate void CheckErrorAndWarnings();
    public delegate void OnErrorGenerated();
    public delegate void LoadRunTab();
    public delegate void OnLogMainProtocolFile(EventType eventtype);
    public delegate void OnShowPlateManifold();
    public delegate void PlateManifoldRun();
    public delegate void StartRunTimerChanged();
    public delegate void RunSequenceTextFileChanged(DynamicTimelineBasedPlateLayoutValues objvalues);
}
