/*
 * Resets the mod's per-round state when a round starts and keeps used medical items on the ship
 * across saves. Save runs after the game writes its ship items and stores three parallel arrays
 * under keys prefixed with the plugin GUID. Load runs after the game has spawned the saved ship
 * items, reads those arrays back, and gives each matching item its recorded use count. Both
 * swallow and log any exception, so a bad save entry cannot stop the game's own save or load.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FrailtyMedical
{
    /// <summary>
    /// A fresh start for each round, and used medical items on the ship kept in
    /// the save file.
    /// </summary>
    [HarmonyPatch]
    internal static class LobbyPatches
    {
        /// <summary>
        /// Clears buffs, the in-progress use and revive state so nothing carries over from the
        /// previous round before networking and the shop are set up again.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void Start()
        {
            Buffs.Clear();
            Using.Busy = false;
            Using.Current = null;
            BuffPatches.ResetLocal();
            Revive.Reset();
            Net.Register();
            Shop.Refresh();
        }

        /// <summary>
        /// Each used medical item on the ship is saved as its index in the game's item
        /// list, its position and how often it was used. On load it is matched to an
        /// unused item of the same kind at the same place.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
        [HarmonyPostfix]
        private static void Save(GameNetworkManager __instance)
        {
            try
            {
                // Nothing is written for a challenge file.
                if (StartOfRound.Instance == null || StartOfRound.Instance.isChallengeFile) return;
                var all = StartOfRound.Instance.allItemsList.itemsList;
                var ids = new System.Collections.Generic.List<int>();
                var pos = new System.Collections.Generic.List<Vector3>();
                var used = new System.Collections.Generic.List<int>();
                foreach (MedItem m in Object.FindObjectsOfType<MedItem>())
                {
                    // Items never used, or already used up, get no record, so on load they stay at
                    // the default count.
                    if (m.item == null || m.used <= 0 || m.item.itemUsedUp) continue;
                    if (!(m.item.isInShipRoom || m.item.isInElevator)) continue; // only the ship
                    // IndexOf gives -1 for an item type missing from the game's list, and such an
                    // item is skipped.
                    int i = all.IndexOf(m.item.itemProperties);
                    if (i < 0) continue;
                    // The three lists grow together, so entry i in each describes the same item.
                    ids.Add(i); pos.Add(m.item.transform.position); used.Add(m.used);
                }
                string file = __instance.currentSaveFileName;
                // The arrays are written even when empty, replacing the previous save's records.
                ES3.Save(SaveIds, ids.ToArray(), file);
                ES3.Save(SavePos, pos.ToArray(), file);
                ES3.Save(SaveUsed, used.ToArray(), file);
            }
            catch (System.Exception e) { Plugin.Log.LogError("Save: " + e); }
        }

        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
        [HarmonyPostfix]
        private static void Load(StartOfRound __instance)
        {
            try
            {
                string file = GameNetworkManager.Instance.currentSaveFileName;
                // Only the ids key is checked; a missing position or count key makes Load throw
                // into the catch below.
                if (!ES3.KeyExists(SaveIds, file)) return;
                int[] ids = ES3.Load<int[]>(SaveIds, file);
                Vector3[] pos = ES3.Load<Vector3[]>(SavePos, file);
                int[] used = ES3.Load<int[]>(SaveUsed, file);
                var all = __instance.allItemsList.itemsList;
                GrabbableObject[] items = Object.FindObjectsOfType<GrabbableObject>();
                int applied = 0;
                // Stops at the shortest array, so mismatched lengths cannot index past any of
                // them.
                for (int i = 0; i < ids.Length && i < pos.Length && i < used.Length; i++)
                {
                    if (ids[i] < 0 || ids[i] >= all.Count) continue;
                    Item want = all[ids[i]];
                    // Items that already have a count are excluded. Two identical kits at one spot
                    // saved with counts 1 and 2: the first record takes the nearest unused kit,
                    // and the second then finds only the other one.
                    GrabbableObject g = items
                        .Where(gi => gi.itemProperties == want)
                        .Where(gi => gi.GetComponent<MedItem>() == null
                                     || gi.GetComponent<MedItem>().used == 0)
                        .OrderBy(gi => Vector3.Distance(gi.transform.position, pos[i]))
                        .FirstOrDefault();
                    // A record whose nearest candidate is more than 0.05 units away is dropped.
                    if (g == null || Vector3.Distance(g.transform.position, pos[i]) > 0.05f)
                        continue;
                    MedItem m = MedItem.For(g);
                    if (m != null) { m.used = used[i]; m.RefreshScan(); applied++; }
                }
                if (applied > 0) Plugin.Log.LogInfo("Loaded " + applied + " used medical item(s) on the ship.");
            }
            catch (System.Exception e) { Plugin.Log.LogError("Load: " + e); }
        }

        private const string SaveIds = Plugin.GUID + ".UsedItems";
        private const string SavePos = Plugin.GUID + ".UsedPos";
        private const string SaveUsed = Plugin.GUID + ".UsedCount";
    }
}
