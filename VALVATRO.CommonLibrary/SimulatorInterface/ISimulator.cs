namespace VALVATRO.SimulatorInterface
{
    /// <summary>
    /// What the server side reports back to the simulator.
    /// </summary>
    public interface ISimulator
    {
        void LogServerError(string portName, string errorMessage);
    }
}
