using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Hydrawise;
using SOLNOTEC.Support;
using Stubs;
using Xunit;

/// <summary>
/// Each test plays the host: it creates the extension and applies its configuration, reads the
/// values the host shows, sends the host's commands and hears its events.
/// </summary>
public class ExtensionTests : IDisposable
{
    /// <summary>
    /// Zone order here fixes the slot numbers the tests expect: Front is extension.1, Back
    /// extension.2 and Side extension.3.
    /// </summary>
    private readonly HydrawiseCloud mCloud = new HydrawiseCloud(HydrawiseTests.freePort(), "KEY", new[] { "Front", "Back", "Side" });
    /// <summary>
    /// The marker test builds its file path from this directory, so it must be the one the
    /// extension was created with.
    /// </summary>
    private readonly DriverControllerCreationArgs mArgs = new DriverControllerCreationArgs() { DriverDataDirectoryPath = Directory.CreateTempSubdirectory().FullName };
    private readonly Extension mExtension;
    private readonly List<string> mHeard = new List<string>();

    public ExtensionTests()
    {
        mExtension = new Extension(mArgs, new DriverImplementationResources());
        // Events are stored as "key name" strings so tests can compare them whole. The lock is the
        // same one heard() takes, because status reads finish asynchronously (see the SpinWait
        // calls) and events may be added while a test drains the list.
        mExtension.nd.onEvent = (key, name) => { lock (mHeard) { mHeard.Add($"{key} {name}"); } };
    }

    public void Dispose()
    {
        mExtension.Dispose();
        mCloud.Dispose();
    }

    /// <summary>
    /// All four attributes are sent on every call, so a test that changes only nativePools still
    /// re-sends the URL and key. A null result means the configuration was accepted; otherwise the
    /// result maps each failing attribute to its error, as the first test checks.
    /// </summary>
    private ConfigurationItemErrors apply(string url, string key, string licenseKey = "", string nativePools = "false")
    {
        var values = new Dictionary<string, DriverEntityValue?>()
        {
            [CPLLCSDKConstants.attributeURL] = new DriverEntityValue(url),
            [CPLLCSDKConstants.attributeAPIKey] = new DriverEntityValue(key),
            [CPLLCSDKConstants.attributeLicenseKey] = new DriverEntityValue(licenseKey),
            [CPLLCSDKConstants.attributeNativePools] = new DriverEntityValue(nativePools)
        };
        return mExtension.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "configuration", values);
    }

    /// <summary>
    /// Returns null for a key the host was never given, which the tests use to mean "not shown".
    /// </summary>
    private string shown(string key) => mExtension.nd.getValue(key);

    private string[] names() => Enumerable.Range(1, 4).Select(i => shown($"extension.{i}.name")).ToArray();

    private List<string> heard()
    {
        // Copying and clearing under one lock means each call returns only the events since the
        // previous call, with none lost in between.
        lock (mHeard) { var heard = mHeard.ToList(); mHeard.Clear(); return heard; }
    }

    [Fact]
    public void Configuration_links_the_account_and_shows_its_zones_or_returns_the_attribute_errors()
    {
        // An empty URL yields exactly one error, keyed on the URL attribute, and the API key is
        // not reported even though it was sent.
        Assert.Equal(CPLLCSDKConstants.attributeURL, Assert.Single(apply(string.Empty, "KEY")).Key);
        Assert.All(names(), Assert.Null);

        Assert.Equal(CPLLCSDKConstants.propertyErrorInvalidToken, apply(mCloud.Url, "WRONG")[CPLLCSDKConstants.attributeAPIKey]);
        Assert.All(names(), Assert.Null);

        // With the right key, the zones appear in service order with slot 4 empty, zone 1 shows
        // stopped, and standby is off because nothing is suspended.
        Assert.Null(apply(mCloud.Url, "KEY"));
        Assert.Equal(new[] { "Front", "Back", "Side", null }, names());
        Assert.Equal(CPLLCSDKConstants.constantStateSetStop, shown("extension.1.state"));
        Assert.Equal("off", shown("extension.standby"));
        Assert.Contains($"{CPLLCSDKConstants.constantHydrawise} {kLanguage._definitionChanged}", heard());
    }

    [Fact]
    public void The_host_starts_a_zone_for_its_timer_and_stops_it()
    {
        Assert.Null(apply(mCloud.Url, "KEY"));
        // Drops the events raised by linking, so the exact-match checks below see only each
        // command's own event.
        heard();
        // Zone 2 is given a timer of "1". The 50 to 60 second window checked below shows that this
        // value is read as one minute.
        Assert.True(mExtension.nd.command("extension.2.timer", "1"));
        Assert.True(mExtension.nd.command("extension.2", CPLLCSDKConstants.constantCommandStart));

        // mCloud.Zones is zero-based, so index 1 is the zone the host calls extension.2.
        Assert.InRange((mCloud.Zones[1].RunUntil - DateTime.UtcNow).TotalSeconds, 50, 60);
        Assert.Equal(CPLLCSDKConstants.constantStateSetStart, shown("extension.2.state"));
        // While zone 2 runs, the tile shows the start value. After the stop with no zone running,
        // it falls back to constantNoneOn.
        Assert.Equal(CPLLCSDKConstants.constantTileStart, shown("extension.tile"));
        Assert.Equal(new[] { $"extension.2 {CPLLCSDKConstants.constantEventStart}" }, heard());

        Assert.True(mExtension.nd.command("extension.2", CPLLCSDKConstants.constantCommandStop));
        Assert.True(mCloud.Zones[1].RunUntil < DateTime.UtcNow);
        Assert.Equal(CPLLCSDKConstants.constantStateSetStop, shown("extension.2.state"));
        Assert.Equal(CPLLCSDKConstants.constantNoneOn, shown("extension.tile"));
        Assert.Equal(new[] { $"extension.2 {CPLLCSDKConstants.constantEventStop}" }, heard());
    }

    [Fact]
    public void Standby_suspends_and_resumes_the_controller()
    {
        Assert.Null(apply(mCloud.Url, "KEY"));
        // A suspension made elsewhere shows after the status read that follows a zone command.
        lock (mCloud.Zones) { mCloud.Zones.ForEach((zone) => zone.SuspendedUntil = DateTime.UtcNow.AddDays(1)); }
        // Zone 1 is already stopped, so this command changes nothing by itself. It only triggers
        // the status read that brings in the suspension, and the read is waited for with up to 30
        // seconds of spinning.
        mExtension.nd.command("extension.1", CPLLCSDKConstants.constantCommandStop);
        Assert.True(SpinWait.SpinUntil(() => shown("extension.standby") == "on", 30000));

        mExtension.nd.command("extension.standby", "on");
        // Standby on pushes every zone's suspension more than 300 days ahead, well past the one
        // day set above.
        Assert.All(mCloud.Zones, (zone) => Assert.True(zone.SuspendedUntil > DateTime.UtcNow.AddDays(300)));
        Assert.Equal("on", shown("extension.standby"));

        mExtension.nd.command("extension.standby", "off");
        // Standby off moves every suspension into the past on the service.
        Assert.All(mCloud.Zones, (zone) => Assert.True(zone.SuspendedUntil < DateTime.UtcNow));
        Assert.Equal("off", shown("extension.standby"));
    }

    [Fact]
    public void Zones_renamed_added_or_removed_on_the_service_reach_the_list_after_a_status_read()
    {
        Assert.Null(apply(mCloud.Url, "KEY"));
        mCloud.Zones[0].Name = "Front Lawn";
        mCloud.add("Garden");
        lock (mCloud.Zones) { mCloud.Zones.RemoveAt(1); }
        heard();

        // A command is followed by a status read.
        mExtension.nd.command("extension.standby", "off");
        // Waits for both effects of one read: the added zone filling slot 4 and the removed zone
        // emptying slot 2.
        Assert.True(SpinWait.SpinUntil(() => names()[3] != null && names()[1] == null, 30000));
        // Slots keep their numbers. Side stays at 3 and Garden takes 4, instead of the list
        // closing up around the removed Back zone.
        Assert.Equal(new[] { "Front Lawn", null, "Side", "Garden" }, names());
        Assert.Contains($"{CPLLCSDKConstants.constantHydrawise} {kLanguage._definitionChanged}", heard());
    }

    [Fact]
    public void A_licence_key_is_checked_with_the_licence_service_which_refuses_it()
    {
        using (var service = new LicenseService(LicenseKey.cServicePort))
        {
            // The licence refusal does not fail the configuration. It shows only as isLicensed
            // false and the licence-expired text on the licence attribute.
            Assert.Null(apply(mCloud.Url, "KEY", "ABCD-1234"));
            Assert.Equal(new[] { "ABCD-1234" }, service.Keys);
            Assert.False(mExtension.isLicensed);
            Assert.Equal(kLanguage._licenseExpired, shown(CPLLCSDKConstants.attributeLicenseKey));
        }
    }

    [Fact]
    public void The_native_pools_attribute_writes_and_deletes_the_marker()
    {
        string marker = Path.Combine(mArgs.DriverDataDirectoryPath, CPLLCSDKConstants.constantNative);
        Assert.Null(apply(mCloud.Url, "KEY", nativePools: "true"));
        // "true" writes the marker file with the description text, and "false" deletes it again.
        Assert.Equal(CPLLCSDKConstants.fileDescriptionNative, File.ReadAllText(marker));
        Assert.Null(apply(mCloud.Url, "KEY", nativePools: "false"));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void The_interlock_list_keeps_one_known_entry_current()
    {
        // A list device with two known buttons, used as the interlock's entries.
        var device = new SOLNOTECListButtonsDevice() { Name = "Modes" };
        device.Buttons.AddRange(new[] { "Auto", "Off" });
        using (var list = new CPLLCSDKDeviceListInterlock(mExtension, device, "modes"))
        {
            list.setMode("Off");
            Assert.Equal("Off", list.Current);
            Assert.Equal("Off", shown("modes.current"));
            // A mode that is not one of the buttons clears Current to empty rather than keeping
            // the last known entry.
            list.setMode("Party");
            Assert.Equal(string.Empty, list.Current);
        }
    }

    [Fact]
    public void The_hosts_initialize_and_update_calls_show_the_whole_list_again()
    {
        Assert.Null(apply(mCloud.Url, "KEY"));
        // The empty key is used here to clear what the host shows, so the checks below can pass
        // only if onUpdate shows the list and standby again.
        mExtension.nd.remove(string.Empty);
        mExtension.onUpdate();
        Assert.Equal(new[] { "Front", "Back", "Side", null }, names());
        Assert.Equal("off", shown("extension.standby"));

        mExtension.nd.remove(string.Empty);
        // onInitialize also shows the title and each zone's state, checked here on the third zone.
        mExtension.onInitialize();
        Assert.Equal(CPLLCSDKConstants.constantHydrawise, shown("extension.title"));
        Assert.Equal(CPLLCSDKConstants.constantStateSetStop, shown("extension.3.state"));
    }
}
