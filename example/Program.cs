// The example host: builds the game's world through the stand-ins, loads the plug-in the way BepInEx does, makes the
// game's start-up calls, then reads lines. A plain line is typed into the terminal; a line starting with '/' drives the
// local player: /hold <item>, /use (click), /press, /release, /wait <seconds>, /damage <n>, /turn <degrees>,
// /condition <Type> <seconds> (the Frailty mod's part: an injury), /status.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Frailty.Manager;
using FrailtyMedical;
using UnityEngine;

// Builds the game world, loads the plug-in, makes the game's start-up calls in order, then turns
// each input line into a terminal submission or a player action until input ends. The plug-in is
// loaded before Terminal's Awake and BeginUsingTerminal are called, so its patches on those run
// and the store page is registered and priced before the first line. Most player actions end with
// one engine step, so their effect shows before the next line is read.
GameWorld.Build(credits: 1000);
Chainloader.LoadPlugin(typeof(Plugin), Path.Combine(AppContext.BaseDirectory, "FrailtyMedical.dll"));
GameNetworkManager.Instance.Start();
StartOfRound.Instance.Awake();
StartOfRound.Instance.Start();
GameWorld.Terminal.Awake();
GameWorld.Terminal.BeginUsingTerminal();

// Every slash line acts on this first player.
var me = GameWorld.Players[0];
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    if (line[0] != '/') { Console.WriteLine(GameWorld.Terminal.Submit(line)); continue; }
    // Splitting into at most two parts keeps the spaces in the argument, so "/hold Medical Kit"
    // gives "hold" and "Medical Kit".
    string[] w = line.Substring(1).Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    string arg = w.Length > 1 ? w[1] : "";
    switch (w[0])
    {
        case "hold":
            Item item = StartOfRound.Instance.allItemsList.itemsList.Find(i => string.Equals(i.itemName, arg, StringComparison.OrdinalIgnoreCase));
            if (item == null) { Console.WriteLine("No item called " + arg); break; }
            // FindIndex gives the first empty slot, or -1 when every slot is taken.
            GameWorld.Give(me, GameWorld.Spawn(item), me.ItemSlots.ToList().FindIndex(s => s == null));
            EngineLoop.Step();
            break;
        // Press, one step, then release, so the press lasts exactly one engine step.
        case "use": GameWorld.PressUse(me); EngineLoop.Step(); GameWorld.ReleaseUse(me); break;
        case "press": GameWorld.PressUse(me); break;
        case "release": GameWorld.ReleaseUse(me); break;
        // InvariantCulture makes "2.5" parse the same under any locale.
        case "wait": EngineLoop.Run(float.Parse(arg, CultureInfo.InvariantCulture)); break;
        case "damage": me.DamagePlayer(int.Parse(arg)); EngineLoop.Step(); break;
        case "turn": me.transform.rotation = Quaternion.Euler(0f, float.Parse(arg, CultureInfo.InvariantCulture), 0f); EngineLoop.Step(); break;
        case "condition":
            string[] c = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // TryParse also accepts numbers, so "/condition 99 30" parses; IsDefined then rejects
            // a value that no ConditionType member has.
            if (c.Length != 2 || !Enum.TryParse(c[0], out ConditionType type) || !Enum.IsDefined(typeof(ConditionType), type))
            { Console.WriteLine("Usage: /condition <ConditionType> <seconds>, e.g. /condition BleedingWound 30"); break; }
            ConditionManager.For(me).AddCondition(type, float.Parse(c[1], CultureInfo.InvariantCulture));
            EngineLoop.Step();
            break;
        case "status":
            var held = me.currentlyHeldObjectServer;
            var scan = held != null ? held.GetComponentInChildren<ScanNodeProperties>(true) : null;
            Console.WriteLine($"Health {me.health}{(me.isPlayerDead ? " (dead)" : "")}, credits {GameWorld.Terminal.groupCredits}");
            // A scan node's header text is shown before the item's name, and the search includes
            // inactive children.
            Console.WriteLine("Holding: " + (held == null ? "nothing" : scan != null ? scan.headerText : held.itemProperties.itemName));
            // CeilToInt rounds up, so 0.2 seconds left shows as 1s.
            Console.WriteLine("Buffs: " + string.Join(", ", Buffs.All.Select(b => $"{b.kind} {Mathf.CeilToInt(b.Left)}s")));
            Console.WriteLine("Conditions: " + string.Join(", ", ConditionManager.For(me).conditions.Select(c => $"{c.Type} {Mathf.CeilToInt(c.TimeLeft)}s")));
            break;
        default: Console.WriteLine("Unknown host line: " + line); break;
    }
}
