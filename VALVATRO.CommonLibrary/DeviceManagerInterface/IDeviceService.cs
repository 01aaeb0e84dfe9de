/*
 * Defines the server contract the Simulator drives: configure a port, start and stop the server,
 * and copy register tables in or out, either whole or from a start index. LogReadData and
 * LogWriteData decide whether client reads and writes are logged.
 */
using System;

namespace VALVATRO.DeviceManagerInterface
{
    /// <summary>
    /// The simulator's server contract (not DeviceManagerInterface.IDeviceService of the client).
    /// </summary>
    public interface IDeviceService : IDisposable
    {
        bool LogReadData { get; set; }

        bool LogWriteData { get; set; }

        void ConfigurePort(string portName, bool isDirectConnection);

        bool StartServer();

        bool StopServer();

        void LoadRegister(short[] HoldingReg, short[] inputRegister);

        void GetRegister(short[] HoldingReg, short[] inputRegister);

        void LoadHoldingRegister(int startIndex, short[] HoldingReg, int count);

        void LoadInputRegister(int startIndex, short[] InputReg, int count);

        void WriteRegister(String data);

        void ReadRegister(String data);

        void RaiseError(string errorMessage);
    }
}
