/*
 * Lets a dead player be revived at reduced health on a countdown, and keeps anyone who runs out of
 * time from being revived again until the next day. A reviver's client calls Request, the host
 * checks it in HostRevive and sends it on, and DoRevive rebuilds the player's state on each client
 * it runs on. The static gone set of client indexes is the shared state: MarkGone and SetGone fill
 * it, IsGone and the prefixes placed on the optional BunkbedRevive and UsualScrap methods read it,
 * and NewDay and Reset empty it. Those other mods are only guarded after PatchOthers has run.
 */
using System.Collections.Generic;
using Frailty.Buffs;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace FrailtyMedical;

/// <summary>
/// Get you back up, but you're fragile: get healed back up in time, or you're gone for the day.
/// </summary>
[HarmonyPatch]
internal static class Revive
{
    // Players who are gone for the day, kept from being revived - by us, BunkbedRevive, UsualScrap.
    private static readonly HashSet<int> gone = new();
    // Other mods' patches, applied once StartOfRound is up
    private static bool othersPatched;
    // Colliders taken off the ragdoll layer for a scan, so they can be put back after.
    private static readonly List<KeyValuePair<GameObject, int>> hidden = new();
    /// <summary>
    /// Resolved through MedConfig.Instance on every access, not stored.
    /// </summary>
    private static MedConfig C => MedConfig.Instance;

    // ---------- who's gone ----------
    /// <summary>Whether someone is gone for the day - their body can't be revived.</summary>
    internal static bool IsGone(PlayerControllerB p) => p != null && gone.Contains((int)p.playerClientId);

    /// <summary>The body, even in the middle of being carried - DeadBody.transform stays at the grab point.</summary>
    internal static Vector3 BodyPosition(PlayerControllerB p)
    {
        var body = p != null ? p.deadBody : null;
        // With no body, falls back to the player's own position, or to the origin for a null
        // player.
        if (body == null) return p != null ? p.transform.position : Vector3.zero;
        if (body.bodyParts != null && body.bodyParts.Length > 0)
        {
            // The result is the mean of the non-null bone positions: bones at (0,0,0) and (2,0,2)
            // give (1,0,1). The body's transform is used only when there are no usable bones.
            var sum = Vector3.zero;
            var n = 0;
            foreach (var bone in body.bodyParts)
                if (bone != null) { sum += bone.position; n++; }
            if (n > 0) return sum / n; // the middle is close enough
        }
        return body.transform.position;
    }

    /// <summary>
    /// The target is sent by index and placed at its body's position, but the inside, elevator and
    /// ship-room flags are the reviver's, so the revivee takes on the reviver's area state.
    /// </summary>
    internal static void Request(PlayerControllerB reviver, PlayerControllerB target) =>
        Net.SendReviveRequest((int)target.playerClientId, BodyPosition(target),
            reviver.isInsideFactory, reviver.isInElevator, reviver.isInHangarShipRoom);

    // The host checks every client's request before anyone is revived.
    internal static void HostRevive(int index, Vector3 pos, bool inside, bool elevator, bool shipRoom)
    {
        var start = StartOfRound.Instance;
        // Range and death checks come first; a player who is not controlled and disconnected
        // mid-game, or one marked gone, is refused without a message.
        if (start == null || index < 0 || index >= start.allPlayerScripts.Length) return;
        var p = start.allPlayerScripts[index];
        if (p == null || !p.isPlayerDead || (!p.isPlayerControlled && p.disconnectedMidGame) || IsGone(p)) return;
        // A body being carried stays dead
        try
        {
            var body = p.deadBody != null ? p.deadBody.grabBodyObject : null;
            // A held body stops the revive entirely, before anything is despawned.
            if (body != null && body.isHeld) return;
            // The spawned network object is what the clients track
            if (body != null && body.NetworkObject != null && body.NetworkObject.IsSpawned)
                body.NetworkObject.Despawn();
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Revive (body): {e.Message}"); }
        // Reached only when no body is being held; an exception in the body step is only logged,
        // so the revive is still sent.
        Net.SendRevive(index, pos, inside, elevator, shipRoom);
    }

    internal static void DoRevive(int index, Vector3 pos, bool inside, bool elevator, bool shipRoom)
    {
        var start = StartOfRound.Instance;
        if (start == null || index < 0 || index >= start.allPlayerScripts.Length) return;
        var p = start.allPlayerScripts[index];
        // Receivers recheck only the index range and that the player is still dead; the gone and
        // held-body checks happen in HostRevive.
        if (p == null || !p.isPlayerDead) return;

        // The configured health is kept within 1..99: 0 becomes 1 and 150 becomes 99, so the
        // revivee never comes back at zero or full health.
        var health = Mathf.Clamp(C.BorrowedTimeHealth.Value, 1, 99);
        // mine decides whether the HUD and Borrowed Time branch or the model-visibility branch
        // runs further down.
        var mine = Local.Is(p);
        Plugin.Log.LogInfo($"Morphine: reviving {p.playerUsername}.");
        // One try wraps every reset step, so a failure part way through is logged and the steps
        // after it do not run.
        try
        {
            // Where the revivee is has to be right before TeleportPlayer, or they come back somewhere wrong
            p.isInsideFactory = inside;
            p.isInElevator = elevator;
            p.isInHangarShipRoom = shipRoom;
            p.ResetPlayerBloodObjects(p.isPlayerDead);
            p.isClimbingLadder = false;
            p.clampLooking = false;
            p.inVehicleAnimation = false;
            p.disableMoveInput = false;
            p.disableLookInput = false;
            p.disableInteract = false;
            p.ResetZAndXRotation();
            p.thisController.enabled = true;
            p.health = health;
            p.hasBeenCriticallyInjured = false;
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.criticallyInjured = false;
            if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("Limp", false);
            // The player is placed 0.2 units above the body position.
            p.TeleportPlayer(pos + Vector3.up * 0.2f);
            p.parentedToElevatorLastFrame = false;
            p.overrideGameOverSpectatePivot = null;
            start.SetPlayerObjectExtrapolate(false);
            p.setPositionOfDeadPlayer = false;
            p.DisablePlayerModel(start.allPlayerObjects[index], true, true);
            try { if (p.mapRadarDotAnimator != null) p.mapRadarDotAnimator.SetBool("dead", false); } catch { }
            if (p.nightVisionRadar != null) p.nightVisionRadar.enabled = false;
            if (p.helmetLight != null) p.helmetLight.enabled = false;
            p.Crouch(false);
            p.bleedingHeavily = false;
            if (p.deadBody != null)
            {
                // The old corpse is deactivated, destroyed and its reference cleared, so the
                // revived player no longer has a dead body; a failing DeactivateBody does not stop
                // the destroy.
                try { p.deadBody.DeactivateBody(false); } catch { }
                Object.Destroy(p.deadBody.gameObject);
                p.deadBody = null;
            }
            p.activatingItem = false;
            p.twoHanded = false;
            p.inShockingMinigame = false;
            p.inSpecialInteractAnimation = false;
            p.freeRotationInInteractAnimation = false;
            p.disableSyncInAnimation = false;
            p.inAnimationWithEnemy = null;
            p.holdingWalkieTalkie = false;
            p.speakingToWalkieTalkie = false;
            p.isSinking = false;
            p.isUnderwater = false;
            p.sinkingValue = 0f;
            if (p.statusEffectAudio != null) p.statusEffectAudio.Stop();
            p.DisableJetpackControlsLocally();
            if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("dead", false);
            p.hasBegunSpectating = false;
            p.externalForceAutoFade = Vector3.zero;
            p.hinderedMultiplier = 1f;
            p.isMovementHindered = 0;
            p.sourcesCausingSinking = 0;
            p.carryWeight = 1f;
            p.reverbPreset = start.shipReverb;
            if (SoundManager.Instance != null)
            {
                // Ear ringing, the voice pitch target and the live pitch are all set back to
                // normal for this player.
                SoundManager.Instance.earsRingingTimer = 0f;
                SoundManager.Instance.playerVoicePitchTargets[p.playerClientId] = 1f;
                SoundManager.Instance.SetPlayerPitch(1f, (int)p.playerClientId);
            }
            p.voiceMuffledByEnemy = false;
            try
            {
                // Voice settings are refreshed only if missing, then checked again because the
                // refresh may not supply them. Components are initialized when there is no voice
                // source yet, and then the low-pass override is cleared. A failure here is logged
                // as a warning and the revive continues.
                if (p.currentVoiceChatIngameSettings == null) start.RefreshPlayerVoicePlaybackObjects();
                if (p.currentVoiceChatIngameSettings != null)
                {
                    if (p.currentVoiceChatIngameSettings.voiceAudio == null)
                        p.currentVoiceChatIngameSettings.InitializeComponents();
                    var occ = p.currentVoiceChatIngameSettings.voiceAudio != null
                        ? p.currentVoiceChatIngameSettings.voiceAudio.GetComponent<OccludeAudio>() : null;
                    if (occ != null) occ.overridingLowPass = false;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Revive (voice): {e.Message}"); }

            // The revivee comes back from the death screen and starts on Borrowed Time
            if (mine)
            {
                var hm = HUDManager.Instance;
                p.spectatedPlayerScript = null;
                hm.audioListenerLowPass.enabled = false;
                start.SetSpectateCameraToGameOverMode(false, p);
                hm.gasHelmetAnimator.SetBool("gasEmitting", false);
                hm.RemoveSpectateUI();
                hm.gameOverAnimator.SetTrigger("revive");
                hm.UpdateHealthUI(health, false);
                hm.HideHUD(false);
                if (p.thisPlayerModel != null) p.thisPlayerModel.enabled = true;
                hm.SetCracksOnVisor(health);
                // Other buffs and the racing heart are cleared before Borrowed Time is added, so
                // the revivee starts with Borrowed Time for the configured number of seconds.
                Buffs.Clear();
                RacingHeart.Clear();
                Buffs.Add(BuffKind.BorrowedTime, C.BorrowedTimeLength.Value);
                // The tip rounds the length for display: 29.6 seconds shows as 30.
                hm.DisplayTip("Borrowed Time",
                    $"You're back, barely. Get healed to {C.SafeHealth.Value} health within {Mathf.RoundToInt(C.BorrowedTimeLength.Value)} seconds, or you're gone for the day.",
                    true, false, "LC_Tip1");
            }
            else
            {
                // Everyone else sees the model again
                if (p.thisPlayerModel != null) p.thisPlayerModel.enabled = true;
                if (p.thisPlayerModelLOD1 != null) p.thisPlayerModelLOD1.enabled = true;
                if (p.thisPlayerModelLOD2 != null) p.thisPlayerModelLOD2.enabled = true;
            }

            start.allPlayersDead = false;
            // Adds one living player, capped at connectedPlayersAmount + 1: with 3 connected and 3
            // living it becomes 4, and with 3 connected and 4 living it stays 4.
            start.livingPlayers = Mathf.Min(start.connectedPlayersAmount + 1, start.livingPlayers + 1);
            try { start.SendChangedWeightEvent(); } catch { }
            HUDManager.Instance.UpdateBoxesSpectateUI();
            start.UpdatePlayerVoiceEffects();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Revive: {e}");
        }
    }

    // ---------- every client's own countdown ----------
    // Healed back to the safe amount is a win; the time running out is a loss.
    internal static void TickLocal(PlayerControllerB me)
    {
        // Only the healed case is checked here: nothing happens without Borrowed Time or while
        // dead, and health at or above SafeHealth removes the buff, so with SafeHealth 50 a player
        // at exactly 50 is stabilized.
        if (!Buffs.Has(BuffKind.BorrowedTime) || me.isPlayerDead) return;
        if (me.health >= C.SafeHealth.Value)
        {
            Buffs.Remove(BuffKind.BorrowedTime);
            HUDManager.Instance.DisplayTip("Stabilized", "You'll live.");
        }
    }

    internal static void BorrowedTimeRanOut(PlayerControllerB me)
    {
        if (me == null || me.isPlayerDead) return;
        // Marked gone before KillPlayer, so IsGone is already true if a body spawns during the
        // kill and BodyMade labels it.
        MarkGone(me);
        // Api.BorrowedTimeRanOut is true only while KillPlayer runs; the finally resets it even if
        // the kill throws. GoneLeaveBody decides whether a body is left.
        Api.BorrowedTimeRanOut = true;
        try { me.KillPlayer(Vector3.zero, C.GoneLeaveBody.Value, CauseOfDeath.Unknown, 0, default, false); }
        finally { Api.BorrowedTimeRanOut = false; }
    }

    // ---------- gone for the day ----------
    internal static void MarkGone(PlayerControllerB me)
    {
        if (me == null) return;
        // Recorded locally first, then sent to the others by client index.
        SetGone((int)me.playerClientId);
        Net.SendGone((int)me.playerClientId);
    }

    internal static void SetGone(int index)
    {
        // The set ignores duplicates, so marking someone twice only relabels the body.
        gone.Add(index);
        LabelBody(index); // their body, if there is one already
    }

    /// <summary>
    /// Exposes the live set itself, so readers see later additions and clears.
    /// </summary>
    internal static IEnumerable<int> Gone => gone;

    // The body's scan node tells everyone it can't be revived.
    private static void LabelBody(int index)
    {
        try
        {
            var start = StartOfRound.Instance;
            if (start == null || index < 0 || index >= start.allPlayerScripts.Length) return;
            var p = start.allPlayerScripts[index];
            var body = p != null ? p.deadBody : null;
            if (body == null) return;
            // Searches inactive children too; any exception is swallowed and the label stays as it
            // was.
            var node = body.GetComponentInChildren<ScanNodeProperties>(true);
            if (node != null) node.headerText = $"{p.playerUsername} - can't be revived today";
        }
        catch { }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SpawnDeadBody))]
    [HarmonyPostfix]
    private static void BodyMade(PlayerControllerB __instance)
    {
        // Covers bodies spawned after the player was marked, which SetGone's labelling could not
        // reach.
        if (IsGone(__instance)) LabelBody((int)__instance.playerClientId);
    }

    // ---------- other mods' revives ----------
    // Applied by hand: BunkbedRevive and UsualScrap are both optional, and neither has to be installed. Once the game is up
    // their plugins are loaded.
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void PatchOthers()
    {
        // Runs on every StartOfRound.Start, but the flag limits the patching to the first call;
        // Reset does not clear it.
        if (othersPatched) return;
        othersPatched = true;
        var harmony = new Harmony("Tavren.FrailtyMedical.revive");

        try
        {
            // Types and methods are looked up by name, so a mod that isn't installed yields null
            // and its block is skipped; each mod has its own try, so a failure with one does not
            // stop the other.
            var bunk = AccessTools.TypeByName("BunkbedRevive.BunkbedController");
            if (bunk != null)
            {
                var can = AccessTools.Method(bunk, "CanRevive", new[] { typeof(int), typeof(bool) });
                if (can != null)
                {
                    harmony.Patch(can, prefix: new HarmonyMethod(typeof(Revive), nameof(BunkbedCanRevive)));
                    Plugin.Log.LogInfo("BunkbedRevive found: players gone for the day can't be revived on the bunk bed.");
                }
                else Plugin.Log.LogWarning("BunkbedRevive: CanRevive not found (newer version?) - gone players may be revivable there.");
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"BunkbedRevive: {e.Message}"); }

        try
        {
            var defib = AccessTools.TypeByName("UsualScrap.Behaviors.DefibrillatorScript");
            if (defib != null)
            {
                // FindBody gets a prefix and a finalizer that hide and restore gone bodies, and
                // RevivePlayer gets a prefix that blocks gone ids; each is patched if it is found,
                // even without the other.
                var find = AccessTools.Method(defib, "FindBody");
                var revive = AccessTools.Method(defib, "RevivePlayer", new[] { typeof(int), typeof(Vector3) });
                if (find != null)
                    harmony.Patch(find, prefix: new HarmonyMethod(typeof(Revive), nameof(HideGoneBodies)),
                        finalizer: new HarmonyMethod(typeof(Revive), nameof(ShowGoneBodies)));
                if (revive != null)
                    harmony.Patch(revive, prefix: new HarmonyMethod(typeof(Revive), nameof(DefibRevive)));
                if (find != null && revive != null)
                    Plugin.Log.LogInfo("UsualScrap found: its Defibrillator can't revive players gone for the day.");
                else Plugin.Log.LogWarning("UsualScrap: Defibrillator methods not found (newer version?) - gone players may be revivable with it.");
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"UsualScrap Defibrillator: {e.Message}"); }
    }

    // The bed's own rule, cut off for the gone
    private static bool BunkbedCanRevive(int id, ref bool __result)
    {
        // Harmony prefix: returning true runs the bed's own CanRevive, while for a gone id it sets
        // the result to false and returns false to skip the original.
        if (!gone.Contains(id)) return true;
        __result = false;
        return false;
    }

    // Skipped for the gone
    private static bool DefibRevive(int PlayerID) => !gone.Contains(PlayerID);

    // FindBody finds by PlayerRagdoll - cleared for the scan and brought back after
    private static void HideGoneBodies()
    {
        // Cleared first so only colliders moved by this scan are restored; when no one is gone,
        // nothing is moved.
        hidden.Clear();
        if (gone.Count == 0) return;
        try
        {
            var ragdoll = LayerMask.NameToLayer("PlayerRagdoll");
            foreach (var body in Object.FindObjectsOfType<DeadBodyInfo>())
            {
                if (body == null || !gone.Contains(body.playerObjectId)) continue;
                // Only colliders on the PlayerRagdoll layer are moved, to layer 0, and each is
                // recorded with the ragdoll layer it goes back to.
                foreach (var col in body.GetComponentsInChildren<Collider>(true))
                    if (col.gameObject.layer == ragdoll)
                    {
                        hidden.Add(new(col.gameObject, ragdoll));
                        col.gameObject.layer = 0;
                    }
            }
        }
        catch { }
    }

    private static void ShowGoneBodies()
    {
        // Runs as a finalizer, so layers are put back even if FindBody throws; objects destroyed
        // in the meantime are skipped.
        foreach (var pair in hidden)
            if (pair.Key != null) pair.Key.layer = pair.Value;
        hidden.Clear();
    }

    // A new day: everyone can be revived again, and Borrowed Time ends.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    [HarmonyPostfix]
    private static void NewDay()
    {
        // Clears every gone mark and ends the local Borrowed Time after the game's own revival of
        // the dead.
        gone.Clear();
        if (Buffs.Has(BuffKind.BorrowedTime)) Buffs.Remove(BuffKind.BorrowedTime);
    }

    // A new game leaves the menu
    internal static void Reset() => gone.Clear();
}
