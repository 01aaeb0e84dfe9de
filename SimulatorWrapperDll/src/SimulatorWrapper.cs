using System.Runtime.InteropServices;

namespace SimulatorWrapperDll
{
    public class SimulatorWrapper : System.IDisposable
    {
        private unsafe sbyte* portName = null;
        private bool useNamedPipe = false;
        private bool isServerStopped = false;
        private bool isProcessing = false;

        // The server's callbacks go to this service; the delegates are kept so they live while
        // the native server may call them.
        private VALVATRO.DeviceManagerInterface.ICallBackService callBackService;
        private Module1.TableCallback readHoldingRegistersTable;
        private Module1.TableCallback writeHoldingRegistersTable;
        private Module1.TableCallback readInputRegistersTable;

        public unsafe SimulatorWrapper(VALVATRO.DeviceManagerInterface.ICallBackService callBack)
        {
            callBackService = callBack;
            readHoldingRegistersTable = (startRef, regArr, refCnt) =>
                CallBack(callBackService.ReadHoldingRegistersTable, startRef, regArr, refCnt);
            writeHoldingRegistersTable = (startRef, regArr, refCnt) =>
                CallBack(callBackService.WriteHoldingRegistersTable, startRef, regArr, refCnt);
            readInputRegistersTable = (startRef, regArr, refCnt) =>
                CallBack(callBackService.ReadInputRegistersTable, startRef, regArr, refCnt);
        }

        // Hands the native register table to the callback and back.
        private static unsafe int CallBack(System.Func<int, short[], int, int> table, int startRef, short* regArr, int refCnt)
        {
            short[] registers = new short[refCnt];
            Marshal.Copy((System.IntPtr)regArr, registers, 0, refCnt);
            int result = table(startRef, registers, refCnt);
            Marshal.Copy(registers, 0, (System.IntPtr)regArr, refCnt);
            return result;
        }

        private void hx()
        {
        }

        public unsafe bool startupServer(ref string pErrMsg)
        {
            sbyte* errMsg = stackalloc sbyte[256];
            isServerStopped = false;
            int result = Module1.X800StartupServer(portName, useNamedPipe ? 1 : 0, readHoldingRegistersTable,
                writeHoldingRegistersTable, readInputRegistersTable, errMsg, 256);
            if (result != 0)
            {
                pErrMsg = new string(errMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Serves the connected clients until shutdownServer is called.
        /// </summary>
        public unsafe void runServer()
        {
            isProcessing = true;
            int result = Module1.X800RunServer();
            isProcessing = false;
            if (result != 0)
            {
                throw new System.InvalidOperationException(new string(Module1.X800HumanReadableError(result)));
            }
        }

        public void LoadRegister(short[] holdingRegister, int holdingCount, short[] inputRegister, int inputCount)
        {
            Module1.X800LoadRegisters(holdingRegister, holdingCount, inputRegister, inputCount);
        }

        public void GetRegister(short[] holdingRegister, int holdingCount, short[] inputRegister, int inputCount)
        {
            Module1.X800GetRegisters(holdingRegister, holdingCount, inputRegister, inputCount);
        }

        public void LoadHoldingRegister(int startIndex, short[] holdingRegister, int count)
        {
            Module1.X800LoadHoldingRegisters(startIndex, holdingRegister, count);
        }

        public void LoadInputRegister(int startIndex, short[] inputRegister, int count)
        {
            Module1.X800LoadInputRegisters(startIndex, inputRegister, count);
        }

        /// <summary>
        /// The flag is marshaled as a one-byte boolean.
        /// </summary>
        public unsafe void ConfigurePort(string port,
            [MarshalAs(UnmanagedType.U1)] bool isDirectConnection)
        {
            useNamedPipe = isDirectConnection;
            // Copies port into unmanaged memory as a null-terminated ANSI string; the garbage
            // collector does not free it, so the pointer must be released with
            // Marshal.FreeHGlobal.
            System.IntPtr ptr = Marshal.StringToHGlobalAnsi(port);
            portName = (sbyte*) ptr.ToPointer();
        }

        public void shutdownServer()
        {
            // Set before the native call, so the flag stays true even if the shutdown call throws.
            isServerStopped = true;
            Module1.X800ShutdownServer();
        }

        protected virtual void Dispose(
            [MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(disposing: true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            System.GC.SuppressFinalize(this);
        }
    }
}
