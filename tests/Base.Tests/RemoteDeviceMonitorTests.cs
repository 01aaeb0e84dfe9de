/*
 * Checks that RemoteDeviceMonitor passes each call on to whichever run sequence handler was
 * registered last, and that calls fail when none is registered.
 */
using System.Collections.Generic;
using RemoteHandler;
using RemoteHandlerInterface;
using Xunit;

namespace Base.Tests
{
    public class RemoteDeviceMonitorTests
    {
        /// <summary>
        /// Records the keepflow argument of Pause so the test can see that the monitor passes it
        /// through unchanged.
        /// </summary>
        private class SequenceHandler : IRemoteRunSequenceHandler
        {
            public bool? PausedWithFlow;
            public bool StartRun() { return true; }
            public bool Pause(bool keepflow) { PausedWithFlow = keepflow; return true; }
            public bool Resume() { return true; }
            public bool Abort() { return true; }
            public bool Seal() { return true; }
            public List<RunStatus> RunData() { return new List<RunStatus> { new RunStatus { Step = "1" } }; }
            public RunStatus Status() { return new RunStatus { RunState = "Running" }; }
            public bool ClearErrors() { return true; }
        }

        [Fact]
        public void CallsGoToTheRegisteredHandlerAndFailWithoutOne()
        {
            RemoteDeviceMonitor monitor = RemoteDeviceMonitor.Instance();
            // Instance() is shared across tests, so the handler is cleared first. Without a
            // handler, Pause is expected to return false and RunData an empty list.
            monitor.InitializeSequenceHandler(null);
            Assert.False(monitor.Pause(true));
            Assert.Empty(monitor.RunData());

            SequenceHandler handler = new SequenceHandler();
            monitor.InitializeSequenceHandler(handler);
            Assert.True(monitor.Pause(true));
            Assert.True(handler.PausedWithFlow);
            Assert.Equal("Running", monitor.Status().RunState);
            // Clears the handler again so the shared instance does not carry this fake into other
            // tests.
            monitor.InitializeSequenceHandler(null);
        }
    }
}
