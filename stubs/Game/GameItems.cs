// Stand-in for the game's own assembly (Assembly-CSharp): items, the objects that carry them, scan nodes and the level's scrap table.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public int creditsWorth;
    public int minValue, maxValue;
    public float weight = 1f;
    public bool isScrap, twoHanded, isConductiveMetal;
    public Sprite itemIcon;
    public AudioClip grabSFX, dropSFX, pocketSFX;
    public Vector3 restingRotation;
    public float verticalOffset;
    public string[] toolTips;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld, isPocketed, isInElevator, isInShipRoom, itemUsedUp;
    // The game's own use of the item, when nothing takes the press first.
    public bool isBeingUsed;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public MeshRenderer mainObjectRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (mainObjectRenderer == null) mainObjectRenderer = GetComponent<MeshRenderer>();
    }

    // A held item follows the hand that holds it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (parentObject == null || !isHeld || isPocketed) return;
        transform.rotation = parentObject.rotation;
        transform.position = parentObject.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItemOnClient(bool buttonDown = true)
    {
        // Here the press only sets isBeingUsed to the button state; the game's UseItemOnClient
        // also runs the item's own activation and syncs it over the network.
        isBeingUsed = buttonDown;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null && itemProperties != null)
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }
}

public class RagdollGrabbableObject : GrabbableObject
{
}

public class WalkieTalkie : GrabbableObject
{
    public AudioSource thisAudio;

    // What one player plays is heard through every walkie-talkie that is switched on.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (WalkieTalkie w in Object.FindObjectsOfType<WalkieTalkie>())
            if (w.isBeingUsed && w.thisAudio != null && w.thisAudio != audioSource) w.thisAudio.PlayOneShot(clip, vol);
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;

    public SpawnableItemWithRarity(Item item, int rarity)
    {
        spawnableItem = item;
        this.rarity = rarity;
    }
}

public class SelectableLevel
{
    public int levelID;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

public class AllItemsList
{
    public List<Item> itemsList = new List<Item>();
}
