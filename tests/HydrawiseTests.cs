using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Stubs;
using Xunit;

public class HydrawiseTests : IDisposable
{
    internal static int freePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private readonly HydrawiseCloud mCloud = new HydrawiseCloud(freePort(), "KEY", new[] { "Front", "Back", "Side" });
    private readonly SOLNOTECHydrawise mHydrawise = new SOLNOTECHydrawise();
    private readonly List<string> mHeard = new List<string>();

    public HydrawiseTests()
    {
        mHydrawise.onAdd = (device) => heard("add", device);
        mHydrawise.onUpdate = (device) => heard("update", device);
        mHydrawise.onStatus = () => { lock (mHeard) { mHeard.Add("status"); } };
    }

    public void Dispose()
    {
        mHydrawise.Dispose();
        mCloud.Dispose();
    }

    /// <summary>
    /// Records only the callback kind and the device number, so the checks compare plain strings.
    /// </summary>
    private void heard(string what, SOLNOTECBaseDevice device)
    {
        lock (mHeard) { mHeard.Add($"{what} {device.Number}"); }
    }

    private List<string> take()
    {
        lock (mHeard) { var heard = mHeard.ToList(); mHeard.Clear(); return heard; }
    }

    /// <summary>
    /// Looks the zone up by its Relay value rather than by list index, because tests remove zones
    /// and shift the indexes. Single throws if no zone, or more than one, has that relay.
    /// </summary>
    private HydrawiseCloud.Zone cloudZone(int relay) => mCloud.Zones.Single(z => z.Relay == relay);

    /// <summary>
    /// An empty controller name makes Link take the account's controller. take() then drops the
    /// events of linking.
    /// </summary>
    private void link()
    {
        Assert.True(mHydrawise.Link("KEY", "", mCloud.Url));
        take();
    }

    [Fact]
    public void Link_finds_the_controller_and_its_zones_and_fails_on_a_wrong_or_empty_key_or_a_missing_controller()
    {
        link();
        Assert.True(mHydrawise.isLinked);
        Assert.Equal(HydrawiseCloud.ControllerId, mHydrawise.ControllerId);
        Assert.Equal(HydrawiseCloud.ControllerName, mHydrawise.Name);
        // Zone numbers follow service order from 1, each with its own relay id.
        Assert.Equal(new[] { "1 Front 5001", "2 Back 5002", "3 Side 5003" },
                     mHydrawise.Zones.Values.OrderBy(z => z.Number).Select(z => $"{z.Number} {z.Name} {z.RelayId}"));

        int invalidLogins = 0, notFound = 0;
        mHydrawise.onInvalidLogin = () => invalidLogins++;
        mHydrawise.onDeviceNotFound = () => notFound++;
        Assert.False(mHydrawise.Link("WRONG", "", mCloud.Url));
        Assert.False(mHydrawise.Link(" ", "", mCloud.Url));
        // A wrong key and a key of only a space each cause one invalid-login callback. A failed
        // Link leaves the client unlinked.
        Assert.Equal(2, invalidLogins);
        Assert.False(mHydrawise.isLinked);

        Assert.False(mHydrawise.Link("KEY", "Garage", mCloud.Url));
        // An unknown controller name gives one not-found callback. The real name then links again.
        Assert.Equal(1, notFound);
        Assert.True(mHydrawise.Link("KEY", HydrawiseCloud.ControllerName, mCloud.Url));
    }

    [Fact]
    public void A_status_read_picks_up_changes_on_the_service_and_an_outage_and_its_end()
    {
        link();
        cloudZone(1).Name = "Front Lawn";
        cloudZone(3).RunUntil = DateTime.UtcNow.AddMinutes(5);
        mCloud.add("Garden");
        lock (mCloud.Zones) { mCloud.Zones.Remove(cloudZone(2)); }

        // One read applies all four changes at once. Zone 1 is renamed; zone 2 is kept but
        // disabled rather than dropped; zone 3 is on because its RunUntil is in the future; and
        // Garden is added as zone 4.
        Assert.True(mHydrawise.readStatus());
        Dictionary<int, HydrawiseZone> zones = mHydrawise.Zones;
        Assert.Equal("Front Lawn", zones[1].Name);
        Assert.False(zones[2].Enabled);
        Assert.True(zones[3].isOn);
        Assert.Equal("Garden", zones[4].Name);
        // The events are sorted before comparing because only their set is checked: one add for
        // the new zone and one update for each zone already known.
        Assert.Equal(new[] { "add 4", "update 1", "update 2", "update 3" }, take().OrderBy(s => s));

        foreach (HydrawiseCloud.Zone zone in mCloud.Zones) { zone.SuspendedUntil = DateTime.UtcNow.AddDays(1); }
        Assert.True(mHydrawise.readStatus());
        // A suspension on the service's zones makes the controller count as suspended, and the
        // read reports a status event.
        Assert.True(mHydrawise.isSuspended);
        Assert.Contains("status", take());

        mCloud.Dispose();
        Assert.False(mHydrawise.readStatus());
        Assert.False(mHydrawise.isOnline);
        Assert.All(mHydrawise.Zones.Values, (zone) => Assert.False(zone.isAvailable));

        using (var back = new HydrawiseCloud(new Uri(mCloud.Url).Port, "KEY", new[] { "Front", "Back", "Side" }))
        {
            take();
            Assert.True(mHydrawise.readStatus());
            Assert.True(mHydrawise.isOnline);
            Assert.Equal(new[] { "status", "update 1", "update 2", "update 3", "update 4" }, take().OrderBy(s => s));
        }
    }

    [Fact]
    public void Zone_and_controller_commands_act_on_the_service_and_are_reported()
    {
        link();
        mHydrawise.startZone(2, 120);
        // The second argument is in seconds: 120 puts RunUntil between 100 and 120 seconds ahead
        // once request time is allowed for.
        Assert.InRange((cloudZone(2).RunUntil - DateTime.UtcNow).TotalSeconds, 100, 120);
        Assert.True(mHydrawise.Zones[2].isOn);
        mHydrawise.stopZone(2);
        Assert.True(cloudZone(2).RunUntil < DateTime.UtcNow);
        Assert.False(mHydrawise.Zones[2].isOn);
        // Each single-zone start or stop raises exactly one update for that zone.
        Assert.Equal(new[] { "update 2", "update 2" }, take());

        mHydrawise.startZone(1, 60);
        mHydrawise.startAll(60);
        Assert.All(mCloud.Zones, (zone) => Assert.True(zone.RunUntil > DateTime.UtcNow));
        mHydrawise.stopAll();
        Assert.All(mCloud.Zones, (zone) => Assert.True(zone.RunUntil < DateTime.UtcNow));
        Assert.False(mHydrawise.Zones[1].isOn);
        // Both events are for zone 1. startAll and stopAll act on every zone on the service, yet
        // raise no update for zones 2 and 3.
        Assert.Equal(new[] { "update 1", "update 1" }, take());

        mHydrawise.suspendDays = 2;
        mHydrawise.setSuspended(true);
        // suspendDays sets the suspension length: 2 gives a SuspendedUntil about two days ahead on
        // every zone.
        Assert.All(mCloud.Zones, (zone) => Assert.InRange((zone.SuspendedUntil - DateTime.UtcNow).TotalDays, 1.9, 2.1));
        Assert.True(mHydrawise.isSuspended);
        mHydrawise.setSuspended(false);
        Assert.All(mCloud.Zones, (zone) => Assert.True(zone.SuspendedUntil < DateTime.UtcNow));
        Assert.False(mHydrawise.isSuspended);
        // Controller-wide suspend and resume are reported as status events, not as per-zone
        // updates.
        Assert.Equal(new[] { "status", "status" }, take());

        mHydrawise.suspendZone(3, true);
        Assert.True(cloudZone(3).SuspendedUntil > DateTime.UtcNow && mHydrawise.Zones[3].isSuspended);
        mHydrawise.suspendZone(3, false);
        Assert.True(cloudZone(3).SuspendedUntil < DateTime.UtcNow);
        Assert.False(mHydrawise.Zones[3].isSuspended);
        // Per-zone suspend and resume each raise one update for that zone.
        Assert.Equal(new[] { "update 3", "update 3" }, take());

        string error = null;
        mHydrawise.onError = (message) => error = message;
        lock (mCloud.Zones) { mCloud.Zones.Remove(cloudZone(1)); }
        mHydrawise.startZone(1, 60);
        // After the zone is removed on the service, starting it gets the service's error text
        // through onError, and the zone stays off locally.
        Assert.Contains("Invalid relay_id", error);
        Assert.False(mHydrawise.Zones[1].isOn);
    }
}

/// <summary>
/// Checks the fallback timer that marks a started zone off when no status read ends the run. With a
/// one-second run it fires about 31 seconds after the start.
/// </summary>
public class HydrawiseZoneTimerTests
{
    [Fact]
    public void A_zone_started_for_N_seconds_is_marked_off_N_plus_30_seconds_later_when_no_read_did_it()
    {
        using (var cloud = new HydrawiseCloud(HydrawiseTests.freePort(), "KEY", new[] { "Front" }))
        using (var hydrawise = new SOLNOTECHydrawise())
        using (var off = new ManualResetEventSlim())
        {
            Assert.True(hydrawise.Link("KEY", "", cloud.Url));
            // Only an update that reports the zone off sets the event; the update from the start
            // itself is ignored.
            hydrawise.onUpdate = (device) => { if (!((HydrawiseZone)device).isOn) { off.Set(); } };
            DateTime started = DateTime.UtcNow;
            hydrawise.startZone(1, 1);
            // With the service gone, no status read can end the run.
            cloud.Dispose();

            Assert.True(off.Wait(TimeSpan.FromSeconds(40)));
            // For N = 1 the zone is marked off near 31 seconds, inside the 30.5 to 35 second
            // window.
            Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 30.5, 35);
        }
    }
}
