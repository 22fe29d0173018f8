/*
 * Plugin entry point: Awake keeps the instance and logger for other classes, builds the in-memory
 * settings, prepares definitions, applies every Harmony patch in this assembly and then the
 * optional patches for other mods. An exception at any step is logged and the remaining steps are
 * skipped.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using BepInEx.Configuration;

namespace FrailtyMedical
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("Chaos.Frailty", "1.2.0")]
    [BepInDependency("com.sigurd.csync", "5.0.0")]
    [BepInDependency("Miles.Drinkable", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("me.eladnlg.customhud", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TerminalFormatter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.potatoepet.AdvancedCompany", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MrovLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Zaggy1024.OpenBodyCams", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Miles.TZPPlus", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "Miles.FrailtyMedical";
        public const string NAME = "FrailtyMedical";
        public const string VERSION = "0.10.3";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private void Awake()
        {
            // Set first so every later step, and the catch, can log.
            Instance = this;
            Log = Logger;
            try
            {
                // A scratch file in the cache, removed first and never saved to, so the
                // settings are only ever held in memory.
                string scratch = System.IO.Path.Combine(Paths.CachePath, GUID + ".defaults.cfg");
                // A failed delete is ignored so loading goes on.
                try { if (System.IO.File.Exists(scratch)) System.IO.File.Delete(scratch); } catch {}
                new MedConfig(new ConfigFile(scratch, saveOnInit: false) { SaveOnConfigSet = false });
                MedDefs.Init();
                Harmony harmony = new Harmony(GUID);
                // The same Harmony instance is handed to the optional patches that follow.
                harmony.PatchAll(typeof(Plugin).Assembly);
                StoreSections.TryPatchTerminalFormatter(harmony);
                StoreSections.TryHookAdvancedCompany();
                ToolPatches.PatchAdvancedCompany(harmony);
                BodyCamCompat.TryPatch(harmony);
                BarColors.TryPatch(harmony);
                Log.LogInfo(NAME + " " + VERSION + " loaded.");
            }
            catch (Exception ex) { Log.LogError(NAME + " failed to load: " + ex); }
        }
    }
}
