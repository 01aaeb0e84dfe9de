/*
 * Declares the native X800 server entry points used by the simulator wrapper. X800StartupServer
 * takes the port name, a named-pipe flag, three register-table callbacks and an error-message
 * buffer, and the other imports run or shut down the server and copy register arrays in and out.
 * The callbacks are handed to native code as function pointers, so managed code must keep the
 * delegate objects referenced while the server can call them, or the garbage collector may reclaim
 * them. The class is unsafe because of its raw pointer parameters.
 */
using System.Runtime.InteropServices;

namespace SimulatorWrapperDll
{
    /// <summary>
    /// Server functions of the native X800 driver (X800.dll; libX800.so on Linux). One server runs
    /// per process; its port name is ANSI.
    /// </summary>
    internal static unsafe class Module1
    {
        /// <summary>
        /// The name carries no prefix or extension; native library probing adds them for each
        /// platform.
        /// </summary>
        private const string X800Library = "X800";

        /// <summary>
        /// A register table request of a connected client; returns non-zero on success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int TableCallback(int startRef, short* regArr, int refCnt);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int X800StartupServer(sbyte* portName, int useNamedPipe,
            TableCallback readHoldingRegistersTable, TableCallback writeHoldingRegistersTable,
            TableCallback readInputRegistersTable, sbyte* errMsg, int errMsgLen);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int X800RunServer();

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int X800ShutdownServer();

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int X800LoadRegisters(short[] holding, int holdingCount, short[] input, int inputCount);

        /// <summary>
        /// The [Out] attribute marks both arrays as filled by the native side and copied back to
        /// the caller.
        /// </summary>
        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int X800GetRegisters([Out] short[] holding, int holdingCount, [Out] short[] input, int inputCount);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int X800LoadHoldingRegisters(int start, short[] regs, int count);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int X800LoadInputRegisters(int start, short[] regs, int count);

        [DllImport(X800Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern char* X800HumanReadableError(int errorCode);
    }
}
