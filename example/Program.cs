// The start: the host's part for Airport Lights. The game's world and flight scene are built, the mod loader
// creates the plug-in, and the game runs its frames; the status rows of the game's mod menu are printed
// before and after the menu's "Survey Airports Again".
// Usage: dotnet run --project example [hour] [weather]
using System;
using System.Globalization;
using System.Linq;
using AirportLights;
using BepInEx.Bootstrap;

float hour = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 0f;
float weather = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 0f;

World.Build(hour, weather);
Chainloader.LoadPlugin<Plugin>();
World.Run(60f);
PrintRows();
Plugin.ValdarenMenuActions.First(a => a.label == "Survey Airports Again").action();
World.Run(60f);
PrintRows();

static void PrintRows()
{
    Console.WriteLine("Airport Lights status:");
    foreach (var (label, value) in Plugin.ValdarenMenuStatus()) Console.WriteLine($"  {label}: {value}");
}
