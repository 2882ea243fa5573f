/*
 * Fixed strings of the driver: its name, the text for an unknown version, enabled and disabled
 * texts, platform tags, and messages for a missing value and for the licence state.
 */
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Fixed text of the driver.
    /// </summary>
    public static class kLanguage
    {
        public const string _addonName = "Hydrawise";
        public const string _unknownVersion = "Unknown";

        public const string _lightSwitchTag = "debug";
        public const string _legacyLightSwitch = "SOLNOTEC";
        public const string _enabled = "Enabled";
        public const string _disabled = "Disabled";

        public const string _appTag = "Crestron Home";
        public const string _osTag = "OS";

        public const string _required = "A value is required";
        public const string _licenseExpired = "License expired";
        public const string _licensed = "Licensed";
        public const string _definitionChanged = "DefinitionChanged";
    }
}
