namespace ProtocolView
{
    /// <summary>
    /// Raised by ProcedureEditor when its protocol changes; like ExperimentFileViewModelChanged,
    /// it carries no arguments.
    /// </summary>
    public delegate void ExperimentFileChanged();
}
