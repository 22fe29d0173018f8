using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.HighDefinition;
using HarmonyLib;
using BepInEx;
using TMPro;

namespace FrailtyMedical
{
    // public surface for other mods: tells whether an item is a medical item.
    public static class Api
    {
        /// <summary>
        /// An item counts as medical only when MedDefs.Find returns a definition for it.
        /// </summary>
        public static bool IsMedical(Item item) => MedDefs.Find(item) != null;

        /// <summary>
        /// True only while a Borrowed Time death is being dealt, so other mods can tell it apart.
        /// </summary>
        public static bool BorrowedTimeRanOut;
    }
}
