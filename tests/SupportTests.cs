/*
 * Tests for the analog helper's stepping, ramping and percent conversions, and for the polling
 * timer's back-off. Both helpers fire callbacks from timers, so the tests spin or block with
 * timeouts rather than expecting results at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

public class AnalogTests
{
    [Fact]
    public void Held_raise_and_lower_step_in_order_release_stops_and_ramp_reaches_its_target()
    {
        var values = new List<ushort>();
        // Steps begin 50 ms after a press and then repeat every 20 ms, up to a Max of 10.
        using (var analog = new SOLNOTECAnalog { Max = 10, startTimer = 50, incrementTimer = 20 })
        {
            analog.onAnalog += (v) => { lock (values) { values.Add(v); } };

            analog.Raise(true);
            Assert.True(SpinWait.SpinUntil(() => analog.uShortValue == 10, 3000));
            analog.Raise(false);
            // Holding raise from 0 emits 1 to 10 one step at a time, in order, and stops at Max.
            lock (values) { Assert.Equal(Enumerable.Range(1, 10).Select(i => (ushort)i), values); }

            analog.Lower(true);
            Thread.Sleep(100);
            analog.Lower(false);
            ushort released = analog.uShortValue;
            Thread.Sleep(200);
            // Holding lower for about 100 ms leaves a value between 1 and 9. The value does not
            // move after release.
            Assert.InRange(released, (ushort)1, (ushort)9);
            Assert.Equal(released, analog.uShortValue);

            analog.Ramp(20);
            // Ramp is not held to Max: it reaches 20 while Max is 10, and its last callback
            // reports 20.
            Assert.True(SpinWait.SpinUntil(() => analog.uShortValue == 20, 4000));
            Thread.Sleep(50);
            lock (values) { Assert.Equal((ushort)20, values.Last()); }

            // A tick of the old ramp that waits on the lock while a new ramp starts must not
            // cancel the new one.
            analog.updateAnalog(500);
            // The private lock is taken by reflection so the test can stall the ramp's ticks at a
            // known moment.
            object sync = typeof(SOLNOTECAnalog).GetField("mLock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(analog);
            analog.Ramp(1000);
            lock (sync)
            {
                // The ramp to 1000 is stalled on the lock for 250 ms. Ramp(200) then starts while
                // a tick of the old ramp is still waiting, and the value must still end at 200.
                Thread.Sleep(250);
                analog.Ramp(200);
            }
            Assert.True(SpinWait.SpinUntil(() => analog.uShortValue == 200, 4000));
        }

        Assert.Equal(SOLNOTECAnalog.Crestron100Percent, SOLNOTECAnalog.ToCrestron(100));
        // 50 percent maps to 32900, and 32900 maps back to 50.
        Assert.Equal((ushort)32900, SOLNOTECAnalog.ToCrestron(50));
        Assert.Equal((ushort)50, SOLNOTECAnalog.FromCrestron(32900));
        Assert.Equal((ushort)100, SOLNOTECAnalog.FromCrestron(SOLNOTECAnalog.Crestron100Percent));
        // 5 on a 0 to 10 scale maps to 50 on a 0 to 100 scale.
        Assert.Equal((short)50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
    }
}

public class PollingTests
{
    [Fact]
    public void Ticks_every_interval_a_failure_stretches_the_wait_and_a_success_resets_it()
    {
        var ticks = new BlockingCollection<DateTime>();
        int count = 0;
        using (var polling = new SOLNOTECPolling())
        {
            polling.onTimedout = () =>
            {
                ticks.Add(DateTime.UtcNow);
                // Only the second tick reports a failure; all the others report success.
                if (++count == 2) { polling.Failed(); } else { polling.Succeeded(); }
            };
            DateTime last = DateTime.UtcNow;
            polling.Start(1);

            var gaps = new List<double>();
            for (int i = 0; i < 4; i++)
            {
                Assert.True(ticks.TryTake(out DateTime tick, 5000));
                gaps.Add((tick - last).TotalSeconds);
                last = tick;
            }

            // Start(1) ticks about once a second. After the success on the third tick, the gap
            // returns to that one second.
            Assert.All(new[] { gaps[0], gaps[1], gaps[3] }, (gap) => Assert.InRange(gap, 0.9, 1.6));
            // The failure on the second tick stretches the wait before the third tick to about two
            // seconds.
            Assert.InRange(gaps[2], 1.9, 2.6);
        }
    }
}
