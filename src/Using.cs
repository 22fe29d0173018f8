/*
 * Runs the local player's timed use of a medical item and keeps its state in static fields that
 * other code reads while it runs. TryUse checks a click and starts the Use coroutine, which
 * advances Progress each frame, cancels if the item leaves the hand, the button is released or the
 * teammate is lost, and then applies the effect to the user, injects a teammate or asks to revive
 * one. Consume then despawns a spent store item or sends the new use count. Other players' uses
 * are tracked only by timing entries, so IsUsing, ProgressOf and OnTeammateOf answer for any
 * player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace FrailtyMedical;

internal static class Using
{
    /// <summary>
    /// Set for the whole Use coroutine and cleared before its outcome; TryUse swallows clicks while
    /// it is set.
    /// </summary>
    internal static bool Busy;
    internal static MedItem Current;
    internal static float Progress;
    internal static PlayerControllerB Target;   // teammate being treated
    internal static bool PurgeBlooming;          // antifungal cure mid-bloom: damage during the injection

    /// <summary>
    /// True only while a pen item is being used on the user themself.
    /// </summary>
    internal static bool Locked => Busy && Current != null && Current.def != null && Current.def.pen && Target == null;

    private static MedConfig C => MedConfig.Instance;

    // Bandages and kits need the activate button held; everything else happens on the click.
    internal static bool NeedsHold(MedDef d) => d.id == MedId.Bandage || d.id == MedId.FirstAidKit;

    // ------------------------------------------------------------- remote users
    // Another player uses an item: no UI, no await — just a wait so their hand reads right.
    private sealed class Remote
    {
        public ulong item;
        public float start, time;
        public bool teammate;
    }

    /// <summary>
    /// Keyed by client id, one entry per player; a new RemoteStart replaces the previous entry.
    /// </summary>
    private static readonly Dictionary<int, Remote> remote = new();

    internal static void RemoteStart(PlayerControllerB p, GrabbableObject item, float time, bool teammate)
    {
        if (p == null || item == null) return;
        // The floor of .05 keeps ProgressOf from dividing by zero.
        remote[(int)p.playerClientId] = new Remote
        {
            item = item.NetworkObjectId,
            start = Time.time,
            time = Mathf.Max(.05f, time),
            teammate = teammate,
        };
    }

    internal static void RemoteStop(PlayerControllerB p)
    {
        if (p != null) remote.Remove((int)p.playerClientId);
    }

    private static Remote RemoteOf(PlayerControllerB p, GrabbableObject item)
    {
        if (p == null || !remote.TryGetValue((int)p.playerClientId, out var r)) return null;
        // && binds tighter than ||, so an entry drops when a networked item does not match it, or
        // once 0.1s past its time: with start 10 and time 2 it still counts at 12.05 and is
        // removed at 12.2.
        if (item != null && item.NetworkObject != null && r.item != item.NetworkObjectId ||
            Time.time - r.start > r.time + .1f) { remote.Remove((int)p.playerClientId); return null; }
        return r;
    }

    internal static bool IsUsing(PlayerControllerB p, MedItem d)
    {
        // The local player is answered from Current, not from the remote table.
        if (Local.Is(p)) return Current == d && d != null;
        return d != null && RemoteOf(p, d.item) != null;
    }

    internal static float ProgressOf(PlayerControllerB p)
    {
        if (Local.Is(p)) return Progress;
        var r = RemoteOf(p, p.currentlyHeldObjectServer);
        // With start 10, time 4 and now 11, progress is 0.25.
        return r == null ? 0f : Mathf.Clamp01((Time.time - r.start) / r.time);
    }

    internal static bool OnTeammateOf(PlayerControllerB p)
    {
        if (Local.Is(p)) return Target != null;
        var r = RemoteOf(p, p.currentlyHeldObjectServer);
        return r != null && r.teammate;
    }

    private static bool ActivateHeld()
    {
        try
        {
            // The action is looked up once and cached for later calls.
            activate ??= IngamePlayerSettings.Instance.playerInput.actions.FindAction("ActivateItem", false);
            // If the action is missing or the lookup throws, the button counts as held, so a hold
            // is never cancelled by the lookup.
            return activate == null || activate.IsPressed();
        }
        catch { return true; }
    }

    private static InputAction activate;

    internal static void SetTips(MedItem d)
    {
        try
        {
            string hold = NeedsHold(d.def) ? "Hold " : "";
            // For MaxUses 3 with 2 uses left this reads "tip (2 left) : Hold [LMB]"; single-use
            // items show no count.
            string uses = d.Empty ? "(empty)"
                : d.def.tip + (d.def.MaxUses > 1 ? $" ({d.UsesLeft} left)" : "") + " : " + hold + "[LMB]";

            // A pen with uses left that is aimed at a teammate replaces the tip with Revive for a
            // dead one or Inject for a living one.
            PlayerControllerB mate = d.def.pen && !d.Empty ? Teammate.Looked : null;
            if (mate != null)
                uses = (mate.isPlayerDead ? "Revive " : "Inject ") + mate.playerUsername + " : Hold [LMB]";

            HUDManager.Instance.ChangeControlTipMultiple(new[] { uses }, true, d.item.itemProperties);
        }
        catch { }
    }

    // ------------------------------------------------------------- starting

    internal static bool TryUse(GrabbableObject item)
    {
        MedItem d = MedItem.For(item);
        if (d == null) return false;
        // Returning true tells the caller the click was handled, even though nothing starts.
        if (Busy || d.Empty) return true;                 // still an item: eat the click, do nothing

        PlayerControllerB player = item.playerHeldBy;
        if (player == null || !Local.Is(player) || player.isPlayerDead) return true;

        PlayerControllerB target = Teammate.Find(player, d.def);
        // As shown CanUseOnSelf returns true, so with no teammate found the item is used on the
        // user.
        if (target == null && !CanUseOnSelf(d, player)) return true;
        Runner.Run(Use(player, d, target));
        return true;
    }

    private static bool CanUseOnSelf(MedItem d, PlayerControllerB player)
    {
        return true;
    }

    // ------------------------------------------------------------- coroutines

    private static IEnumerator Use(PlayerControllerB player, MedItem d, PlayerControllerB target)
    {
        // The fields are set before the first yield, so Locked and IsUsing see this use from its
        // first frame.
        Busy = true;
        Current = d;
        Progress = 0f;
        GrabbableObject item = d.item;
        bool onTeammate = target != null;
        bool targetDead = onTeammate && target.isPlayerDead;
        Target = target;
        Teammate.Forget();

        // Treating a teammate always needs the button held, even for items that act on a click.
        bool hold = NeedsHold(d.def) || onTeammate;
        bool toMouth = d.def.pill;      // pills sit at the face; injections don't
        bool locked = d.def.pen && !onTeammate;
        // Decided once at the start; the bloom state is not checked again during the use.
        PurgeBlooming = !onTeammate && d.def.id == MedId.Antifungal && Cadaver.Blooming(player);

        float time = MedDefs.UseTime(d.def, onTeammate);
        bool hurt = false;

        player.activatingItem = true;
        if (toMouth) player.playerBodyAnimator.SetBool("useTZPItem", true);

        Sfx.Start(player, d.def.id);
        Net.SendUse(item, d.def.id, time, onTeammate);

        if (!onTeammate)
        {
            // An exception is logged and the use carries on.
            try { Effects.Begin(player, d.def, time); }
            catch (Exception e) { Plugin.Log.LogError($"Medical effect (start): {e}"); }
        }

        bool cancelled = false;

        float elapsed = 0f;
        while (elapsed < time)
        {
            // Yielding first means elapsed counts from the following frame.
            yield return null;
            elapsed += Time.deltaTime;
            Progress = Mathf.Clamp01(elapsed / time);
            if (hold) Hud.ShowProgress(Progress, d.def.tip);

            // The use cancels if the user dies or the item is dropped, pocketed or swapped out of
            // the hand.
            if (player == null || player.isPlayerDead || item == null ||
                item.playerHeldBy != player || item.isPocketed ||
                player.currentlyHeldObjectServer != item) { cancelled = true; break; }

            if (hold && !ActivateHeld()) { cancelled = true; break; }
            if (onTeammate && !Teammate.StillThere(player, target, targetDead, d.def)) { cancelled = true; break; }

            if (locked) player.activatingItem = true;        // the mask stays with its animation

            // Being treated for blooming, the infection still gains ground once the needle is in.
            if (PurgeBlooming && !hurt && Progress >= ArmAnims.BloomShot.Pierce)
            {
                hurt = true;
                BloomingHurt(player);
            }

            // The drain is per second: at 0.5 over a 2s use it removes 1.0, clamped at zero.
            if (d.def.id == MedId.Morphine && !onTeammate)
                player.sprintMeter = Mathf.Clamp01(player.sprintMeter -
                    C.MorphineUseDrain.Value * Time.deltaTime);
        }

        if (hold) Hud.HideProgress();
        if (player != null)
        {
            if (toMouth) player.playerBodyAnimator.SetBool("useTZPItem", false);
            player.activatingItem = false;
        }
        // State is cleared before the outcome, whether cancelled or not, so a new use can start at
        // once.
        Busy = false;
        Current = null;
        Progress = 0f;
        Target = null;
        PurgeBlooming = false;

        if (cancelled)
        {
            Sfx.Stop(player);
            if (item != null) Net.SendUseStop(item);   // the bandage stops winding in their hand
            // Abort is only needed for self uses, because only they called Effects.Begin.
            if (!onTeammate) Effects.Abort(d.def);
        }
        // A cancelled use, or a user who died on the last frame, gets no effect and spends no use.
        if (cancelled || player == null || player.isPlayerDead) yield break;

        try
        {
            if (onTeammate && targetDead) Revive.Request(player, target);
            else if (onTeammate) Net.SendInject(target, d.def.id);
            else Effects.Apply(player, d.def);
            Sfx.Done(player, d.def.id);
        }
        catch (Exception e) { Plugin.Log.LogError($"Medical effect: {e}"); }

        // Consume sits after the catch, so a use is spent even if the effect threw.
        Consume(player, d);
    }

    // The user died mid-use: undo what the item started.
    internal static void DiedMidUse()
    {
        // Only the effect is undone here; the coroutine's own fields are left as they are.
        if (Current != null && Current.def != null) Effects.Abort(Current.def);
    }

    // Mid-bloom cure: the injection itself hurts.
    // The host owns health, so this goes through Injuries.SyncHealth like every other change.
    internal static void BloomingHurt(PlayerControllerB player)
    {
        int d = C.AntifungalBloomingDamage.Value;
        if (d <= 0) return;
        // Never the last step into "dead".
        if (player.health <= 1) return;

        // With health 20 and damage 15 health becomes 5 and the player turns critically injured
        // below 10; damage 30 clamps it to 1.
        int h = Mathf.Max(1, player.health - d);
        player.health = h;
        try
        {
            HUDManager.Instance.UpdateHealthUI(h, true);
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            if (h < 10 && !player.criticallyInjured) player.MakeCriticallyInjured(true);
        }
        catch { }
        Injuries.SyncHealth(player);
    }

    private static void Consume(PlayerControllerB player, MedItem d)
    {
        // The count of uses spent including this one. With MaxUses 3 and used 2, spent is 3, so a
        // store item despawns.
        int spent = d.used + 1;
        // A store's item is despawned once its last use is spent.
        if (spent >= d.def.MaxUses && d.FromStore)
        {
            // The despawn acts on whatever the player holds, which is this item during a completed
            // use.
            player.DespawnHeldObject();
            try { HUDManager.Instance.ClearControlTips(); } catch { }
            return;
        }
        // Other items keep existing; the new use count goes out with the scrap value unchanged.
        Net.SendState(d.item, spent, d.item.scrapValue);
    }
}
