using System.Runtime.InteropServices;

namespace SimulatorWrapperDll
{
    public class SimulatorWrapper : System.IDisposable
    {
        private unsafe sbyte* portName = null;
        private bool useNamedPipe = false;
        private bool isServerStopped = false;
        private bool isProcessing = false;

        private void hx()
        {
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
