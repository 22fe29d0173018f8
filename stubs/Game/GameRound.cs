// Stand-in for the game's own assembly (Assembly-CSharp): the round, the level's scrap, the network game manager, the save file (ES3), sound, input settings and the Cadaver growth.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Plain classes hold the round's shared state. StartOfRound keeps the players and the item list,
/// and it brings everyone back for a new day. RoundManager draws scrap from the level's table by
/// rarity, using a fixed seed. GameNetworkManager saves the ship's items through ES3, and
/// StartOfRound.LoadShipGrabbableItems reads them back under the same three keys. CadaverGrowthAI
/// checks every half second whether the local player is standing in the weeds.
/// </summary>
public enum CauseOfDeath { Unknown }

public enum ScreenShakeType { Big }

public class ReverbPreset
{
    public string name;
}

public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
}

// A player's voice playback.
public class VoiceSettings : MonoBehaviour
{
    public AudioSource voiceAudio;

    public void InitializeComponents() => voiceAudio = GetComponent<AudioSource>();
}

/// <summary>
/// StartOfRound, RoundManager, GameNetworkManager and SoundManager are plain classes here, not
/// behaviours as in the game, so the engine loop never calls their Awake or Start; Instance stays
/// null until one of these is called by hand or the field is set.
/// </summary>
public class StartOfRound
{
    public static StartOfRound Instance;

    public AllItemsList allItemsList = new AllItemsList();
    public PlayerControllerB[] allPlayerScripts;
    public GameObject[] allPlayerObjects;
    // Players connected besides the host.
    public int connectedPlayersAmount;
    public int livingPlayers;
    public bool allPlayersDead, isChallengeFile;
    public ReverbPreset shipReverb = new ReverbPreset { name = "Ship" };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        livingPlayers = allPlayerScripts.Count(p => !p.isPlayerDead);
        allPlayersDead = livingPlayers == 0;
    }

    // The items the save file says were on the ship, back where they were.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        if (!ES3.KeyExists(GameNetworkManager.ShipItemIds, file)) return;
        int[] ids = ES3.Load<int[]>(GameNetworkManager.ShipItemIds, file);
        Vector3[] pos = ES3.Load<Vector3[]>(GameNetworkManager.ShipItemPositions, file);
        int[] values = ES3.Load<int[]>(GameNetworkManager.ShipScrapValues, file);
        for (int i = 0; i < ids.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count || allItemsList.itemsList[ids[i]].spawnPrefab == null) continue;
            GrabbableObject g = GameWorld.Spawn(allItemsList.itemsList[ids[i]]);
            g.transform.position = pos[i];
            g.isInShipRoom = g.isInElevator = true;
            g.scrapValue = values[i];
        }
    }

    // A new day: everyone is alive and whole again, and the bodies are gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.criticallyInjured = p.bleedingHeavily = false;
            if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("dead", false);
            if (p.deadBody != null) UnityEngine.Object.Destroy(p.deadBody.gameObject);
            p.deadBody = null;
        }
        foreach (DeadBodyInfo body in UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>()) UnityEngine.Object.Destroy(body.gameObject);
        livingPlayers = allPlayerScripts.Length;
        allPlayersDead = false;
        if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(100, false);
    }

    public void RefreshPlayerVoicePlaybackObjects()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
            if (p.currentVoiceChatIngameSettings == null) p.currentVoiceChatIngameSettings = p.GetComponentInChildren<VoiceSettings>(true);
    }

    // The dead are not heard.
    public void UpdatePlayerVoiceEffects()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
            if (p.currentVoiceChatIngameSettings != null && p.currentVoiceChatIngameSettings.voiceAudio != null)
                p.currentVoiceChatIngameSettings.voiceAudio.enabled = !p.isPlayerDead;
    }

    public void SendChangedWeightEvent()
    {
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me != null && HUDManager.Instance != null && HUDManager.Instance.weightCounter != null)
            HUDManager.Instance.weightCounter.text = Mathf.RoundToInt((me.carryWeight - 1f) * 100f) + " lb";
    }

    public void SetPlayerObjectExtrapolate(bool enable) { }

    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer) { }
}

public class RoundManager
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public int randomSeed = 1;
    public int scrapAmount = 6;
    // What the last SpawnScrapInLevel spawned.
    public readonly List<GrabbableObject> spawnedScrap = new List<GrabbableObject>();

    // Scrap picked from the level's table by rarity, spread over the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        spawnedScrap.Clear();
        var rng = new System.Random(randomSeed);
        List<SpawnableItemWithRarity> table = currentLevel.spawnableScrap.Where(s => s != null && s.rarity > 0 && s.spawnableItem != null).ToList();
        int total = table.Sum(s => s.rarity);
        if (total <= 0) return;
        for (int i = 0; i < scrapAmount; i++)
        {
            int roll = rng.Next(total);
            SpawnableItemWithRarity pick = table.First(s => (roll -= s.rarity) < 0);
            GrabbableObject g = GameWorld.Spawn(pick.spawnableItem);
            g.transform.position = new Vector3(rng.Next(-20, 20), 0f, rng.Next(30, 80));
            g.scrapValue = rng.Next(pick.spawnableItem.minValue, Math.Max(pick.spawnableItem.minValue, pick.spawnableItem.maxValue) + 1);
            spawnedScrap.Add(g);
        }
    }
}

public class GameNetworkManager
{
    internal const string ShipItemIds = "shipItemIds", ShipItemPositions = "shipItemPositions", ShipScrapValues = "shipScrapValues";

    public static GameNetworkManager Instance;

    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Instance = this;

    // Every item on the ship: its place in the item list, where it lies and its value.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveItemsInShip()
    {
        List<Item> all = StartOfRound.Instance.allItemsList.itemsList;
        var ids = new List<int>();
        var pos = new List<Vector3>();
        var values = new List<int>();
        foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            int id = all.IndexOf(g.itemProperties);
            if (id < 0 || g is RagdollGrabbableObject || !(g.isInShipRoom || g.isInElevator)) continue;
            ids.Add(id);
            pos.Add(g.transform.position);
            values.Add(g.scrapValue);
        }
        ES3.Save(ShipItemIds, ids.ToArray(), currentSaveFileName);
        ES3.Save(ShipItemPositions, pos.ToArray(), currentSaveFileName);
        ES3.Save(ShipScrapValues, values.ToArray(), currentSaveFileName);
    }
}

// The save file: one "key<TAB>value" line per key, in a file per save name.
public static class ES3
{
    /// <summary>
    /// Files go under the system temp folder, where ES3 uses the application's persistent data path
    /// by default, and each Save rereads and rewrites the whole file as tab-separated text lines,
    /// where ES3 writes JSON.
    /// </summary>
    public static string Folder
    {
        get
        {
            string d = Path.Combine(Path.GetTempPath(), "bepinex-standin", "saves");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    private static string PathOf(string filePath) => Path.Combine(Folder, filePath);

    private static Dictionary<string, string> Read(string filePath)
    {
        var d = new Dictionary<string, string>();
        if (!File.Exists(PathOf(filePath))) return d;
        foreach (string line in File.ReadAllLines(PathOf(filePath)))
        {
            int tab = line.IndexOf('\t');
            if (tab > 0) d[line.Substring(0, tab)] = line.Substring(tab + 1);
        }
        return d;
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, string> d = Read(filePath);
        d[key] = value is Array a ? string.Join(";", a.Cast<object>().Select(Write)) : Write(value);
        File.WriteAllLines(PathOf(filePath), d.Select(kv => kv.Key + "\t" + kv.Value));
    }

    public static T Load<T>(string key, string filePath)
    {
        if (!Read(filePath).TryGetValue(key, out string text)) throw new KeyNotFoundException("Key \"" + key + "\" was not found in " + filePath);
        if (!typeof(T).IsArray) return (T)Parse(text, typeof(T));
        Type e = typeof(T).GetElementType();
        string[] parts = text.Length == 0 ? new string[0] : text.Split(';');
        Array arr = Array.CreateInstance(e, parts.Length);
        for (int i = 0; i < parts.Length; i++) arr.SetValue(Parse(parts[i], e), i);
        return (T)(object)arr;
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteFile(string filePath) => File.Delete(PathOf(filePath));

    private static string Write(object v) => v is Vector3 p
        ? Write(p.x) + "," + Write(p.y) + "," + Write(p.z)
        : Convert.ToString(v, CultureInfo.InvariantCulture);

    private static object Parse(string s, Type t)
    {
        if (t != typeof(Vector3)) return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        float[] f = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(f[0], f[1], f[2]);
    }
}

public class SoundManager
{
    public static SoundManager Instance;

    public bool alternateEarsRinging;
    public float earsRingingTimer;
    public float[] playerVoicePitchTargets = { 1f, 1f, 1f, 1f };

    public void SetPlayerPitch(float pitch, int playerObjectNum) { }
}

public class IngamePlayerSettings
{
    public static IngamePlayerSettings Instance;

    public PlayerInput playerInput;
}

public class PlayerInfection
{
    public bool infected;
    public float infectionMeter;
}

// The weeds: standing in them long enough infects the local player; an infection blooms over a minute.
public class CadaverGrowthAI : MonoBehaviour
{
    public PlayerInfection[] playerInfections = { new PlayerInfection(), new PlayerInfection(), new PlayerInfection(), new PlayerInfection() };
    public AudioSource vinesInHeadAudio;
    public float weedRadius = 3f;
    public int coughs;
    private float localPlayerImmunityTimer;
    private bool stoodInWeedsLastCheck;
    private bool hinderingLocalPlayer;
    private float checkTimer;

    private void Update()
    {
        foreach (PlayerInfection i in playerInfections)
            if (i.infected) i.infectionMeter = Mathf.Min(1f, i.infectionMeter + Time.deltaTime / 60f);
        checkTimer += Time.deltaTime;
        if (checkTimer < 0.5f) return;
        checkTimer = 0f;
        InfectPlayers();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InfectPlayers()
    {
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null || me.isPlayerDead) return;
        stoodInWeedsLastCheck = hinderingLocalPlayer = Vector3.Distance(me.transform.position, transform.position) < weedRadius;
        if (!stoodInWeedsLastCheck) return;
        localPlayerImmunityTimer += 0.5f;
        if (localPlayerImmunityTimer >= 2f && !playerInfections[(int)me.playerClientId].infected) InfectPlayer(me);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InfectPlayer(PlayerControllerB playerScript)
    {
        playerInfections[(int)playerScript.playerClientId].infected = true;
        InfectPlayerRpc((int)playerScript.playerClientId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InfectPlayerRpc(int playerId) => playerInfections[playerId].infected = true;

    public void CurePlayer(int playerId)
    {
        playerInfections[playerId].infected = false;
        playerInfections[playerId].infectionMeter = 0f;
    }

    public void CurePlayerRpc(int playerId) => CurePlayer(playerId);

    // An infected player coughs when talking.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLocalPlayerTalk()
    {
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me != null && playerInfections[(int)me.playerClientId].infected) coughs++;
    }
}
