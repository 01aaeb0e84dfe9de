namespace CommonUIControl
{
    /// <summary>
    /// Buttons offered by ValvatroMessageBox.
    /// </summary>
    public enum Buttons
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    /// <summary>
    /// Icon shown by ValvatroMessageBox (None: the overloads without an icon).
    /// </summary>
    public enum Icons
    {
        None,
        Error,
        Warning,
        Question,
        Information,
        Stop
    }

    /// <summary>
    /// The button pressed in ValvatroMessageBox: OK answers Yes (the abort confirmation tests an
    /// OK/Cancel box against Yes).
    /// </summary>
    public enum ValvatroDialogResult
    {
        Yes,
        No,
        Cancel
    }
}
