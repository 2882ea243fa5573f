/*
 * Keeps a fixed number of relay entries in step with the host node by writing values under keys
 * built from the list's item: names, on/off states, run timers in minutes, a standby switch and a
 * tile value. The relays, the last states seen and the timers are arrays sized by number and
 * indexed by entry. Link registers the timer and standby commands, establishActions registers
 * close and open, and establishEvents decides whether state changes raise events. update does
 * nothing until handleInitialization has recorded the starting states, so the first update raises
 * no event for relays that were already on.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using static SOLNOTEC.BaseClass.SOLNOTECDeviceSuite;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Device. Shows a list of relays to the host: each entry's name, state and run timer, the
    /// standby switch and the tile; takes the host's commands and raises the entries' events.
    /// </summary>
    public class CPLLCSDKDeviceListRelays : CPLLCSDKDeviceButtonList
    {
        #region "Public delegates"
        public System.Action addAttributes;
        public System.Action<bool> onStandby;
        /// <summary>
        /// Receives the entry index and its minutes after a timer command, and again for each
        /// present relay from RetrieveAttributes.
        /// </summary>
        public System.Action<int, long> onRunTime;
        #endregion

        #region "Public data"
        /// <summary>
        /// The tile value written when no shown entry is on.
        /// </summary>
        public string IconNoneOn = string.Empty;
        public bool hasStandby;
        #endregion

        #region "Private data"
        /// <summary>
        /// Guards mInitialized and mStates shared by handleInitialization and update.
        /// </summary>
        private readonly object mSync = new object();
        private readonly SOLNOTECRelayDevice[] mRelays;
        private readonly bool[] mStates;
        private readonly long[] mTimers;

        private bool mStandby;
        private bool mInitialized;
        private bool mEvents;
        #endregion

        #region "Constructors/Destructors"

        public CPLLCSDKDeviceListRelays(ICPLLCOwner owner, SOLNOTECBaseDevice device, string item, int number, SOLNOTECRelayDevice[] relays) : base(owner, device, item, number)
        {
            // The arrays follow number, not the length of relays. A shorter relays array leaves
            // the remaining entries null, and CopyTo throws if relays is longer than number.
            mRelays = new SOLNOTECRelayDevice[number];
            mStates = new bool[number];
            mTimers = new long[number];
            relays?.CopyTo(mRelays, 0);
        }

        /// <summary>
        /// The base constructor calls this before this class's constructor body runs, so it may
        /// rely only on the owner, which the base sets first.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIListRelays(getComms(), getSDK().coverType, 1, item, number);
        }
        #endregion

        #region "Public properties"

        public CPLLCSDKExtensionUIListRelays List => (CPLLCSDKExtensionUIListRelays)_list;
        #endregion

        #region "Establish"

        /// <summary>
        /// The extension's attributes, the licence key and native pools, and the configuration
        /// controller that applies them through func.
        /// </summary>
        public void establishAttributes(Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("CPLLCSDKDeviceListRelays.establishAttributes()");
            CPLLCSDKNode nd = getComms();

            // The owner's own attributes are added before the licence key and native pools, and
            // all of them exist before the definition items are filled in.
            addAttributes?.Invoke();
            nd.addString(CPLLCSDKConstants.attributeLicenseKey, CPLLCSDKConstants.propertyLicenseKey, string.Empty, string.Empty, false, true);
            nd.addString(CPLLCSDKConstants.attributeNativePools, CPLLCSDKConstants.propertyNativePools, string.Empty, "false", false, false);

            CPLLCIO.fillIn(nd.Args.Definition.Items);
            nd.ConfigurationController = new Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController(nd.Args, func, null, null);
        }

        public void establishProperties()
        {
            getComms().setValue($"{List.Item}.title", getSDK().uiTitle);
        }

        /// <summary>
        /// Takes the host's timer and standby commands; the timers start at TimerDefault.
        /// </summary>
        public void Link()
        {
            onConsole?.Invoke("CPLLCSDKDeviceListRelays.Link()");
            for (int i = 0; i < mRelays.Length; i++)
            {
                int index = i;
                // Every Link call resets each timer to TimerDefault, even when the list has no
                // timer.
                mTimers[i] = List.TimerDefault;
                if (List.hasTimer)
                {
                    // The copied index gives each handler its own entry rather than the loop's
                    // last value.
                    getComms().on(List.key(i) + ".timer", (minutes) => setTimer(index, minutes));
                }
            }

            if (hasStandby)
            {
                // Only the exact text "on" turns standby on; any other text turns it off.
                getComms().on($"{List.Item}.standby", (on) => onStandby?.Invoke(on == "on"));
            }
        }

        /// <summary>
        /// Hands the timers kept by the list to the relays, as after the relays were replaced.
        /// </summary>
        public void RetrieveAttributes()
        {
            for (int i = 0; i < mRelays.Length; i++)
            {
                if (mRelays[i] != null)
                {
                    // Skips entries with no relay. For example, with relays at 0 and 2 and none at
                    // 1, the calls are (0, timer 0) and (2, timer 2).
                    onRunTime?.Invoke(i, mTimers[i]);
                }
            }
        }

        /// <summary>
        /// The host may close (CommandOn) and open (CommandOff) each entry.
        /// </summary>
        public void establishActions()
        {
            if (!getSDK().hasActions)
            {
                return;
            }

            for (int i = 0; i < mRelays.Length; i++)
            {
                int index = i;
                // The command key is the entry key itself. For example, item "extension" with Join
                // 1 gives "extension.1" for index 0.
                getComms().on(List.key(i), (command) => relayCommand(index, command));
            }
        }

        public void establishEvents()
        {
            // Read once here, so a later change to the settings takes effect only when this runs
            // again.
            mEvents = getSDK().hasEvents;
        }

        /// <summary>
        /// From here on the list is shown; states seen now raise no events.
        /// </summary>
        public void handleInitialization()
        {
            onConsole?.Invoke("CPLLCSDKDeviceListRelays.handleInitialization()");
            lock (mSync)
            {
                mInitialized = true;
                for (int i = 0; i < mRelays.Length; i++)
                {
                    // Recording the current states as already seen is what keeps the first update
                    // from raising events for them.
                    mStates[i] = mRelays[i]?.isOn ?? false;
                }
            }
            updateUI();
        }
        #endregion

        #region "Entries"

        public void setStandby(bool on)
        {
            mStandby = on;
            // When hasStandby is false, null is written, but mStandby still remembers the value
            // for later rewrites.
            getComms().setValue($"{List.Item}.standby", hasStandby ? (on ? "on" : "off") : null);
        }

        public void setRelay(int index, SOLNOTECRelayDevice relay)
        {
            // Only replaces the array slot; the host sees the change at the next update.
            mRelays[index] = relay;
        }

        /// <summary>
        /// True when the name changed; a null name hides the entry.
        /// </summary>
        public bool setDeviceName(int index, string name)
        {
            // Compares before assigning, so the result reports whether this call changed the name.
            bool changed = List.Names[index] != name;
            List.Names[index] = name;
            return changed;
        }

        private void setTimer(int index, string minutes)
        {
            // Text that fails to parse counts as 0, and the result is clamped to 0..TimerMax. For
            // example, with TimerMax 60, "90" gives 60, "-5" gives 0 and "abc" gives 0.
            long.TryParse(minutes, out long value);
            mTimers[index] = System.Math.Max(0, System.Math.Min(value, List.TimerMax));
            // The clamped value is written back, so the host shows what was actually kept.
            getComms().setValue(List.key(index) + ".timer", mTimers[index].ToString());
            onRunTime?.Invoke(index, mTimers[index]);
        }

        private void relayCommand(int index, string command)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceListRelays.relayCommand( index = '{index}', command = '{command}' )");
            SOLNOTECRelayDevice relay = mRelays[index];
            // Commands to a hidden entry, or to one with no relay, are dropped.
            if ((relay == null) || (List.Names[index] == null))
            {
                return;
            }

            // Any command other than CommandOn or CommandOff is ignored. The relay's new state
            // reaches the host only at the next update.
            if (command == List.CommandOn)
            {
                relay.setClose();
            }
            else if (command == List.CommandOff)
            {
                relay.setOpen();
            }
        }
        #endregion

        #region "Host updates"

        public void refreshNames()
        {
            for (int i = 0; i < mRelays.Length; i++)
            {
                getComms().setValue(List.key(i) + ".name", List.Names[i]);
            }
        }

        /// <summary>
        /// Shows each entry's state and the tile; an entry that closed or opened since the last
        /// update raises EventOn or EventOff.
        /// </summary>
        public void update()
        {
            lock (mSync)
            {
                // Before handleInitialization runs, nothing is written and no event is raised.
                if (!mInitialized)
                {
                    return;
                }

                bool anyOn = false;
                for (int i = 0; i < mRelays.Length; i++)
                {
                    // An entry counts as on only while it is shown. An entry hidden while on
                    // therefore reads as off and raises EventOff.
                    bool isShown = (mRelays[i] != null) && (List.Names[i] != null);
                    bool isOn = isShown && mRelays[i].isOn;
                    anyOn |= isOn;

                    // Hidden entries get a null state rather than StateOff.
                    getComms().setValue(List.key(i) + ".state", isShown ? (isOn ? List.StateOn : List.StateOff) : null);
                    if (isOn != mStates[i])
                    {
                        mStates[i] = isOn;
                        if (mEvents)
                        {
                            getComms().raise(List.key(i), isOn ? List.EventOn : List.EventOff);
                        }
                    }
                }

                // TileOn is written if any shown entry is on, and IconNoneOn otherwise.
                getComms().setValue($"{List.Item}.tile", anyOn ? List.TileOn : IconNoneOn);
            }
        }

        /// <summary>
        /// Shows the whole list again.
        /// </summary>
        public void updateUI()
        {
            refreshNames();
            for (int i = 0; i < mRelays.Length; i++)
            {
                // When the list has no timer, null is written for every timer.
                getComms().setValue(List.key(i) + ".timer", List.hasTimer ? mTimers[i].ToString() : null);
            }
            setStandby(mStandby);
            // Runs last, so states and the tile are written after names, timers and standby.
            update();
        }

        public void updateUIInitialize()
        {
            // The title is written before the rest of the list is shown again.
            establishProperties();
            updateUI();
        }
        #endregion
    }
}
