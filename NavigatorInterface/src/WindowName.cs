namespace NavigatorInterface
{
    /// <summary>
    /// Keys of the screens the navigator loads; each member's ToString() is the screen key.
    /// </summary>
    public enum WindowName
    {
        START_SCREEN,
        PROTOCOL_VIEW_CONTROL,
        PROCEDURE_EDITOR,
        MANUALMODE_EDITOR,
        PLATE_LAYOUT,
        DATA_VIEW
    }
}
