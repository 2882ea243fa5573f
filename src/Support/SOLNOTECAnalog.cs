using System;
using System.Timers;

namespace SOLNOTEC.Support
{
    using Exception = System.Exception;

    using Timer = System.Timers.Timer;

    /// <summary>
    /// Holds a 0-65535 level with a lock and ramps it by timers; listeners get each change in order
    /// via the onAnalog event.
    /// </summary>
    public class SOLNOTECAnalog : IDisposable
    {
        #region "Crestron support"
        public const ushort Crestron0Percent = 0;
        /// <summary>
        /// 658 per percent, so 99 percent is 65142 and 100 percent is pinned to the full 65535.
        /// </summary>
        public const ushort Crestron1Percent = 658;
        public const ushort Crestron99Percent = 65142;
        public const ushort Crestron100Percent = 65535;
        #endregion

        #region "Public event"
        public event SOLNOTECAnalogChanged onAnalog;
        #endregion

        #region "Public delegates"
        public Action<string, Exception> onException;
        #endregion

        #region "Properties"

        private ushort mMin;
        private ushort mMax;
        private ushort mIncrementTimer;
        private ushort mStartTimer;

        public ushort Min {
            get { return mMin; }
            set { mMin = value; }
        }
        public ushort Max {
            get { return mMax; }
            set { mMax = value; }
        }
        public ushort incrementTimer {
            get { return mIncrementTimer; }
            set { mIncrementTimer = value; }
        }
        public ushort startTimer {
            get { return mStartTimer; }
            set { mStartTimer = value; }
        }
        public ushort uShortValue {
            get { lock (mLock) { return mUShortValue; } }
            set { lock (mLock) { mUShortValue = value; } }
        }

        private ushort mUShortValue;

        #endregion

        #region "Public methods"
        /// <summary>
        /// Defaults move by steps between 0 and 100, waiting 250 ms before repeating and then 100
        /// ms between steps.
        /// </summary>
        public SOLNOTECAnalog() {
            Min = 0;
            Max = 100;
            incrementTimer = 100;
            startTimer = 250;
        }

        public override string ToString()
        {
            return $"{base.ToString()}:{uShortValue}";
        }

        /// <summary>
        /// A press starts stepping up; a release stops it.
        /// </summary>
        public void Raise(bool press) {
            if (press)
                perform(true);
            else
                Stop();
        }

        public void Lower(bool press) {
            if (press)
                perform(false);
            else
                Stop();
        }

        /// <summary>
        /// Update the internal analog and notify listeners.
        /// Useful to handle state synchronization changes.
        /// </summary>
        public void updateAnalog(ushort analog)
        {
            lock (mLock)
            {
                setUShort(analog);
            }

            fireEvents();
        }

        public void Stop() {
            lock (mLock) {
                stop();
            }
        }

        public void Dispose() {
            Stop();
        }

        /// <summary>
        /// Ramp bar from current position to target.
        /// </summary>
        public void Ramp(ushort target)
        {
            // Any running ramp or press is cancelled first so only one timer owns the value.
            lock (mLock)
            {
                stop();

                ushort analog = mUShortValue;

                if (target == analog)
                {
                    // No ramping, just publish the target
                    setUShort(target);
                }
                else
                {
                    // The whole ramp aims at 2 seconds. Example: 0 to 1000 gives 2 ms a step,
                    // clamped to 150 ms with 76 units per tick, which finishes in about 2 seconds.
                    double millis = 2000.0 / System.Math.Abs(target - analog);

                    int deltaPerTick = 1;
                    if (millis < 150)
                    {
                        deltaPerTick = (int)System.Math.Round(150 / millis) + 1;
                        millis = 150;
                    }


                    // Determine if we are raising or lowering    
                    bool raise = target > analog;

                    // Determine interval in milliseconds and the number of event tick between each change
                    int sync = mTimerToken;
                    mTimer = new System.Timers.Timer(millis) { AutoReset = true };
                    mTimer.Elapsed += (s, e) =>
                    {
                        lock (mLock)
                        {
                            // Operation superceded - just halt
                            if (sync != mTimerToken)
                            {
                                return;
                            }

                            // A change has occurred.
                            ushort current = mUShortValue;
                            ushort newPosition;

                            // Move towards the target without passing it.
                            if (raise)
                            {
                                newPosition = current + deltaPerTick >= target ? target : (ushort)(current + deltaPerTick);
                            }
                            else
                            {
                                newPosition = current - deltaPerTick <= target ? target : (ushort)(current - deltaPerTick);
                            }

                            // Update native/proxy position
                            setUShort(newPosition);

                            // Have we reached the target?
                            if (newPosition == target)
                            {
                                // Stop the timer
                                stop();
                            }
                        }

                        // Event will always fire to update for our caller
                        fireEvents();
                    };

                    // Start the ramping
                    mTimer.Start();
                    // Ticks fire the events themselves; the start of a ramp publishes nothing.
                    return;
                }
            }

            // Publish the target
            fireEvents();
        }
        #endregion

        #region "Helpers"
        public static ushort ToCrestron(int percentage)
        {
            if (percentage <= 0)
            {
                return Crestron0Percent;
            }
            if (percentage >= 100)
            {
                return Crestron100Percent;
            }

            // Example: 50 gives 32900.
            return (ushort)(percentage * Crestron1Percent);
        }

        public static ushort FromCrestron(ushort percentage)
        {
            if (percentage == Crestron100Percent)
            {
                return 100;
            }
            // Rounds to the nearest percent: 32900 gives 50.
            return (ushort)(percentage / (Crestron1Percent * 1.0f) + 0.5f);
        }

        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh) {
            if (inHigh == inLow)
                return outLow;

            // Linear mapping truncated towards zero; an empty input range returns outLow.
            return (short)(((value - inLow) / (float)(inHigh - inLow)) * (outHigh - outLow) + outLow);
        }

        public ushort IncrementCrestron(ushort percentage)
        {
            if (percentage < Max)
            {
                percentage += 1;
            }

            return percentage;
        }

        public ushort DecrementCrestron(ushort percentage)
        {
            if (percentage > Min)
            {
                percentage -= 1;
            }

            return percentage;
        }
        #endregion

        #region "Private data"

        // Thread synchronization
        private readonly object mLock = new object();
        private Timer mTimer;

        // Advanced sync
        private int mTimerToken = 0;
        private int mDelivered;
        private int mVersion = 0;
        private int mEvent = 0;
        #endregion

        #region "Private methods"
        private void perform(bool up) {
            lock (mLock) {
                stop();

                // Ramp?
                if (step(up)) {

                    // Determine interval in milliseconds and the number of event tick between each change
                    int sync = mTimerToken;
                    // The first repeat waits startTimer; the interval is at least 1 ms because
                    // Timer rejects zero.
                    mTimer = new System.Timers.Timer(System.Math.Max((int)startTimer, 1)) { AutoReset = false };
                    mTimer.Elapsed += (s, e) =>
                    {
                        lock (mLock)
                        {
                            // Operation superceded - just halt
                            if (sync != mTimerToken)
                            {
                                return;
                            }

                            // Ramp?
                            if (step(up))
                            {
                                // The token is refreshed for the new timer, which has a new
                                // handler.
                                sync = mTimerToken;
                                mTimer = new System.Timers.Timer(System.Math.Max((int)incrementTimer, 1)) { AutoReset = false };
                                mTimer.Elapsed += (s2, e2) =>
                                {
                                    lock (mLock)
                                    {
                                        // Operation superceded - just halt
                                        if (sync != mTimerToken)
                                        {
                                            return;
                                        }

                                        // Ramp?
                                        if (step(up))
                                        {
                                            // Keep looping
                                            sync = mTimerToken;
                                            // The same non-repeating timer is restarted for the
                                            // next step.
                                            mTimer.Start();
                                        }
                                    }

                                    // Event will always fire to update for our caller
                                    fireEvents();
                                };

                                // Start the ramping
                                mTimer.Start();
                            }
                        }

                        // Event will always fire to update for our caller
                        fireEvents();
                    };

                    // Start the startup delay
                    mTimer.Start();
                }
            }

            // Ensure we raise the first event
            fireEvents();
        }

        // Increment or decrement once.  Return true if there are more changes to perform.
        private bool step(bool raise)
        {
            ushort analog = mUShortValue;

            ushort newPosition;

            // Ensure bar is slightly more than current value (+1) or slightly less than current value  (-1).  Ensure new value is between the min and max.
            if (raise)
            {
                // Clamped to Max even if the value was above it; returns false once Max is reached
                // so repeating ends.
                newPosition = analog + 1 >= Max ? Max : (ushort)(analog + 1);
                setUShort(newPosition);
                return newPosition < Max;
            }
            else
            {
                newPosition = analog - 1 <= Min ? Min : (ushort)(analog - 1);
                setUShort(newPosition);
                return newPosition > Min;
            }
        }

        private void setUShort(ushort value)
        {
            mUShortValue = value;
            // Each set bumps the version so fireEvents knows there is something new to send.
            mVersion++;
        }

        private void stop() {
            // Incrementing the token tells any pending tick it has been superseded, even if its
            // timer already fired.
            ++mTimerToken;
            if (mTimer != null) {
                mTimer.Stop();
                mTimer.Dispose();
                mTimer = null;
            }
        }

        /// <summary>
        /// One thread (at a time) will invoke interested events while preserving order.
        /// </summary>
        private void fireEvents()
        {
            // One thread pump at a time is sufficient
            if (System.Threading.Interlocked.CompareExchange(ref mEvent, 1, 0) != 0)
            {
                // Another thread has this pump running
                return;
            }

            try
            {
                // Loop until no further changes are coming in
                while (true)
                {
                    ushort value;

                    lock (mLock)
                    {
                        // Exit, caught up
                        if (mVersion == mDelivered)
                            break;

                        // Mark the snapshot version this pump is delivering
                        mDelivered = mVersion;

                        value = mUShortValue;
                    }

                    try
                    {
                        // The event is raised outside the lock so handlers cannot deadlock on
                        // calls back into this object.
                        onAnalog?.Invoke(value);
                    }
                    catch (Exception e)
                    {
                        onException?.Invoke("SOLNOTECAnalog.fireEvents", e);
                    }
                }
            }
            finally
            {
                // Release to avoid deadlock as soon as possible
                System.Threading.Volatile.Write(ref mEvent, 0);
            }

            // Ensure we don't leave without making this check again (a change might have occurred
            // before releasing our mEvent = 0)
            lock (mLock)
            {
                // Exit, caught up
                if (mVersion == mDelivered)
                    return;
            }

            // Another change has occurred, pump events again
            fireEvents();
        }
        #endregion
    }
}
