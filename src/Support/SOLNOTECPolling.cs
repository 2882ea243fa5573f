/*
 * Runs onTimedout on a one-shot timer that is set again after each run, so the next run is not
 * scheduled until the current one returns. The owner reports each outcome through Failed or
 * Succeeded, and the count they keep is read only when the next wait is computed. Dispose and
 * schedule share a lock, so a run finishing during disposal creates no new timer.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Raises onTimedout every interval. Each failure in a row doubles the wait, up to eight times
    /// the interval; a success brings it back to the interval.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
    #region Subscriptions
        public Action onTimedout;

        public Action<string> onConsole;

        public Action<string, Exception> onException;
    #endregion

    #region Attributes
        private readonly object zSync = new object();
        private Timer zTimer;
        private int zSeconds;
        private int zFailures;
        private bool zIsDisposed;
    #endregion

    #region Methods
        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling.Start({seconds})");
            zSeconds = seconds;
            zFailures = 0;
            schedule();
        }

        public void Failed() { zFailures++; }

        public void Succeeded() { zFailures = 0; }

        public void Dispose()
        {
            lock (zSync)
            {
                zIsDisposed = true;
                zTimer?.Dispose();
            }
        }

        private void schedule()
        {
            // Shifting left doubles the wait per failure, capped at three shifts: with 30 seconds,
            // failures 0, 1, 2 and 3 or more give 30, 60, 120 and 240.
            int seconds = zSeconds << Math.Min(zFailures, 3);
            onConsole?.Invoke($"SOLNOTECPolling.schedule() -> Seconds: {seconds}, Failures: {zFailures}");
            lock (zSync)
            {
                if (zIsDisposed) { return; }
                zTimer?.Dispose();
                // A period of Timeout.Infinite makes the timer fire once; onElapsed sets the next
                // one.
                zTimer = new Timer(onElapsed, null, seconds * 1000, Timeout.Infinite);
            }
        }

        private void onElapsed(object state)
        {
            try { onTimedout?.Invoke(); }
            catch (Exception e) { onException?.Invoke("SOLNOTECPolling.onElapsed()", e); }
            // This runs after the catch, so a throwing handler still gets its next run.
            schedule();
        }
    #endregion
    }
}
