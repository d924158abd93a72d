// The host's part: loads the mod through the loader, generates the plain level, adds two players, three
// valuables and the drawn monsters, runs simulated frames at 60 Hz for the given seconds, pressing the
// given keys at their times, and prints the log.
// Usage: dotnet run --project example -- [seconds] [KEY@second ...]    e.g. -- 20 F8@6
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

var seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 60f;
var presses = args.Skip(1).Select(a => a.Split('@'))
    .Select(p => (key: Enum.Parse<KeyCode>(p[0], true), frame: (int)(float.Parse(p[1], CultureInfo.InvariantCulture) * 60f)))
    .ToList();

GameManager.Boot();
Chainloader.Load(typeof(REPOLib.Plugin).Assembly, typeof(Pince.Plugin).Assembly);
LevelGenerator.Generate();
PlayerAvatar.Spawn("Host", new Vector3(3f, 0f, 3f), true);
PlayerAvatar.Spawn("Guest", new Vector3(40f, 0f, 16f), false);
ValuableObject.Spawn("Manor Vase", new Vector3(20f, 0.2f, 20f), 3f);
ValuableObject.Spawn("Clock", new Vector3(36f, 0.2f, 12f), 2f);
ValuableObject.Spawn("Statue", new Vector3(48f, 0.2f, 30f), 5f);

for (int frame = 0; frame < seconds * 60f; frame++)
{
    foreach (var p in presses.Where(p => p.frame == frame))
        Engine.Press(p.key);
    Engine.Frame();
}
