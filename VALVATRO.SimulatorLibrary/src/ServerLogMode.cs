namespace VALVATRO.SimulatorLibrary
{
    /// <summary>
    /// Kind of entry the simulator sends to the server log. InitilaizeError carries the start
    /// banner on the data event and the failed start on the error event.
    /// </summary>
    public enum ServerLogMode
    {
        InitilaizeError,
        StopServer,
        ResetCounters,
        Read,
        Write
    }
}
