/*
 * Runs the morphine revive, Last Breath and the terminal store for medical items. A reviver's
 * client picks the dead body inside a 35-degree view cone and within range, then sends a request.
 * The host checks it, despawns the grabbable body and sends the revive on. DoRevive restores that
 * player's state; the revived player's own client additionally resets its HUD and starts the Last
 * Breath timer. A per-client set of gone ids blocks further revives until ReviveDeadPlayers clears
 * it. Shop, on Terminal Awake, registers a keyword, confirmation nodes and an info page for each
 * sold definition. It then adds or removes the buy nouns according to the store setting each time
 * the terminal is used.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace FrailtyMedical
{
    // Morphine revive: the host despawns the dead player's body and every client brings the
    // player back where the body lay. A player marked gone can't be revived until the next day.

    // Last Breath: after a revive, heal to LastBreathSafeHealth within LastBreathTime or die.
    [HarmonyPatch]
    internal static class Revive
    {
        /// <summary>
        /// Client ids of players who ran out of Last Breath. MarkGone and SetGone fill it; Reset
        /// and NewDay clear it.
        /// </summary>
        private static readonly HashSet<int> gone = new HashSet<int>();

        private static MedConfig C
        {
            get { return MedConfig.Instance; }
        }

        internal static bool IsGone(PlayerControllerB p)
        {
            // The id is cast to int to match the player indices used in messages; a null player
            // never counts as gone.
            return p != null && gone.Contains((int)p.playerClientId);
        }

        // Where the body is: the average of its parts, else the body's own transform.
        internal static Vector3 BodyPosition(PlayerControllerB p)
        {
            DeadBodyInfo body = (p != null) ? p.deadBody : null;
            if (body == null)
                return (p != null) ? p.transform.position : Vector3.zero;

            if (body.bodyParts != null && body.bodyParts.Length > 0)
            {
                // Centroid of the non-null rigidbodies; for example parts at (0,0,0), (2,0,0) and
                // (1,3,0) give (1,1,0). If every part is null, the body transform is used.
                Vector3 sum = Vector3.zero;
                int n = 0;
                foreach (Rigidbody r in body.bodyParts)
                {
                    if (r != null)
                    {
                        sum += r.position;
                        n++;
                    }
                }
                if (n > 0)
                    return sum / n;
            }

            return body.transform.position;
        }

        internal static PlayerControllerB FindTarget(PlayerControllerB me)
        {
            StartOfRound sor = StartOfRound.Instance;
            Camera cam = me.gameplayCamera;
            if (sor == null || cam == null)
                return null;

            PlayerControllerB best = null;
            // The starting value works as a 35-degree cone limit. The body nearest the camera's
            // forward direction wins, not the closest one.
            float bestAngle = 35f;
            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                // Skipped: the reviver, living players, missing or deactivated bodies and players
                // marked gone.
                if (p == null || p == me || !p.isPlayerDead || p.deadBody == null ||
                    p.deadBody.deactivated || IsGone(p))
                    continue;
                // A body being carried can't be targeted; HostRevive rejects that case again.
                if (p.deadBody.grabBodyObject != null && p.deadBody.grabBodyObject.isHeld)
                    continue;

                Vector3 to = BodyPosition(p) - cam.transform.position;
                // 0.5 units of slack over the configured range, measured from the camera to the
                // body centroid; with ReviveRange 2 a body up to 2.5 away qualifies.
                if (to.magnitude > C.ReviveRange.Value + 0.5f)
                    continue;
                float a = Vector3.Angle(cam.transform.forward, to);
                if (a < bestAngle)
                {
                    bestAngle = a;
                    best = p;
                }
            }
            return best;
        }

        internal static void Request(PlayerControllerB reviver, PlayerControllerB target)
        {
            // The revived player takes the reviver's inside, elevator and ship-room flags, not
            // their own.
            Net.SendReviveRequest((int)target.playerClientId, BodyPosition(target),
                reviver.isInsideFactory, reviver.isInElevator, reviver.isInHangarShipRoom);
        }

        internal static void HostRevive(int index, Vector3 pos, bool inside, bool elevator, bool shipRoom)
        {
            StartOfRound sor = StartOfRound.Instance;
            // The index arrives over the network, so it is bounds-checked before indexing
            // allPlayerScripts.
            if (sor == null || index < 0 || index >= sor.allPlayerScripts.Length)
                return;
            PlayerControllerB p = sor.allPlayerScripts[index];
            // The host refuses living players, players who disconnected mid-game and anyone marked
            // gone. DoRevive checks only isPlayerDead, so this is where those rules are enforced.
            if (p == null || !p.isPlayerDead ||
                ((!p.isPlayerControlled && p.disconnectedMidGame) || IsGone(p)))
                return;

            try
            {
                GrabbableObject gb = (p.deadBody != null) ? p.deadBody.grabBodyObject : null;
                // A body picked up since the request aborts the revive entirely and nothing is
                // sent.
                if (gb != null && gb.isHeld)
                    return;
                // Despawning with destroy=true removes the grabbable body on the network. A
                // failure here is only logged, and the revive still goes out below.
                if (gb != null && gb.NetworkObject != null && gb.NetworkObject.IsSpawned)
                    gb.NetworkObject.Despawn(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Revive (body): " + e.Message);
            }

            Net.SendRevive(index, pos, inside, elevator, shipRoom);
        }

        internal static void DoRevive(int index, Vector3 pos, bool inside, bool elevator, bool shipRoom)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || index < 0 || index >= sor.allPlayerScripts.Length)
                return;
            PlayerControllerB p = sor.allPlayerScripts[index];
            if (p == null || !p.isPlayerDead)
                return;

            // Revive health is kept in 1..99; a configured 0 becomes 1 and 150 becomes 99.
            int hp = Mathf.Clamp(C.LastBreathHealth.Value, 1, 99);
            // Only the client whose local player is being revived runs the HUD and Last Breath
            // block further down.
            bool mine = Local.Is(p);
            Plugin.Log.LogInfo("Morphine: reviving " + p.playerUsername + ".");

            try
            {
                p.isInsideFactory = inside;
                p.isInElevator = elevator;
                p.isInHangarShipRoom = shipRoom;

                // Called while isPlayerDead is still true, so it receives true.
                p.ResetPlayerBloodObjects(p.isPlayerDead);
                p.isClimbingLadder = false;
                p.clampLooking = false;
                p.inVehicleAnimation = false;
                p.disableMoveInput = false;
                p.disableLookInput = false;
                p.disableInteract = false;
                p.ResetZAndXRotation();
                p.thisController.enabled = true;
                p.health = hp;
                p.hasBeenCriticallyInjured = false;
                p.isPlayerDead = false;
                p.isPlayerControlled = true;
                p.criticallyInjured = false;

                if (p.playerBodyAnimator != null)
                    p.playerBodyAnimator.SetBool("Limp", false);

                // Placed 0.2 units above the body position so the player doesn't start inside the
                // floor.
                p.TeleportPlayer(pos + Vector3.up * 0.2f, false, 0f, false, true);
                p.parentedToElevatorLastFrame = false;
                p.overrideGameOverSpectatePivot = null;
                sor.SetPlayerObjectExtrapolate(false);
                p.setPositionOfDeadPlayer = false;
                p.DisablePlayerModel(p.gameObject, true, true);

                if (p.helmetLight != null)
                    p.helmetLight.enabled = false;
                p.Crouch(false);
                p.bleedingHeavily = false;

                // The corpse is deactivated (errors ignored), destroyed and unlinked, so later
                // code sees no dead body for this player.
                if (p.deadBody != null)
                {
                    try { p.deadBody.DeactivateBody(false); } catch { }
                    UnityEngine.Object.Destroy(p.deadBody.gameObject);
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
                if (p.statusEffectAudio != null)
                    p.statusEffectAudio.Stop();
                p.DisableJetpackControlsLocally();
                if (p.playerBodyAnimator != null)
                    p.playerBodyAnimator.SetBool("dead", false);
                p.hasBegunSpectating = false;
                p.externalForceAutoFade = Vector3.zero;

                // Clear hindrance, sinking, weight, reverb, ear ringing and voice pitch.
                p.hinderedMultiplier = 1f;
                p.isMovementHindered = 0;
                p.sourcesCausingSinking = 0;
                p.carryWeight = 1f;
                p.reverbPreset = sor.shipReverb;

                if (SoundManager.Instance != null)
                {
                    SoundManager.Instance.earsRingingTimer = 0f;
                    // The pitch target array is indexed by client id and reset to normal pitch.
                    SoundManager.Instance.playerVoicePitchTargets[p.playerClientId] = 1f;
                    SoundManager.Instance.SetPlayerPitch(1f, (int)p.playerClientId);
                }

                // Voice: unmuffle and drop the low-pass override.
                p.voiceMuffledByEnemy = false;
                try
                {
                    // Voice objects are refreshed only if this player has none, then checked
                    // again, because the refresh may still not supply them.
                    if (p.currentVoiceChatIngameSettings == null)
                        sor.RefreshPlayerVoicePlaybackObjects();

                    if (p.currentVoiceChatIngameSettings != null)
                    {
                        if (p.currentVoiceChatIngameSettings.voiceAudio == null)
                            p.currentVoiceChatIngameSettings.InitializeComponents();

                        OccludeAudio occ = (p.currentVoiceChatIngameSettings.voiceAudio != null)
                            ? p.currentVoiceChatIngameSettings.voiceAudio.GetComponent<OccludeAudio>()
                            : null;
                        if (occ != null)
                            occ.overridingLowPass = false;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Revive (voice): " + e.Message);
                }

                if (mine)
                {
                    HUDManager hud = HUDManager.Instance;
                    p.spectatedPlayerScript = null;
                    // Takes the local player out of spectating: low-pass off, game-over camera
                    // off, spectate UI removed, revive animation triggered.
                    hud.audioListenerLowPass.enabled = false;
                    sor.SetSpectateCameraToGameOverMode(false, p);
                    hud.gasHelmetAnimator.SetBool("gasEmitting", false);
                    hud.RemoveSpectateUI();
                    hud.gameOverAnimator.SetTrigger("revive");
                    hud.UpdateHealthUI(hp, false);
                    hud.SetCracksOnVisor(hp);

                    // Buffs are cleared before Last Breath is added for LastBreathTime seconds.
                    // TickLocal ends the buff on healing, and LastBreathRanOut handles running
                    // out.
                    Buffs.Clear();
                    Buffs.Add(BuffKind.LastBreath, C.LastBreathTime.Value);
                    hud.DisplayTip("Last Breath", string.Format(
                        "You're back, barely. Get healed to {0} health within {1} seconds, or you're gone for the day.",
                        C.LastBreathSafeHealth.Value, Mathf.RoundToInt(C.LastBreathTime.Value)),
                        true, false, "LC_Tip1");
                }

                // Count the player as living again.
                sor.allPlayersDead = false;
                // Capped at connectedPlayersAmount + 1; with 3 connected, a count of 4 stays 4,
                // while 2 becomes 3.
                sor.livingPlayers = Mathf.Min(sor.connectedPlayersAmount + 1, sor.livingPlayers + 1);

                try { sor.SendChangedWeightEvent(); } catch { }
                HUDManager.Instance.UpdateBoxesSpectateUI();
                sor.UpdatePlayerVoiceEffects();
            }
            catch (Exception e)
            {
                // An exception skips the rest of the restore steps, and the player may be left
                // partly revived; it is logged as an error.
                Plugin.Log.LogError("Revive: " + e);
            }
        }

        internal static void TickLocal(PlayerControllerB me)
        {
            // Only acts while Last Breath is active and the local player is alive.
            if (!Buffs.Has(BuffKind.LastBreath) || me.isPlayerDead)
                return;
            // Reaching LastBreathSafeHealth or more ends Last Breath; health below it leaves the
            // timer running.
            if (me.health >= C.LastBreathSafeHealth.Value)
            {
                Buffs.Remove(BuffKind.LastBreath);
                HUDManager.Instance.DisplayTip("Stabilized", "You'll live.", false, false, "LC_Tip1");
            }
        }

        // Called on the local client only. The player is marked gone and killed, so no revive
        // until the next day.
        internal static void LastBreathRanOut(PlayerControllerB me)
        {
            if (me == null || me.isPlayerDead)
                return;
            // Marking comes before the kill, so the player is already gone when the death is
            // processed.
            MarkGone(me);
            me.KillPlayer(Vector3.zero, false, CauseOfDeath.Unknown, 0, default(Vector3));
        }

        internal static void MarkGone(PlayerControllerB me)
        {
            if (me == null)
                return;
            gone.Add((int)me.playerClientId);
            // The id is recorded locally and also sent with Net.SendGone.
            Net.SendGone((int)me.playerClientId);
        }

        internal static void SetGone(int index)
        {
            // Records an id without sending anything, for ids received from elsewhere.
            gone.Add(index);
        }

        internal static void Reset()
        {
            gone.Clear();
        }

        [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
        [HarmonyPostfix]
        private static void NewDay()
        {
            // Runs after the game's own new-day revive: every gone mark is dropped, along with any
            // Last Breath still running on this client.
            gone.Clear();
            if (Buffs.Has(BuffKind.LastBreath))
                Buffs.Remove(BuffKind.LastBreath);
        }
    }

    // The terminal store: adds every sold medical item as an orderable entry.
    [HarmonyPatch(typeof(Terminal))]
    internal static class Shop
    {
        /// <summary>
        /// Links one definition to its item, its keyword, the confirmation node (node1), the
        /// ordered node (node2), the info node and the two nouns that point at them.
        /// </summary>
        internal class Entry
        {
            public MedDef def;
            public Item item;
            public TerminalKeyword keyword;
            public TerminalNode node1;
            public TerminalNode node2;
            public TerminalNode info;
            public CompatibleNoun noun;
            public CompatibleNoun infoNoun;
        }

        private static readonly List<Entry> entries = new List<Entry>();
        private static TerminalKeyword buyKeyword;
        private static TerminalKeyword infoKeyword;
        internal static Terminal Current;

        internal static List<Entry> Entries
        {
            get { return entries; }
        }

        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void Awake(Terminal __instance)
        {
            // Register throws if the buy, confirm or deny keywords are missing; the error is
            // logged and the store stays unpatched.
            try { Register(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Store: " + e); }
        }

        private static void Register(Terminal t)
        {
            Current = t;
            entries.Clear();

            TerminalNodesList nodes = t.terminalNodes;
            buyKeyword = nodes.allKeywords.First(k => k.word == "buy");
            infoKeyword = nodes.allKeywords.FirstOrDefault(k => k.word == "info");
            TerminalKeyword confirm = nodes.allKeywords.First(k => k.word == "confirm");
            TerminalKeyword deny = nodes.allKeywords.First(k => k.word == "deny");
            // The cancel node is borrowed from the first existing buy noun's second option and
            // reused as every new entry's deny result.
            TerminalNode cancelled = buyKeyword.compatibleNouns[0].result.terminalOptions[1].result;

            // Working copies; new items and keywords are appended, then written back to the
            // terminal after the loop.
            List<Item> items = t.buyableItemsList.ToList();
            List<TerminalKeyword> keywords = nodes.allKeywords.ToList();

            foreach (MedDef d in MedDefs.All)
            {
                if (!d.sold)
                    continue;
                Item item = MedItems.ItemFor(d);
                if (item == null)
                    continue;

                // An item already on the buy list keeps its index; otherwise it is appended. That
                // index becomes both nodes' buyItemIndex.
                int itemIndex = items.IndexOf(item);
                if (itemIndex < 0)
                {
                    items.Add(item);
                    itemIndex = items.Count - 1;
                }

                // Spaces become hyphens and the name is lowercased, so a name like "Blood Bag"
                // becomes the keyword "blood-bag".
                string word = d.itemName.ToLowerInvariant().Replace(" ", "-");
                Entry e = new Entry { def = d, item = item };
                // An existing keyword with the same word is reused, so a repeated Terminal Awake
                // doesn't create duplicates.
                e.keyword = keywords.FirstOrDefault(k => k.word == word);
                if (e.keyword == null)
                {
                    e.keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                    e.keyword.name = "FrailtyMedical_" + word;
                    e.keyword.word = word;
                    e.keyword.defaultVerb = buyKeyword;
                    keywords.Add(e.keyword);
                }

                // A buy noun already linked to this keyword means its nodes exist, and they are
                // reused; node2 is node1's first option, the confirm result.
                e.noun = buyKeyword.compatibleNouns.FirstOrDefault(n => n.noun == e.keyword);
                if (e.noun != null)
                {
                    e.node1 = e.noun.result;
                    e.node2 = e.node1.terminalOptions[0].result;
                }
                else
                {
                    // node2 is created first because node1's confirm option must point to it.
                    e.node2 = ScriptableObject.CreateInstance<TerminalNode>();
                    e.node2.name = "FrailtyMedical_" + word + "_2";
                    e.node2.displayText = "Ordered [variableAmount] " + d.itemName +
                        ". Your new balance is [playerCredits].\n\n" +
                        "Our contractors enjoy fast, free shipping while on the job! " +
                        "Any purchased items will arrive hourly at your approximate location.\n\n";
                    e.node2.clearPreviousText = true;
                    e.node2.maxCharactersToType = 15;

                    e.node1 = ScriptableObject.CreateInstance<TerminalNode>();
                    e.node1.name = "FrailtyMedical_" + word + "_1";
                    e.node1.displayText = "You have requested to order " + d.itemName +
                        ". Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\n" +
                        "Please CONFIRM or DENY.\n\n";
                    e.node1.clearPreviousText = true;
                    e.node1.maxCharactersToType = 35;
                    e.node1.isConfirmationNode = true;
                    e.node1.overrideOptions = true;
                    e.node1.terminalOptions = new[]
                    {
                        new CompatibleNoun(confirm, e.node2),
                        new CompatibleNoun(deny, cancelled)
                    };

                    // The new noun is not attached to the buy keyword here; Refresh adds it only
                    // when the store is enabled.
                    e.noun = new CompatibleNoun(e.keyword, e.node1);
                }

                // Indices and flags are written again even on reused nodes, since the item's list
                // position may differ on this terminal.
                e.node1.buyItemIndex = itemIndex;
                e.node2.buyItemIndex = itemIndex;
                e.node2.isConfirmationNode = false;
                e.node2.playSyncedClip = 0;

                if (infoKeyword != null)
                {
                    // An existing info noun for this keyword is reused; otherwise a new one is
                    // appended to the info keyword's nouns. The description text is rewritten
                    // either way.
                    e.infoNoun = infoKeyword.compatibleNouns?.FirstOrDefault(n => n.noun == e.keyword);
                    if (e.infoNoun == null)
                    {
                        e.info = ScriptableObject.CreateInstance<TerminalNode>();
                        e.info.name = "FrailtyMedical_" + word + "_info";
                        e.info.clearPreviousText = true;
                        e.infoNoun = new CompatibleNoun(e.keyword, e.info);
                        infoKeyword.compatibleNouns = (infoKeyword.compatibleNouns ?? new CompatibleNoun[0])
                            .Concat(new[] { e.infoNoun }).ToArray();
                    }
                    e.info = e.infoNoun.result;
                    e.info.displayText = "\n" + d.description + "\n\n";
                }

                entries.Add(e);
            }

            nodes.allKeywords = keywords.ToArray();
            t.buyableItemsList = items.ToArray();
            // Refresh sets prices and attaches the buy nouns straight after registration.
            Refresh();

            Plugin.Log.LogInfo(string.Format("Store: {0} medical items added.", entries.Count));
        }

        internal static bool IsSold(Entry e)
        {
            // The entry is not consulted; every entry follows the single StoreEnabled setting.
            return MedConfig.Instance.StoreEnabled.Value;
        }

        internal static void Refresh()
        {
            if (buyKeyword == null || entries.Count == 0)
                return;

            var compat = buyKeyword.compatibleNouns.ToList();
            foreach (Entry e in entries)
            {
                // Prices are floored at 1, so a definition returning 0 or less still costs 1. The
                // item value and both nodes' costs all get the same value.
                int price = Mathf.Max(1, e.def.price());
                e.item.creditsWorth = price;
                e.node1.itemCost = price;
                e.node2.itemCost = price;

                // The buy noun is added or removed so purchase words only resolve while the store
                // is enabled, with no duplicates.
                bool present = compat.Contains(e.noun);
                if (IsSold(e) && !present)
                    compat.Add(e.noun);
                else if (!IsSold(e) && present)
                    compat.Remove(e.noun);
            }
            buyKeyword.compatibleNouns = compat.ToArray();
        }

        [HarmonyPatch("BeginUsingTerminal")]
        [HarmonyPostfix]
        private static void Begin()
        {
            // Running Refresh each time the terminal is used picks up price and setting changes
            // made since registration.
            Refresh();
        }

        // The store page text, rewritten by StoreSections.
        [HarmonyPatch("TextPostProcess")]
        [HarmonyPostfix]
        private static void Text(ref string __result)
        {
            // On failure the page text is left as the game produced it, and a warning is logged.
            try { __result = StoreSections.Vanilla(__result); }
            catch (Exception e) { Plugin.Log.LogWarning("Store page: " + e.Message); }
        }
    }
}
