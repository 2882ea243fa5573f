using System;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Checks the driver's licence key with the vendor's licence service (the licence manager on
    /// this processor, over loopback) when a key is applied, and again every period. Only the
    /// service's "licensed" answer licenses the driver: no key, no answer or a refusal does not.
    /// </summary>
    public class LicenseKey : IDisposable
    {
    #region Constants
        public const int cServicePort = 41790;
    #endregion

    #region Subscriptions
        public Action onLicensed;
    #endregion

    #region Attributes
        private readonly string zVersion;
        private readonly int zSeconds;

        private string zID = string.Empty;
        private string zBundle = string.Empty;
        private string zKey = string.Empty;
        private bool zIsLicensed;

        private SOLNOTECTimer zTimer;
    #endregion

    #region Properties
        public bool isLicensed
        {
            get { return zIsLicensed; }
        }
    #endregion

    #region Methods
        public LicenseKey(Assembly assembly, int seconds)
        {
            zVersion = SOLNOTECLicenseFiles.driverVersion(assembly);
            zSeconds = seconds;
        }

        public void setID(string id) { zID = id ?? string.Empty; }

        public void setBundle(string bundle) { zBundle = bundle ?? string.Empty; }

        /// <summary>
        /// The first key applied, and a changed one, is checked at once and then every period.
        /// </summary>
        public void applyKey(bool containsKey, bool changed, string key)
        {
            zKey = (key ?? string.Empty).Trim();
            if (!changed && (zTimer != null)) { return; }

            zTimer?.Dispose();
            check();
            zTimer = new SOLNOTECTimer(check, zSeconds, true, false);
        }

        public void Dispose()
        {
            zTimer?.Dispose();
        }

        private void check()
        {
            bool isLicensedNow = false;
            if (zKey != string.Empty)
            {
                using (SOLNOTECHttp http = new SOLNOTECHttp(false, true))
                {
                    http.Link($"http://127.0.0.1:{cServicePort}/license/", 0, string.Empty);
                    JObject answer = http.getJSON<JObject>(string.Format("?id={0}&bundle={1}&version={2}&key={3}",
                        Uri.EscapeDataString(zID), Uri.EscapeDataString(zBundle), Uri.EscapeDataString(zVersion), Uri.EscapeDataString(zKey)), 1);
                    isLicensedNow = (bool?)answer?["licensed"] == true;
                }
            }

            zIsLicensed = isLicensedNow;
            onLicensed?.Invoke();
        }
    #endregion
    }
}
