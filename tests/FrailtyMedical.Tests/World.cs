using System;
using System.IO;
using BepInEx.Bootstrap;
using Frailty.Manager;
using FrailtyMedical;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// Harmony patches and the plug-in's statics are global: one world, tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrailtyMedical.Tests
{
    // The world every test shares: built once the way the example host builds it (the game's scene, the optional mods'
    // stand-ins, then the plug-in through the mod loader and the game's start-up calls).
    public static class World
    {
        public static readonly string PluginFolder = Path.Combine(Path.GetTempPath(), "frailtymedical-tests-" + Environment.ProcessId);
        private static bool started;

        public static void Ensure()
        {
            if (started) return;
            started = true;
            Directory.CreateDirectory(PluginFolder);
            // The plug-in lists its folder once, when the items are made at start: the tests' art and sounds must be there first.
            ItemsTests.WriteArt(PluginFolder);
            AnimTests.WriteSounds(PluginFolder);
            // Models for the kit's pen and dressing props (no art ships), so a kit use shows them.
            foreach (string prop in new[] { "ETGc", "Dressing" })
                File.WriteAllText(Path.Combine(PluginFolder, prop + ".obj"), "v 0 0 0\nv 0 0.1 0\nv 0.02 0 0\nf 1 2 3\n");
            GameWorld.Build(credits: 1000);
            OptionalMods.LoadAll(PluginFolder);
            Chainloader.LoadPlugin(typeof(Plugin), Path.Combine(PluginFolder, "FrailtyMedical.dll"));
            GameNetworkManager.Instance.Start();
            StartOfRound.Instance.Awake();
            StartOfRound.Instance.Start();
            GameWorld.Terminal.Awake();
            GameWorld.Terminal.BeginUsingTerminal();
        }

        // Back to a plain state between tests: host acting, every player alive at full health with empty hands and no
        // conditions, no buffs, a few frames run.
        public static void Fresh()
        {
            Ensure();
            NetworkManager.SetSingleton(GameWorld.Host);
            // Items held or left lying by earlier tests go (bodies go with the revive below).
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                if (!(g is RagdollGrabbableObject)) UnityEngine.Object.Destroy(g.gameObject);
            foreach (var p in GameWorld.Players)
            {
                for (int i = 0; i < p.ItemSlots.Length; i++) p.ItemSlots[i] = null;
                p.currentlyHeldObjectServer = null;
                ConditionManager.For(p).conditions.Clear();
            }
            StartOfRound.Instance.ReviveDeadPlayers();
            Buffs.Clear();
            EngineLoop.Run(0.1f);
        }

        public static GrabbableObject Hold(string itemName, int player = 0)
        {
            var p = GameWorld.Players[player];
            var item = GameWorld.Spawn(GameWorld.Item(itemName));
            GameWorld.Give(p, item, Array.FindIndex(p.ItemSlots, s => s == null));
            EngineLoop.Step();
            return item;
        }

        // Player1 presses the use button on the item, turned from Player2 so a pen is for themselves; gives the use's time.
        public static float Press(GrabbableObject item)
        {
            var p = GameWorld.Players[0];
            p.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            try { GameWorld.PressUse(p); }
            finally { p.transform.rotation = Quaternion.identity; }
            return MedDefs.UseTime(MedDefs.Find(item.itemProperties), false);
        }

        // Player1 holds a new item and uses it once to the end.
        public static GrabbableObject Use(string itemName)
        {
            var item = Hold(itemName);
            EngineLoop.Run(Press(item) + 0.1f);
            GameWorld.ReleaseUse(GameWorld.Players[0]);
            return item;
        }
    }
}
