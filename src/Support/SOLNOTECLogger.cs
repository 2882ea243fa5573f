using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// While started, hands each logged message to displayMessage; a stopped logger drops them.
    /// </summary>
    public class SOLNOTECLogger
    {
    #region Subscriptions
        public Action<string> displayMessage;
    #endregion

    #region Attributes
        private readonly object zSync = new object();
        private bool zIsStarted;
    #endregion

    #region Methods
        public void Start() { zIsStarted = true; }

        public void Stop() { zIsStarted = false; }

        public void Log(string message)
        {
            // Messages are handed on one at a time so they keep their order.
            lock (zSync)
            {
                if (zIsStarted) { displayMessage?.Invoke(message); }
            }
        }
    #endregion
    }
}
