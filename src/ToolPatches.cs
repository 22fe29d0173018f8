using BepInEx;
using HarmonyLib;

namespace FrailtyMedical {

    // AdvancedCompany counts bought items as tools. Nothing in this plug-in says what it would
    // change about that, so it only checks for the mod the way StoreSections does and patches
    // nothing: any patch here would be invented.
    internal static class ToolPatches {
        internal static void PatchAdvancedCompany(Harmony harmony) {
            // Without the plugin or its instance, nothing is patched and nothing is logged.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.potatoepet.AdvancedCompany", out PluginInfo info) || info.Instance == null) return;
        }
    }
}
