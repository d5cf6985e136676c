using System.Threading;

namespace Utility
{
    /// <summary>
    /// Wait blocks until Pulse is called; a Pulse that comes while nothing waits is kept for the
    /// next Wait.
    /// </summary>
    public class WaitPulse
    {
        private readonly AutoResetEvent _pulsed = new AutoResetEvent (false);

        public void Wait ()
        {
            _pulsed.WaitOne ();
        }

        public void Pulse ()
        {
            _pulsed.Set ();
        }
    }
}
