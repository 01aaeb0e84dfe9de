using System.Windows.Input;

namespace CommonUIControl
{
    /// <summary>
    /// Busy state while a file opens: the wait cursor is shown from BeginWaiting until EndWaiting.
    /// Called on the UI thread.
    /// </summary>
    public class ProgressManager
    {
        public void BeginWaiting()
        {
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void EndWaiting()
        {
            Mouse.OverrideCursor = null;
        }
    }
}
