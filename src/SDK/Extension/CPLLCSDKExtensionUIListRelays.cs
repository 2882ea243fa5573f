using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of relays: the commands that close and open an entry, the state text of each, the
    /// events the host hears when one closes or opens, and the run timer in minutes.
    /// </summary>
    public class CPLLCSDKExtensionUIListRelays : CPLLCSDKExtensionUIButtonList
    {
        #region "Public data"
        public bool fromDevice;
        public bool hasCycle;
        public bool hasAll;
        public bool hasTimer;

        public long TimerMax;
        public long TimerDefault;

        public string CommandOn = string.Empty;
        public string CommandOff = string.Empty;
        public string StateOn = string.Empty;
        public string StateOff = string.Empty;
        public string EventOn = string.Empty;
        public string EventOff = string.Empty;
        public string TileOn = string.Empty;
        #endregion

        public CPLLCSDKExtensionUIListRelays(CPLLCSDKNode comms, string coverType, int join, string item, int number) : base(comms, coverType, join, item, number)
        {
        }
    }
}
