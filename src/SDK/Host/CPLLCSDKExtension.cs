/*
 * Provides the shared host layer for a Crestron driver extension. The constructor passes the
 * device, settings and module name to the base, records whether native pools apply, creates the
 * debug switch, and then sets up licensing before debugging. When the executing assembly is the
 * vendor's LicenseManager it counts itself as licensed; otherwise a LicenseKey reports back
 * through licenseStateChecked, which raises onIsLicensed or onLicenseExpired only when the state
 * actually changes. ApplyConfigurationItems runs the base step first, and only if eDict holds no
 * errors does it store the native-pool choice as a marker file and pass the license key on.
 * Changes to the debug switch carry testing mode and console routing through to Settings, nd and
 * derived classes.
 */
namespace SOLNOTEC.SDK.Host
{
    public class CPLLCSDKExtension : SOLNOTEC.SDK.Extension.CPLLCSDKExtensionBase
    {
        #region "Private data"

        /// <summary>
        /// Stays null for the license manager, because establishLicense returns before creating it;
        /// Dispose uses a null-conditional call for that reason.
        /// </summary>
        private SOLNOTEC.License.LicenseKey mLicensing;
        /// <summary>
        /// Created in the constructor. GetLogger and toDebugLog use it without a null check, so
        /// they need construction to have reached that point.
        /// </summary>
        private SOLNOTEC.License.SOLNOTECDebugSwitch mDebugging;

        /// <summary>
        /// Set once by establishLicense; read by ApplyConfigurationItems to skip license key
        /// handling.
        /// </summary>
        private bool mLM = false;

        /// <summary>
        /// Taken once at construction from nativePools(args). updateUseNativePools changes only the
        /// marker file and never this field, so a new choice is only seen at the next construction.
        /// </summary>
        private bool mNativePools = false;
        #endregion

        #region "Public properties"

        internal SOLNOTEC.License.LicenseKey GetLicense()
        {
            return mLicensing;
        }

        internal void SetLicense(SOLNOTEC.License.LicenseKey licenseKey)
        {
            mLicensing = licenseKey;
        }

        internal SOLNOTEC.License.SOLNOTECDebugSwitch GetDebugSwitch()
        {
            return mDebugging;
        }

        internal void SetDebugSwitch(SOLNOTEC.License.SOLNOTECDebugSwitch debugSwitch)
        {
            mDebugging = debugSwitch;
        }

        internal SOLNOTEC.Support.SOLNOTECLogger GetLogger()
        {
            // Throws if the debug switch has not been created yet.
            return GetDebugSwitch().Logger;
        }

        public bool isLicenseManager { get { return mLM; } }

        private void setLicenseManager(bool lm)
        {
            mLM = lm;
        }

        public bool useNativePools { get { return mNativePools;} }

        private void setUseNativePools(bool useNative)
        {
            mNativePools = useNative;
        }

        #endregion

        #region "Constructors/Destructors"

        /// <summary>
        /// Order matters: onConsole is pointed at toDebugLog only after the debug switch exists,
        /// and isTesting is read from the switch before establishDebugging chooses the console
        /// route from it. Exceptions go to onException and are not rethrown, so a partly set up
        /// instance can remain.
        /// </summary>
        protected CPLLCSDKExtension (Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, Crestron.DeviceDrivers.SDK.DriverImplementationResources resources, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module) : base(args, resources, CPLLCSDKConstants.constantExtension)
        {
            try
            {
                Entity = this;
                Base = this;

                this.Device = device;
                this.Settings = settings;

                _module = module;

                // Decided here from the marker file in the driver data directory and from the host
                // version.
                setUseNativePools(nativePools(args));

                SetDebugSwitch(new SOLNOTEC.License.SOLNOTECDebugSwitch(System.Reflection.Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting()));

                onConsole = toDebugLog;

                // Settings gets the same flag so code that holds only the settings sees testing
                // mode.
                isTesting = GetDebugSwitch().isOn;
                Settings.isTesting = isTesting;

                // UI properties are removed when the settings declare no UI.
                if (!Settings.hasUi)
                {
                    removePropertiesUI();
                }
                onConsole?.Invoke($"Testing mode -> '{isTesting}'");

                // Licensing is set up before debugging; both rely on Settings and onConsole having
                // been assigned above.
                establishLicense();
                establishDebugging();
            }
            catch (System.Exception ex)
            {
                onException("CPLLCSDKExtension.ctor", ex);
            }
        }
        #endregion

        #region "IDisposable implementation"

        public override void Dispose()
        {
            onConsole?.Invoke("CPLLCSDKExtension.Dispose()");

            // Either object may be missing, for the license manager or after an early constructor
            // failure.
            GetLicense()?.Dispose();
            GetDebugSwitch()?.Dispose();

            base.Dispose();
        }
        #endregion

        #region "Debugging"

        protected void establishDebugging()
        {
            onConsole?.Invoke("CPLLCSDKExtension.establishDebugging()");

            GetDebugSwitch().onException = onException;
            // The switch prints to the console only in testing mode; debuggingSwitched updates
            // this later.
            GetDebugSwitch().onConsole = isTesting ? toConsole : null;
            GetDebugSwitch().onChanged = debuggingSwitched;

            // Started last, once onException, onConsole and onChanged are all assigned.
            GetDebugSwitch().Start();
        }

        /// <summary>
        /// Handler for the switch's onChanged. It keeps isTesting, Settings.isTesting, the switch
        /// console and nd's console in step, then calls debuggingChanged so subclasses can follow.
        /// </summary>
        private void debuggingSwitched(bool on)
        {
            isTesting = on;
            Settings.isTesting = on;

            GetDebugSwitch().onConsole = on ? toConsole : null;
            onConsole?.Invoke($"CPLLCSDKExtension.debuggingSwitched( on = '{on}' ) -> Setting console for Extension as '{(nd != null)}'");

            if (nd != null)
            {
                nd.onConsole = on ? toConsole : null;
            }

            debuggingChanged(on);
        }

        /// <summary>
        /// Hook for derived classes; it does nothing by default.
        /// </summary>
        public virtual void debuggingChanged(bool on) {}
        #endregion

        #region "Licensing"

        protected void establishLicense()
        {
            string licensingKey = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            // The assembly's short name decides the role: only an exact match with the vendor
            // prefix plus ".SDK.LicenseManager" makes this the license manager.
            setLicenseManager(licensingKey == $"{CPLLCSDKConstants.constantVendor}.SDK.LicenseManager");

            onConsole?.Invoke($"CPLLCSDKExtension.establishLicense: Name = '{licensingKey}' -> isLicenseManager = '{isLicenseManager}'");

            if (isLicenseManager)
            {
                isLicensed = true;
                return;
            }

            // The license is built for this assembly and given the configured ID and bundle. Its
            // current state is copied into isLicensed before the callback is attached, so later
            // changes arrive only through licenseStateChecked.
            SetLicense(new SOLNOTEC.License.LicenseKey(System.Reflection.Assembly.GetExecutingAssembly(), 7200));
            GetLicense().setID(Settings.licenseKey);
            GetLicense().setBundle(Settings.licenseBundle);
            isLicensed = GetLicense().isLicensed;
            GetLicense().onLicensed = licenseStateChecked;
        }

        /// <summary>
        /// After the base has finished, an unlicensed extension reports expiry each time setup
        /// ends, even if the state did not change.
        /// </summary>
        public override void onEnd (bool reset)
        {
            onConsole?.Invoke($"CPLLCSDKExtension.onEnd( reset = '{reset}' ) -> isLicensed = '{isLicensed}'");
            base.onEnd(reset);

            if (!isLicensed)
            {
                onLicenseExpired();
            }
        }
        #endregion

        #region "Configuration"

        /// <summary>
        /// The attribute step returns null before the base runs. Later steps run only when the base
        /// left eDict empty, so one configuration error skips both the native-pool update and the
        /// license key.
        /// </summary>
        protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke($"CPLLCSDKExtension.ApplyConfigurationItems( actions = '{action}', stepId = '{stepId}' )");

            if (stepId == CPLLCSDKConstants.configurationAttributes)
            {
                return null;
            }

            base.ApplyConfigurationItems(action, stepId, values);

            if (eDict.Count == 0 && Attributes.ContainsKey(CPLLCSDKConstants.attributeNativePools))
            {
                updateUseNativePools(nd.getBool(CPLLCSDKConstants.attributeNativePools));
            }

            if (eDict.Count == 0 && !isLicenseManager)
            {
                bool containsKey = Attributes.ContainsKey(CPLLCSDKConstants.attributeLicenseKey);
                // The key is read again from nd only when its attribute changed; otherwise the
                // cached _licenseKey is passed on, and applyKey gets both flags so it can tell
                // these cases apart.
                bool changed = containsKey && Attributes[CPLLCSDKConstants.attributeLicenseKey].Changed;
                if (changed)
                {
                    _licenseKey = nd.getString(CPLLCSDKConstants.attributeLicenseKey);
                }
                GetLicense().applyKey(containsKey, changed, _licenseKey);
            }

            onConsole?.Invoke($"CPLLCSDKExtension.ApplyConfigurationItems( actions = 'done' )");

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Needs nd and nd.Args. It fills in the definition items, builds a delegate controller
        /// around func, and gives nd the same controller instance.
        /// </summary>
        protected void establishConfiguration(Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("CPLLCSDKExtension.establishConfiguration()");

            CPLLCIO.fillIn(nd.Args.Definition.Items);

            ConfigurationController = new Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController(nd.Args, func, null, null);

            nd.ConfigurationController = ConfigurationController;
        }
        #endregion

        #region "Native pool support"

        /// <summary>
        /// Static so the constructor can call it before anything else is set. It returns true only
        /// if a data directory is given, the marker file exists there and the host version is at
        /// least 4.14; an unknown version and any exception both give false.
        /// </summary>
        public static bool nativePools(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args)
        {
            try
            {
                string directory = args?.DriverDataDirectoryPath;

                if (System.String.IsNullOrEmpty(directory))
                {
                    return false;
                }

                if (!System.IO.File.Exists(System.IO.Path.Combine(directory, CPLLCSDKConstants.constantNative)))
                {
                    return false;
                }

                return SOLNOTEC.License.SOLNOTECHomeVersion.atLeast(4, 14, unknown: false);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Brings the marker file in line with the requested value: it writes the file atomically
        /// when turning on and the file is absent, and deletes it when turning off and the file is
        /// present. It does nothing if the file already matches or there is no directory.
        /// </summary>
        private void updateUseNativePools(bool native)
        {
            onConsole?.Invoke($"CPLLCSDKExtension.updateUseNativePools( native = '{native}' ) -> useNativePools = '{useNativePools}'");
            try
            {
                string directory = Args?.DriverDataDirectoryPath;

                if (System.String.IsNullOrEmpty(directory))
                {
                    return;
                }

                string path = System.IO.Path.Combine(directory, CPLLCSDKConstants.constantNative);
                bool isOn = System.IO.File.Exists(path);

                if (native && !isOn)
                {
                    SOLNOTEC.Support.SOLNOTECFile.WriteAtomic(directory, CPLLCSDKConstants.constantNative, CPLLCSDKConstants.fileDescriptionNative);
                }

                if (!native && isOn)
                {
                    System.IO.File.Delete(path);
                }
            }
            catch (System.Exception ex)
            {
                onException("CPLLCSDKExtension.updateUseNativePools", ex);
            }
        }
        #endregion

        #region "Configuration related"

        /// <summary>
        /// These helpers pass eDict and nd to CPLLCIO so it can report the problem against the
        /// configuration item.
        /// </summary>
        protected void invalidIPAddress()
        {
            onConsole?.Invoke("CPLLCSDKExtension.invalidIPAddress()");
            CPLLCIO.invalidIPAddress(eDict, nd);
        }

        protected void invalidUsernamePassword()
        {
            onConsole?.Invoke("CPLLCSDKExtension.invalidUsernamePassword()");
            CPLLCIO.invalidUsernamePassword(eDict, nd);
        }

        protected void invalidToken()
        {
            onConsole?.Invoke("CPLLCSDKExtension.invalidToken()");
            CPLLCIO.invalidToken(eDict, nd);
        }

        protected void invalidURL()
        {
            onConsole?.Invoke("CPLLCSDKExtension.invalidURL()");
            CPLLCIO.invalidURL(eDict, nd);
        }
        #endregion

        #region "Helper methods"

        /// <summary>
        /// Target of onConsole, so console text goes to the debug switch log.
        /// </summary>
        private void toDebugLog (string s)
        {
            GetDebugSwitch().Log(s);
        }
        #endregion

        #region "Other stuff"

        /// <summary>
        /// Callback from the license. It returns early when nothing changed, so the events fire
        /// only on a real transition. Example: isLicensed is true and the license now reports
        /// false, so isLicensed becomes false, onLicenseExpired runs, then
        /// licenseStateChanged(false).
        /// </summary>
        private void licenseStateChecked ()
        {
            onConsole?.Invoke($"CPLLCSDKExtension.licenseStateChecked: licensed = '{GetLicense().isLicensed}' -> isLicensed = '{isLicensed}'");

            if (isLicensed == GetLicense().isLicensed)
            {
                return;
            }

            isLicensed = GetLicense().isLicensed;

            if (isLicensed)
            {
                onIsLicensed();
            }
            else
            {
                onLicenseExpired();
            }
            licenseStateChanged(isLicensed);
        }
        #endregion
    }
}
