/*
 * Checks that loading the plug-in leaves default settings, nine item definitions, its loaded line
 * in the log, and Harmony patches on Terminal, GrabbableObject and PlayerControllerB.
 */
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Xunit;

namespace FrailtyMedical.Tests
{
    public class LoadTests
    {
        public LoadTests() => World.Fresh();

        [Fact]
        public void PluginStartsWithDefaultsDefinitionsPatchesAndItsLoadedLine()
        {
            Assert.Equal(2.5f, MedConfig.Instance.TeammateRange.Value);
            Assert.True(MedConfig.Instance.ReviveOn.Value);
            Assert.Equal(9, MedDefs.All.Count());
            Assert.Contains("[Info:FrailtyMedical] FrailtyMedical 0.10.3 loaded.", ManualLogSource.Lines);
            // Each patched method is reduced to its declaring type, so one patch anywhere in a
            // class satisfies its check.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType).ToList();
            Assert.Contains(typeof(Terminal), patched);
            Assert.Contains(typeof(GrabbableObject), patched);
            Assert.Contains(typeof(PlayerControllerB), patched);
        }
    }
}
