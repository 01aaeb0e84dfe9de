/*
 * Declares the remote-control API as two contracts: run-sequence calls such as start, pause,
 * resume, abort and status queries, and experiment, window and manual-control calls. RunStatus is
 * the row type returned by the status queries. Most calls report their outcome as bool, and file
 * names come back through out parameters.
 */
using System.Collections.Generic;

namespace RemoteHandlerInterface
{
    /// <summary>
    /// Run calls of the remote-control API, handed on by RemoteDeviceMonitor.
    /// </summary>
    public interface IRemoteRunSequenceHandler
    {
        bool StartRun();
        /// <summary>
        /// The keepflow argument is passed through to the implementation unchanged.
        /// </summary>
        bool Pause(bool keepflow);
        bool Resume();
        bool Abort();
        bool Seal();
        /// <summary>
        /// RunData returns a list of rows, while Status returns a single row of the same shape.
        /// </summary>
        List<RunStatus> RunData();
        RunStatus Status();
        bool ClearErrors();
    }

    /// <summary>
    /// Experiment and window calls of the remote-control API, handed on by RemoteDeviceMonitor.
    /// </summary>
    public interface IRemoteExperimentHandler
    {
        bool IsApplicationVisible();
        bool ShowApplication();
        bool HideApplication();
        bool ExitApplication();
        /// <summary>
        /// Both out values are set by the implementation alongside the bool result.
        /// </summary>
        bool IsExperimentOpen(out string experimentFile, out bool containsRunData);
        bool CloseExperiment(bool save);
        /// <summary>
        /// The two SaveExperiment overloads differ in direction: this one reports the file it saved
        /// to, and the next one is given the file name to save to.
        /// </summary>
        bool SaveExperiment(out string experimentFile);
        bool SaveExperiment(string fileName);
        bool OpenExperiment(string filename);
        bool CreateExperiment(string filename, string templatename);
        /// <summary>
        /// Set-point values arrive as strings; parsing them is left to the implementation.
        /// </summary>
        bool ManualSetTemperature(string temperature);
        bool ManualSetPressureX(string pressure);
        bool ManualSetPressureY(string pressure);
        bool ManualSetGas(bool on, bool b, bool fast);
        bool ManualOpenWellGroups(string wells);
    }

    /// <summary>
    /// One row of run status, serialised to JSON by the web API.
    /// </summary>
    public class RunStatus
    {
        /// <summary>
        /// TimeStamp is the only numeric field; every other field of a row is a string.
        /// </summary>
        public ulong TimeStamp { get; set; }
        public string Step { get; set; }
        public string Repetition { get; set; }
        public string V1 { get; set; }
        public string V2 { get; set; }
        public string V3 { get; set; }
        public string V4 { get; set; }
        public string V5 { get; set; }
        public string V6 { get; set; }
        public string V7 { get; set; }
        public string V8 { get; set; }
        public string X { get; set; }
        public string Y { get; set; }
        public string Temperature { get; set; }
        public string Gas { get; set; }
        public string Flags0 { get; set; }
        public string Flags1 { get; set; }
        public string Flags2 { get; set; }
        public string Discrete_Input { get; set; }
        public string StatusRegister { get; set; }
        public string RunState { get; set; }
    }
}
