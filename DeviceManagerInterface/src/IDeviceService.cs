/*
 * Declares the operations a device back end offers the rest of the program: reading register
 * values by enum name, configuring the port with its timeout, poll delay and retry count, starting
 * and stopping the connection, raw register reads and writes, firmware upload with progress, and
 * running, pausing, resuming and cancelling a protocol given as an XML document. Run state is
 * exposed through read-only properties, and changes reach listeners through events whose delegate
 * types are declared in the same namespace.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CommonLibrary;

namespace DeviceManagerInterface
{
    public interface IDeviceService
    {
        #region holding register
        short getHoldingRegister(HoldingRegisters hr);
        #endregion
        #region input register
        short getInputRegister(InputRegisters ir);
        #endregion

        void ConfigurePort(string portName, int baudrate, int databits, int stopbits, int parity);

        Port[] GetPortList();

        #region Methods

        void SetTimeout(int timeOutMS);

        int GetTimeout();

        void SetPollDelay(int delayMS);

        int GetPollDelay();

        void SetRetryCount(int count);

        int GetRetryCount();

        bool IsOpen();

        string RequiredFirmwareVersion();

        /// <summary>
        /// fwBytes is the whole firmware image; progress receives its range, position and
        /// completion through the write-only IProgress setters.
        /// </summary>
        bool UploadFirmware(byte[] fwBytes, IProgress progress);

        /// <summary>
        /// error is passed by ref so its text can be replaced, and every implementation must assign
        /// foundVersion before returning.
        /// </summary>
        bool StartServer(ref string error, out string foundVersion);

        bool StopServer();

        /// <summary>
        /// Register positions are zero-based; values read are placed in the caller's outBuf list,
        /// while WriteHoldingRegisters takes its values from inBuf.
        /// </summary>
        int ReadInputRegisters(int zeroBasedRegisterIndex, List<short> outBuf, int count);

        int ReadHoldingRegisters(int zeroBasedRegisterIndex, List<short> outBuf, int count);

        int WriteHoldingRegisters(int zeroBasedRegisterIndex, List<short> inBuf, int count);

        int CustomFunction(int functionCode, List<byte> requestData, List<byte> responseData);

        float GetCalibrationPlateTemperature();

        string HumanReadableError(int errorCode);
        #endregion

        #region run protocol methods

        void RunProtocolSequence(System.Xml.XmlDocument protocolDocument);

        void CancelRunSequence();

        void ResumeRun();

        void PauseRun(bool keepFlow);

        short GetMachineSerialNumber();

        void ReInitializeDevice();

        void ResetDeviceToDefault();

        // Indicates the user wants to stop fetching a new cycle of Run Sequence
        bool IsStopFetchingCycle { set; get; }

        // Indicates the run sequence is currently fetching a cycle.
        bool IsSequenceRunning { get; }

        bool IsSequencePaused { get; }

        int CurrentStep { get; }

        int CurrentRepetition { get; }

        int ErrorCount { get; }

        short InstrumentSerialNumber { get; }

        string DeviceCommunicationPort { get; }

        // Indicate how long the system has been waiting, read-only
        TimeSpan TotalWaitDuration { get; }

        #endregion

        #region events

        event RefreshDeviceData OnRefreshDeviceData;

        event RunSequenceProgressStatus OnRunSequenceProgressStatus;

        event ResumeSequence OnResumeSequence;

        event SuspendSequence OnSuspendSequence;

        event DeviceConnectionStatus OnDeviceConnectionStatus;

        event RunSequenceLeftTime OnRunSequenceLeftTime;

        event DeviceError OnDeviceError;

        event LogCommunicationMessage OnLogCommunicationMessage;

        event RemoveCommunicationMessage OnRemoveCommunicationMessage;

        event AdjustDynamicTimeLineSliderPosition OnAdjustDynamicTimeLineSliderPosition;

        #endregion
    }
}
