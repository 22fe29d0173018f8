using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace FrailtyMedical
{
    // The new items are cloned from the pill bottle: same network prefab shape and grab
    // sounds as every other item, carrying our logic script. The pills keep the bottle
    // with their own texture; the other items get their own 3D model (loaded from the
    // mod's folder).
    [HarmonyPatch]
    internal static class MedItems
    {
        private static GameObject holder;
        private static bool made;
        private static readonly Dictionary<MedId, Item> items = new Dictionary<MedId, Item>();
        private static readonly FieldInfo hashField = typeof(NetworkObject).GetField(
            "GlobalObjectIdHash",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        // The turn every model is drawn with.
        internal static readonly Quaternion ModelTurn = Quaternion.Euler(90f, 0f, 0f);

        internal static Item ItemFor(MedDef def)
        {
            // A null def, or a kind that wasn't made, gives null.
            return def != null && items.TryGetValue(def.id, out Item item) ? item : null;
        }

        // Every item made so far, by kind.
        internal static IEnumerable<KeyValuePair<MedId, Item>> All => items;

        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        private static void Make()
        {
            // Start may run more than once, and this guard keeps the prefabs from being registered
            // twice. A second search would also fail, because by then the bottle has been renamed.
            if (made)
            {
                return;
            }
            made = true;
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.NetworkConfig == null || nm.NetworkConfig.Prefabs == null)
                {
                    Plugin.Log.LogError("No network manager yet: the medical items can't be made.");
                    return;
                }

                GameObject template = null;
                // The first prefab whose item has exactly this name is taken.
                foreach (NetworkPrefab np in nm.NetworkConfig.Prefabs.Prefabs)
                {
                    GrabbableObject g = np != null && np.Prefab != null ? np.Prefab.GetComponent<GrabbableObject>() : null;
                    if (g != null && g.itemProperties != null && g.itemProperties.itemName == MedDefs.VanillaPillName)
                    {
                        template = np.Prefab;
                        break;
                    }
                }
                if (template == null)
                {
                    Plugin.Log.LogError("The game's Pill bottle wasn't found: the medical items can't be made.");
                    return;
                }
                Item baseItem = template.GetComponent<GrabbableObject>().itemProperties;

                MeshRenderer bottleRenderer = template.GetComponent<MeshRenderer>()
                    ?? template.GetComponentInChildren<MeshRenderer>(true);
                Material baseMaterial = bottleRenderer?.sharedMaterial;
                // Kept for MakeProp. Until this line runs it is null, and props fall back to a
                // plain HDRP/Lit material.
                propBase = baseMaterial;

                holder = new GameObject("FrailtyMedicalPrefabs");
                // An inactive parent keeps the clones inactive, so their components never start up
                // as live objects. They are hidden and kept across scene loads so they last as
                // templates.
                holder.SetActive(false);
                holder.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(holder);

                foreach (MedDef d in MedDefs.All)
                {
                    // A failing item is logged and skipped. Only items that reach registration get
                    // an entry in items.
                    try
                    {
                        // The painkillers change the game's own bottle and Item in place, so
                        // nothing new is registered. Defs after this one in MedDefs.All are cloned
                        // from the changed Item and bottle, so a missing icon or sound falls back
                        // to the painkillers' rather than the bottle's.
                        if (d.id == MedId.Painkillers)
                        {
                            MakePainkillers(template, baseItem, bottleRenderer, baseMaterial, d);
                            continue;
                        }

                        GameObject go = UnityEngine.Object.Instantiate(template, holder.transform);
                        go.name = "FrailtyMedical_" + d.key;
                        go.hideFlags = HideFlags.HideAndDontSave; // never part of the scene
                        // Netcode tells prefabs apart by GlobalObjectIdHash, and a clone would
                        // otherwise keep the bottle's. Hashing a fixed name gives the same id on
                        // host and clients with no exchange, so every peer must use the same key.
                        hashField?.SetValue(
                            go.GetComponent<NetworkObject>(),
                            Hash("FrailtyMedical." + d.key));

                        // A copy of the ScriptableObject, so the edits below leave the bottle's
                        // own Item alone.
                        Item item = UnityEngine.Object.Instantiate(baseItem);
                        item.name = "FrailtyMedical_" + d.key;
                        item.itemName = d.itemName;
                        item.spawnPrefab = go;
                        item.isScrap = !d.store;          // stock items are for sale, not looted
                        // The price is read from config once, here, so a later config change
                        // doesn't reach an item already made.
                        item.creditsWorth = d.store ? d.price() : 0;
                        item.weight = d.weight;
                        item.toolTips = new[] { d.tip + " : [LMB]" };
                        item.itemIcon = Assets.Icon(d.key + "_icon") ?? baseItem.itemIcon;
                        item.isConductiveMetal = false;
                        if (d.id == MedId.Bandage)
                        {
                            Sound(ref item.grabSFX, "ClothGrab");
                            Sound(ref item.dropSFX, "ClothDrop");
                            // No pocket sound: it would still be the pill bottle's.
                            item.pocketSFX = null;
                        }
                        if (d.id == MedId.FirstAidKit)
                        {
                            Sound(ref item.grabSFX, "KitPickUp");
                            Sound(ref item.dropSFX, "KitDrop");
                            item.pocketSFX = null;
                        }
                        if (d.pen)
                        {
                            Sound(ref item.grabSFX, "PenGrab");
                            Sound(ref item.dropSFX, "PenDrop");
                            item.pocketSFX = null;
                        }
                        // Pills keep the bottle's pocket sound.
                        if (d.pill)
                        {
                            Sound(ref item.grabSFX, "PillGrab");
                            Sound(ref item.dropSFX, "PillDrop");
                        }
                        go.GetComponent<GrabbableObject>().itemProperties = item;

                        // Every copy of the bottle carries its own scan node about itself.
                        foreach (ScanNodeProperties node in go.GetComponentsInChildren<ScanNodeProperties>(true))
                        {
                            // Only the header changes for pills, so scrap pills keep the node's
                            // type and value line.
                            node.headerText = d.itemName;
                            // Shop items scan as tools, with no value line.
                            if (d.store)
                            {
                                node.nodeType = 0;
                                node.subText = "";
                            }
                        }

                        if (d.pill)
                        {
                            Retexture(go, baseMaterial, d.key);
                        }
                        else
                        {
                            Remodel(go, item, baseMaterial, d);
                        }

                        nm.AddNetworkPrefab(go);
                        // Added only after every change, so Netcode is given the finished prefab.
                        items[d.id] = item;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError("Item " + d.itemName + ": " + e);
                    }
                }
                Plugin.Log.LogInfo(
                    $"Made {items.Count} medical items: {string.Join(", ", items.Values.Select(i => i.itemName))}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Medical items: " + e);
            }
        }

        /// <summary>
        /// A missing clip leaves the field as it was.
        /// </summary>
        private static void Sound(ref AudioClip field, string name)
        {
            AudioClip clip = Assets.Sound(name);
            if (clip != null)
            {
                field = clip;
            }
        }

        // The game's own bottle becomes the painkillers: same prefab and item,
        // renamed, with its own sounds, tooltip and texture.
        private static void MakePainkillers(
            GameObject template, Item baseItem, MeshRenderer renderer, Material baseMaterial,
            MedDef def)
        {
            baseItem.itemName = def.itemName;
            Sound(ref baseItem.grabSFX, "PillGrab");
            Sound(ref baseItem.dropSFX, "PillDrop");
            baseItem.toolTips = new[] { def.tip + " : [LMB]" };

            // Keyed on its own name so a 2D icon slots in by just adding
            // painkillers_icon.png to the mod's folder.
            Sprite icon = Assets.Icon(def.key + "_icon");
            if (icon != null)
            {
                baseItem.itemIcon = icon;
            }

            // The template's scan nodes change too, so clones made after this start out with the
            // painkillers' header.
            foreach (ScanNodeProperties node in template.GetComponentsInChildren<ScanNodeProperties>(true))
            {
                node.headerText = def.itemName;
            }

            Retexture(template, baseMaterial, def.key);
            // The entry is the game's own Item, not a copy.
            items[def.id] = baseItem;
        }

        // A copy of the pill bottle's material wearing the item's texture, tinted
        // white so the texture shows in its own colours.
        private static Material TexturedCopy(Material baseMaterial, string key)
        {
            Texture2D tex = Assets.Texture(key);
            // Without the bottle's material a fresh HDRP/Lit one is used. Without a texture the
            // copy keeps the base's texture, still tinted white.
            Material m = baseMaterial != null ? new Material(baseMaterial)
                : new Material(Shader.Find("HDRP/Lit"));
            m.name = "FrailtyMedical_" + key;
            if (tex != null)
            {
                if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            }
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            return m;
        }

        private static void Retexture(GameObject go, Material baseMaterial, string key)
        {
            Material m = TexturedCopy(baseMaterial, key);
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Every slot of every renderer gets the one shared material.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }

        // How much larger than its file each model is drawn.
        internal static float ModelScale(MedId id)
        {
            switch (id)
            {
                case MedId.Bandage: return 1.35f;
                case MedId.FirstAidKit: return 1.3f;
                case MedId.Morphine:
                case MedId.Epinephrine:
                case MedId.Antifungal:
                case MedId.Steroids: return 1.2f;
                // Pills and anything unlisted are drawn at the file's size.
                default: return 1f;
            }
        }

        // The liquid seen through a pen's barrel: a thin slice of the barrel wall on
        // each side, coloured per drug, its height scaled by how full the pen is.
        internal const float LiquidBottom = -0.0325f;
        /// <summary>
        /// These are in the model's own units, so ModelScale scales the liquid along with the pen.
        /// </summary>
        internal const float LiquidHeight = 0.062f;
        private const float LiquidRadius = 0.01915f;
        // Half the strip's arc, in radians.
        private const float LiquidHalfAngle = 0.235f;

        private static Material propBase;
        private static Mesh liquidStrip;

        internal static Color LiquidColor(MedId id)
        {
            switch (id)
            {
                case MedId.Morphine: return new Color(1f, 0.7f, 0.12f);
                case MedId.Antifungal: return new Color(0.25f, 0.9f, 0.8f);
                case MedId.Steroids: return new Color(1f, 0.88f, 0.45f);
                default: return new Color(0.95f, 0.13f, 0.18f); // epinephrine
            }
        }

        private static void Remodel(GameObject go, Item item, Material baseMaterial, MedDef def)
        {
            Mesh mesh = Assets.Model(def.key);
            // Without a model file the clone keeps the bottle's mesh and material untouched.
            if (mesh == null)
            {
                return;
            }

            // The bottle's meshes go; a "Model" child carries the item's own mesh instead.
            Transform t = go.transform;
            // Cleared before the Model child exists, so the new mesh isn't caught by this loop.
            foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true))
            {
                f.sharedMesh = null;
            }

            float scale = ModelScale(def.id);
            var model = new GameObject("Model");
            model.layer = go.layer;
            model.transform.SetParent(t, false);
            // The bottle's own scale is divided back out, so the model draws at the
            // file's size times its scale.
            Vector3 parentScale = t.localScale;
            model.transform.localRotation = ModelTurn;
            // Example: scale 1.2 under a root of 0.5 gives 2.4 locally, which is 1.2 overall. The
            // 1e-4 floor avoids dividing by zero.
            model.transform.localScale = new Vector3(
                scale / Mathf.Max(1e-4f, parentScale.x),
                scale / Mathf.Max(1e-4f, parentScale.y),
                scale / Mathf.Max(1e-4f, parentScale.z));
            var mf = model.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = model.AddComponent<MeshRenderer>();
            mr.sharedMaterial = TexturedCopy(baseMaterial, def.key);
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            GrabbableObject grab = go.GetComponent<GrabbableObject>();
            if (grab != null)
            {
                grab.mainObjectRenderer = mr;
            }

            // Pens: a liquid strip on each side of the barrel, so one of them faces the
            // player whichever way the pen sits.
            if (def.pen)
            {
                Material liquid = ColorMaterial(baseMaterial, LiquidColor(def.id));
                Mesh strip = LiquidStrip();
                foreach (int side in new[] { 1, -1 })
                {
                    var l = new GameObject(side > 0 ? "LiquidA" : "LiquidB");
                    l.layer = go.layer;
                    l.transform.SetParent(model.transform, false);
                    // Children of the model, so they share its turn and scale. The strip is one
                    // unit tall, so the y scale is its height.
                    l.transform.localPosition = new Vector3(0f, LiquidBottom, 0f);
                    // The second strip is turned half way round the barrel to sit on the far side.
                    l.transform.localRotation = side > 0
                        ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
                    l.transform.localScale = new Vector3(1f, LiquidHeight, 1f);
                    l.AddComponent<MeshFilter>().sharedMesh = strip;
                    var r = l.AddComponent<MeshRenderer>();
                    r.sharedMaterial = liquid;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                }
            }

            // The collider is sized from the turned model's box, with at least 0.05
            // on every axis.
            Vector3 size = mesh.bounds.size * scale;
            // Turning 90° about X swaps the y and z extents: a box of (0.1, 0.3, 0.05) becomes
            // (0.1, 0.05, 0.3), with Abs dropping the sign the turn gives.
            Vector3 turned = ModelTurn * size;
            // The collider sits on the scaled root, so sizes are converted into its local units.
            var fit = new Vector3(
                Mathf.Abs(turned.x) / parentScale.x,
                Mathf.Abs(turned.y) / parentScale.y,
                Mathf.Abs(turned.z) / parentScale.z);
            // This is 0.05 in world units, for example 0.1 locally under a root scaled 0.5.
            var floor = new Vector3(0.05f / parentScale.x, 0.05f / parentScale.y, 0.05f / parentScale.z);
            foreach (BoxCollider c in go.GetComponents<BoxCollider>())
            {
                c.center = Vector3.zero;
                c.size = Vector3.Max(fit, floor);
            }

            // Lifted off the floor by half the model's size; a pen also rests turned over.
            if (def.pen)
            {
                item.restingRotation = new Vector3(0f, 0f, 180f);
                // Taken from the unturned size: a pen 0.06 wide rests 0.03 up, and nothing rests
                // lower than 0.02.
                item.verticalOffset = Mathf.Max(0.02f, size.x * 0.5f);
            }
            else
            {
                // The turn stands the model's z up on the bottle's resting root.
                item.verticalOffset = Mathf.Max(0.02f, size.z * 0.5f);
            }
        }

        // A bare prop for the shop: the named model wearing the item's material, with
        // liquid strips when a colour is given. Left off; the caller switches copies.
        internal static GameObject MakeProp(string key, float scale, Color? liquid)
        {
            // With no model file there is no prop, and callers get null.
            Mesh mesh = Assets.Model(key);
            if (mesh == null)
            {
                return null;
            }
            var root = new GameObject("FrailtyMedical_" + key);
            UnityEngine.Object.DontDestroyOnLoad(root);
            var model = new GameObject("Model");
            model.transform.SetParent(root.transform, false);
            // Unlike the item, the prop is neither turned by ModelTurn nor corrected for a
            // parent's scale, since the root keeps scale 1.
            model.transform.localScale = Vector3.one * scale;
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = model.AddComponent<MeshRenderer>();
            mr.sharedMaterial = TexturedCopy(propBase, key);
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (liquid.HasValue)
            {
                Material lm = ColorMaterial(propBase, liquid.Value);
                foreach (int side in new[] { 1, -1 })
                {
                    var l = new GameObject(side > 0 ? "LiquidA" : "LiquidB");
                    l.transform.SetParent(model.transform, false);
                    l.transform.localPosition = new Vector3(0f, LiquidBottom, 0f);
                    l.transform.localRotation = side > 0
                        ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
                    l.transform.localScale = new Vector3(1f, LiquidHeight, 1f);
                    l.AddComponent<MeshFilter>().sharedMesh = LiquidStrip();
                    var r = l.AddComponent<MeshRenderer>();
                    r.sharedMaterial = lm;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                }
            }
            // Switched off only at the end, so the prop is returned hidden.
            root.SetActive(false);
            return root;
        }

        // Sets a prop's liquid column to a filled level (0..1).
        internal static void SetPropLiquid(GameObject prop, float level)
        {
            if (prop == null)
            {
                return;
            }
            // These paths match the names MakeProp gives. A prop without them is left as it is.
            foreach (string name in new[] { "Model/LiquidA", "Model/LiquidB" })
            {
                Transform t = prop.transform.Find(name);
                if (t == null) continue;
                // A level of 0.01 or less hides the strip, and the height never drops below 1% of
                // full. Example: level 0.5 gives a height of 0.031.
                t.gameObject.SetActive(level > 0.01f);
                Vector3 s = t.localScale;
                t.localScale = new Vector3(s.x, LiquidHeight * Mathf.Max(0.01f, level), s.z);
            }
        }

        // A thin arc of the barrel wall, one unit tall and faced both ways; built once
        // and shared.
        private static Mesh LiquidStrip()
        {
            // Built once; every pen and prop shares this mesh.
            if (liquidStrip != null) return liquidStrip;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var u = new List<Vector2>();
            var tris = new List<int>();
            // Six segments span 0.47 radians, giving 7 vertex pairs: vertex 2i at the bottom and
            // 2i+1 at the top.
            const int steps = 6;
            for (int i = 0; i <= steps; i++)
            {
                float a = -LiquidHalfAngle + (2f * LiquidHalfAngle) * i / steps;
                var ring = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v.Add(ring * LiquidRadius);
                v.Add(ring * LiquidRadius + Vector3.up);
                n.Add(ring);
                n.Add(ring);
                u.Add(new Vector2(i / (float)steps, 0f));
                u.Add(new Vector2(i / (float)steps, 1f));
            }
            for (int i = 0; i < steps; i++)
            {
                int q = i * 2, r2 = q + 2;
                tris.AddRange(new[] { q, q + 1, r2, r2, q + 1, r2 + 1 });
                // Each quad is added again with reversed winding, so the strip shows from inside
                // and outside: 24 triangles in all.
                tris.AddRange(new[] { q, r2, q + 1, r2, r2 + 1, q + 1 });
            }
            liquidStrip = new Mesh { name = "FrailtyMedical_Liquid" };
            liquidStrip.SetVertices(v);
            liquidStrip.SetNormals(n);
            liquidStrip.SetUVs(0, u);
            liquidStrip.SetTriangles(tris, 0);
            liquidStrip.RecalculateBounds();
            return liquidStrip;
        }

        // A flat, tinted copy of the pill bottle's material with the textures taken
        // away: the liquid's own colour, lit by the scene.
        private static Material ColorMaterial(Material baseMaterial, Color c)
        {
            Material m = baseMaterial != null ? new Material(baseMaterial)
                : new Material(Shader.Find("HDRP/Lit"));
            // Every call makes a new material, and all of them share this name.
            m.name = "FrailtyMedical_Liquid";
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", null);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", null);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.85f);
            // A little emission keeps the liquid's colour readable in the dark.
            if (m.HasProperty("_EmissiveColor"))
            {
                m.EnableKeyword("_EMISSIVE_COLOR_MAP");
                // Example: the morphine colour (1, 0.7, 0.12) glows at (0.6, 0.42, 0.072).
                m.SetColor("_EmissiveColor", c * 0.6f);
            }
            return m;
        }

        /// <summary>
        /// The first four bytes of the MD5 of the UTF-8 name, read as a uint. The same string
        /// always gives the same number, and any change to a key changes its network id.
        /// </summary>
        private static uint Hash(string s)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)), 0);
            }
        }

        // The round's list of all items has to know ours; added early, ahead of
        // patches at normal priority.
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static void AddToItemList(StartOfRound __instance)
        {
            try
            {
                var list = __instance.allItemsList?.itemsList;
                if (list == null)
                {
                    return;
                }
                foreach (var kv in items)
                {
                    // Contains keeps a repeated Awake from adding an item twice. If Make failed,
                    // items is empty and nothing is added.
                    if (kv.Value != null && !list.Contains(kv.Value))
                    {
                        list.Add(kv.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Item list: " + e);
            }
        }

        // Just before the level's scrap is spawned, the two scrap medicines are put
        // into its list.
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix]
        private static void AddToScrap(RoundManager __instance)
        {
            try
            {
                SelectableLevel level = __instance.currentLevel;
                if (level == null || level.spawnableScrap == null)
                {
                    return;
                }
                // Rarity is read from config at every spawn, so a change counts from the next
                // level.
                AddScrap(level, MedId.Antibiotics, MedConfig.Instance.AntibioticsRarity.Value);
                AddScrap(level, MedId.Sedatives, MedConfig.Instance.SedativesRarity.Value);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Scrap: " + e.Message);
            }
        }

        private static void AddScrap(SelectableLevel level, MedId id, int rarity)
        {
            // Kinds that failed to build are skipped.
            if (!items.TryGetValue(id, out Item item) || item == null)
            {
                return;
            }
            // The level's lists are owned by the game asset and survive between
            // rounds, so any earlier entry is removed first.
            level.spawnableScrap.RemoveAll(s => s != null && s.spawnableItem == item);
            // Level 3 never gets them; rarity 0 leaves them out everywhere.
            if (rarity > 0 && level.levelID != 3)
            {
                level.spawnableScrap.Add(new SpawnableItemWithRarity(item, rarity));
            }
        }
    }
}
