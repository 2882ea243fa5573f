/*
 * Connects to a Hydrawise account through its HTTP API and keeps a dictionary of zones keyed by
 * relay number. Link resets everything, builds the HTTP client, then runs initController and
 * readStatus, and starts polling only if both succeed. readStatus is the single inbound path: it
 * parses the relay list, creates or replaces zones, updates their flags, and raises onAdd,
 * onUpdate and onStatus. Commands go through sendApiCommand, which schedules an extra read on
 * success. Local state is set right after a command and protected by short hold windows, so the
 * next poll does not reverse it. zZonesSync guards the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECHydrawise : SOLNOTECBaseActions
    {
    #region Constants
        /// <summary>
        /// Floor for the polling interval: startPolling uses Math.Max(pollingMin, pollingSeconds),
        /// so a setting of 30 polls every 60.
        /// </summary>
        public const int pollingMin = 60;

        /// <summary>
        /// Used when Link receives a blank baseUrl.
        /// </summary>
        public const string cBaseUrl = "https://api.hydrawise.com/api/v1/";

        /// <summary>
        /// Length of the hold after a command. During it, polled run state for the affected zones,
        /// or the polled controller-wide suspend flag, is not applied.
        /// </summary>
        public const int cHoldSeconds = 15;

        /// <summary>
        /// Delay before the extra status read that each successful command schedules.
        /// </summary>
        public const int cReadSeconds = 20;

        /// <summary>
        /// Six hours. Caps durations sent by startZone and startAll and run lengths read in
        /// readStatus.
        /// </summary>
        public const int cMaxSeconds = 6 * 60 * 60;

        /// <summary>
        /// readStatus counts a relay as suspended when its time equals cSuspendedTime or its type
        /// equals cSuspendedType.
        /// </summary>
        public const long cSuspendedTime = 1576800000;

        public const long cSuspendedType = 110;
    #endregion

    #region Subscriptions
        public Action onDeviceNotFound;

        /// <summary>
        /// Raised when controller-level state changes: going offline, a resync after recovery, or a
        /// change to the suspended flag.
        /// </summary>
        public Action onStatus;
    #endregion

    #region Attributes
        private long zControllerId = 0;

        private bool zIsSuspended = false;
        /// <summary>
        /// Set when the controller becomes unavailable. The next successful read then reports every
        /// zone and raises onStatus.
        /// </summary>
        private bool zIsUpdating = false;
        /// <summary>
        /// Reflects only the most recent response. When the last read failed with status 429, the
        /// zones are not marked unavailable.
        /// </summary>
        private bool zIsRateLimited = false;

        /// <summary>
        /// Number of days a suspension lasts. getSuspendExpirationUtc uses at least one day.
        /// </summary>
        private int zSuspendDays = 365;
        private int zPollingSeconds = pollingMin;

        private readonly Object zZonesSync = new Object();
        private Dictionary<int, HydrawiseZone> zZonesByNumber = new Dictionary<int, HydrawiseZone>();

        private string zApiKey = string.Empty;
        private string zName = string.Empty;

        /// <summary>
        /// Next read time suggested by the server, capped at one hour. Polling ticks more than five
        /// seconds before it are skipped.
        /// </summary>
        private DateTime zNextReadAtUtc;
        /// <summary>
        /// Until this time, readStatus keeps the suspended flag that setSuspended just set.
        /// </summary>
        private DateTime zSuspendHoldUntilUtc;

        private SOLNOTECHttp zHttp;

        private SOLNOTECPolling zPolling;
        /// <summary>
        /// Holds at most one pending follow-up read. Each successful command replaces it, so a
        /// burst of commands leads to one read cReadSeconds after the last of them.
        /// </summary>
        private SOLNOTECTimer zReadTimer;
    #endregion

    #region Properties
        public long ControllerId
        {
            get { return zControllerId; }
        }

        private void setControllerId(long bValue) { zControllerId = bValue; }

        public string Name
        {
            get { return zName; }
        }

        private void setName(string bValue) { zName = bValue; }

        public bool isSuspended
        {
            get { return zIsSuspended; }
        }

        private void setIsSuspended(bool bValue) { zIsSuspended = bValue; }

        public int suspendDays
        {
            get { return zSuspendDays; }
            set { zSuspendDays = value; }
        }

        public override int pollingSeconds
        {
            get { return zPollingSeconds; }
            set { zPollingSeconds = value; }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while readStatus adds or
        /// replaces entries. The zone objects inside are shared, not copied.
        /// </summary>
        public Dictionary<int, HydrawiseZone> Zones
        {
            get
            {
                lock (zZonesSync)
                {
                    return new Dictionary<int, HydrawiseZone>(zZonesByNumber);
                }
            }
        }
    #endregion

    #region Methods
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Name)) { return Name; }
            return kLanguage._addonName;
        }

        /// <summary>
        /// Passes the console handler to the HTTP client, the polling object and the existing
        /// zones. Zones and objects created later receive onConsole when they are built.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("SOLNOTECHydrawise.setConsole()");
            if (zHttp != null) { zHttp.onConsole = console; }
            if (zPolling != null) { zPolling.onConsole = console; }
            foreach (HydrawiseZone z in Zones.Values)
            {
                z.onConsole = console;
            }
        }

        /// <summary>
        /// Calls Dispose first, so relinking drops old timers, zones and the old client. An empty
        /// key raises onInvalidLogin and returns false before anything is created. isLinked is set
        /// and polling starts only when both initController and readStatus succeed. The key is
        /// masked in the log line.
        /// </summary>
        public bool Link(string apiKey, string controller = "", string baseUrl = "")
        {
            onConsole?.Invoke("SOLNOTECHydrawise.Link(" + (string.IsNullOrEmpty(apiKey) ? string.Empty : "****") + ", " + controller + ", " + baseUrl + ")");
            try
            {
                Dispose(); 
                
                zApiKey = apiKey?.Trim() ?? string.Empty;
                isLinked = false;

                if (zApiKey == string.Empty)
                {
                    onInvalidLogin?.Invoke(); return false;
                }

                zHttp = new SOLNOTECHttp(false, true);
                zHttp.onConsole = onConsole;
                zHttp.onException = onException;
                zHttp.Link(string.IsNullOrWhiteSpace(baseUrl) ? cBaseUrl : baseUrl.Trim(), 0, "PLACEHOLDER");

                onBegin?.Invoke();
                bool isSuccess = initController(controller?.Trim() ?? string.Empty) && readStatus();
                if (isSuccess) { isLinked = true; startPolling(); }
                onEnd?.Invoke();
                return isSuccess;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHydrawise.Link()", e);
            }
            return false;
        }

        /// <summary>
        /// Reads the status of zHttp's last response and, as a side effect, sets zIsRateLimited,
        /// which readStatus checks straight after this call. 200 returns true. 401, or a 404 whose
        /// body contains "Must be authorized", raises onInvalidLogin. Any other status, including
        /// no response at all, raises onError with the numeric code.
        /// </summary>
        private bool isCompletedResponse(string method)
        {
            HttpStatusCode? status = zHttp?.Response?.StatusCode;
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.isCompletedResponse({0}) -> Status: {1}", method, status));
            zIsRateLimited = status.HasValue && status.Value == (HttpStatusCode)429;

            if (status == HttpStatusCode.OK) { return true; }

            string responseString = status == HttpStatusCode.NotFound
                ? zHttp.getContentString() ?? string.Empty
                : string.Empty;

            if (status == HttpStatusCode.Unauthorized || responseString.IndexOf("Must be authorized", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                onInvalidLogin?.Invoke();
            }
            else
            {
                onError?.Invoke(string.Format("Hydrawise {0} returned {1}. Likely Reason: {2}", method, (int?)status, status));
            } return false;
        }

        /// <summary>
        /// Polling and the follow-up read timer are disposed before the zones and the client. Each
        /// zone's timer is released before the dictionary is replaced with an empty one.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHydrawise.Dispose()");
            try
            {
                zPolling?.Dispose();
                zPolling = null;
                
                zReadTimer?.Dispose();
                zReadTimer = null;

                foreach (HydrawiseZone z in Zones.Values) { z.ReleaseTimer(); }
                lock (zZonesSync) { zZonesByNumber = new Dictionary<int, HydrawiseZone>(); }

                zHttp?.Dispose();
                zHttp = null;

                isLinked = false;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHydrawise.Dispose()", e);
            }
        }

        private void startPolling()
        {
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.startPolling({0} seconds)", pollingSeconds));
            zPolling = new SOLNOTECPolling();
            zPolling.onConsole = onConsole;
            zPolling.onException = onException;
            zPolling.onTimedout = onPollingTimedOut;
            zPolling.Start(Math.Max(pollingMin, pollingSeconds));
        }

        /// <summary>
        /// Skips the tick while the server's suggested read time is more than five seconds away.
        /// With a hint of 120 seconds and 60-second polling, the first tick finds about 60 seconds
        /// left and returns. zNextReadAtUtc starts at DateTime.MinValue, so the first tick reads.
        /// The result is reported to the polling object as success or failure.
        /// </summary>
        private void onPollingTimedOut()
        {
            double seconds = (zNextReadAtUtc - DateTime.UtcNow).TotalSeconds;
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.onPollingTimedOut() -> Seconds: {0}, Suspend: {1}", seconds, zIsUpdating));
            if (seconds > 5) { return; }

            if (readStatus()) { zPolling?.Succeeded(); } else { zPolling?.Failed(); }
        }

        /// <summary>
        /// Marks each zone that is still available as unavailable and reports it once. onStatus
        /// fires only on the change from online to offline. Setting zIsUpdating forces a full
        /// resync on the next successful read.
        /// </summary>
        private void onControllerUnavailable()
        {
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.onControllerUnavailable() -> isOnline: {0}", isOnline));

            try
            {
                zIsUpdating = true;
                List<HydrawiseZone> znAvailable = Zones.Values.Where(a => a.isAvailable).ToList();
                bool wasOnline = isOnline; isOnline = false;

                foreach (HydrawiseZone z in znAvailable)
                {
                    z.isAvailable = false;
                    onUpdate?.Invoke(z);
                }

                if (wasOnline) { onStatus?.Invoke(); }
            }
            catch (Exception e) { onException?.Invoke("SOLNOTECHydrawise.onControllerUnavailable()", e); }
        }

        public bool readStatus()
        {
            onConsole?.Invoke("SOLNOTECHydrawise.readStatus()");
            try
            {
                // Before linking, with no client or controller id, this returns true without
                // reading.
                if (zHttp == null || zControllerId == 0) { return true; }

                RelayListResponse response = zHttp.getJSON<RelayListResponse>(string.Format("?api_key={0}&action=status&limit=1&controller_id={1}", Uri.EscapeDataString(zApiKey), zControllerId), 3);
                if (!isCompletedResponse("readStatus") || response == null)
                {
                    // A rate-limited failure leaves zone availability unchanged. Any other failure
                    // marks the controller unavailable.
                    if (!zIsRateLimited) { onControllerUnavailable(); }
                    return false;
                }

                DateTime now = DateTime.UtcNow;
                // The NextPoll hint is clamped to the range 0 to 3600 seconds: 7200 becomes 3600,
                // and a missing or negative value becomes now.
                zNextReadAtUtc = now.AddSeconds(Math.Max(0, Math.Min(response.NextPoll ?? 0, 3600)));

                // True on the first success after being offline or unavailable. Every zone is then
                // reported and onStatus is raised.
                bool resync = zIsUpdating || !isOnline; zIsUpdating = false;
                isOnline = true;

                HashSet<int> availableNumbers = new HashSet<int>();
                int suspendedZones = 0;

                foreach (RelayInfo zn in response.Relays ?? new List<RelayInfo>())
                {
                    // Entries with a missing relay or relay id are skipped, as are relay numbers
                    // below 1. For duplicate numbers, only the first entry is used.
                    if (zn == null || zn.Relay == null || zn.RelayId == null) { continue; }
                    if (zn.Relay < 1) { continue; }
                    int number = (int)zn.Relay.Value;

                    if (!availableNumbers.Add(number)) { continue; }

                    bool isSuspendedZone = zn.Time == cSuspendedTime || zn.Type == cSuspendedType;
                    bool isRunning = zn.Time == 1;
                    // A running zone's remaining length is clamped to 0 through cMaxSeconds, so a
                    // Run of 30000 becomes 21600. A zone that is not running gets 0, which arms no
                    // timer.
                    int durationSeconds = isRunning ? (int)Math.Max(0, Math.Min(zn.Run ?? 0, cMaxSeconds)) : 0;

                    if (isSuspendedZone) { suspendedZones++; }

                    HydrawiseZone z; lock (zZonesSync) { zZonesByNumber.TryGetValue(number, out z); }

                    // A new relay id under an existing number replaces the zone object. The old
                    // zone's timer is released, and the replacement is announced with onAdd rather
                    // than onUpdate.
                    bool addZone = z == null || z.RelayId != zn.RelayId.Value;
                    if (addZone)
                    {
                        z?.ReleaseTimer();
                        z = new HydrawiseZone(this, number, zn.RelayId.Value, zn.Name);
                        z.onConsole = onConsole;
                        z.onException = onException;
                        lock (zZonesSync) { zZonesByNumber[number] = z; }
                    }

                    // ApplyName comes first, so it is always evaluated and renames the zone even
                    // when another condition is already true.
                    bool update = z.ApplyName(zn.Name) || !z.Enabled || !z.isAvailable 
                        || z.isSuspended != isSuspendedZone || resync;
                    z.SetEnabled(true);
                    z.isAvailable = true;
                    z.SetSuspended(isSuspendedZone);
                    z.SetNextRun(zn.TimeString ?? string.Empty);

                    // While the zone's hold is active, the polled run state is ignored. Otherwise
                    // a running zone is reported on every poll, even when its state is unchanged,
                    // and a stopped zone is reported only when it changes.
                    if (z.GetGraceUntil() <= now && (z.SetRunning(isRunning, durationSeconds)
                        || isRunning)) { update = true; }

                    onConsole?.Invoke(string.Format("Hydrawise.Zone[{0,2}] -> Delay: {1,12}, Seconds: {2,5}, Type: {3,4}, Add: {4,5:0}", z, zn.Time, zn.Run, zn.Type, addZone));
                    if (addZone) { onAdd?.Invoke(z); }
                    else if (update) { onUpdate?.Invoke(z); }
                }

                // A zone missing from the response is disabled, marked off and reported on every
                // poll for as long as it stays missing.
                foreach (HydrawiseZone z in Zones.Values.Where(a => !availableNumbers.Contains(a.Number)))
                {
                    z.SetEnabled(false);
                    z.SetRunning(false, 0);
                    onUpdate?.Invoke(z);
                }

                // An empty relay list counts as not suspended. The suspended flag is not applied
                // while the suspend hold from setSuspended is active.
                bool allSuspended = availableNumbers.Count > 0 && suspendedZones == availableNumbers.Count;
                if (zSuspendHoldUntilUtc <= now && allSuspended != isSuspended) 
                { setIsSuspended(allSuspended); resync = true; }
                if (resync) { onStatus?.Invoke(); }

                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHydrawise.readStatus()", e);
            }
            return false;
        }

        /// <summary>
        /// An unknown zone number is ignored. A duration of 0 or less sends no time argument, and
        /// the local SetRunning call then arms no off-timer. Local state and onUpdate follow only
        /// when the command succeeds. The hold stops the next poll from reverting the start before
        /// the server reflects it.
        /// </summary>
        public void startZone(int number, int seconds)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.startZone({0}, {1})", number, seconds));
            try
            {
                HydrawiseZone z; lock (zZonesSync) { zZonesByNumber.TryGetValue(number, out z); }
                if (z == null) { return; }

                int duration = Math.Min(seconds, cMaxSeconds);
                string stArgument = duration > 0 ? string.Format("&time={0}", duration) : string.Empty;
                if (!sendApiCommand(string.Format("zone_quick_run&relay_id={0}", z.RelayId) + stArgument)) { return; }

                z.SetGraceUntil(DateTime.UtcNow.AddSeconds(cHoldSeconds));
                z.SetRunning(true, duration);
                onUpdate?.Invoke(z);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHydrawise.startZone()", e);
            }
        }

        /// <summary>
        /// The zone is reported only when it was marked on. The hold keeps it off against polls
        /// during the next cHoldSeconds.
        /// </summary>
        public void stopZone(int number)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.stopZone({0})", number));
            try
            {
                HydrawiseZone z; lock (zZonesSync) { zZonesByNumber.TryGetValue(number, out z); }
                if (z == null) { return; }

                if (!sendApiCommand(string.Format("zone_stop&relay_id={0}", z.RelayId))) { return; }

                z.SetGraceUntil(DateTime.UtcNow.AddSeconds(cHoldSeconds));
                if (z.SetRunning(false, 0))
                {
                    onUpdate?.Invoke(z);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHydrawise.stopZone()", e);
            }
        }

        /// <summary>
        /// Local zone state is not changed here. The follow-up read scheduled by sendApiCommand
        /// picks up the running zones.
        /// </summary>
        public void startAll(int seconds)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.startAll({0})", seconds));
            try
            {
                int duration = Math.Min(seconds, cMaxSeconds);
                string stArgument = duration > 0 ? string.Format("&time={0}", duration) : string.Empty;
                sendApiCommand("all_zones_quick_run" + stArgument);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHydrawise.startAll()", e);
            }
        }

        /// <summary>
        /// Every zone receives the same hold time and is marked off. Only zones that were marked on
        /// are reported.
        /// </summary>
        public void stopAll()
        {
            onConsole?.Invoke("SOLNOTECHydrawise.stopAll()");
            try
            {
                if (!sendApiCommand("stop_now")) { return; }

                DateTime graceUntil = DateTime.UtcNow.AddSeconds(cHoldSeconds);
                foreach (HydrawiseZone z in Zones.Values)
                {
                    z.SetGraceUntil(graceUntil);
                    if (z.SetRunning(false, 0)) { onUpdate?.Invoke(z); }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHydrawise.stopAll()", e);
            }
        }

        /// <summary>
        /// Suspending sends an expiry in Unix seconds, and resuming sends suspend_forever=0. The
        /// controller flag and every zone are updated locally only after success, and onStatus
        /// always fires then.
        /// </summary>
        public void setSuspended(bool suspended)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.setSuspended({0}, {1})", suspended, suspendDays));
            try
            {
                if (!sendApiCommand(suspended
                    ? string.Format("suspend&custom={0}", getSuspendExpirationUtc())
                    : "suspend&suspend_forever=0")) { return; }

                zSuspendHoldUntilUtc = DateTime.UtcNow.AddSeconds(cHoldSeconds);
                setIsSuspended(suspended);
                foreach (HydrawiseZone z in Zones.Values) { z.SetSuspended(suspended); }
                onStatus?.Invoke();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHydrawise.setSuspended()", e);
            }
        }

        public void suspendZone(int number, bool suspended)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.suspendZone({0}, {1})", number, suspended));
            try
            {
                HydrawiseZone z; lock (zZonesSync) { zZonesByNumber.TryGetValue(number, out z); }
                if (z == null) { return; }

                // Only a suspension carries an expiry argument. Resuming a zone sends the bare
                // suspend_zone action.
                string stArgument = suspended ? string.Format("&custom={0}", getSuspendExpirationUtc()) : string.Empty;
                if (!sendApiCommand(string.Format("suspend_zone&relay_id={0}", z.RelayId) + stArgument)) { return; }

                z.SetSuspended(suspended);
                onUpdate?.Invoke(z);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHydrawise.suspendZone()", e);
            }
        }

        /// <summary>
        /// Returns Unix seconds for now plus suspendDays. A suspendDays of 0 or less is treated as
        /// one day.
        /// </summary>
        private long getSuspendExpirationUtc()
        {
            int days = Math.Max(1, suspendDays);
            return (long)(DateTime.UtcNow.AddDays(days) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// arguments is appended straight after action=, so callers include the action name and any
        /// extra parameters. Returns false when not linked, when the status is not 200, or when
        /// MessageType is "Error" in any letter case. A 200 with an unparsed body counts as
        /// success. Each success replaces the pending follow-up read.
        /// </summary>
        private bool sendApiCommand(string arguments)
        {
            onConsole?.Invoke("SOLNOTECHydrawise.sendApiCommand() -> Arguments: " + arguments);
            if (zHttp == null || zControllerId == 0) { return false; }

            ServerMessage response = zHttp.getJSON<ServerMessage>(
                string.Format("?action={0}&api_key={1}&controller_id={2}", arguments, Uri.EscapeDataString(zApiKey), zControllerId), 1);
            if (!isCompletedResponse("sendApiCommand")) { return false; }

            onConsole?.Invoke("SOLNOTECHydrawise.sendApiCommand() -> Response: " + response?.MessageType + ", Message: " + response?.Message);
            if (string.Equals(response?.MessageType, "Error", StringComparison.OrdinalIgnoreCase))
            {
                onError?.Invoke("Hydrawise command error: " + response.Message);
                return false;
            }

            zReadTimer?.Dispose();
            zReadTimer = new SOLNOTECTimer(onRefreshElapsed, cReadSeconds, false, false);
            return true;
        }

        /// <summary>
        /// The result is not checked. A failed read here does not feed the polling success or
        /// failure counts.
        /// </summary>
        private void onRefreshElapsed()
        {
            onConsole?.Invoke("SOLNOTECHydrawise.onRefreshElapsed()");
            readStatus();
        }

        /// <summary>
        /// Called by a zone's off-timer, so a run ending locally reaches the same onUpdate
        /// listeners as polled changes.
        /// </summary>
        internal void NotifyZoneUpdated(HydrawiseZone zone)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHydrawise.setZoneUpdating({0})", zone.Number));
            onUpdate?.Invoke(zone);
        }
    #endregion
    }
}
