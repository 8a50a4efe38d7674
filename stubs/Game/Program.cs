// The runner: does the host's part. It sets up a game folder, loads the mod as MelonLoader would,
// prints the hardware shops' listings, loads a save and runs the game's frames with the keys of a
// script, printing what the screen shows at the times asked for; at the end it leaves the world
// and writes what the player heard to a WAV file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using StandIn;
using UnityEngine;

const string Usage = "options: --game DIR  --seconds N  --speed X  --keys \"1:P 2:E 5-6.5:Mouse1\"  --show \"t1,t2\"  --save-at T  --wav FILE";
string game = "game", keys = "", wav = null;
double seconds = 10, speed = 1, saveAt = -1;
var show = new List<double>();
try
{
    for (int i = 0; i < args.Length; i++)
        switch (args[i])
        {
            case "--game": game = args[++i]; break;
            case "--seconds": seconds = Num(args[++i]); break;
            case "--speed": speed = Num(args[++i]); break;
            case "--keys": keys = args[++i]; break;
            case "--show": show.AddRange(args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Num)); break;
            case "--save-at": saveAt = Num(args[++i]); break;
            case "--wav": wav = args[++i]; break;
            default: throw new FormatException("unknown option " + args[i]);
        }
}
catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
{
    Console.Error.WriteLine(e.Message + "\n" + Usage);
    return 2;
}
Script script;
try { script = new Script(keys); }
catch (FormatException e) { Console.Error.WriteLine("--keys: " + e.Message); return 2; }

Loader.LoadMod(Path.Combine(AppContext.BaseDirectory, "PlayerPiano.dll"), game);
foreach (var shop in ShopInterface.AllShops)
    foreach (var l in shop.Listings) Console.WriteLine($"{shop.ShopName}: {l.Name}  ${l.Price:N0}");

World.Load(Path.Combine(game, "Saves", "SaveGame_1"));
Frames.Run(seconds, speed, script.At, t =>
{
    bool Now(double at) => at >= t - 1e-9 && at < t + Frames.Step - 1e-9;
    if (Now(saveAt)) { World.Save(); Console.WriteLine($"--- {t:0.00} s: the game saved ---"); }
    if (!show.Any(Now)) return;
    Console.WriteLine($"--- {t:0.00} s ---");
    foreach (var text in Labels.Texts()) Console.WriteLine("  " + text);
    // The model's keys rest at height 0 on their key beds; a pressed key sits below it.
    var down = UnityEngine.Object.FindObjectsOfType<Transform>().Where(k => k.name.StartsWith("Key_") && k.localPosition.y < 0f)
        .Select(k => k.name).OrderBy(n => int.Parse(n[4..]));
    Console.WriteLine("  keys down: " + string.Join(" ", down));
});
World.Quit();
Frames.Next(new FrameInput());
if (wav != null)
{
    Listener.WriteWav(wav);
    Console.WriteLine($"wrote {wav} ({Listener.End:0.0} s)");
}
return 0;

static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);
