/*
 * Binds the X800 native driver and gives it a thin managed layer. StartServer opens the port with
 * the instance's stored settings and turns a failure code into text through HumanReadableError.
 * The register and custom-function methods pass the instance's handle and the caller's buffers
 * straight to the driver and return its code unchanged. Every extern uses the Cdecl convention.
 * All of them except the create, port-listing, temperature and error-text calls take the native
 * handle.
 */
using System;
using System.Runtime.InteropServices;

namespace DeviceManager {
    public partial class DeviceCommunicationWrapper {
        // Native X800 driver (X800.dll; libX800.so on Linux).
        private const string X800Library = "X800";

        /*!
         * \fn	bool DeviceCommunicationWrapper::StartServer(ref string error)
         *
         * \brief	Opens the configured port with the stored communication parameters.
         *
         * \param	error	Receives the human readable error when the port cannot be opened.
         *
         * \return	True if the port is open.
         */
        public bool StartServer(ref string error) {
            // A nonzero result fills error and returns false; on success, error is left as it was
            // passed in.
            int result = X800Open(m_Handle, portName, m_baudrate, m_databits, m_stopbits, m_parity);
            if (result != 0) {
                error = HumanReadableError(result);
                return false;
            }
            return true;
        }

        // The register calls return 0 on success, otherwise an error code for HumanReadableError.
        public int ReadInputRegisters(int zeroBasedRegisterIndex, short[] outBuf, int count) {
            // Reads count registers starting at zeroBasedRegisterIndex into outBuf, which must
            // hold at least count values; the [Out] marshalling copies the driver's writes back.
            return X800ReadInputRegisters(m_Handle, zeroBasedRegisterIndex, outBuf, count);
        }

        public int ReadHoldingRegisters(int zeroBasedRegisterIndex, short[] outBuf, int count) {
            return X800ReadHoldingRegisters(m_Handle, zeroBasedRegisterIndex, outBuf, count);
        }

        public int WriteHoldingRegisters(int zeroBasedRegisterIndex, short[] inBuf, int count) {
            // inBuf is marshalled [In] only, so any change the driver makes to it is not copied
            // back.
            return X800WriteHoldingRegisters(m_Handle, zeroBasedRegisterIndex, inBuf, count);
        }

        // responseSize goes in as the expected reply length and comes back as the received one.
        public int CustomFunction(int functionCode, byte[] requestData, int requestSize, byte[] responseData, ref int responseSize) {
            return X800CustomFunction(m_Handle, functionCode, requestData, requestSize, responseData, ref responseSize);
        }

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr X800Create();

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr X800CreateNamedPipeVersion();

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern void X800Destroy(IntPtr handle);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void X800ListAvailableNamedPipes(char* buffer, int lengthInChars);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void X800ListAvailableUSBComPorts(char* buffer, int lengthInChars);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern void X800SetTimeout(IntPtr handle, int timeoutMS);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int X800GetTimeout(IntPtr handle);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern void X800SetPollDelay(IntPtr handle, int delayMS);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int X800GetPollDelay(IntPtr handle);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern void X800SetRetryCount(IntPtr handle, int count);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int X800GetRetryCount(IntPtr handle);

        /// <summary>
        /// portName is a raw pointer, so the caller passes memory it has prepared itself; no string
        /// conversion happens at this declaration.
        /// </summary>
        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int X800Open(IntPtr handle, IntPtr portName, int baudrate, int databits, int stopbits, int parity);

        /// <summary>
        /// The bool return uses default marshalling, which reads a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool X800IsOpen(IntPtr handle);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int X800Close(IntPtr handle);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int X800ReadInputRegisters(IntPtr handle, int start, [Out] short[] buffer, int count);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int X800ReadHoldingRegisters(IntPtr handle, int start, [Out] short[] buffer, int count);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int X800WriteHoldingRegisters(IntPtr handle, int start, [In] short[] buffer, int count);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int X800CustomFunction(IntPtr handle, int functionCode, [In] byte[] request, int requestSize, [Out] byte[] response, ref int responseSize);

        /// <summary>
        /// Unlike the register calls, this one takes no handle.
        /// </summary>
        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int X800ReadTemperatureFromCalibrationPlate();

        /// <summary>
        /// Returns a raw char pointer; nothing at this declaration converts or frees it.
        /// </summary>
        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe char* X800HumanReadableError(int errorCode);
    }
}
