/*
 * Holds the callbacks through which a link to a device service reports log text, exceptions,
 * errors, an invalid login, the start and end of a pass, and devices added or updated. It also
 * keeps link and online status, which only derived classes set, and a polling period in seconds.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The link to a service or controller that finds and updates devices.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
    #region Subscriptions
        public Action<string> onConsole;

        public Action<string, Exception> onException;

        public Action<string> onError;

        public Action onInvalidLogin;

        public Action onBegin;

        public Action onEnd;

        public Action<SOLNOTECBaseDevice> onAdd;

        public Action<SOLNOTECBaseDevice> onUpdate;
    #endregion

    #region Properties
        public bool isLinked { get; protected set; }

        public bool isOnline { get; protected set; }

        public virtual int pollingSeconds { get; set; }
    #endregion

    #region Methods
        public virtual void Dispose() { }
    #endregion
    }
}
