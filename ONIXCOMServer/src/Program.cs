// ONIXCOMServer.Program: the VALVATRO library COM (ActiveX automation) server that
// ServiceManager.RemoteServiceManager starts, stops and disposes. COM doesn't exist here
// (Mono on Linux has no class registration), so this registers nothing and keeps only the
// running state its callers read through IsServerRunning.
using System;

namespace ONIXCOMServer
{
    public class Program : IDisposable
    {
        private volatile bool m_isRunning;

        public bool Start(out string errorMessage)
        {
            errorMessage = string.Empty;
            m_isRunning = true;
            return true;
        }

        public bool Stop()
        {
            m_isRunning = false;
            return true;
        }

        public bool IsServerRunning()
        {
            return m_isRunning;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
