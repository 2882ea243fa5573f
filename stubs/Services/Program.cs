// Starts the service stand-ins on loopback: Services <port> <api key> [zone name ...]
using System;
using System.Threading;
using Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
string key = args.Length > 1 ? args[1] : "KEY";
string[] zones = args.Length > 2 ? args[2..] : new[] { "Front Lawn", "Back Lawn", "Garden" };

using HydrawiseCloud cloud = new HydrawiseCloud(port, key, zones) { onCommand = Console.WriteLine };
using LicenseService license = new LicenseService(41790);
Console.WriteLine($"Hydrawise cloud API stand-in: {cloud.Url} (API key '{key}', zones: {string.Join(", ", zones)})");
Console.WriteLine($"Licence service stand-in (refuses every key): {license.Url}");
Thread.Sleep(Timeout.Infinite);
