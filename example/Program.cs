// Plays the Crestron Home host for the Hydrawise extension: Example <API URL> <API key> [licence key]
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Hydrawise;

// The data directory is a fixed folder under the temp path; CreateDirectory returns it unchanged
// if it already exists, so repeated runs share its contents.
string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hydrawise-example")).FullName;
var creation = new DriverControllerCreationArgs() { DriverDataDirectoryPath = data };
using var driver = new Extension(creation, new DriverImplementationResources());
CPLLCSDKNode node = driver.nd;
// Prints each event the driver raises on its node, with its key and name.
node.onEvent = (key, name) => Console.WriteLine($"event: {key} {name}");
// The driver is initialized before any configuration is applied to it.
driver.onInitialize();

// Missing arguments become empty text rather than absent entries, so all three attributes are
// always applied. For example, a run with only a URL applies an empty API key.
var values = new Dictionary<string, DriverEntityValue?>()
{
    [CPLLCSDKConstants.attributeURL] = new DriverEntityValue(args.Length > 0 ? args[0] : string.Empty),
    [CPLLCSDKConstants.attributeAPIKey] = new DriverEntityValue(args.Length > 1 ? args[1] : string.Empty),
    [CPLLCSDKConstants.attributeLicenseKey] = new DriverEntityValue(args.Length > 2 ? args[2] : string.Empty)
};
ConfigurationItemErrors errors = driver.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "configuration", values);
// A null result is read as meaning there are no errors.
foreach (KeyValuePair<string, string> error in errors ?? new ConfigurationItemErrors())
{
    Console.WriteLine($"configuration error: {error.Key}: {error.Value}");
}

show();
Console.WriteLine("commands: timer <zone> <minutes> | start <zone> | stop <zone> | standby on|off | show | quit");
// Ends at the end of input, when ReadLine returns null, or at a line that is "quit" once trimmed.
for (string line; ((line = Console.ReadLine()) != null) && (line.Trim() != "quit");)
{
    // Runs of spaces are collapsed, so "start   3" gives two words.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Matches on word count and first word. For example, "timer 3 10" sends "10" to
    // "extension.3.timer". A wrong word count or an unknown word gives false, and "show" is taken
    // without sending anything.
    bool taken = (words.Length, words.Length > 0 ? words[0] : string.Empty) switch
    {
        (3, "timer") => node.command($"extension.{words[1]}.timer", words[2]),
        (2, "start") => node.command($"extension.{words[1]}", CPLLCSDKConstants.constantCommandStart),
        (2, "stop") => node.command($"extension.{words[1]}", CPLLCSDKConstants.constantCommandStop),
        (2, "standby") => node.command("extension.standby", words[1]),
        (1, "show") => true,
        _ => false
    };
    if (!taken)
    {
        Console.WriteLine("not taken");
        continue;
    }
    // After each taken command, the driver's update runs before the values are shown.
    driver.onUpdate();
    show();
}

void show()
{
    // Probes zones 1 to 50 and lists only those whose name is not null.
    for (int zone = 1; zone <= 50; zone++)
    {
        string name = node.getValue($"extension.{zone}.name");
        if (name != null)
        {
            Console.WriteLine($"{zone,2} {name,-20} {node.getValue($"extension.{zone}.state"),-10} timer {node.getValue($"extension.{zone}.timer")} min");
        }
    }
    Console.WriteLine($"standby: {node.getValue("extension.standby")}, tile: {node.getValue("extension.tile")}, licence: {node.getValue(CPLLCSDKConstants.attributeLicenseKey)}");
}
