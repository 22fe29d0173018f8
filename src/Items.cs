using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FrailtyMedical
{
    // One medical item: its definition, the uses spent, its scan node and its liquid.
    public class MedItem : MonoBehaviour
    {
        /// <summary>
        /// Set only by For; members such as Empty and RefreshScan read def without a null check.
        /// </summary>
        public MedDef def;
        public GrabbableObject item;
        /// <summary>
        /// Uses spent. SetUsed keeps it at 0 or above; it may go past MaxUses, and UsesLeft then
        /// stays at 0.
        /// </summary>
        public int used;
        public float lastProgress;
        public float lastKitU = -1f;

        ScanNodeProperties scan;
        Transform liquidA;
        Transform liquidB;
        float liquidLevel = -1f;
        bool liquidLooked;
        /// <summary>
        /// -1 means the scan node type has not been read yet; RefreshScan keeps the pill's own type
        /// here so it can put it back.
        /// </summary>
        int scanNodeType = -1;
        string scanSub;

        // The liquid inside the model: scaled to the level, hidden when close to empty.
        internal void SetLiquid(float level)
        {
            // Changes under 0.002 are ignored, so calls made again and again with the same level
            // do nothing.
            if (Mathf.Abs(level - liquidLevel) < 0.002f) return;
            liquidLevel = level;
            // The liquid children are searched for once only; a missing child stays null and is
            // skipped below.
            if (!liquidLooked)
            {
                liquidLooked = true;
                liquidA = transform.Find("Model/LiquidA");
                liquidB = transform.Find("Model/LiquidB");
            }
            foreach (var l in new[] { liquidA, liquidB })
            {
                if (l == null) continue;
                // Levels of 0.01 or lower hide the liquid. The scale is floored at 0.01 so the
                // mesh never becomes flat: a level of 0.5 gives a Y scale of 0.031.
                l.gameObject.SetActive(level > 0.01f);
                Vector3 sc = l.localScale;
                l.localScale = new Vector3(sc.x, 0.062f * Mathf.Max(0.01f, level), sc.z);
            }
        }
        public bool Empty => used >= def.MaxUses;
        public int UsesLeft => Mathf.Max(0, def.MaxUses - used);
        // Everything but pills counts as bought; pills count as bought when they're worth nothing (scrap keeps its value).
        public bool FromStore => !def.pill || item == null || item.scrapValue <= 0;

        // The MedItem of this item, added the first time it's needed.
        internal static MedItem For(GrabbableObject g)
        {
            if (g == null) return null;
            MedItem d = g.GetComponent<MedItem>();
            if (d != null) return d;
            MedDef def = MedDefs.Find(g.itemProperties);
            if (def == null) return null;
            d = g.gameObject.AddComponent<MedItem>();
            d.def = def;
            d.item = g;
            d.scan = g.GetComponentInChildren<ScanNodeProperties>(true);
            Net.ApplyPending(d);
            d.RefreshScan();
            return d;
        }

        internal void SetUsed(int value)
        {
            // Negative values are floored at 0. The control tips are updated only when the local
            // player holds this very item in hand.
            used = Mathf.Max(0, value);
            RefreshScan();
            if (item != null && item.playerHeldBy != null && Local.Is(item.playerHeldBy) && item.playerHeldBy.currentlyHeldObjectServer == item)
                Using.SetTips(this);
        }

        internal void RefreshScan()
        {
            if (scan == null) return;
            if (def.pill)
            {
                // The pill's first node type is stored before anything here changes it.
                if (scanNodeType < 0) scanNodeType = scan.nodeType;
                if (FromStore)
                {
                    // Bought pills show node type 0 and no subtext. The subtext is saved only at
                    // the moment of the switch, so a later refresh does not overwrite it with the
                    // blank one.
                    if (scan.nodeType != 0) { scan.nodeType = 0; scanSub = scan.subText; }
                    scan.subText = "";
                }
                else if (scan.nodeType != scanNodeType)
                {
                    scan.nodeType = scanNodeType;
                    // The saved subtext goes back only when the current one is empty.
                    if (scanSub != null && string.IsNullOrEmpty(scan.subText)) scan.subText = scanSub;
                }
            }
            if (Empty) scan.headerText = "Empty " + def.itemName;
            else if (def.MaxUses > 1) scan.headerText = def.itemName + " (" + UsesLeft + (UsesLeft == 1 ? " use left)" : " uses left)");
            else scan.headerText = def.itemName;
        }
    }

    // Using a medical item from this device: a timer on LMB (held the whole time for bandage and first aid kit,
    // one click like drinking a soda for the rest), moving the item away or letting go cancels, the item is used with
    // its effect, consumed after the last use (and despawned when bought in the store).
    internal static class Local
    {
        /// <summary>
        /// Null before the network manager exists, and Is then returns false for every player.
        /// </summary>
        internal static PlayerControllerB Player => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        internal static bool Is(PlayerControllerB p) => p != null && p == Player;
    }

    internal static class Using
    {
        // A remote client's own use, as told over the network: what it uses, when it started, how long it takes.
        class Remote
        {
            public ulong item;
            public float start;
            public float time;
            public bool reviving;
        }

        /// <summary>
        /// Keyed by playerClientId, so each player keeps at most one remote use; a new start
        /// replaces the old one.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, Remote> remote = new System.Collections.Generic.Dictionary<int, Remote>();

        /// <summary>
        /// Set only while a local use is running, so a second click cannot start a second
        /// coroutine.
        /// </summary>
        internal static bool Busy;
        internal static MedItem Current;
        internal static float Progress;
        internal static bool Reviving;     // Progress is towards bringing someone back, not towards a cure
        private static InputAction activate;

        private static MedConfig C => MedConfig.Instance;

        // Hold LMB the whole time (bandage and first aid kit): let go and it stops.
        internal static bool NeedsHold(MedDef d) => d.id == MedId.Bandage || d.id == MedId.FirstAidKit;

        // Another player's use, as it started on their client: kept while it lasts.
        internal static void RemoteStart(PlayerControllerB p, GrabbableObject item, float time, bool reviving)
        {
            if (p == null || item == null) return;
            // Duration floored at 0.05 s, which keeps the division in ProgressOf away from zero.
            // Start uses the local clock, so the network delay is left out.
            remote[(int)p.playerClientId] = new Remote { item = item.NetworkObjectId, start = Time.time, time = Mathf.Max(0.05f, time), reviving = reviving };
        }

        internal static void RemoteStop(PlayerControllerB p)
        {
            if (p != null) remote.Remove((int)p.playerClientId);
        }

        // A remote player's use, dropped once they hold another item or it has run out.
        static Remote RemoteOf(PlayerControllerB p, GrabbableObject item)
        {
            if (p == null || !remote.TryGetValue((int)p.playerClientId, out Remote r)) return null;
            // The entry is dropped, not just skipped, when the player holds a different networked
            // item or the time has run out; 0.1 s of slack lets the bar reach full.
            if ((item != null && item.NetworkObject != null && r.item != item.NetworkObjectId) || Time.time - r.start > r.time + 0.1f)
            {
                remote.Remove((int)p.playerClientId);
                return null;
            }
            return r;
        }

        internal static bool IsUsing(PlayerControllerB p, MedItem d)
        {
            // Local progress comes from Current; remote progress comes from the network entries.
            if (Local.Is(p)) return Current == d && d != null;
            return d != null && RemoteOf(p, d.item) != null;
        }

        internal static float ProgressOf(PlayerControllerB p)
        {
            if (Local.Is(p)) return Progress;
            Remote r = RemoteOf(p, p.currentlyHeldObjectServer);
            return r == null ? 0f : Mathf.Clamp01((Time.time - r.start) / r.time);
        }

        internal static bool RevivingOf(PlayerControllerB p)
        {
            if (Local.Is(p)) return Reviving;
            Remote r = RemoteOf(p, p.currentlyHeldObjectServer);
            return r != null && r.reviving;
        }

        /// <summary>
        /// When the action cannot be found or reading it throws, the button counts as held, so a
        /// hold use is not cancelled by an input error.
        /// </summary>
        private static bool ActivateHeld()
        {
            try
            {
                if (activate == null) activate = IngamePlayerSettings.Instance.playerInput.actions.FindAction("ActivateItem", false);
                return activate == null || activate.IsPressed();
            }
            catch { return true; }
        }

        internal static void SetTips(MedItem d)
        {
            try
            {
                string hold = NeedsHold(d.def) ? "Hold " : "";
                string tip = d.Empty ? "(empty)" : d.def.tip + (d.def.MaxUses > 1 ? " (" + d.UsesLeft + " left)" : "") + " : " + hold + "[LMB]";
                // While revive is on, Morphine shows a tip of its own in place of the standard
                // one.
                if (d.def.id == MedId.Morphine && !d.Empty && C.ReviveOn.Value) tip = "Inject (look at a body to revive) : [LMB]";
                // Any failure, for example when the HUD does not exist yet, is ignored; the tips
                // are only cosmetic.
                HUDManager.Instance.ChangeControlTipMultiple(new[] { tip }, true, d.item.itemProperties);
            }
            catch { }
        }

        // LMB with one of our items held. Returns true whenever the item is ours, also when nothing happens.
        internal static bool TryUse(GrabbableObject item)
        {
            MedItem d = MedItem.For(item);
            if (d == null) return false;
            if (Busy || d.Empty) return true;
            PlayerControllerB player = item.playerHeldBy;
            if (player == null || !Local.Is(player) || player.isPlayerDead) return true;
            PlayerControllerB target = null;
            // Only Morphine looks for a revive target, and only when revive is on; with no target
            // it is used on the player.
            if (d.def.id == MedId.Morphine && C.ReviveOn.Value) target = Revive.FindTarget(player);
            if (target == null && !CanUseOnSelf(d, player)) return true;
            Plugin.Instance.StartCoroutine(Use(player, d, target));
            return true;
        }

        private static bool CanUseOnSelf(MedItem d, PlayerControllerB player)
        {
            // Nothing stops using an item on yourself.
            return true;
        }

        private static System.Collections.IEnumerator Use(PlayerControllerB player, MedItem d, PlayerControllerB target)
        {
            // State is set before the first yield, so a second LMB on the same frame already sees
            // Busy.
            Busy = true;
            Current = d;
            Progress = 0f;
            GrabbableObject item = d.item;
            bool reviving = target != null;
            Reviving = reviving;
            float time = MedDefs.UseTime(d.def, reviving);
            bool hold = NeedsHold(d.def);
            bool toMouth = d.def.pill;

            player.activatingItem = true;
            if (toMouth) player.playerBodyAnimator.SetBool("useTZPItem", true);
            Sfx.Start(player, d.def.id);
            Net.SendUse(item, d.def.id, time, reviving);

            // The player you're bringing back: where their body lies, checked the whole time.
            Vector3 targetPos = reviving ? Revive.BodyPosition(target) : Vector3.zero;

            bool cancelled = false;
            float t = 0f;
            while (t < time)
            {
                yield return null;
                t += Time.deltaTime;
                Progress = Mathf.Clamp01(t / time);
                if (hold) Hud.ShowProgress(Progress, d.def.tip);

                // Cancels on death, the item leaving the hand (dropped, pocketed, switched) or the
                // item being destroyed.
                if (player == null || player.isPlayerDead || item == null || item.playerHeldBy != player || item.isPocketed || player.currentlyHeldObjectServer != item)
                {
                    cancelled = true;
                    break;
                }

                if (hold && !ActivateHeld())
                {
                    cancelled = true;
                    break;
                }

                // Reviving: the body has to stay dead and within reach.
                if (reviving && (!target.isPlayerDead || Vector3.Distance(player.transform.position, targetPos) > C.ReviveRange.Value + 1.5f))
                {
                    cancelled = true;
                    break;
                }

                // Injecting Morphine into yourself drains stamina while it goes in.
                if (d.def.id == MedId.Morphine && !reviving)
                    player.sprintMeter = Mathf.Clamp01(player.sprintMeter - C.MorphineUseDrain.Value * Time.deltaTime);
            }

            // Shared state is reset before any early exit, so Busy can never stay set after a
            // cancel.
            if (hold) Hud.HideProgress();
            if (player != null)
            {
                if (toMouth) player.playerBodyAnimator.SetBool("useTZPItem", false);
                player.activatingItem = false;
            }
            Busy = false;
            Current = null;
            Progress = 0f;
            Reviving = false;

            if (cancelled)
            {
                Sfx.Stop(player);
                if (item != null) Net.SendUseStop(item);
            }
            // A finished use on a player who died meanwhile also stops here, without effect and
            // without spending a use.
            if (cancelled || player == null || player.isPlayerDead) yield break;

            try
            {
                // An exception in the effect is logged, and the use is still spent afterwards.
                if (reviving) Revive.Request(player, target);
                else Effects.Apply(player, d.def);
                Sfx.Done(player, d.def.id);
            }
            catch (System.Exception e) { Plugin.Log.LogError("Medical effect: " + e); }
            Consume(player, d);
        }

        // One use spent: bought ones disappear after the last use, the rest keep the used count.
        private static void Consume(PlayerControllerB player, MedItem d)
        {
            int used = d.used + 1;
            // The last use of a bought item despawns it. Scrap pills stay, with their used count
            // and value sent to everyone.
            if (used >= d.def.MaxUses && d.FromStore)
            {
                player.DespawnHeldObject();
                return;
            }
            Net.SendState(d.item, used, d.item.scrapValue);
        }
    }
}
