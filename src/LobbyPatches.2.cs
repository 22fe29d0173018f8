/*
 * Resets the mod's shared static state when a round starts, then registers the network handlers
 * and refreshes the shop. Medical item wear is also saved and loaded. On save, every partly used
 * item in the ship or elevator is written as three index-aligned arrays: its catalog index, its
 * position and its used count. On load, which runs after the game has respawned its ship items,
 * each entry is matched back to the nearest object of the same item type. The position is what
 * ties a saved entry to a respawned object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FrailtyMedical
{
    [HarmonyPatch]
    internal static class LobbyPatches
    {
        /// <summary>
        /// The three keys hold parallel arrays, so entry n in each one describes the same item.
        /// </summary>
        const string SaveIds = "Corvin.FrailtyMedical.UsedItems";
        const string SavePos = "Corvin.FrailtyMedical.UsedPos";
        const string SaveUsed = "Corvin.FrailtyMedical.UsedCount";

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void Start()
        {
            // These statics outlive a session, so without this reset a new lobby would inherit
            // buffs, an in-progress use or revive state.
            Buffs.Clear(); Using.Busy = false; Using.Current = null; BuffPatches.ResetLocal();
            Revive.Reset();
            // Register returns early when it already ran on the current NetworkManager, so calling
            // it every round start is harmless.
            Net.Register();
            Shop.Refresh();
        }

        // Snapshot which medical items are in the ship so they can be saved, with how used they
        // are. Items on a moon are left alone.
        [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
        [HarmonyPostfix]
        private static void Save(GameNetworkManager __instance)
        {
            try
            {
                // Challenge files never get the keys written.
                if (StartOfRound.Instance == null || StartOfRound.Instance.isChallengeFile) return;
                var catalog = StartOfRound.Instance.allItemsList.itemsList;
                List<int> ids = new List<int>();
                List<Vector3> pos = new List<Vector3>();
                List<int> used = new List<int>();
                foreach (MedItem d in UnityEngine.Object.FindObjectsOfType<MedItem>())
                {
                    // Unused items (used 0) need no record, and used-up items are skipped
                    // entirely.
                    if (d.item == null || d.used <= 0 || d.item.itemUsedUp) continue;
                    if (!d.item.isInShipRoom && !d.item.isInElevator) continue;
                    // The item type is stored as its index in the game's item list, since only
                    // ints go into the file; a type missing from the list gives -1 and is dropped.
                    int idx = catalog.IndexOf(d.item.itemProperties);
                    if (idx < 0) continue;
                    ids.Add(idx);
                    pos.Add(d.item.transform.position);
                    used.Add(d.used);
                }
                // All three keys are overwritten on each save, so items that have left the ship
                // simply disappear from the record.
                string file = __instance.currentSaveFileName;
                ES3.Save(SaveIds, ids.ToArray(), file);
                ES3.Save(SavePos, pos.ToArray(), file);
                ES3.Save(SaveUsed, used.ToArray(), file);
            }
            catch (Exception e) { Plugin.Log.LogError("Save: " + e); }
        }

        // After the ship reloads its own items, rebuild the medical ones from the snapshot and
        // put them back where they were.
        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
        [HarmonyPostfix]
        private static void Load(StartOfRound __instance)
        {
            try
            {
                string file = GameNetworkManager.Instance.currentSaveFileName;
                // A save with no id key has nothing to restore.
                if (!ES3.KeyExists(SaveIds, file)) return;
                int[] ids = ES3.Load<int[]>(SaveIds, file);
                Vector3[] pos = ES3.Load<Vector3[]>(SavePos, file);
                int[] used = ES3.Load<int[]>(SaveUsed, file);

                var catalog = __instance.allItemsList.itemsList;
                GrabbableObject[] all = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                int placed = 0;
                // The loop stops at the shortest array, so arrays of unequal length are truncated
                // rather than read out of range.
                for (int n = 0; n < ids.Length && n < pos.Length && n < used.Length; n++)
                {
                    if (ids[n] < 0 || ids[n] >= catalog.Count) continue;
                    Item want = catalog[ids[n]];
                    // Objects that already have a nonzero used count are excluded. An object
                    // matched by an earlier entry therefore can't be claimed twice, because saved
                    // counts are always above zero.
                    GrabbableObject best = all
                        .Where(g => g.itemProperties == want && (g.GetComponent<MedItem>() == null || g.GetComponent<MedItem>().used == 0))
                        .OrderBy(g => Vector3.Distance(g.transform.position, pos[n]))
                        .FirstOrDefault();
                    // The nearest candidate must sit within 0.05 units. For example, saved (1,0,2)
                    // and an object at (1,0,2.03) are 0.03 apart and match, while an object at
                    // (1,0,2.1) is 0.1 away and the entry is skipped.
                    if (best == null || Vector3.Distance(best.transform.position, pos[n]) > 0.05f) continue;
                    MedItem d = MedItem.For(best);
                    // Only entries that actually received a count are counted for the log line.
                    if (d != null) { d.used = used[n]; d.RefreshScan(); placed++; }
                }
                if (placed > 0) Plugin.Log.LogInfo(string.Format("Loaded {0} used medical item(s) on the ship.", placed));
            }
            catch (Exception e) { Plugin.Log.LogError("Load: " + e); }
        }
    }
}
