// Stand-in for the game's own assembly (Assembly-CSharp): the player controller and the dead body it leaves.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool criticallyInjured, hasBeenCriticallyInjured, bleedingHeavily;

        // Stamina: drains while sprinting over sprintTime seconds, refills over 10.
        public float sprintMeter = 1f;
        public float sprintTime = 11f;
        public bool isSprinting;
        public Image sprintMeterUI;

        // The body: camera at eye height, the rig under the body animator, the hand's item holder.
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public Transform localItemHolder;
        public CharacterController thisController;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2;
        public Animator mapRadarDotAnimator;
        public Light helmetLight, nightVisionRadar;
        public AudioSource itemAudio, statusEffectAudio;
        public VoiceSettings currentVoiceChatIngameSettings;
        public ReverbPreset reverbPreset;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;

        // Items
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool twoHanded, activatingItem, isGrabbingObjectAnimation, inTerminalMenu;
        public float carryWeight = 1f;
        public float grabDistance = 3f;
        private int interactableObjectsMask = 1073742656;
        private float timeSinceSwitchingSlots;
        private bool throwingObject = false;
        public DeadBodyInfo deadBody;

        // State the game keeps and a revive resets.
        public bool isInElevator, isInHangarShipRoom, isInsideFactory;
        public bool clampLooking, disableLookInput, disableMoveInput, disableInteract, disableSyncInAnimation;
        public bool disconnectedMidGame, freeRotationInInteractAnimation, hasBegunSpectating;
        public bool holdingWalkieTalkie, speakingToWalkieTalkie, inShockingMinigame, inSpecialInteractAnimation;
        public bool inVehicleAnimation, isClimbingLadder, isSinking, isUnderwater;
        public bool parentedToElevatorLastFrame, setPositionOfDeadPlayer, voiceMuffledByEnemy;
        public float drunkness, drunknessInertia, insanityLevel, maxInsanityLevel = 50f, poison;
        public float hinderedMultiplier = 1f, sinkingValue;
        public int isMovementHindered, sourcesCausingSinking;
        public Vector3 externalForceAutoFade;
        public object inAnimationWithEnemy;
        public Transform overrideGameOverSpectatePivot;
        public PlayerControllerB spectatedPlayerScript;

        private List<KeyValuePair<Transform, Quaternion>> restPose;

        private bool IsLocal => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            timeSinceSwitchingSlots += Time.deltaTime;
            if (isPlayerDead || !isPlayerControlled) return;
            sprintMeter = Mathf.Clamp01(isSprinting ? sprintMeter - Time.deltaTime / sprintTime : sprintMeter + Time.deltaTime / 10f);
            if (sprintMeterUI != null) sprintMeterUI.fillAmount = sprintMeter;
            if (!IsLocal) return;
            SetHoverTipAndCurrentInteractTrigger();
            SetPlayerSanityLevel();
        }

        // The body animator's pose: the rig goes back to rest each frame before anything bends it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (playerBodyAnimator == null) return;
            if (restPose == null)
            {
                restPose = new List<KeyValuePair<Transform, Quaternion>>();
                foreach (Transform t in playerBodyAnimator.GetComponentsInChildren<Transform>(true))
                    restPose.Add(new KeyValuePair<Transform, Quaternion>(t, t.localRotation));
            }
            foreach (var kv in restPose) kv.Key.localRotation = kv.Value;
        }

        // What the crosshair is on, within reach.
        private GrabbableObject LookedAtItem()
        {
            if (gameplayCamera == null) return null;
            Transform cam = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(cam.position, cam.forward), out RaycastHit hit, grabDistance, interactableObjectsMask)) return null;
            return hit.collider.GetComponent<GrabbableObject>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            GrabbableObject g = isGrabbingObjectAnimation ? null : LookedAtItem();
            bool show = g != null && !g.isHeld;
            if (cursorIcon != null) cursorIcon.enabled = show;
            if (cursorTip != null) cursorTip.text = show ? "Grab : [E]" : "";
        }

        // Alone, fear builds up; near a living teammate it fades.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPlayerSanityLevel()
        {
            bool alone = true;
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
                foreach (PlayerControllerB p in round.allPlayerScripts)
                    if (p != null && p != this && !p.isPlayerDead && Vector3.Distance(p.transform.position, transform.position) < 15f) alone = false;
            insanityLevel = Mathf.Clamp(insanityLevel + (alone ? 0.5f : -1f) * Time.deltaTime, 0f, maxInsanityLevel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            if (isPlayerDead || twoHanded || throwingObject || FreeSlot() < 0) return;
            GrabbableObject g = LookedAtItem();
            // The grab goes straight to the client step here; in the game BeginGrabObject first
            // calls a server RPC, which validates the grab before the client RPC runs.
            if (g != null && !g.isHeld) GrabObjectClientRpc(true, g);
        }

        // The grab lands: the item goes into the current slot if it is free, else the first free one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectClientRpc(bool grabValidated, GrabbableObject grabbedObject)
        {
            if (!grabValidated || grabbedObject == null) return;
            int slot = FreeSlot();
            if (slot < 0) return;
            if (currentlyHeldObjectServer != null && slot != currentItemSlot) currentlyHeldObjectServer.isPocketed = true;
            currentItemSlot = slot;
            ItemSlots[slot] = grabbedObject;
            carryWeight += Mathf.Max(0f, grabbedObject.itemProperties != null ? grabbedObject.itemProperties.weight - 1f : 0f);
            if (grabbedObject.NetworkObject != null) grabbedObject.NetworkObject.ChangeOwnership(playerClientId);
            Hold(grabbedObject);
        }

        private int FreeSlot()
        {
            if (ItemSlots[currentItemSlot] == null) return currentItemSlot;
            return System.Array.IndexOf(ItemSlots, null);
        }

        private void Hold(GrabbableObject g)
        {
            currentlyHeldObjectServer = g;
            g.isHeld = true;
            g.isPocketed = false;
            g.playerHeldBy = this;
            g.parentObject = localItemHolder;
            twoHanded = g.itemProperties != null && g.itemProperties.twoHanded;
            if (IsLocal) g.SetControlTipsForItem();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem)
        {
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != ItemSlots[slot]) currentlyHeldObjectServer.isPocketed = true;
            currentItemSlot = slot;
            timeSinceSwitchingSlots = 0f;
            currentlyHeldObjectServer = ItemSlots[slot];
            if (currentlyHeldObjectServer != null) Hold(currentlyHeldObjectServer);
            else
            {
                twoHanded = false;
                if (IsLocal && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
            }
        }

        // The server's copy of the switch; the shared world has already switched.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToSlotServerRpc(int slot)
        {
            // Runs in place with no network call; in the game this is a server RPC that passes the
            // switch on to the other clients.
            if (slot != currentItemSlot) SwitchToItemSlot(slot, null);
        }

        // Takes the item out of its slot and lays it down.
        private GrabbableObject Release(int slot, Vector3 at)
        {
            GrabbableObject g = ItemSlots[slot];
            if (g == null) return null;
            ItemSlots[slot] = null;
            carryWeight = Mathf.Max(1f, carryWeight - Mathf.Max(0f, g.itemProperties != null ? g.itemProperties.weight - 1f : 0f));
            if (currentlyHeldObjectServer == g)
            {
                currentlyHeldObjectServer = null;
                twoHanded = false;
                if (IsLocal && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
            }
            g.isHeld = false;
            g.isPocketed = false;
            g.playerHeldBy = null;
            g.parentObject = null;
            g.transform.position = at;
            g.isInShipRoom = isInHangarShipRoom;
            g.isInElevator = isInElevator;
            return g;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            // parentObjectTo and matchRotationOfParent are ignored and the item is only moved, to
            // placePosition or half a unit in front of the player, where the game parents it and
            // sends the drop over the network.
            Release(currentItemSlot, placeObject ? placePosition : transform.position + transform.forward * 0.5f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnHeldObject()
        {
            GrabbableObject g = Release(currentItemSlot, transform.position);
            if (g == null) return;
            if (g.NetworkObject != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn(true);
            else Object.Destroy(g.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // Only the local, living player takes damage here, and callRPC, hasDamageSFX and
            // fallDamage are ignored, so no other client hears of it; the game sends the damage on
            // when callRPC is set.
            if (!IsLocal || isPlayerDead) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
            else if (health < 10 && !criticallyInjured) MakeCriticallyInjured(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default, bool a6 = false)
        {
            // No ownership check and no network call here, unlike the game: the death lands on
            // whichever instance is called and the round's living count drops at once, while
            // bodyVelocity, causeOfDeath, deathAnimation and positionOffset are ignored.
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            activatingItem = false;
            for (int i = 0; i < ItemSlots.Length; i++) Release(i, transform.position);
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("dead", true);
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
            {
                round.livingPlayers = Mathf.Max(0, round.livingPlayers - 1);
                round.allPlayersDead = round.livingPlayers == 0;
            }
            if (spawnBody) SpawnDeadBody();
        }

        // A ragdoll where the player stood: parts on the ragdoll layer, a grab point and a scan node.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDeadBody()
        {
            // The game spawns the body from a ragdoll prefab; this stub builds one on the spot
            // from four boxed rigidbodies, a scan node and a grab object.
            var go = new GameObject(playerUsername + " body");
            go.transform.position = transform.position;
            DeadBodyInfo body = go.AddComponent<DeadBodyInfo>();
            body.playerObjectId = (int)playerClientId;
            int layer = Mathf.Max(0, LayerMask.NameToLayer("PlayerRagdoll"));
            string[] names = { "spine", "head", "leg.L", "leg.R" };
            Vector3[] at = { new Vector3(0f, 0.15f, 0f), new Vector3(0f, 0.15f, 0.7f), new Vector3(-0.15f, 0.1f, -0.7f), new Vector3(0.15f, 0.1f, -0.7f) };
            body.bodyParts = new Rigidbody[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var part = new GameObject(names[i]);
                part.layer = layer;
                part.transform.SetParent(go.transform, false);
                part.transform.localPosition = at[i];
                part.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.5f);
                body.bodyParts[i] = part.AddComponent<Rigidbody>();
            }
            var scan = new GameObject("ScanNode");
            scan.transform.SetParent(go.transform, false);
            ScanNodeProperties node = scan.AddComponent<ScanNodeProperties>();
            node.headerText = playerUsername + "'s body";
            node.nodeType = 1;
            go.AddComponent<NetworkObject>();
            var grab = go.AddComponent<RagdollGrabbableObject>();
            grab.itemProperties = ScriptableObject.CreateInstance<Item>();
            grab.itemProperties.itemName = "Body";
            grab.itemProperties.twoHanded = true;
            grab.itemProperties.weight = 1.1f;
            body.grabBodyObject = grab;
            grab.NetworkObject.Spawn();
            deadBody = body;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
            if (enable) hasBeenCriticallyInjured = true;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        public void ResetZAndXRotation() => transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);

        /// <summary>
        /// These three do nothing in this stub; the game's versions reset blood, crouch the player
        /// and turn off jetpack controls.
        /// </summary>
        public void ResetPlayerBloodObjects(bool resetBodyBlood = true) { }

        public void Crouch(bool crouch) { }

        public void DisableJetpackControlsLocally() { }

        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            // disableLocalArms is ignored here, where the game also hides the first-person arms
            // when it is set.
            foreach (SkinnedMeshRenderer r in playerObject.GetComponentsInChildren<SkinnedMeshRenderer>(true)) r.enabled = enable;
        }
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public Rigidbody[] bodyParts;
    public GrabbableObject grabBodyObject;

    public void DeactivateBody(bool setActive) => gameObject.SetActive(setActive);
}
