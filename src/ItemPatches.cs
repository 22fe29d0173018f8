using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace FrailtyMedical
{
    /// <summary>
    /// The item itself: identity when the world is set up, and the final say on
    /// whether something really happens when the game calls use.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject))]
    internal static class ItemPatches
    {
        /// <summary>
        /// Every item is looked up once it has started, so a medical item gets its
        /// record from the beginning.
        /// </summary>
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void Start(GrabbableObject __instance)
        {
            // A failed lookup never stops the item's own Start.
            try { MedItem.For(__instance); } catch {}
        }

        /// <summary>
        /// A button press on an item the local player owns is offered to the mod
        /// first; when the mod uses it, the game's own use is skipped.
        /// </summary>
        [HarmonyPatch("UseItemOnClient")]
        [HarmonyPrefix]
        private static bool Use(GrabbableObject __instance, bool buttonDown)
        {
            // Only the owner's press goes to the mod. Releases always go to the game.
            if (!__instance.IsOwner || !buttonDown) return true;
            try
            {
                if (Using.TryUse(__instance)) return false;
            }
            catch (System.Exception e)
            {
                // Never let the mod's own failure take the game's use with it.
                Plugin.Log.LogError("Use: " + e);
            }
            return true;
        }

        /// <summary>
        /// A medical item's hint lines are set by the mod instead of the game.
        /// </summary>
        [HarmonyPatch("SetControlTipsForItem")]
        [HarmonyPrefix]
        private static bool Tips(GrabbableObject __instance)
        {
            // Items that are not medical keep the game's tips. Returning false skips the game's
            // own.
            MedItem m = MedItem.For(__instance);
            if (m == null) return true;
            Using.SetTips(m);
            return false;
        }
    }
}
