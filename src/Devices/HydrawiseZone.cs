/*
 * Represents one irrigation zone as a relay device. Closing and opening the relay are passed to
 * the owning controller's startZone and stopZone. The controller writes polled state back through
 * the internal setters. SetRunning marks the zone on or off and, for a timed run, arms a timer for
 * the run length plus cGraceSeconds. When that timer fires and no newer run has replaced it, the
 * zone marks itself off and asks the controller to notify listeners. zTimerSync keeps the timer
 * swap and the on-state change together between the polling code and the timer callback.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class HydrawiseZone : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Added to a polled run length when arming the off-timer, so a 600-second run arms the
        /// timer with 630.
        /// </summary>
        public const int cGraceSeconds = 30;

        /// <summary>
        /// Server-side relay identity, kept apart from Number. The controller builds a new zone
        /// object when a different relay id appears under the same number.
        /// </summary>
        private long zRelayId = 0;

        private bool zIsEnabled = true;
        private bool zIsSuspended = false;
        private int zSeconds = 0;

        private SOLNOTECHydrawise zController = null;

        private string zNextRun = string.Empty;
        
        /// <summary>
        /// Starts at DateTime.MinValue, so a new zone accepts polled run state at once. After a
        /// command the controller sets it a few seconds ahead so polls leave the run state alone
        /// until then.
        /// </summary>
        private DateTime zGraceUntilUtc;

        /// <summary>
        /// Guards zTimer and the isOn write in SetRunning, so a replaced timer and the state it set
        /// are always swapped as one step.
        /// </summary>
        private readonly object zTimerSync = new object();
        private SOLNOTECTimer zTimer;

        public HydrawiseZone(SOLNOTECHydrawise controller, int number, long relayId, string name)
        {
            setController(controller);
            Number = number;
            setRelayId(relayId);
            ID = relayId.ToString();
            // A blank or whitespace name falls back to the number, for example "Zone 3" for number
            // 3. Other names are trimmed.
            Name = string.IsNullOrWhiteSpace(name) ? string.Format("Zone {0}", number) : name.Trim();
            Manufacturer = "Hydrawise";
            hasTransition = false;
        }

    #region Properties
        public long RelayId
        {
            get { return zRelayId; }
        }

        private void setRelayId(long b) { zRelayId = b; }

        public bool Enabled
        {
            get { return zIsEnabled; }
        }

        internal void SetEnabled(bool b) { zIsEnabled = b; }

        public bool isSuspended
        {
            get { return zIsSuspended; }
        }

        internal void SetSuspended(bool b) { zIsSuspended = b; }

        public string NextRun
        {
            get { return zNextRun; }
        }

        internal void SetNextRun(string b) { zNextRun = b; }

        public int RunSeconds
        {
            get { return zSeconds; }
            set { zSeconds = value; }
        }

        public SOLNOTECHydrawise Controller
        {
            get { return zController; }
        }

        private void setController(SOLNOTECHydrawise b) { zController = b; }

        internal DateTime GetGraceUntil() { return zGraceUntilUtc; }

        internal void SetGraceUntil(DateTime b) { zGraceUntilUtc = b; }
    #endregion

    #region Methods
        public override string ToString()
        {
            return $"Hydrawise.Zone -> Number: {Number}, Name: {Name}, Enabled: {Enabled}, isOn: {isOn}, isSuspended: {isSuspended}";
        }

        /// <summary>
        /// Closing the relay starts watering for RunSeconds. A RunSeconds of 0 or less makes
        /// startZone send no time argument.
        /// </summary>
        public override void setClose()
        {
            onConsole?.Invoke($"Hydrawise.Zone({Number}) -> setClose() -> Seconds: {RunSeconds}");
            Controller.startZone(Number, RunSeconds);
        }

        /// <summary>
        /// Opening the relay stops watering. The local state changes only if the controller's stop
        /// command succeeds.
        /// </summary>
        public override void setOpen()
        {
            onConsole?.Invoke($"Hydrawise.Zone({Number}) -> setOpen()");
            Controller.stopZone(Number);
        }

        /// <summary>
        /// Any pending off-timer is disposed first, so at most one timer per zone is ever pending.
        /// A new timer is armed only when the zone is on with a positive duration. Returns whether
        /// the on-state changed: off then SetRunning(true, 300) returns true, and a second
        /// identical call returns false. The lock is reentrant, so onRunCompleted can call this
        /// while it already holds zTimerSync.
        /// </summary>
        internal bool SetRunning(bool isOn, int durationSeconds)
        {
            onConsole?.Invoke($"Hydrawise.Zone({Number}) -> setPublishedRunState() -> isOn: {isOn}, Seconds: {durationSeconds}");
            lock (zTimerSync)
            {
                zTimer?.Dispose();
                zTimer = null;
                if (isOn && durationSeconds > 0)
                {
                    SOLNOTECTimer timer = null;
                    // The local variable captured by the lambda tells onRunCompleted which timer
                    // fired, so it can compare that timer against zTimer.
                    timer = zTimer = new SOLNOTECTimer(() => onRunCompleted(timer), durationSeconds + cGraceSeconds, false, false);
                }

                bool result = isOn != this.isOn;
                this.isOn = isOn;
                return result;
            }
        }

        private void onRunCompleted(SOLNOTECTimer timer)
        {
            onConsole?.Invoke($"Hydrawise.Zone({Number}) -> onRunCompleted()");
            try
            {
                // Listeners are told only when the zone was still marked on, so a poll that
                // already stopped it gives no second update. A timer already replaced by a newer
                // run leaves that run alone.
                bool changed;
                lock (zTimerSync)
                {
                    if (timer != zTimer) { return; }
                    changed = SetRunning(false, 0);
                }
                // Listeners are called after the lock is released, so their code never runs while
                // zTimerSync is held.
                if (changed) { Controller.NotifyZoneUpdated(this); }
            }
            catch (Exception e)
            {
                onException?.Invoke($"Hydrawise.Zone({Number}) -> onRunCompleted()", e);
            }
        }

        /// <summary>
        /// Returns true only for a non-blank name that differs from the current one after trimming.
        /// " Front " against "Front" returns false. A blank polled name keeps the existing name.
        /// </summary>
        internal bool ApplyName(string stName)
        {
            onConsole?.Invoke($"Hydrawise.Zone({Number}) -> commitName({stName})");
            if (string.IsNullOrWhiteSpace(stName) || stName.Trim() == Name) { return false; }
            
            Name = stName.Trim();
            return true;
        }

        /// <summary>
        /// Called by the controller before it drops a zone, so the zone's pending off-timer cannot
        /// call back into it later.
        /// </summary>
        internal void ReleaseTimer()
        {
            lock (zTimerSync)
            {
                zTimer?.Dispose();
                zTimer = null;
            }
        }
    #endregion
    }
}
