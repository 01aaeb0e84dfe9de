using DeviceManagerInterface;

namespace ApplicationModel
{
    #region Home View related Delegates
    /// <summary>
    /// Home View well color delegates (passes on the well group based on which the light color is determined)
    /// </summary>
    /// <param name="WellGroup">Passed well group based on which the model needs to know the caller to refresh its color</param>
    public delegate void OnWellGroupColorChangedEvent(WellGroup WellGroup, System.Windows.Media.SolidColorBrush Color);
    /// <summary>
    /// Unlike the well group delegates above, this one carries only a flag.
    /// </summary>
    public delegate void DualPressureModeChanged(bool isDualPressure);
    /// <summary>
    /// Takes a Color value for one well group, not a brush.
    /// </summary>
    public delegate void ChangedPlateColor(WellGroup well, System.Windows.Media.Color color);
    /// <summary>
    /// No well group is passed, so the colour applies to the plate as a whole.
    /// </summary>
    public delegate void ChangedPlatePressureColor(System.Windows.Media.Color color);
    public delegate void PlateLayoutSolutionChanged();
    public delegate void OpenPlateUnitMiniView();
	#endregion // Home View related Delegates

    #region Protocol View related Delegates

    public delegate void AllWellGroupAccessModeChanged(bool isUniversalMode);

    public delegate void SaveExperimentData();


    #endregion
}
