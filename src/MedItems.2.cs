using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace FrailtyMedical;

// Items are made by copying the game's Pill bottle prefab. Each copy gets its own
// item data, scanner entry, look and network id; the item list and the scrap
// table pick them up through the patches below.
[HarmonyPatch]
internal static class MedItems
{
    internal static Item ItemFor(MedDef def)
    {
        // Null for a null def or for an item whose making failed, so callers must expect null.
        return def != null && items.TryGetValue(def.id, out Item i) ? i : null;
    }
    internal static IEnumerable<KeyValuePair<MedId, Item>> All => items;

    static readonly Dictionary<MedId, Item> items = new();
    // NetworkObject.GlobalObjectIdHash has no public setter, so each clone gets
    // its own id through reflection - otherwise all clones would share the
    // vanilla pill bottle's id.
    static readonly System.Reflection.FieldInfo hashField = typeof(NetworkObject).GetField("GlobalObjectIdHash",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
    static GameObject holder; // Keeps the made prefabs parked, inactive.
    static bool made;

    [HarmonyPatch(typeof(GameNetworkManager), "Start"), HarmonyPostfix]
    static void Make()
    {
        // The postfix can run again; the flag keeps the prefabs from being made and registered
        // twice.
        if (made) return;
        made = true;
        try
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.NetworkConfig == null || nm.NetworkConfig.Prefabs == null)
            {
                Plugin.Log.LogError("No network manager yet: the medical items can't be made.");
                return;
            }
            // The vanilla Pill bottle, the template for all of ours.
            GameObject template = null;
            foreach (var np in nm.NetworkConfig.Prefabs.Prefabs)
            {
                var gp = np?.Prefab != null ? np.Prefab.GetComponent<GrabbableObject>() : null;
                // The template is matched by its display name only, so the first prefab named this
                // way wins.
                if (gp != null && gp.itemProperties != null && gp.itemProperties.itemName == MedDefs.VanillaPillName)
                {
                    template = np.Prefab;
                    break;
                }
            }
            if (template == null)
            {
                Plugin.Log.LogError($"The game's {MedDefs.VanillaPillName} wasn't found: the medical items can't be made.");
                return;
            }

            Item baseItem = template.GetComponent<GrabbableObject>().itemProperties;
            // The bottle's material, the base for ours.
            MeshRenderer baseMr = template.GetComponent<MeshRenderer>() ?? template.GetComponentInChildren<MeshRenderer>(true);
            Material baseMaterial = baseMr != null ? baseMr.sharedMaterial : null;
            // Kept so that props made later by MakeProp share the bottle's material.
            propBase = baseMaterial;
            holder = new GameObject("FrailtyMedicalPrefabs");
            // Clones under an inactive holder stay inactive and never wake up as live scene
            // objects.
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);
            foreach (var def in MedDefs.All)
            {
            // Each item fails alone: one broken asset is logged and skipped while the rest are
            // still made.
            try
            {
                if (def.id == MedId.Painkillers)
                {
                    // The pill reuses the vanilla bottle itself.
                    MakePainkillers(template, baseItem, baseMr, baseMaterial, def);
                    // No copy and no new network id, so this item is the vanilla bottle itself,
                    // and it is not added as a new network prefab.
                    continue;
                }
                // One copy per item.
                GameObject copy = UnityEngine.Object.Instantiate(template, holder.transform);
                copy.name = "FrailtyMedical_" + def.key;
                copy.hideFlags = HideFlags.HideAndDontSave;
                // The hash comes from the key alone, so every client gets the same id for the same
                // item with no sync needed.
                hashField?.SetValue(copy.GetComponent<NetworkObject>(), Hash("FrailtyMedical." + def.key));
                // The item data is cloned too; writing to the template's Item would change the
                // vanilla bottle.
                Item ip = UnityEngine.Object.Instantiate(baseItem);
                ip.name = "FrailtyMedical_" + def.key;
                ip.itemName = def.itemName;
                ip.spawnPrefab = copy;
                ip.isScrap = !def.store;
                // Scrap items get a worth of 0 here, and the store price is read from the config
                // once, at making time.
                ip.creditsWorth = def.store ? def.price() : 0;
                ip.weight = def.weight;
                ip.toolTips = new[] { def.tip + " : [LMB]" };
                ip.itemIcon = Assets.Icon(def.key + "_icon") ?? baseItem.itemIcon; // The item's own picture.
                ip.isConductiveMetal = false;
                // Cloth sounds for the bandage, bag sounds for the kit; the game's
                // own sounds for the rest.
                if (def.id == MedId.Bandage)
                {
                    Sound(ref ip.grabSFX, "ClothGrab");
                    Sound(ref ip.dropSFX, "ClothDrop");
                    // Clearing the pocket sound stops the bottle's rattle from playing for cloth
                    // or a bag.
                    ip.pocketSFX = null;
                }
                if (def.id == MedId.FirstAidKit)
                {
                    Sound(ref ip.grabSFX, "BagGrab");
                    Sound(ref ip.dropSFX, "BagDrop");
                    ip.pocketSFX = null;
                }
                copy.GetComponent<GrabbableObject>().itemProperties = ip;
                // Its own scanner entry (the template's named the plain bottle).
                foreach (var sn in copy.GetComponentsInChildren<ScanNodeProperties>(true))
                {
                    sn.headerText = def.itemName;
                    // Store items lose the scrap value line and use node type 0.
                    if (def.store) { sn.nodeType = 0; sn.subText = ""; }
                }
                if (def.pill) Retexture(copy, baseMaterial, def.key);
                else Remodel(copy, ip, baseMaterial, def);
                // The prefab must be registered before a session starts, or spawns of it fail to
                // resolve on clients.
                nm.AddNetworkPrefab(copy);
                items[def.id] = ip;
            }
            catch (Exception ex) { Plugin.Log.LogError($"Item {def.itemName}: {ex}"); }
            }
            Plugin.Log.LogInfo($"Made {items.Count} medical items: {string.Join(", ", System.Linq.Enumerable.Select(items.Values, i => i.itemName))}.");
        }
        catch (Exception e) { Plugin.Log.LogError($"Medical items: {e}"); }
    }

    // Our clip named `name` if it's bundled, otherwise `field` untouched.
    static void Sound(ref AudioClip field, string name)
    {
        AudioClip c = Assets.Sound(name);
        // A missing clip keeps the template's sound instead of making the slot silent.
        if (c != null) field = c;
    }

    // The pill: the vanilla bottle's own mesh and size, so there's nothing to
    // remodel - just the text, icon and texture that go on top.
    static void MakePainkillers(GameObject template, Item baseItem, MeshRenderer renderer,
        Material baseMaterial, MedDef def)
    {
        // This writes to the game's own Item, so the vanilla bottle itself is renamed and
        // retextured for the whole run.
        baseItem.itemName = def.itemName;
        baseItem.toolTips = new[] { def.tip + " : [LMB]" };
        Sprite ic = Assets.Icon(def.key + "_icon");
        if (ic != null) baseItem.itemIcon = ic;
        foreach (var sn in template.GetComponentsInChildren<ScanNodeProperties>(true))
            sn.headerText = def.itemName;
        Retexture(template, baseMaterial, def.key);
        items[def.id] = baseItem;
    }

    // A copy of the base material (or a plain HDRP/Lit one) with the item's texture.
    static Material TexturedCopy(Material baseMaterial, string key)
    {
        Texture2D tex = Assets.Texture(key);
        // If the template had no renderer, this falls back to a plain Lit material.
        var m = baseMaterial != null ? new Material(baseMaterial) : new Material(Shader.Find("HDRP/Lit"));
        m.name = "FrailtyMedical_" + key;
        if (tex != null)
        {
            // Both the HDRP and built-in texture slots are set, so either shader kind takes the
            // texture.
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        }
        // White base colour, so the texture isn't tinted by the bottle's colour.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        return m;
    }

    // Dresses a prefab's own models in the item's texture, keeping their shape.
    static void Retexture(GameObject go, Material baseMaterial, string key)
    {
        Material mat = TexturedCopy(baseMaterial, key);
        foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            Material[] mats = mr.sharedMaterials;
            // Every slot gets the same material, so the texture covers the whole renderer.
            for (int i = 0; i < mats.Length; i++) mats[i] = mat;
            mr.sharedMaterials = mats;
        }
    }

    // How big each model is made (1 = its real size).
    internal static float ModelScale(MedId id) => id switch
    {
        MedId.Bandage => 1.35f,
        MedId.FirstAidKit => 1.3f,
        MedId.Morphine or MedId.Epinephrine => 1.2f,
        _ => 1f,
    };
    // The models' turn under the item.
    internal static readonly Quaternion ModelTurn = Quaternion.Euler(90f, 0f, 0f);

    // Each liquid syringe's colour: amber for morphine, red for epinephrine.
    internal static Color LiquidColor(MedId id) => id switch
    {
        MedId.Morphine    => new Color(1f, 0.70f, 0.12f),   // Amber
        _                 => new Color(0.95f, 0.13f, 0.18f), // Red
    };

    // The liquid inside the syringes: a strip of cylinder wall, open in a wedge
    // around the front. Bottom and height are in the model's units; the height
    // is scaled by SetPropLiquid to show the fill level.
    internal const float LiquidBottom = -0.0325f;
    internal const float LiquidHeight = 0.062f;
    const float LiquidRadius = 0.01915f;
    const float LiquidHalfAngle = 0.235f; // Half the strip's arc, in radians.

    static Material propBase;           // The base material for props.
    static Mesh liquidStrip;
    static void Remodel(GameObject go, Item item, Material baseMaterial, MedDef def)
    {
        Mesh box = Assets.Model(def.key);
        // With no bundled model, the item keeps the template's look.
        if (box == null) return;
        Transform root = go.transform;
        // The template's own meshes are cleared; our model goes under a Model child.
        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            mf.sharedMesh = null;
        GameObject model = new GameObject("Model");
        model.layer = go.layer;
        model.transform.SetParent(root, false);
        // The root's scale applies too, so the model's scale is divided by it.
        Vector3 rootScale = root.localScale;
        model.transform.localRotation = ModelTurn;
        // For example, a root scale of 0.5 and a kit scale of 1.3 give a local scale of 2.6, so
        // the shown size is 1.3. The 0.0001 floor keeps a zero axis from dividing by zero.
        model.transform.localScale = new Vector3(
            ModelScale(def.id) / Mathf.Max(0.0001f, rootScale.x),
            ModelScale(def.id) / Mathf.Max(0.0001f, rootScale.y),
            ModelScale(def.id) / Mathf.Max(0.0001f, rootScale.z));
        model.AddComponent<MeshFilter>().sharedMesh = box;
        var mr = model.AddComponent<MeshRenderer>();
        mr.sharedMaterial = TexturedCopy(baseMaterial, def.key);
        mr.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        var grab = go.GetComponent<GrabbableObject>();
        // The game's visibility and highlight code uses this renderer, so it must point at the new
        // model.
        if (grab != null) grab.mainObjectRenderer = mr;
        // The syringes' liquid: two mirrored strips of the cylinder, in the
        // liquid's colour.
        bool liquidSyringe = def.id == MedId.Morphine || def.id == MedId.Epinephrine;
        if (liquidSyringe)
        {
            Material liquidMat = ColorMaterial(baseMaterial, LiquidColor(def.id));
            Mesh liquid = LiquidStrip();
            foreach (int flip in new[] { 1, -1 })
            {
                // Two halves mirrored.
                var lq = new GameObject(flip > 0 ? "LiquidA" : "LiquidB") { layer = go.layer };
                lq.transform.SetParent(model.transform, false);
                lq.transform.localPosition = new Vector3(0f, LiquidBottom, 0f);
                // Turning the second strip by 180 degrees puts it on the opposite side of the
                // tube, which leaves two gaps in the wall for the fill to show through.
                lq.transform.localRotation = flip > 0 ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
                lq.transform.localScale = new Vector3(1f, LiquidHeight, 1f);
                lq.AddComponent<MeshFilter>().sharedMesh = liquid;
                var lmr = lq.AddComponent<MeshRenderer>();
                lmr.sharedMaterial = liquidMat;
                // No shadows, so the thin liquid doesn't cast odd shapes inside the tube.
                lmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lmr.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
            }
        }
        // The physics box fit to the model: its size, turned like the model and
        // brought back into the root's scale.
        var box2 = box.bounds;
        Vector3 side = box2.size * ModelScale(def.id); // The scaled size, along the model's axes.
        // A 90 degree turn about X swaps the Y and Z extents. Rotating a size vector can give
        // negative parts, so Abs is taken below.
        Vector3 size = ModelTurn * side;
        size = new Vector3(Mathf.Abs(size.x) / rootScale.x, Mathf.Abs(size.y) / rootScale.y, Mathf.Abs(size.z) / rootScale.z);
        {
            // A minimum of 0.05 world units on each side, so flat models can still be hit and
            // grabbed.
            Vector3 floor = new Vector3(0.05f / rootScale.x, 0.05f / rootScale.y, 0.05f / rootScale.z);
            // Every box collider on the root, never smaller than the floor.
            foreach (var bcInner in go.GetComponents<BoxCollider>())
            {
                bcInner.center = Vector3.zero;
                bcInner.size = Vector3.Max(size, floor);
            }
        }
        // How the item rests on the ground.
        if (liquidSyringe)
        {
            // Syringes lie on their side, so their rest height comes from the X extent rather than
            // Z.
            item.restingRotation = new Vector3(0f, 0f, 180f);
            item.verticalOffset = Mathf.Max(0.02f, side.x * 0.5f);
        }
        else item.verticalOffset = Mathf.Max(0.02f, side.z * 0.5f);
    }

    // A standalone, inactive prop of one of our models, with an optional liquid
    // column in the given colour.
    internal static GameObject MakeProp(string key, float scale, Color? liquid)
    {
        Mesh box = Assets.Model(key);
        // Null when the model isn't bundled; callers must handle that.
        if (box == null) return null;
        var go = new GameObject("FrailtyMedical_" + key);
        UnityEngine.Object.DontDestroyOnLoad(go);
        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        model.transform.localScale = Vector3.one * scale;
        model.AddComponent<MeshFilter>().sharedMesh = box;
        var mr = model.AddComponent<MeshRenderer>();
        // propBase is only set once Make has run; before that the fallback Lit shader is used.
        mr.sharedMaterial = TexturedCopy(propBase, key);
        mr.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        if (liquid.HasValue)
        {
            Material m = ColorMaterial(propBase, liquid.Value);
            foreach (int flip in new[] { 1, -1 })
            {
                var lq = new GameObject(flip > 0 ? "LiquidA" : "LiquidB");
                lq.transform.SetParent(model.transform, false);
                lq.transform.localPosition = new Vector3(0f, LiquidBottom, 0f);
                lq.transform.localRotation = flip > 0 ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
                lq.transform.localScale = new Vector3(1f, LiquidHeight, 1f);
                lq.AddComponent<MeshFilter>().sharedMesh = LiquidStrip();
                var lmr = lq.AddComponent<MeshRenderer>();
                lmr.sharedMaterial = m;
                lmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lmr.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
            }
        }
        // Left inactive, the caller shows it when it's needed.
        go.SetActive(false);
        return go;
    }

    // The liquid column's level, 0..1 of its full height.
    internal static void SetPropLiquid(GameObject prop, float level)
    {
        if (prop == null) return;
        foreach (var name in new[] { "Model/LiquidA", "Model/LiquidB" })
        {
            Transform lq = prop.transform.Find(name);
            if (lq == null) continue;
            // At or below 0.01 the strips are hidden, and the 0.01 floor keeps the Y scale from
            // ever being zero.
            lq.gameObject.SetActive(level > 0.01f);
            Vector3 s = lq.localScale;
            // The level is not clamped above, so a level of 2 draws twice the height.
            lq.localScale = new Vector3(s.x, LiquidHeight * Mathf.Max(0.01f, level), s.z);
        }
    }

    // The cylinder's side wall only: radius LiquidRadius, height 1 (scaled by
    // the transform), spanning 2 * LiquidHalfAngle of arc.
    static Mesh LiquidStrip()
    {
        // Built once and shared by every syringe and prop.
        if (liquidStrip != null) return liquidStrip;
        const int Steps = 6;
        var vert = new List<Vector3>();
        var norm = new List<Vector3>();
        var uv = new List<Vector2>();
        var tris = new List<int>();
        for (int i = 0; i <= Steps; i++)
        {
            // With 6 steps and a half angle of 0.235, the columns sit 0.078 rad apart and span
            // -0.235 to +0.235.
            float a = -LiquidHalfAngle + (2f * LiquidHalfAngle) * i / Steps;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            vert.Add(dir * LiquidRadius);
            vert.Add(dir * LiquidRadius + Vector3.up);
            norm.Add(dir); norm.Add(dir);
            uv.Add(new Vector2((float)i / Steps, 0f));
            uv.Add(new Vector2((float)i / Steps, 1f));
        }
        for (int i = 0; i < Steps; i++)
        {
            int b = i * 2;
            int n = b + 2;
            // Both sides are drawn, so the strip shows from either side.
            tris.AddRange(new[] { b, b + 1, n, n, b + 1, n + 1 }); // Front.
            tris.AddRange(new[] { b, n, b + 1, n, n + 1, b + 1 }); // Back.
        }
        liquidStrip = new Mesh { name = "FrailtyMedical_Liquid" };
        liquidStrip.SetVertices(vert);
        liquidStrip.SetNormals(norm);
        liquidStrip.SetUVs(0, uv);
        liquidStrip.SetTriangles(tris, 0);
        liquidStrip.RecalculateBounds();
        return liquidStrip;
    }

    // A plain colour `c` over the base material's shader.
    static Material ColorMaterial(Material baseMaterial, Color c)
    {
        // A fresh material every call, so one colour never changes another item's material.
        var m = baseMaterial != null ? new Material(baseMaterial) : new Material(Shader.Find("HDRP/Lit"));
        m.name = "FrailtyMedical_Liquid";
        if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", null);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", null);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.85f);
        // A small emission, so the liquid reads in the dark.
        if (m.HasProperty("_EmissiveColor"))
        {
            // HDRP reads the emissive colour only with this keyword on.
            m.EnableKeyword("_EMISSIVE_COLOR_MAP");
            m.SetColor("_EmissiveColor", c * 0.6f);
        }
        return m;
    }

    static uint Hash(string s)
    {
        // The first four bytes of the MD5 digest, read as a uint. The value is the same on every
        // machine, which is what the network id needs.
        using (var md5 = MD5.Create()) { return BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0); }
    }

    // Our items join the game's item list before StartOfRound.Awake runs.
    [HarmonyPatch(typeof(StartOfRound), "Awake"), HarmonyPrefix, HarmonyPriority(Priority.HigherThanNormal)]
    static void AddToItemList(StartOfRound __instance)
    {
        try
        {
            // A prefix, so the items are in the list before Awake reads it.
            var list = __instance.allItemsList?.itemsList;
            if (list == null) return;
            foreach (var kv in items)
                if (kv.Value != null && !list.Contains(kv.Value)) list.Add(kv.Value);
        }
        catch (Exception e) { Plugin.Log.LogError($"Item list: {e}"); }
    }

    // Before the level's scrap is spawned, the antibiotics are (re)added to its
    // scrap table with the configured rarity.
    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel"), HarmonyPrefix]
    static void AddToScrap(RoundManager __instance)
    {
        try
        {
            SelectableLevel level = __instance.currentLevel;
            if (level == null || level.spawnableScrap == null) return;
            if (!items.TryGetValue(MedId.Antibiotics, out Item anti) || anti == null) return;
            // Drop any earlier entry, so it is never listed twice.
            level.spawnableScrap.RemoveAll((s) => s != null && s.spawnableItem == anti);
            int rarity = MedConfig.Instance.AntibioticsRarity.Value;
            // A rarity of 0 or less leaves the antibiotics out of every level.
            if (rarity > 0 && level.levelID != 3) // Level 3 is left out.
                level.spawnableScrap.Add(new SpawnableItemWithRarity(anti, rarity));
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Scrap: {e.Message}"); }
    }
}
