/*
 * Presents a Hydrawise controller to the host as a list of up to 50 relays, one for each zone. The
 * constructor sets up a relay-list UI with start and stop commands, a timer and standby, and hands
 * the list its attribute and configuration hooks. When the base reports no errors,
 * ApplyConfigurationItems links the controller through createDevice, maps zone numbers 1 to 50
 * onto slots 0 to 49, and then builds actions, events and the initial state. Controller callbacks
 * keep relay names in step and raise a definition change when a zone is enabled or disabled, while
 * the list's standby and run-time callbacks act on the controller. mLinkSettings lets a repeated
 * configuration skip relinking when the URL, token and private login have not changed.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Host;
namespace SOLNOTEC.SDK.Hydrawise
{
    public class Extension : SOLNOTEC.SDK.Host.CPLLCSDKExtension
    {
        #region "Private data"

        /// <summary>
        /// Fifty slots: slot i holds zone number i + 1.
        /// </summary>
        private SOLNOTEC.SDK.Device.CPLLCSDKDeviceListRelays mList;
        /// <summary>
        /// Replaced on each relink. After a failed Link it can exist without being linked.
        /// </summary>
        private SOLNOTEC.Devices.SOLNOTECHydrawise mHydrawise;
        /// <summary>
        /// The settings combination from the last successful link. It starts empty, so the first
        /// pass always links.
        /// </summary>
        private string mLinkSettings = string.Empty;
        #endregion

        #region "Constructors/Destructors"

        /// <summary>
        /// baseDevice and baseSettings are static because they run as arguments to the base
        /// constructor. The list is fully set up before establishAttributes, establishProperties
        /// and Link are called.
        /// </summary>
        public Extension(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, Crestron.DeviceDrivers.SDK.DriverImplementationResources resources) : base(args, resources, baseDevice(), baseSettings(), constantHydrawise)
        {
            try
            {
                onConsole?.Invoke($"Extension.ctor> type = '{constantHydrawise}', testing = '{isTesting}'");

                // Setup device instance that handled the UI building
                mList = new SOLNOTEC.SDK.Device.CPLLCSDKDeviceListRelays(this, Device, CPLLCSDKConstants.constantExtension,
                                                                        50, null);
                mList.onConsole = toConsole;
                mList.onException = onException;

                // The list calls this to add the URL and API key fields to nd.
                mList.addAttributes = addAttributes;

                mList.IconNoneOn = constantNoneOn;

                mList.hasStandby = true;
                // Standby toggles go to controllerSuspended and run-time edits go to zoneRun.
                mList.onStandby = controllerSuspended;
                mList.onRunTime = zoneRun;

                SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListRelays ui = mList.List;
                ui.fromDevice = true;
                
                ui.hasCycle = false;
                ui.hasAll = false;
                ui.hasTimer = true;
                // Timer values start at 0; zoneRun turns a zero or negative duration into zero
                // seconds.
                ui.TimerMax = 120;
                ui.TimerDefault = 0;

                ui.CommandOn = constantCommandStart;
                ui.CommandOff = SOLNOTEC.SDK.Host.CPLLCSDKConstants.constantCommandStop;
                ui.StateOn = constantStateSetStart;
                ui.StateOff = constantStateSetStop;
                ui.EventOn = constantEventStart;
                ui.EventOff = constantEventStop;
                ui.TileOn = constantTileStart;

                // Handover device's UI attributes
                mList.establishAttributes(ApplyConfigurationItems);

                // Handover settings
                mList.establishProperties();

                // Link device instance
                mList.Link();
            }
            catch (System.Exception ex)
            {
                onException("Hydrawise.Extension.ctor", ex);
            }
        }
        #endregion

        #region "IDisposable implementation"

        /// <summary>
        /// The controller is released first, then the list, then the base.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Hydrawise.Extension.Dispose()");

            // Attempt to clean up properly
            mHydrawise?.Dispose();
            mList?.Dispose();

            base.Dispose();
        }
        #endregion

        #region "Debugging"

        public override void debuggingChanged(bool on)
        {
            onConsole?.Invoke($"Extension{constantHydrawise}.debuggingChanged: on = '{on}'");
            // Only the controller's console is switched here; the base has already updated
            // Settings and nd.
            mHydrawise?.setConsole(on ? toConsole : null);
        }
        #endregion

        #region "Helpers"

        private static SOLNOTEC.BaseClass.SOLNOTECBaseDevice baseDevice()
        {
            return new SOLNOTEC.BaseClass.SOLNOTECBaseDevice()
            {
                Name = constantHydrawise,
                URL = constantURL
            };
        }

        private static CPLLCSDKDeviceSettings baseSettings()
        {
            // isTcp is on only in development builds.
            return new CPLLCSDKDeviceSettings()
            {
                isExtension = true,
                licenseKey = constantLicenseKey,
                isDevice = true,

                hasActions = true,
                hasEvents = true,

                ui = "hydrawise-list-relays.html",
                coverType = CPLLCSDKConstants.constantExtension,
                uiTitle = constantHydrawise,
                iconClose = constantIconClose,

                promptScreen = true,
                promptPin = true,
                promptTileOnly = true,
                promptClick = false,
                promptFields = false,
                promptAuto = false,
                promptFeedback = false,
                promptPolling = false,
                promptIcons = false,

                defClick = false,
                defFeedback = false,
                defHome = false,
                defRoom = true,
                defTileOnly = false,

                isTcp = SOLNOTEC.License.SOLNOTECLicenseFiles.isDevelopment(),

                defHost = string.Empty,
                defPort = 8791
            };
        }

        private void addAttributes()
        {
            onConsole?.Invoke("Extension.addAttributes");
            // The URL field is added before the API key; createDevice reads both by these
            // attribute names.
            nd.addString(attributeURL, propertyApiURL, defaultURL, string.Empty, true, false);
            nd.addString(attributeAPIKey, propertyAPIKey, propertyAPIDescription, string.Empty, false, false);
        }
        #endregion

        #region "Configuration support"

        /// <summary>
        /// The attribute step returns null. Otherwise the base runs, including the native-pool and
        /// license steps. createDevice runs only when eDict is empty, and eDict is checked again
        /// because createDevice can add URL or API key errors that skip the UI steps. Exceptions go
        /// to onException and the normal return still happens.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke($"Extension{constantHydrawise}.ApplyConfigurationItems( action = '{action}', stepId = '{stepId}' )");

                if (stepId == CPLLCSDKConstants.configurationAttributes)
                {
                    return null;
                }

                base.ApplyConfigurationItems(action, stepId, values);

                if (eDict.Count == 0)
                {
                    createDevice();
                }

                if (eDict.Count == 0)
                {
                    // Attributes are read first; actions and events follow, after the UI. Standby
                    // comes from the controller, or false when none is linked. Then the definition
                    // change is raised and onEnd runs, which reports expiry when unlicensed.
                    mList.RetrieveAttributes();

                    // Defer so we are sure that the UI is built first in case of a trigger
                    mList.establishActions();
                    mList.establishEvents();

                    mList.handleInitialization();
                    mList.setStandby(mHydrawise?.isSuspended ?? false);
                    RaiseDefinitionChangedEvent();
                    onEnd();

                    onConsole?.Invoke("Extension.ApplyConfigurationItems done");
                }
            }
            catch (System.Exception ex)
            {
                this.onException("Hydrawise.Extension.ApplyConfigurationItems", ex);
            }

            return handleApplyConfigurationItemsReturn();
        }

        private void createDevice()
        {
            onConsole?.Invoke("Extension.CreateDevice");
            // A null value becomes empty and whitespace is trimmed, so a blank URL counts as
            // missing.
            string uri = (nd.getString(attributeURL) ?? string.Empty).Trim();
            string token = (nd.getString(attributeAPIKey) ?? string.Empty).Trim();

            // Username and password are read only in development builds; otherwise they are empty
            // and 0, which leaves private_api empty.
            string uname = SOLNOTEC.License.SOLNOTECLicenseFiles.isDevelopment() ? (nd.getString(attributeUsername) ?? string.Empty).Trim() : string.Empty;
            long passwd = SOLNOTEC.License.SOLNOTECLicenseFiles.isDevelopment() ? nd.getLong(attributePassword) : 0;

            // Example: username "abc" and password 42 give "abc@42"; an empty username gives "".
            string private_api = uname.Length > 0 ? ($"{uname}@{passwd}") : string.Empty;
            // With no URI, no link is attempted, no error is added to eDict and any existing
            // controller is kept.
            if (uri.Length == 0)
            {
                onConsole?.Invoke("Extension.createDevice: No URI");
                return;
            }

            // Example: URI "u", token "t" and no private login give "u|t|".
            string combo = uri + '|' + token + '|' + private_api;

            // Relinking is skipped only if the settings match and the current controller is still
            // linked.
            if ((combo == mLinkSettings) && (mHydrawise != null) && mHydrawise.isLinked)
            {
                return;
            }

            mHydrawise?.Dispose();

            bool hasAddressError = false;
            bool hasLoginError = false;

            mHydrawise = new Devices.SOLNOTECHydrawise();
            mHydrawise.onConsole = isTesting ? toConsole : null;
            mHydrawise.onException = this.onException;
            // Error messages are sorted by substring: "token" marks a login error and "cannot" an
            // address error. The flags are captured locals that are read after Link returns.
            mHydrawise.onError = (message) =>
            {
                // Some per-API errors...
                hasLoginError |= message.Contains("token");
                hasAddressError |= message.Contains("cannot");

                onInvalid();
            };
            mHydrawise.onInvalidLogin = () =>
            {
                hasLoginError = true;
                onInvalid();
            };
            mHydrawise.onDeviceNotFound = () =>
            {
                hasAddressError = true;
                onInvalid();
            };

            // On failure, at most one error is added for each attribute. If neither flag was set,
            // the failure is only logged and eDict stays empty. mLinkSettings is left unchanged so
            // the next pass retries.
            if (!mHydrawise.Link(token, private_api, uri))
            {
                if (hasAddressError && !eDict.ContainsKey(attributeURL))
                {
                    eDict.Add(attributeURL, propertyErrorInvalidURL);
                }
                if (hasLoginError && !eDict.ContainsKey(attributeAPIKey))
                {
                    eDict.Add(attributeAPIKey, propertyErrorInvalidToken);
                }
                if (!hasAddressError && !hasLoginError)
                {
                    onConsole?.Invoke("Extension.CreateDevice: Invalid URL or API token?");
                }

                return;
            }

            var zones = mHydrawise.Zones;

            // Hydrawise Zone
            for (int i = 0; i < 50; i++)
            {
                // A missing zone gives a null hz, which clears the slot; a disabled zone gets a
                // null name.
                zones.TryGetValue(i + 1, out var hz);
                mList.setRelay(i, hz);
                mList.setDeviceName(i, (hz != null) && hz.Enabled ? hz.Name : null);
            }

            // Callbacks are attached only after the initial fill, so they update existing slots.
            mHydrawise.onAdd = deviceDiscovered;
            mHydrawise.onUpdate = deviceUpdated;
            mHydrawise.onStatus = checkStatus;

            // Stored only after a successful link.
            mLinkSettings = combo;

            onConsole?.Invoke($"Extension{constantHydrawise}.CreateDevice: Linked '{constantHydrawise}' = '{mHydrawise}' -> Zone count = '{zones.Count}'");
        }

        /// <summary>
        /// Raised from API when a new device is discovered while linking. It may be enabled or disabled.
        /// </summary>
        /// <param name="device">The newly discovered device.</param>
        private void deviceDiscovered(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Extension{constantHydrawise}.DeviceDiscovered( device = '{device}' )");
            // Anything that is not a zone, or has a number outside 1 to 50, is ignored.
            if (!(device is SOLNOTEC.Devices.HydrawiseZone zone) || (zone.Number < 1) || (zone.Number > 50))
            {
                return;
            }

            // Hydrawise Zone
            mList.setRelay(zone.Number - 1, zone);
            // Reuses deviceUpdated to set the name and refresh the list.
            deviceUpdated(zone);
        }

        /// <summary>
        /// Raised from polling to report an update to the device.
        /// Some device may have been disabled so we need to check for that.
        /// </summary>
        /// <param name="device">The updated device.</param>
        private void deviceUpdated(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Extension{constantHydrawise}.DeviceUpdated( device = '{device}' )");
            // Hydrawise Zone
            if (!(device is SOLNOTEC.Devices.HydrawiseZone zone) || (zone.Number < 1) || (zone.Number > 50))
            {
                return;
            }

            // A new device has been enabled/disabled?
            if (mList.setDeviceName(zone.Number - 1, zone.Enabled ? zone.Name : null))
            {
                mList.refreshNames();
                RaiseDefinitionChangedEvent();
            }

            mList.update();
        }

        /// <summary>
        /// Raised when the controller suspends or resumes normal operation.
        /// </summary>
        private void controllerSuspended(bool on)
        {
            onConsole?.Invoke($"Extension{constantHydrawise}.ControllerSuspended( on = '{on}' )");

            // Standby requests before any controller exists are ignored.
            if (mHydrawise == null)
            {
                return;
            }

            mHydrawise.setSuspended(on);
            // Standby follows the controller's reported state, not the requested value.
            mList.setStandby(mHydrawise.isSuspended);
        }

        private void zoneRun(int zone, long minutes)
        {
            onConsole?.Invoke($"Extension{constantHydrawise}.ZoneRunDuration( zone = '{zone}', seconds = '{minutes}' )");

            // List slots count from 0 and controller keys from 1: slot 2 maps to zone 3. Unknown
            // zones are ignored.
            if ((mHydrawise == null) || !mHydrawise.Zones.TryGetValue(zone + 1, out SOLNOTEC.Devices.HydrawiseZone hz))
            {
                return;
            }

            // Minutes are converted to seconds and capped at cMaxSeconds: 3 gives 180. Zero or
            // negative values give 0.
            hz.RunSeconds = (minutes > 0) ? (int)System.Math.Min(minutes * 60, SOLNOTEC.Devices.SOLNOTECHydrawise.cMaxSeconds) : 0;
        }
        #endregion

        #region "Overrides"

        /// <summary>
        /// Override to handle Simpl+ signals.
        /// </summary>
		public override void onInitialize()
        {
            onConsole?.Invoke($"Extension{constantHydrawise}.onInitialize");
            // Pushes the list's initial UI state to the host.
            mList.updateUIInitialize();
        }

        /// <summary>
        /// Override to handle Simpl+ signals.
        /// </summary>
		public override void onUpdate()
        {
            onConsole?.Invoke($"Extension{constantHydrawise}.onUpdate");
            // A status read (checkStatus) may find the controller suspended or resumed; with no
            // linked controller, standby shows as off.
            mList.setStandby(mHydrawise?.isSuspended ?? false);
            // Standby is refreshed before the UI is redrawn, so the redraw shows the controller's
            // current state.
            mList.updateUI();
        }
        #endregion
    }
}
