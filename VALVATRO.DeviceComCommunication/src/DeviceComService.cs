/*
 * Connects a device-manager service to a simulator wrapper in one direction and to an ISimulator
 * in the other. Calls for port setup, server start and stop, and register loading or reading go to
 * the wrapper. The wrapper is built with this object so it can call back, and those callbacks are
 * passed to the simulator cast to ICallBackService. StartServer must succeed before the listening
 * loop runs on its own thread. Dispose shuts the server down and drops the wrapper, after which
 * the null-checked methods return early.
 */
using System;
using VALVATRO.DeviceManagerInterface;
using VALVATRO.SimulatorInterface;

namespace VALVATRO.DeviceComCommunication
{
    public class DeviceComService : VALVATRO.DeviceManagerInterface.IDeviceService, VALVATRO.DeviceManagerInterface.ICallBackService, System.IDisposable
    {
        private SimulatorWrapperDll.SimulatorWrapper m_simulatorWrapper;
        private ISimulator m_simulator;

        public bool LogReadData
        {
            get;
            set;
        }

        public bool LogWriteData
        {
            get;
            set;
        }

        public DeviceComService(ISimulator simulator)
        {
            // Passing this lets the wrapper reach the callback methods at the end of the class.
            m_simulatorWrapper = new SimulatorWrapperDll.SimulatorWrapper(this);
            m_simulator = simulator;

            LogReadData = false;
            LogWriteData = false;
        }

        public void ConfigurePort(string portName, bool isDirectConnection)
        {

            if (m_simulatorWrapper == null) return;

            m_simulatorWrapper.ConfigurePort(portName, isDirectConnection);
        }

        public void WriteRegister(String data)
        {
        }

        public void ReadRegister(String data)
        {
        }

        public bool StartServer()
        {
            if (m_simulatorWrapper == null) return false;

            String pErrMsg = string.Empty;

            bool started = m_simulatorWrapper.startupServer(ref pErrMsg);
            // The listening loop starts only when startup reports success, and it runs on a new
            // thread so StartServer returns without waiting for runServer.
            if (started)
            {
                System.Threading.Thread thread = new System.Threading.Thread(this.RunServer);
                thread.Start();
            }

            return started;
        }

        private void RunServer()
        {
            try
            {
                if (m_simulatorWrapper == null) return; 

                m_simulatorWrapper.runServer();
            }
            catch (Exception)
            {
                // Any exception from runServer is reported to the simulator with an empty first
                // argument, and the thread then ends.
                this.m_simulator.LogServerError("", "Error while listening server.");
            }
        }

        public bool StopServer()
        {
            try
            {
                if (m_simulatorWrapper == null) return false;

                m_simulatorWrapper.shutdownServer();

                return true;
            }
            catch (Exception)
            {
                // False covers both a wrapper already dropped by Dispose and a shutdown that
                // threw.
                return false;
            }
        }

        public void LoadRegister(short[] HoldingReg, short[] inputRegister)
        {
            // Each count is taken from its own array's length, so a null array throws here before
            // the wrapper is called.
            m_simulatorWrapper.LoadRegister(HoldingReg, HoldingReg.Length, inputRegister, inputRegister.Length);
        }

        public void GetRegister(short[] HoldingReg, short[] inputRegister)
        {
            m_simulatorWrapper.GetRegister(HoldingReg, HoldingReg.Length, inputRegister, inputRegister.Length);
        }

        public void LoadHoldingRegister(int startIndex, short[] HoldingReg, int count)
        {
            m_simulatorWrapper.LoadHoldingRegister(startIndex, HoldingReg, count);
        }

        public void LoadInputRegister(int startIndex, short[] InputReg, int count)
        {
            m_simulatorWrapper.LoadInputRegister(startIndex, InputReg, count);
        }

        public void Dispose()
        {
            if (m_simulatorWrapper != null)
            {
                m_simulatorWrapper.shutdownServer();
                // Clearing the field makes a second Dispose do nothing and makes ConfigurePort,
                // StartServer and StopServer return early.
                m_simulatorWrapper = null;
            }
        }

        public void RaiseError(string errorMessage)
        {
            this.m_simulator.LogServerError("", errorMessage);
        }

        //CallBack Service

        public int ReadHoldingRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            ((ICallBackService)m_simulator).ReadHoldingRegistersTable(startRef, regArr, refCnt);
            // The callbacks below return 1 whatever the simulator does, and the cast throws
            // InvalidCastException if the simulator does not implement ICallBackService.
            return 1;
        }

        public int WriteHoldingRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            ((ICallBackService)m_simulator).WriteHoldingRegistersTable(startRef, regArr, refCnt);

            return 1;
        }

        public int ReadInputRegistersTable(int startRef, short[] regArr, int refCnt)
        {
            ((ICallBackService)m_simulator).ReadInputRegistersTable(startRef, regArr, refCnt);

            return 1;
        }

        public int GetSlaveId(char[] bufferArr, int maxBufSize)
        {
            ((ICallBackService)m_simulator).GetSlaveId(bufferArr, maxBufSize);
            return 1;
        }

        public int GetRunIndicatorStatus()
        {
            // This is the only callback that returns the simulator's own result.
            return ((ICallBackService)m_simulator).GetRunIndicatorStatus();
        }

        public int GetDeviceIdObject(int objId, char[] bufferArr, int maxBufSize)
        {
            ((ICallBackService)m_simulator).GetDeviceIdObject(objId, bufferArr, maxBufSize);
            return 1;
        }
    }
}
