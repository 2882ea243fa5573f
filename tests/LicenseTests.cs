/*
 * Two tests cover the debug switch and the platform version checks. The switch watches two flag
 * files beside the assembly, reports changes through onChanged and writes to the console, which
 * the test captures. The version test sets the stubbed console version answer and checks atLeast
 * and nativePools against a native marker in a temporary data directory.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void Debug_switch_follows_the_light_switch_files_and_a_switch_created_on_stays_on()
    {
        Assembly assembly = typeof(SOLNOTECDebugSwitch).Assembly;
        string folder = Path.GetDirectoryName(assembly.Location);
        // One flag is named after the assembly, the other after the legacy name; either turns the
        // switch on.
        string flag = Path.Combine(folder, $"{assembly.GetName().Name}.{kLanguage._lightSwitchTag}");
        string legacy = Path.Combine(folder, $"{kLanguage._legacyLightSwitch}.{kLanguage._lightSwitchTag}");
        var changes = new BlockingCollection<bool>();
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // The captured writer is synchronized because the switch writes its messages while the
        // test is reading the output.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            using (var debug = new SOLNOTECDebugSwitch(assembly, "Test", false))
            {
                debug.onChanged = changes.Add;
                debug.Start();
                Assert.False(debug.isOn);

                File.WriteAllText(flag, string.Empty);
                // Creating the flag raises onChanged(true) within five seconds and logs the
                // enabled message. Log then prefixes messages with the name given to the
                // constructor.
                Assert.True(changes.TryTake(out bool on, 5000) && on);
                Assert.Contains("Light Switch -> Enabled", output.ToString());
                debug.Log("logged");
                Assert.Contains("Test -> logged", output.ToString());

                File.WriteAllText(legacy, string.Empty);
                File.Delete(flag);
                // While the legacy file exists, deleting the assembly flag changes nothing, so no
                // change may arrive within 2.5 seconds.
                Assert.False(changes.TryTake(out on, 2500));
                File.Delete(legacy);
                Assert.True(changes.TryTake(out on, 5000) && !on);
                Assert.False(debug.isOn);
            }

            // With true as the third argument the switch starts on although neither file exists.
            using (var debug = new SOLNOTECDebugSwitch(assembly, "Test", true))
            {
                debug.Start();
                Assert.True(debug.isOn);
            }
        }
        finally
        {
            // Restores the console and deletes both files even after a failed check, so no
            // leftover flag turns the switch on for a later run.
            Console.SetOut(console);
            File.Delete(flag);
            File.Delete(legacy);
        }
    }

    [Fact]
    public void Platform_version_comes_from_the_ver_answer_and_native_pools_need_the_marker_and_4_14()
    {
        var args = new DriverControllerCreationArgs() { DriverDataDirectoryPath = Directory.CreateTempSubdirectory().FullName };
        File.WriteAllText(Path.Combine(args.DriverDataDirectoryPath, CPLLCSDKConstants.constantNative), string.Empty);

        // The version is read three times at most, and kept once known.
        CrestronConsole.Version = null;
        // An unknown version counts as new enough when unknown is true.
        Assert.True(SOLNOTECHomeVersion.atLeast(4, 14, unknown: true));
        // The marker exists, yet native pools stay off while the version is unknown.
        Assert.False(CPLLCSDKExtension.nativePools(args));

        CrestronConsole.Version = "4.14.2";
        Assert.Equal("4.14.2", SOLNOTECHomeVersion.version());
        Assert.False(SOLNOTECHomeVersion.atLeast(4, 15, unknown: true));
        // 4.14.2 is below 4.15 but meets 4.14, so the marker now turns native pools on.
        Assert.True(CPLLCSDKExtension.nativePools(args));

        File.Delete(Path.Combine(args.DriverDataDirectoryPath, CPLLCSDKConstants.constantNative));
        // Without the marker, 4.14 alone is not enough.
        Assert.False(CPLLCSDKExtension.nativePools(args));
    }
}
