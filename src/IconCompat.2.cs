using System;
using System.Collections;
using HarmonyLib;
using HarmonyX = HarmonyLib.Harmony;
using UnityEngine;

namespace FrailtyMedical;

/// <summary>Puts our consumables into RuntimeIcons' ItemModMap (item -> mod). The map is a public
/// static field, found by reflection so RuntimeIcons stays optional. Painkillers are not tagged.</summary>
[HarmonyPatch]
internal static class IconCompat
{
    private static bool checkedType;
    private static IDictionary map;

    [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPrefix]
    private static void Tag()
    {
        try
        {
            if (!checkedType)
            {
                checkedType = true;
                Type t = AccessTools.TypeByName("RuntimeIcons.Utils.ItemCategory");
                map = t != null
                    ? AccessTools.Field(t, "ItemModMap")?.GetValue(null) as IDictionary
                    : null;
            }
            // A null map means RuntimeIcons is missing or failed once, and stays that way for the
            // session.
            if (map == null) return;

            foreach (var d in MedDefs.All)
            {
                if (d.id == MedId.Painkillers) continue;
                Item it = MedItems.ItemFor(d);
                // The map value is a tuple of mod name and an empty string.
                if (it != null) map[it] = ("FrailtyMedical", "");
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("RuntimeIcons: " + e.Message); map = null; }
    }
}
