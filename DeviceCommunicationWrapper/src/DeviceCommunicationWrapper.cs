using System;
using System.Runtime.InteropServices;

namespace DeviceManager {
    public partial class DeviceCommunicationWrapper : IDisposable {
        // Native Handle from X800 Class
        //  pointer to the internal c++ class instance
        private IntPtr m_Handle;

        // Port Name as a Unicode string.
        private IntPtr portName;

        // Basic Serial Communication parameters.
        private int m_baudrate;
        private int m_databits;
        private int m_stopbits;
        private int m_parity;

        // Handle for the Server, which emulates an device for testing.
        private bool isServerStopped = false;

        // Flag indicating an communication command was sent and no response received, yet.
        private bool isProcessing = false;

        // On Windows platform: use a named pipe, which connects to the device simulator.
        private bool m_useNamedPipe;
        
        public DeviceCommunicationWrapper() {
            m_Handle = IntPtr.Zero;
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (m_Handle != IntPtr.Zero) {
                    X800Destroy(m_Handle);
                    // Zeroing the handle keeps a second Dispose call from destroying the same
                    // instance twice.
                    m_Handle = IntPtr.Zero;
                }
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void ConfigurePort(string port, int baudrate, int databits, int stopbits, int parity, bool useNamedPipe) {
            IntPtr temp;
            IntPtr unmanaged = Marshal.StringToHGlobalUni(port);
            
            portName = unmanaged;
            m_baudrate = baudrate;
            m_databits = databits;
            m_stopbits = stopbits;
            m_parity = parity;
            m_useNamedPipe = useNamedPipe;

            // Fix Memory Leak
            if (m_Handle != IntPtr.Zero) {
                X800Destroy(m_Handle);
                m_Handle = IntPtr.Zero;
            }

            // Create a new C++ DeviceCommunicationWrapper instance supporting Named Pipes
            if (m_useNamedPipe) {
                temp = X800CreateNamedPipeVersion();
            } else {
                // Create a new C++ DeviceCommunicationWrapper instance
                temp = X800Create();
            }
            // The old native instance is destroyed before this assignment, so calling
            // ConfigurePort again replaces it. The pipe flag picks which kind is created.
            m_Handle = temp;
        }

        public string GetSimulatorPortList() {
            unsafe {
                IntPtr buffer = Marshal.AllocHGlobal(1024);
                // The length is given in characters: 512 UTF-16 characters fill the 1024 bytes
                // allocated above.
                X800ListAvailableNamedPipes((char*)buffer, 512);
                // The string is read up to the first null character, so the list must be
                // null-terminated within the buffer.
                string retString = Marshal.PtrToStringUni(buffer);
                Marshal.FreeHGlobal(buffer);
                return retString;
            }
        }

        public string GetInstrumentPortList() {
            unsafe {
                IntPtr buffer = Marshal.AllocHGlobal(1024);
                // The length is given in characters: 512 UTF-16 characters fill the 1024 bytes
                // allocated above.
                X800ListAvailableUSBComPorts((char*)buffer, 512);
                string retString = Marshal.PtrToStringUni(buffer);
                Marshal.FreeHGlobal(buffer);
                return retString;
            }
        }

        /// <summary>
        /// Until ConfigurePort runs, m_Handle is IntPtr.Zero and is passed to the driver as is.
        /// This applies to all calls below.
        /// </summary>
        public void SetTimeout(int timeoutMS) {
            X800SetTimeout(m_Handle, timeoutMS);
        }

        public int GetTimeout() {
            return X800GetTimeout(m_Handle);
        }

        public void SetPollDelay(int delayMS) {
            X800SetPollDelay(m_Handle, delayMS);
        }

        public int GetPollDelay() {
            return X800GetPollDelay(m_Handle);
        }

        public void SetRetryCount(int count) {
            X800SetRetryCount(m_Handle, count);
        }

        public int GetRetryCount() {
            return X800GetRetryCount(m_Handle);
        }

        public bool IsOpen() {
            return X800IsOpen(m_Handle);
        }

        public bool StopServer() {
            // Gracefully close the port, since based on the environment the DLL cannot automatically close
            //   the port.  In addition, this closes the device server/listener.
            X800Close(m_Handle);
            // The result of X800Close is not checked, so this always reports true.
            return true;
        }

        /*!
         * \fn	float DeviceCommunicationWrapper::GetCalibrationPlateTemperature()
         *
         * \brief	Gets calibration plate temperature in degrees Celsius.
         */
        public float GetCalibrationPlateTemperature() {
            int outputValue = X800ReadTemperatureFromCalibrationPlate();
            double tempCorrected = outputValue;
            // Only positive raw readings are scaled from tenths of a degree, so 253 becomes 25.3.
            // Zero and negative values are returned unscaled.
            if (outputValue > 0) {
                tempCorrected = (double)outputValue / 10.0;
            }
            return (float)tempCorrected;
        }

        /*!
         * \fn	string DeviceCommunicationWrapper::HumanReadableError(int errorCode)
         *
         * \brief	Converts the given error code to a human readable error.
         *
         * \param	errorCode	The code of the error, that is typically seen in process executions.
         * 						The Instrument errors, are represented as negative integers.
         * 						System errors are typically represented as positive integers, and
         * 						change based on the underlaying Operating System (e.g. Windows, Linux, Mac OS X).
         *
         * \return	A string, which is the human readable error.
         */
        public unsafe string HumanReadableError(int errorCode) {
            // The native text is copied into a managed string up to its null terminator.
            return new string(X800HumanReadableError(errorCode));
        }
    }
}
