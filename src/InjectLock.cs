using GameNetcodeStuff;
using HarmonyLib;

namespace FrailtyMedical
{
    /// <summary>
    /// While a use holds the lock, the local player cannot switch to another slot.
    /// It is put back the moment the lock is released.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class InjectLock
    {
        [HarmonyPatch("SwitchToItemSlot")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool NoSwitch(PlayerControllerB __instance, int slot)
        {
            // Switching to the slot already held is still allowed, as is any switch by a dead or
            // non-local player.
            return !Using.Locked || !Local.Is(__instance) || __instance.isPlayerDead
                || slot == __instance.currentItemSlot;
        }
    }
}
