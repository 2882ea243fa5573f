/*
 * Names and texts of the framework and of Hydrawise, kept as constants. The attribute values are
 * the keys under which CPLLCSDKNode keeps configuration values and under which CPLLCIO stores
 * errors, each paired there with one of the propertyError texts. The property values are text
 * shown to the user.
 */
namespace SOLNOTEC.SDK.Host
{
    /// <summary>
    /// Names and text of the extension framework; an extension inherits them through its base.
    /// </summary>
    public class CPLLCSDKConstants
    {
        #region "Framework"
        public const string constantVendor = "SOLNOTEC";
        public const string constantExtension = "extension";
        public const string configurationAttributes = "attributes";

        public const string constantNative = "native.pools";
        public const string fileDescriptionNative = "Use native pools";

        /// <summary>
        /// These are dictionary keys, so a changed value no longer matches values already stored
        /// under the old one.
        /// </summary>
        public const string attributeNativePools = "nativePools";
        public const string attributeLicenseKey = "licenseKey";
        public const string attributeIPAddress = "ipAddress";
        public const string attributeToken = "token";
        public const string attributeUsername = "username";
        public const string attributePassword = "password";

        public const string propertyNativePools = "Native pools (true or false)";
        public const string propertyLicenseKey = "License key";
        /// <summary>
        /// Each of these texts is set by the matching CPLLCIO method; the username and password
        /// items share one.
        /// </summary>
        public const string propertyErrorInvalidIPAddress = "The IP address cannot be reached";
        public const string propertyErrorInvalidUsernamePassword = "The username or password is not valid";
        public const string propertyErrorInvalidToken = "The API key or token is not valid";
        public const string propertyErrorInvalidURL = "The URL cannot be reached";

        public const string constantCommandStart = "Start";
        public const string constantCommandStop = "Stop";
        #endregion

        #region "Hydrawise"
        public const string constantHydrawise = "Hydrawise";
        public const string constantURL = "https://www.hydrawise.com";
        public const string constantLicenseKey = "Hydrawise";
        public const string constantIconClose = "icon-close";
        public const string constantNoneOn = "icon-sprinkler-off";

        public const string constantStateSetStart = "Watering";
        public const string constantStateSetStop = "Off";
        public const string constantEventStart = "Started";
        public const string constantEventStop = "Stopped";
        public const string constantTileStart = "Watering";

        /// <summary>
        /// Though it sits with the Hydrawise values, this is the key that CPLLCIO.invalidURL looks
        /// for in a node's attributes.
        /// </summary>
        public const string attributeURL = "url";
        public const string propertyApiURL = "API URL";
        public const string defaultURL = "https://api.hydrawise.com/api/v1/";
        public const string attributeAPIKey = "apiKey";
        public const string propertyAPIKey = "API key";
        public const string propertyAPIDescription = "The API key of the Hydrawise account (Account Details)";
        #endregion
    }
}
