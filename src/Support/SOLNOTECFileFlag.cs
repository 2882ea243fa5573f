using System;
using System.IO;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while the file "name.tag" exists in the driver's folder; once started it
    /// looks for the file every second and reports each change it sees.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
    #region Subscriptions
        public Action<bool> onChanged;

        public Action<string, Exception> onException;
    #endregion

    #region Attributes
        private readonly string zPath;
        private bool zWasSet;
        private Timer zTimer;
    #endregion

    #region Properties
        public bool isSet
        {
            get { return File.Exists(zPath); }
        }
    #endregion

    #region Methods
        public SOLNOTECFileFlag(string tag, string name)
        {
            zPath = Path.Combine(Path.GetDirectoryName(typeof(SOLNOTECFileFlag).Assembly.Location), $"{name}.{tag}");
        }

        public void Start()
        {
            zWasSet = isSet;
            if (zWasSet) { onChanged?.Invoke(true); }

            zTimer = new Timer(onCheck, null, 1000, 1000);
        }

        public void Dispose()
        {
            zTimer?.Dispose();
        }

        private void onCheck(object state)
        {
            try
            {
                bool isSetNow = isSet;
                if (isSetNow == zWasSet) { return; }

                zWasSet = isSetNow;
                onChanged?.Invoke(isSetNow);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag.onCheck()", e);
            }
        }
    #endregion
    }
}
