/*
 * Before each StartOfRound.Start, looks up RuntimeIcons' static ItemModMap by reflection, only
 * once, and maps every medicine item except painkillers to ("FrailtyMedical", "").
 */
using System;
using System.Collections;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
namespace FrailtyMedical
{
	// Puts our items in RuntimeIcons' item-to-mod map, when RuntimeIcons is
	// installed.
	[HarmonyPatch]
	internal static class IconCompat
	{
		private static bool checkedType;
		private static IDictionary map;

		[HarmonyPatch(typeof(StartOfRound), "Start")]
		[HarmonyPrefix]
		private static void Tag()
		{
			try
			{
				if (!checkedType)
				{
					checkedType = true;
					var t = AccessTools.TypeByName("RuntimeIcons.Utils.ItemCategory");
					map = t != null ? AccessTools.Field(t, "ItemModMap")?.GetValue(null) as IDictionary : null;
				}
				if (map == null) return;
				foreach (var def in MedDefs.All)
				{
					if (def.id == MedId.Painkillers) continue;
					var item = MedItems.ItemFor(def);
					// Indexer assignment, so running again on a later round overwrites entries
					// instead of adding duplicates.
					if (item != null) map[item] = ("FrailtyMedical", "");
				}
			}
			catch (Exception e) { Plugin.Log.LogWarning("RuntimeIcons: " + e.Message); map = null; }
		}
	}
}
