/*
 * Public, writable fields that describe an extension and its defaults; hasUi is the only computed
 * member, true once ui holds a non-empty string.
 */
namespace SOLNOTEC.SDK.Host
{
    /// <summary>
    /// What an extension is and how the host shows it.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        public bool isExtension;
        public bool isDevice;
        public bool isTesting;
        public string licenseKey = string.Empty;
        public string licenseBundle = string.Empty;

        public bool hasActions;
        public bool hasEvents;

        /// <summary>
        /// Unlike the other strings, ui has no initializer, so it starts null and hasUi starts
        /// false.
        /// </summary>
        public string ui;
        public string coverType = string.Empty;
        public string uiTitle = string.Empty;
        public string iconClose = string.Empty;

        public bool promptScreen;
        public bool promptPin;
        public bool promptTileOnly;
        public bool promptClick;
        public bool promptFields;
        public bool promptAuto;
        public bool promptFeedback;
        public bool promptPolling;
        public bool promptIcons;

        public bool defClick;
        public bool defFeedback;
        public bool defHome;
        public bool defRoom;
        public bool defTileOnly;

        public bool isTcp;
        public string defHost = string.Empty;
        public int defPort;

        public bool hasUi => !string.IsNullOrEmpty(ui);
    }
}
