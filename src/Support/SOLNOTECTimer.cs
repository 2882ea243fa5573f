using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Runs an action after a number of seconds (again every period when repeating); disposing
    /// cancels it. Exceptions of the action never escape the timer thread.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
    #region Attributes
        private Action zAction;
        private Timer zTimer;
    #endregion

    #region Methods
        public SOLNOTECTimer(Action action, int seconds, bool isRepeating, bool isRunNow)
        {
            zAction = action;
            zTimer = new Timer(onElapsed, null, isRunNow ? 0 : seconds * 1000, isRepeating ? seconds * 1000 : Timeout.Infinite);
        }

        public void Dispose()
        {
            zTimer?.Dispose();
            zAction = null;
        }

        private void onElapsed(object state)
        {
            try { zAction?.Invoke(); } catch (Exception) { }
        }
    #endregion
    }
}
