/*
 * Decides whether debug logging is on. It is on when the start flag is set or either of two file
 * flags is set. The constructor records the start flag and starts the logger right away if it is
 * set. Start reads the driver version and creates both file flags, which call back on every
 * change. Each change recomputes the on state, starts the logger when the state turns on, and
 * raises onChanged. Turning off does not stop the logger; only Dispose does.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
    #region Subscriptions
        public Action<bool> onChanged;

        public Action<string, Exception> onException;

        public Action<string> onConsole;
    #endregion

    #region Attributes
        private bool zIsOn;
        private Assembly zAssembly;

        private string zModuleName;
        /// <summary>
        /// Stays at the unknown-version text until Start runs, and is reset to it when the assembly
        /// reports an empty version.
        /// </summary>
        private string zDriverVersion = kLanguage._unknownVersion;

        /// <summary>
        /// When true, the switch stays on no matter what the file flags say.
        /// </summary>
        private bool zStartOn;

        /// <summary>
        /// Keyed by the assembly name. zLegacyLightSwitch uses a fixed legacy name, and either flag
        /// being set turns debugging on.
        /// </summary>
        private SOLNOTECFileFlag zLightSwitch;
        private SOLNOTECFileFlag zLegacyLightSwitch;

        private SOLNOTECLogger zLogger = new SOLNOTECLogger();
    #endregion

    #region Properties
        public SOLNOTECLogger Logger
        {
            get { return zLogger; }
        }

        private void setLogger(SOLNOTECLogger b) { zLogger = b; }

        public bool isOn
        {
            get { return zIsOn; }
        }

        private void setIsOn(bool bValue) { zIsOn = bValue; }

        public string driverVersion
        {
            get { return zDriverVersion; }
        }

        private void setDriverVersion(string bValue) { zDriverVersion = bValue; }
    #endregion

    #region Methods
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            zAssembly = assembly;
            zModuleName = module;

            zStartOn = atStart;
            setIsOn(atStart);

            if (isOn) { setStart(); }
        }

        public void Dispose()
        {
            onConsole?.Invoke($"SOLNOTECDebugSwitch.Dispose()");

            zLightSwitch?.Dispose();
            zLegacyLightSwitch?.Dispose();

            Logger?.Stop();
        }

        /// <summary>
        /// Must run before file-flag changes can have any effect, because the flags are created
        /// here.
        /// </summary>
        public void Start()
        {
            string stName = zAssembly.GetName().Name;

            setDriverVersion(SOLNOTECLicenseFiles.driverVersion(zAssembly));
            if (driverVersion == string.Empty) { setDriverVersion(kLanguage._unknownVersion); }

            onConsole?.Invoke($"SOLNOTECDebugSwitch.Start() -> {stName}");
            // The start banner prints only when debugging was requested at construction.
            if (zStartOn)
            {
                CrestronConsole.PrintLine($"{zModuleName} -> {driverVersion} -> Debug --> Start");
            }

            zLightSwitch = new SOLNOTECFileFlag(kLanguage._lightSwitchTag, stName);
            zLegacyLightSwitch = new SOLNOTECFileFlag(kLanguage._lightSwitchTag, kLanguage._legacyLightSwitch);

            foreach (SOLNOTECFileFlag f in new SOLNOTECFileFlag[] { zLightSwitch, zLegacyLightSwitch })
            {
                f.onException = onDebugException;
                f.onChanged = onFileFlagChanged;
                f.Start();
            }
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        private void onDebugSwitchChanged()
        {
            onConsole?.Invoke($"SOLNOTECDebugSwitch.onDebugSwitchChanged()");
            // With zStartOn false and only the legacy flag set, this is true. With neither flag
            // set, it is false. An unchanged result returns without printing or raising onChanged.
            bool isEnabled = zStartOn || zLightSwitch?.isSet == true || zLegacyLightSwitch?.isSet == true;
            if (isEnabled == isOn) { return; }

            CrestronConsole.PrintLine($"{zModuleName} -> {driverVersion} -> " +
                $"Light Switch -> {(isEnabled ? kLanguage._enabled : kLanguage._disabled)}");

            setIsOn(isEnabled);
            if (isEnabled) { setStart(); }

            onChanged?.Invoke(isEnabled);
        }

        private void setStart()
        {
            Logger.Start();
            // A display handler is attached only when none exists, so a handler set elsewhere is
            // kept.
            if (Logger.displayMessage == null) { Logger.displayMessage = printMessage; }
        }

        private void onDebugException(string methodName, Exception exception)
        {
            onException?.Invoke(methodName, exception);
        }

        /// <summary>
        /// The flag's own value is ignored, and both flags are read again to compute the combined
        /// state.
        /// </summary>
        private void onFileFlagChanged(bool isEnabled) { onDebugSwitchChanged(); }
        private void printMessage(string message) { CrestronConsole.PrintLine($"{zModuleName} -> {message}"); }
    #endregion
    }
}
