/*
 * Harmony patches on GrabbableObject attach the medical data to every item when it starts, hand
 * held-item clicks to Using.TryUse, and swap in custom control tips for items that carry a
 * MedItem.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace FrailtyMedical
{
    [HarmonyPatch(typeof(GrabbableObject))]
    internal static class ItemPatches
    {
        // Make sure the medical component exists before anything else reads it.
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void Start(GrabbableObject __instance)
        {
            // Any exception is swallowed so that a failure here can never stop the game's own
            // Start from completing for the item.
            try { MedItem.For(__instance); } catch { }
        }

        // Clicking the item while it is held.
        [HarmonyPatch("UseItemOnClient")]
        [HarmonyPrefix]
        private static bool Use(GrabbableObject __instance, bool buttonDown)
        {
            // Only the owner's button press is considered; returning true lets the game's normal
            // use logic run.
            if (!__instance.IsOwner || !buttonDown) return true;
            // TryUse returning true means the click was handled, so the prefix returns false and
            // the game's own use is skipped.
            try { return !Using.TryUse(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Use: " + e); return true; }
        }

        // Replace the on-screen prompt for our items.
        [HarmonyPatch("SetControlTipsForItem")]
        [HarmonyPrefix]
        private static bool Tips(GrabbableObject __instance)
        {
            MedItem d = MedItem.For(__instance);
            // No MedItem means an ordinary item, so the game writes its own tips.
            if (d == null) return true;
            Using.SetTips(d);
            return false;
        }

    }
}
