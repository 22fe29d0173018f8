// Stand-in entry (not part of the game): builds what the game's scene would hold, and drives the players' hands the way input would.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Frailty.Patches;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// Build tears down the previous world first: it shuts down networking, resets the engine loop,
/// clears the plugin list and drops the singletons, then starts the host and creates prefabs,
/// players, round, HUD and terminal. The handler that follows the network singleton is removed and
/// then added again, so it is never registered twice. JoinClient adds a second peer. When the
/// singleton changes, FollowSingleton points the local player at the player whose id matches the
/// new peer. Give, PressUse, ReleaseUse, Drop and Pocket call PlayerControllerB directly, in place
/// of input events, and PressUse and ReleaseUse also set the ActivateItem action's pressed state.
/// </summary>
public static class GameWorld
{
    public static NetworkManager Host { get; private set; }
    public static NetworkManager Client { get; private set; }
    public static Terminal Terminal { get; private set; }
    public static PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;

    public static Item Item(string itemName) => StartOfRound.Instance.allItemsList.itemsList.Find(i => i.itemName == itemName);

    // A fresh world: the host, two players (Player2 1.5 m in front of Player1, facing it), items, HUD, round and terminal.
    public static void Build(int credits = 1000)
    {
        NetworkManager.Shutdown();
        EngineLoop.Reset();
        Chainloader.PluginInfos.Clear();
        HUDPatch.conditionHud = null;
        GameNetworkManager.Instance = null;
        StartOfRound.Instance = null;
        NetworkManager.SingletonChanged -= FollowSingleton;
        NetworkManager.SingletonChanged += FollowSingleton;
        Host = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Host.StartHost();
        NetworkManager.SetSingleton(Host);
        Client = null;

        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        Item pills = MakeItem(prefabs.transform, "Pill bottle", 0, 10, 30, true, false, "Use : [LMB]");
        Item flashlight = MakeItem(prefabs.transform, "Flashlight", 15, 0, 0, false, false, "Switch on : [LMB]");
        Item shovel = MakeItem(prefabs.transform, "Shovel", 30, 0, 0, false, false, "Swing : [LMB]");
        Item axle = MakeItem(prefabs.transform, "Large axle", 0, 30, 55, true, true, "Drop : [G]");

        PlayerControllerB p1 = MakePlayer(0, Vector3.zero, 0f), p2 = MakePlayer(1, new Vector3(0f, 0f, 1.5f), 180f);
        GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = p1 };
        StartOfRound.Instance = new StartOfRound
        {
            allPlayerScripts = new[] { p1, p2 },
            allPlayerObjects = new[] { p1.gameObject, p2.gameObject },
            connectedPlayersAmount = 1,
            livingPlayers = 2,
        };
        StartOfRound.Instance.allItemsList.itemsList.AddRange(new[] { pills, flashlight, shovel, axle });
        RoundManager.Instance = new RoundManager
        {
            currentLevel = new SelectableLevel
            {
                levelID = 1,
                spawnableScrap = { new SpawnableItemWithRarity(pills, 30), new SpawnableItemWithRarity(axle, 20) },
            },
        };
        SoundManager.Instance = new SoundManager();
        var input = new GameObject("PlayerInput").AddComponent<PlayerInput>();
        input.actions = ScriptableObject.CreateInstance<InputActionAsset>();
        input.actions.AddAction("ActivateItem");
        IngamePlayerSettings.Instance = new IngamePlayerSettings { playerInput = input };
        MakeHud();
        Terminal = MakeTerminal(credits, new[] { flashlight, shovel });
    }

    // A second peer, a client whose local player is Player2; the host stays the Singleton.
    public static NetworkManager JoinClient()
    {
        Client = new GameObject("NetworkManager (client)").AddComponent<NetworkManager>();
        Client.StartClient();
        return Client;
    }

    // The local player follows the peer this process is acting as.
    private static void FollowSingleton(NetworkManager nm)
    {
        if (nm == null || GameNetworkManager.Instance == null || StartOfRound.Instance == null) return;
        PlayerControllerB p = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x.playerClientId == nm.LocalClientId);
        if (p != null) GameNetworkManager.Instance.localPlayerController = p;
    }

    public static GrabbableObject Spawn(Item item)
    {
        GameObject go = Object.Instantiate(item.spawnPrefab);
        go.GetComponent<NetworkObject>().Spawn();
        return go.GetComponent<GrabbableObject>();
    }

    // ---- the hands, as input would drive them ----
    public static void Give(PlayerControllerB p, GrabbableObject item, int slot = -1)
    {
        if (slot >= 0 && slot != p.currentItemSlot) p.SwitchToItemSlot(slot, null);
        p.GrabObjectClientRpc(true, item);
    }

    public static void PressUse(PlayerControllerB p) => Use(p, true);

    public static void ReleaseUse(PlayerControllerB p) => Use(p, false);

    private static void Use(PlayerControllerB p, bool down)
    {
        IngamePlayerSettings.Instance.playerInput.actions.FindAction("ActivateItem").SetPressed(down);
        if (p.currentlyHeldObjectServer != null) p.currentlyHeldObjectServer.UseItemOnClient(down);
    }

    public static void Drop(PlayerControllerB p) => p.DiscardHeldObject();

    public static void Pocket(PlayerControllerB p, int slot) => p.SwitchToItemSlot(slot, null);

    // ---- what the scene holds ----
    private static Item MakeItem(Transform prefabs, string name, int price, int min, int max, bool scrap, bool twoHanded, string tip)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.creditsWorth = price;
        item.minValue = min;
        item.maxValue = max;
        item.isScrap = scrap;
        item.twoHanded = twoHanded;
        item.weight = twoHanded ? 1.4f : 1.05f;
        item.toolTips = new[] { tip };
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Props"), tag = "PhysicsProp" };
        go.transform.SetParent(prefabs, false);
        go.AddComponent<NetworkObject>();
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
        go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.25f, 0.2f);
        GrabbableObject g = go.AddComponent<GrabbableObject>();
        g.itemProperties = item;
        g.mainObjectRenderer = mr;
        ScanNodeProperties node = Child(go.transform, "ScanNode", Vector3.zero).AddComponent<ScanNodeProperties>();
        node.headerText = name;
        node.subText = scrap ? "Value: ???" : "";
        node.nodeType = scrap ? 2 : 0;
        item.spawnPrefab = go;
        Host.AddNetworkPrefab(go);
        return item;
    }

    private static PlayerControllerB MakePlayer(int id, Vector3 at, float yaw)
    {
        var go = new GameObject("Player" + (id + 1));
        go.transform.position = at;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        go.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)id);
        CharacterController cc = go.AddComponent<CharacterController>();
        PlayerControllerB p = go.AddComponent<PlayerControllerB>();
        p.playerClientId = (ulong)id;
        p.playerUsername = go.name;
        p.thisController = cc;
        p.itemAudio = go.AddComponent<AudioSource>();
        p.statusEffectAudio = Child(go.transform, "StatusAudio", Vector3.zero).AddComponent<AudioSource>();
        p.mapRadarDotAnimator = Child(go.transform, "RadarDot", Vector3.zero).AddComponent<Animator>();
        p.nightVisionRadar = Child(go.transform, "NightVision", Vector3.zero).AddComponent<Light>();

        GameObject cam = Child(go.transform, "Camera", new Vector3(0f, 1.6f, 0f));
        p.gameplayCamera = cam.AddComponent<Camera>();
        p.helmetLight = Child(cam.transform, "HelmetLight", Vector3.zero).AddComponent<Light>();
        p.cursorIcon = Child(cam.transform, "CursorIcon", Vector3.zero).AddComponent<Image>();
        p.cursorIcon.enabled = false;
        p.cursorTip = Child(cam.transform, "CursorTip", Vector3.zero).AddComponent<TextMeshProUGUI>();
        p.cursorTip.text = "";
        p.sprintMeterUI = Child(cam.transform, "SprintMeter", Vector3.zero).AddComponent<Image>();

        // The body: PlayerModel (animator, renderers) / spine..spine.003 / shoulder.X / arm.X_upper / arm.X_lower / hand.X
        GameObject model = Child(go.transform, "PlayerModel", Vector3.zero);
        p.playerBodyAnimator = model.AddComponent<Animator>();
        p.thisPlayerModel = model.AddComponent<SkinnedMeshRenderer>();
        p.thisPlayerModelLOD1 = Child(model.transform, "LOD1", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        p.thisPlayerModelLOD2 = Child(model.transform, "LOD2", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        Transform spine = Chain(model.transform, ("spine", new Vector3(0f, 0.9f, 0f)), ("spine.001", new Vector3(0f, 0.15f, 0f)),
            ("spine.002", new Vector3(0f, 0.15f, 0f)), ("spine.003", new Vector3(0f, 0.15f, 0f)));
        Chain(spine, ("spine.004", new Vector3(0f, 0.15f, 0f)), ("head", new Vector3(0f, 0.1f, 0f)));
        p.localItemHolder = Chain(Arm(spine, "R", 1f), ("ItemHolder", new Vector3(0f, 0f, 0.05f)));
        Arm(spine, "L", -1f);

        GameObject voice = Child(go.transform, "Voice", new Vector3(0f, 1.6f, 0f));
        voice.AddComponent<AudioSource>();
        voice.AddComponent<OccludeAudio>();
        p.currentVoiceChatIngameSettings = voice.AddComponent<VoiceSettings>();
        p.currentVoiceChatIngameSettings.InitializeComponents();
        return p;
    }

    // shoulder.X / arm.X_upper / arm.X_lower / hand.X, with the thumb (finger1.X / .001 / .001_end) and middle finger (finger3.X).
    private static Transform Arm(Transform spine, string s, float side)
    {
        Transform hand = Chain(spine, ("shoulder." + s, new Vector3(0.15f * side, 0.1f, 0f)), ("arm." + s + "_upper", new Vector3(0.05f * side, 0f, 0f)),
            ("arm." + s + "_lower", new Vector3(0f, -0.27f, 0.05f)), ("hand." + s, new Vector3(0f, 0.02f, 0.26f)));
        Chain(hand, ("finger1." + s, new Vector3(-0.03f * side, 0f, 0.03f)), ("finger1." + s + ".001", new Vector3(0f, 0f, 0.025f)),
            ("finger1." + s + ".001_end", new Vector3(0f, 0f, 0.02f)));
        Chain(hand, ("finger3." + s, new Vector3(0f, 0f, 0.06f)));
        return hand;
    }

    private static Transform Chain(Transform parent, params (string name, Vector3 local)[] links)
    {
        foreach (var (name, local) in links) parent = Child(parent, name, local).transform;
        return parent;
    }

    private static GameObject Child(Transform parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    private static T Ui<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    private static void MakeHud()
    {
        var root = new GameObject("HUD");
        HUDManager hud = root.AddComponent<HUDManager>();
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        canvas.transform.SetParent(root.transform, false);
        hud.HUDContainer = new GameObject("HUDContainer", typeof(RectTransform));
        hud.HUDContainer.transform.SetParent(canvas.transform, false);
        Transform c = hud.HUDContainer.transform;
        hud.holdInteractionCanvasGroup = Ui<CanvasGroup>(c, "HoldInteraction");
        hud.holdInteractionCanvasGroup.alpha = 0f;
        hud.holdInteractionFillAmount = Ui<Image>(hud.holdInteractionCanvasGroup.transform, "Fill");
        hud.holdInteractionFillAmount.fillAmount = 0f;
        hud.holdingTwoHandedItem = Ui<Image>(c, "TwoHanded");
        hud.holdingTwoHandedItem.enabled = false;
        hud.controlTipLines = new TextMeshProUGUI[3];
        for (int i = 0; i < 3; i++) (hud.controlTipLines[i] = Ui<TextMeshProUGUI>(c, "ControlTip" + i)).text = "";
        hud.controlTipLines[0].font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        hud.weightCounter = Ui<TextMeshProUGUI>(c, "WeightCounter");
        hud.weightCounter.text = "0 lb";
        hud.insanityScreenFilter = Child(root.transform, "InsanityFilter", Vector3.zero).AddComponent<Volume>();
        hud.insanityScreenFilter.weight = 0f;
        hud.audioListenerLowPass = root.AddComponent<AudioLowPassFilter>();
        hud.gasHelmetAnimator = Child(root.transform, "GasHelmet", Vector3.zero).AddComponent<Animator>();
        hud.gameOverAnimator = Child(root.transform, "GameOver", Vector3.zero).AddComponent<Animator>();
    }

    private static TerminalKeyword Word(string word, bool verb = false)
    {
        TerminalKeyword k = ScriptableObject.CreateInstance<TerminalKeyword>();
        k.name = k.word = word;
        k.isVerb = verb;
        k.compatibleNouns = new CompatibleNoun[0];
        return k;
    }

    private static TerminalNode Node(string text)
    {
        TerminalNode n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text;
        n.clearPreviousText = true;
        return n;
    }

    // buy/info/confirm/deny, the store page (its list, then a DRINKS section), and a ship log reached by "log first".
    private static Terminal MakeTerminal(int credits, Item[] sold)
    {
        var t = new Terminal { groupCredits = credits, buyableItemsList = sold };
        t.screenText = new GameObject("TerminalScreen").AddComponent<TextMeshProUGUI>();
        t.screenText.text = "";
        TerminalKeyword buy = Word("buy", true), info = Word("info", true), confirm = Word("confirm"), deny = Word("deny");
        TerminalKeyword store = Word("store"), log = Word("log", true), first = Word("first");
        TerminalNode cancelled = Node("Cancelled order.\n\n");
        var words = new List<TerminalKeyword> { buy, info, confirm, deny, store, log, first };
        for (int i = 0; i < sold.Length; i++)
        {
            Item item = sold[i];
            TerminalKeyword noun = Word(item.itemName.ToLowerInvariant());
            noun.defaultVerb = buy;
            TerminalNode done = Node("Ordered [variableAmount] " + item.itemName + ". Your new balance is [playerCredits].\n\n");
            TerminalNode ask = Node("You have requested to order " + item.itemName + ". Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n");
            done.buyItemIndex = ask.buyItemIndex = i;
            done.itemCost = ask.itemCost = item.creditsWorth;
            ask.isConfirmationNode = ask.overrideOptions = true;
            ask.terminalOptions = new[] { new CompatibleNoun(confirm, done), new CompatibleNoun(deny, cancelled) };
            buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun(noun, ask)).ToArray();
            info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun(noun, Node("\n" + item.itemName + ": standard issue.\n\n"))).ToArray();
            words.Add(noun);
        }
        store.specialKeywordResult = Node("Welcome to the Company store.\nUse words BUY and INFO on any item.\nOrder items in bulk by typing a number.\n"
            + "____________________________\n[buyableItemsList]\n\nDRINKS:\n* Soda  //  Price: $5\n\n");
        log.specialKeywordResult = Node("Ship logs:\nfirst\n\n");
        first.defaultVerb = log;
        log.compatibleNouns = new[] { new CompatibleNoun(first, Node("LOG: First entry\n\nThe ship's first log entry.\n\n")) };
        t.startNode = Node("Welcome to the ship's terminal.\nType STORE to see the store.\n\n");
        t.terminalNodes.allKeywords = words.ToArray();
        return t;
    }
}
