/*
 * Plays the host's part for the NUT driver: dotnet run --project example -- HOST [PORT] [UPS] [SECONDS]
 * starts CPLLCSDKNut, prints its console lines, and on Enter or after SECONDS (30 unless given)
 * prints what each platform publishes and stops.
 */
using System;
using System.Threading.Tasks;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.API;

if (args.Length == 0) { Console.WriteLine("usage: HOST [PORT] [UPS] [SECONDS]"); return 2; }

var nut = new CPLLCSDKNut { onConsole = Console.WriteLine, onException = (text, ex) => Console.WriteLine(text + ": " + ex.Message) };
bool linked = nut.Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 0, args.Length > 2 ? args[2] : "");
Console.WriteLine("linked: " + linked);

int seconds = args.Length > 3 ? int.Parse(args[3]) : 30;
Task.WaitAny(Task.Run(Console.ReadLine), Task.Delay(seconds * 1000));

foreach (var platform in nut.Platforms)
{
    foreach (var property in platform.Value.Properties)
    {
        Console.WriteLine(platform.Key + " " + property.Key + " = " + (property.Value as SOLNOTECProperty<bool>)?.Value);
    }
}
nut.Dispose();
return 0;
