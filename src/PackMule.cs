using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace FrailtyMedical
{
    /// <summary>
    /// Pack Mule. The game already knows how to hold big items: an item with
    /// twoHanded set takes both hands. So this mostly decides when twoHanded is on.
    ///
    /// While the buff lasts, a big item up in hand is held in one hand until the big
    /// items carried reach capacity. An item in the backpack only counts against how
    /// many you may carry. When the buff ends, big items beyond the one kept are
    /// dropped.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class PackMule
    {
        /// <summary>
        /// Both the one-time warning and the blinking start when this many seconds are left. The
        /// tip text shows it rounded to whole seconds.
        /// </summary>
        private const float WarnAt = 10f;

        // Carry weight is felt by a patch that runs as the vanilla Update begins and
        // put back after, so weight that belongs to other sources is not changed. The
        // local player is the only one whose weight is touched.
        private static bool upd, late;
        /// <summary>
        /// Update and LateUpdate each keep their own pair, so one pair is never overwritten between
        /// the other's prefix and its finalizer.
        /// </summary>
        private static float updSaved, updNew, lateSaved, lateNew;
        private static MedConfig C { get { return MedConfig.Instance; } }
        internal static bool On { get { return Buffs.Has(BuffKind.PackMule); } }
        private static bool Big(GrabbableObject g)
        {
            return g != null && g.itemProperties != null && g.itemProperties.twoHanded;
        }
        private static bool Body(GrabbableObject g) { return g is RagdollGrabbableObject; }
        private static int BigCount(PlayerControllerB p)
        {
            int n = 0;
            if (p.ItemSlots != null)
                foreach (GrabbableObject g in p.ItemSlots)
                    if (Big(g)) n++;
            return n;
        }

        /// <summary>
        /// The value to put back. When nobody else changed carryWeight since it was
        /// set, it is what it was before; otherwise whatever they changed it by is kept
        /// on top of the value from before.
        /// </summary>
        private static float Restore(float now, float saved, float changed)
        {
            // Example: saved 20, felt 30. If carryWeight is still 30, it goes back to 20. If
            // something added 5 meanwhile (35), the result is 35 + (20 - 30) = 25, so the +5 is
            // kept.
            return Mathf.Approximately(now, changed) ? saved : now + (saved - changed);
        }

        /// <summary>
        /// Returns true only when carryWeight was actually changed, so a finalizer puts back only
        /// what this set.
        /// </summary>
        private static bool Felt(PlayerControllerB p, out float saved, out float felt)
        {
            saved = p.carryWeight;
            felt = saved;
            // Other players, a missing config, or neither Pack Mule nor Strained being active
            // leave the weight alone.
            if (!Local.Is(p) || C == null || !On && !Buffs.Has(BuffKind.Strained)) return false;
            felt = Buffs.FeltWeight(saved);
            if (Mathf.Approximately(felt, saved)) return false;
            p.carryWeight = felt;
            return true;
        }

        /// <summary>
        /// The felt weight is set as Update and LateUpdate run and put back as they
        /// end, with whatever anyone else did in between kept.
        /// </summary>
        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void UpdatePrefix(PlayerControllerB __instance)
        {
            // Priority.Last makes this the last prefix to run, so other prefixes still see the
            // real weight.
            upd = Felt(__instance, out updSaved, out updNew);
        }

        /// <summary>
        /// A finalizer runs even when Update throws, so the felt weight is never left in place.
        /// </summary>
        [HarmonyPatch("Update")]
        [HarmonyFinalizer]
        private static void UpdateFinalizer(PlayerControllerB __instance)
        {
            // The flag is shared by every player, so the check keeps another player's Update from
            // putting back the local player's value.
            if (!upd || !Local.Is(__instance)) return;
            upd = false;
            __instance.carryWeight = Restore(__instance.carryWeight, updSaved, updNew);
        }

        [HarmonyPatch("LateUpdate")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void LatePrefix(PlayerControllerB __instance)
        {
            late = Felt(__instance, out lateSaved, out lateNew);
        }

        [HarmonyPatch("LateUpdate")]
        [HarmonyFinalizer]
        private static void LateFinalizer(PlayerControllerB __instance)
        {
            if (!late || !Local.Is(__instance)) return;
            late = false;
            __instance.carryWeight = Restore(__instance.carryWeight, lateSaved, lateNew);
        }

        /// <summary>
        /// Example: with one extra from Deeper Pockets, three big items may be carried.
        /// </summary>
        private static int Capacity { get { return 2 + DeeperPocketsExtra(); } }

        private static void Free(PlayerControllerB p)
        {
            // Bodies and pocketed items are left to the game's own twoHanded handling.
            if (!Local.Is(p) || !On || p.isPlayerDead) return;
            GrabbableObject g = p.currentlyHeldObjectServer;
            if (!Big(g) || g.isPocketed || Body(g)) return;
            // With capacity 2, the first big item is held in one hand (count 1). Holding a second
            // makes the count 2, which needs both hands.
            bool want = BigCount(p) >= Capacity;
            // Nothing is set and the HUD is not touched when the value already matches.
            if (p.twoHanded == want) return;
            p.twoHanded = want;
            try { HUDManager.Instance.holdingTwoHandedItem.enabled = want; } catch { }
        }

        [HarmonyPatch("SwitchToItemSlot")]
        [HarmonyPostfix]
        private static void AfterSwitch(PlayerControllerB __instance) { Free(__instance); }

        [HarmonyPatch("GrabObjectClientRpc")]
        [HarmonyPostfix]
        private static void AfterGrab(PlayerControllerB __instance) { Free(__instance); }

        /// <summary>
        /// What the player is looking at and within reach of, the way the game's own
        /// interact ray works. Public and private items are on separate physics
        /// layers, so this asks the game for its mask rather than guessing at one.
        /// </summary>
        private static readonly System.Reflection.FieldInfo maskField =
            AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask");
        private static GrabbableObject Target(PlayerControllerB p)
        {
            if (p.gameplayCamera == null) return null;
            // When the field can't be found, a fixed mask is used in its place.
            int mask = maskField != null ? (int)maskField.GetValue(p) : 1073742656;
            RaycastHit hit;
            // A hit is only counted within grabDistance, not on layer 8, and only on a collider
            // tagged PhysicsProp.
            if (!Physics.Raycast(new Ray(p.gameplayCamera.transform.position,
                    p.gameplayCamera.transform.forward), out hit, p.grabDistance, mask)
                || hit.collider.gameObject.layer == 8
                || hit.collider.tag != "PhysicsProp") return null;
            // Can be null for a prop with no GrabbableObject. Both callers handle null.
            return hit.collider.transform.gameObject.GetComponent<GrabbableObject>();
        }

        private static bool TooMany(PlayerControllerB p, GrabbableObject target)
        {
            // Small items are never refused. The count includes big items in the backpack and the
            // one in hand.
            return On && Big(target) && BigCount(p) >= Capacity;
        }

        [HarmonyPatch("BeginGrabObject")]
        [HarmonyPrefix]
        private static bool GrabPrefix(PlayerControllerB __instance)
        {
            // Returning false skips the game's grab entirely. Any exception lets the grab go ahead
            // as usual.
            if (!Local.Is(__instance) || !On) return true;
            try { return !TooMany(__instance, Target(__instance)); }
            catch { return true; }
        }

        /// <summary>
        /// Once a grab has begun, twoHanded is set again for what is now held.
        /// </summary>
        [HarmonyPatch("BeginGrabObject")]
        [HarmonyPostfix]
        private static void GrabPostfix(PlayerControllerB __instance)
        {
            Free(__instance);
        }

        /// <summary>
        /// The prompt. It is rewritten after the game and its hooks have done their own
        /// thing, and only when it says Grab or Equip to belt, so the prompt for
        /// something in use or interacting with anything else is never touched. The
        /// raycast repeats the game's own while the prompt is still up; when that no
        /// longer turns up what the prompt is for, the prompt is left alone.
        /// </summary>
        [HarmonyPatch("SetHoverTipAndCurrentInteractTrigger")]
        [HarmonyPostfix]
        private static void HoverTip(PlayerControllerB __instance)
        {
            try
            {
                // cursorIcon is checked because a prompt is only rewritten while the interact icon
                // is showing.
                if (!Local.Is(__instance) || __instance.cursorTip == null
                    || !__instance.cursorIcon.enabled) return;
                string tip = __instance.cursorTip.text;
                if (string.IsNullOrEmpty(tip)
                    || (!tip.StartsWith("Grab") && !tip.StartsWith("Equip to belt"))) return;
                GrabbableObject t = Target(__instance);
                if (t == null) return;
                // twoHanded already set means the hands are full under the game's own rule.
                if (__instance.twoHanded || TooMany(__instance, t))
                    __instance.cursorTip.text = "[Hands full]";
            }
            catch { }
        }

        // --- Deeper Pockets --------------------------------------------------
        // An upgrade from another mod, found by name and read through reflection.
        // When the mod is not installed or the upgrade is not owned, the extra is 0.
        // No reference to the mod is compiled in.
        private static int DeeperPocketsExtra()
        {
            // Read at most once a second. dpAt starting at -10 makes the first call always read.
            if (Time.time - dpAt < 1f) return dpExtra;
            dpAt = Time.time;
            dpExtra = 0;
            try
            {
                // The assembly search runs only on the first call.
                if (!dpLooked)
                {
                    dpLooked = true;
                    System.Reflection.Assembly[] all = System.AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i].GetName().Name != "MoreShipUpgrades") continue;
                        System.Type upgrade = all[i].GetType("MoreShipUpgrades.Misc.Upgrades.BaseUpgrade", false);
                        System.Type bus = all[i].GetType("MoreShipUpgrades.Managers.UpgradeBus", false);
                        dpActive = upgrade == null ? null : AccessTools.Method(upgrade, "GetActiveUpgrade", new[] { typeof(string) });
                        dpLevel = upgrade == null ? null : AccessTools.Method(upgrade, "GetUpgradeLevel", new[] { typeof(string) });
                        dpBus = bus == null ? null : AccessTools.Property(bus, "Instance");
                        break;
                    }
                }
                // Without the upgrade's method or bus, the extra is 0.
                if (dpActive == null || dpBus == null) return 0;
                if (!(bool)dpActive.Invoke(null, new object[] { "Deeper Pockets" })) return 0;
                object u = dpBus.GetValue(null);
                object plugin = u == null ? null : Traverse.Create(u).Property("PluginConfiguration").GetValue();
                object cfg = plugin == null ? null : Traverse.Create(plugin).Property("DeeperPocketsConfiguration").GetValue();
                int lv = dpLevel == null ? 0 : System.Convert.ToInt32(dpLevel.Invoke(null, new object[] { "Deeper Pockets" }));
                // Extra = InitialEffect + level × IncrementalEffect, never below 0. Example: 1 + 2
                // × 1 = 3.
                dpExtra = Mathf.Max(0, Synced(cfg, "InitialEffect") + lv * Synced(cfg, "IncrementalEffect"));
            }
            catch { dpActive = null; }
            return dpExtra;
        }

        /// <summary>
        /// Reads the Value of a config entry. A missing entry or value counts as 0.
        /// </summary>
        private static int Synced(object cfg, string name)
        {
            if (cfg == null) return 0;
            object c = Traverse.Create(cfg).Property(name).GetValue();
            object v = c == null ? null : Traverse.Create(c).Property("Value").GetValue();
            return v == null ? 0 : System.Convert.ToInt32(v);
        }

        // The upgrade's methods and bus once looked up, and the extra it gives,
        // read at most once a second.
        private static bool dpLooked;
        private static System.Reflection.MethodInfo dpActive;
        private static System.Reflection.MethodInfo dpLevel;
        private static System.Reflection.PropertyInfo dpBus;
        private static int dpExtra;
        private static float dpAt = -10f;

        /// <summary>
        /// The warning shows once per buff, through its warned flag, once WarnAt seconds or fewer
        /// are left.
        /// </summary>
        internal static void Tick(PlayerControllerB p)
        {
            Free(p);
            Buff b = Buffs.Get(BuffKind.PackMule);
            if (b == null || b.warned || b.Left > WarnAt) return;
            b.warned = true;
            try
            {
                HUDManager.Instance.DisplayTip("Pack Mule",
                    "Wearing off in " + Mathf.RoundToInt(WarnAt) + " seconds: a second big item in your"
                    + " inventory will drop.", true, false, "LC_Tip1");
            }
            catch { }
        }

        /// <summary>The buff bar blinks this one out in its last ten seconds.</summary>
        internal static bool Blink(Buff b)
        {
            // True for the first 0.4 s of every 0.8 s cycle, but only within the last WarnAt
            // seconds.
            return b.kind == BuffKind.PackMule && b.Left <= WarnAt && Mathf.Repeat(Time.time, 0.8f) < 0.4f;
        }

        /// <summary>
        /// When the buff ends: both hands again for a big item in hand, and any
        /// extra big items dropped.
        /// </summary>
        internal static void End(PlayerControllerB p)
        {
            // twoHanded is fixed at once. The drops wait in a coroutine because they need the
            // player to be free.
            if (p == null || p.isPlayerDead) return;
            HandsFull(p);
            if (BigCount(p) > 0) Runner.Run(EndRules(p));
        }

        /// <summary>
        /// Once the buff is gone, twoHanded follows the item in hand again: on for a
        /// big item that is up in hand, off otherwise.
        /// </summary>
        private static void HandsFull(PlayerControllerB p)
        {
            // Nothing is changed if the buff is back on.
            if (On) return;
            bool want = Big(p.currentlyHeldObjectServer) && !p.currentlyHeldObjectServer.isPocketed;
            p.twoHanded = want;
            try { HUDManager.Instance.holdingTwoHandedItem.enabled = want; } catch { }
        }

        private static System.Reflection.MethodInfo switchLocal =
            AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot");
        private static System.Reflection.MethodInfo switchServer =
            AccessTools.Method(typeof(PlayerControllerB), "SwitchToSlotServerRpc");
        private static System.Reflection.FieldInfo switchTime =
            AccessTools.Field(typeof(PlayerControllerB), "timeSinceSwitchingSlots");
        private static System.Reflection.FieldInfo throwing =
            AccessTools.Field(typeof(PlayerControllerB), "throwingObject");

        /// <summary>
        /// A missing throwingObject field counts as not throwing.
        /// </summary>
        private static bool Ready(PlayerControllerB p)
        {
            return !p.isGrabbingObjectAnimation && !p.activatingItem
                && !p.inSpecialInteractAnimation && !p.inTerminalMenu
                && (throwing == null || !(bool)throwing.GetValue(p));
        }

        private static void SwitchTo(PlayerControllerB p, int slot)
        {
            // Switching to the slot already held does nothing, so no RPC is sent.
            if (p.currentItemSlot == slot) return;
            // The switch runs locally and is sent to the server, and the switch timer is reset to
            // zero.
            switchLocal.Invoke(p, new object[] { slot, null });
            switchServer.Invoke(p, new object[] { slot });
            if (switchTime != null) switchTime.SetValue(p, 0f);
        }

        /// <summary>
        /// Waits until the player is free to act, for at most fifteen seconds, then
        /// switches to each big item but the one kept and drops it, and finally
        /// switches back to the one kept.
        /// </summary>
        private static IEnumerator EndRules(PlayerControllerB p)
        {
            // After fifteen seconds the drops go ahead even if the player is still busy.
            float until = Time.time + 15f;
            while (p != null && !p.isPlayerDead && !Ready(p) && Time.time < until)
                yield return null;
            // Stops if the buff was started again during the wait.
            if (p == null || p.isPlayerDead || On || switchLocal == null) yield break;

            if (switchServer == null) yield break;

            var heldSlots = new List<int>();
            for (int s = 0; s < p.ItemSlots.Length; s++)
                if (Big(p.ItemSlots[s])) heldSlots.Add(s);
            if (heldSlots.Count == 0) yield break;

            // The big item in hand is kept if there is one; otherwise the first in slot order.
            // Example: big items in slots 1 and 3 while holding 3, so slot 1 is dropped.
            int keep = heldSlots.Contains(p.currentItemSlot) ? p.currentItemSlot : heldSlots[0];
            foreach (int slot in heldSlots)
            {
                if (slot == keep) continue;
                bool switched = true;
                try { SwitchTo(p, slot); }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("Pack Mule (switch): " + ex.Message);
                    switched = false;
                }
                if (!switched) continue;
                // The wait lets the switch land. The item is only dropped if that slot's big item
                // is now in hand, so a switch that didn't happen never drops something else.
                yield return new WaitForSeconds(0.15f);
                if (p == null || p.isPlayerDead) yield break;
                if (p.currentlyHeldObjectServer == p.ItemSlots[slot] && Big(p.currentlyHeldObjectServer))
                    p.DiscardHeldObject(false, null, default(Vector3), true);
                yield return new WaitForSeconds(0.2f);
            }

            if (p == null) yield break;
            if (p.isPlayerDead) yield break;
            // The switch back happens only if the kept slot still holds a big item.
            try { if (Big(p.ItemSlots[keep])) SwitchTo(p, keep); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Pack Mule (switch back): " + ex.Message); }
            // One frame after the switch back, twoHanded is set from whatever is now in hand.
            yield return null;
            if (p != null && !p.isPlayerDead) HandsFull(p);
        }
    }
}
