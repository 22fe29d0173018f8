/*
 * Drives the game's hold-interaction fill bar and the display of active buffs. On its first call,
 * Hud.Update looks up an external StatusApi by reflection and caches its Show delegate and
 * Available property. While Available is true, every buff is pushed through Show and IconRow is
 * hidden; otherwise IconRow.Update draws its own row. IconRow builds that row lazily under the HUD
 * container and places it after the icons already on Frailty's condition row and the other named
 * rows. It reuses a growing pool of slots and hides the ones it doesn't need.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace FrailtyMedical;

/// <summary>Sets the game's hold-interaction progress bar (HUDManager.holdInteractionFillAmount/CanvasGroup)
/// and shows our statuses: through EladsHUD+'s StatusApi when that plugin is installed, otherwise
/// through our own icon row.</summary>
internal static class Hud
{
    /// <summary>
    /// Rounds up, so a timer reads 1s until it reaches zero, and negatives clamp to 0. For example,
    /// 4.2 gives "5s", 59.5 rounds to 60 and gives "1:00", and 75 gives "1:15".
    /// </summary>
    internal static string FormatTime(float s)
    {
        int t = Mathf.CeilToInt(Mathf.Max(0f, s));
        return t < 60 ? t + "s" : $"{t / 60}:{t % 60:00}";
    }

    /// <summary>
    /// Only the fill amount and opacity change, and the bar stays visible until HideProgress resets
    /// both.
    /// </summary>
    internal static void ShowProgress(float amount, string label)
    {
        HUDManager hud = HUDManager.Instance;
        if (hud == null) return;
        if (hud.holdInteractionFillAmount != null) hud.holdInteractionFillAmount.fillAmount = amount;
        if (hud.holdInteractionCanvasGroup != null) hud.holdInteractionCanvasGroup.alpha = 1f;
    }

    internal static void HideProgress()
    {
        HUDManager hud = HUDManager.Instance;
        if (hud == null) return;
        if (hud.holdInteractionFillAmount != null) hud.holdInteractionFillAmount.fillAmount = 0f;
        if (hud.holdInteractionCanvasGroup != null) hud.holdInteractionCanvasGroup.alpha = 0f;
    }

    // ---- EladsHUD+ StatusApi, found by reflection; our own row used when it is missing ----
    private const string EladsGuid = "me.hudmaker.customhud";
    /// <summary>
    /// Set on the first lookup, so the reflection search runs at most once, even when it finds
    /// nothing.
    /// </summary>
    private static bool checkedApi;
    /// <summary>
    /// Bound to the external static Show method. It stays null when the type, method or property is
    /// missing or when binding throws.
    /// </summary>
    private static Action<string, Sprite, bool, Color, string, Color, string, string> show;
    private static PropertyInfo available;

    private static bool EladsAvailable()
    {
        if (!checkedApi)
        {
            checkedApi = true;
            try
            {
                // Only a loaded plugin instance under that GUID is searched, and the API type is
                // taken from that plugin's own assembly.
                if (Chainloader.PluginInfos.TryGetValue(EladsGuid, out PluginInfo info) && info.Instance != null)
                {
                    Type t = info.Instance.GetType().Assembly.GetType("CustomHUD.StatusApi");
                    MethodInfo m = t?.GetMethod("Show", BindingFlags.Public | BindingFlags.Static);
                    available = t?.GetProperty("Available", BindingFlags.Public | BindingFlags.Static);
                    // CreateDelegate throws when Show's signature doesn't match the
                    // eight-parameter Action; that lands in the catch and leaves show null.
                    if (m != null && available != null)
                        show = (Action<string, Sprite, bool, Color, string, Color, string, string>)
                               Delegate.CreateDelegate(typeof(Action<string, Sprite, bool, Color, string, Color, string, string>), m);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("EladsHUD+ status row: " + e.Message); show = null; }
        }

        // Available is read on every call, so the choice between the external row and our own can
        // change at runtime. Any failure reading it falls back to our row.
        try { return show != null && (bool)available.GetValue(null); }
        catch { return false; }
    }

    internal static void Update()
    {
        if (EladsAvailable())
        {
            foreach (Buff b in Buffs.All)
            {
                bool good = !Buffs.IsDebuff(b.kind);
                Color o = BuffInfo.Color(b.kind);
                // Buffs get a half-opaque background in their own colour, while debuffs get a
                // fainter background at 0.22 alpha.
                Color back = new Color(o.r, o.g, o.b, good ? 0.5f : 0.22f);
                // With 5 seconds or less left, the timer text dims to 0.55 alpha. Debuff timers
                // are white and buff timers use the buff's colour.
                float urgency = b.Left <= 5f ? 0.55f : 1f;
                Color value = good ? new Color(o.r, o.g, o.b, urgency) : new Color(1f, 1f, 1f, urgency);
                show("FrailtyMedical." + b.kind, Assets.Icon(b.kind.ToString()), good, back,
                    FormatTime(b.Left), value, BuffInfo.Title(b.kind), BuffInfo.Description(b.kind));
            }
            // Hiding our row here keeps the two displays from showing at the same time.
            IconRow.Hide();
        }
        else IconRow.Update();
    }
}

/// <summary>Our own status row, used when EladsHUD+ is not installed.</summary>
internal static class IconRow
{
    /// <summary>
    /// The anchored position of Frailty's own condition row. Our row starts here and shifts right
    /// past any icons already on that line.
    /// </summary>
    private static readonly Vector3 FrailtyRow = new Vector3(15.85f, 23.40f, -5.55f);
    /// <summary>
    /// Names of other status rows under HUDContainer that share the line; their visible icons push
    /// our row further right.
    /// </summary>
    private static readonly string[] Before = { "TZPPlus_StatusRow", "DrinkableSoda_StatusRow" };
    /// <summary>
    /// Built lazily by Create. A destroyed row compares equal to null in Unity, which makes Update
    /// rebuild it.
    /// </summary>
    private static RectTransform row;
    /// <summary>
    /// Copied from the game's HUD text in Create, so the slot labels match it.
    /// </summary>
    private static TMP_FontAsset font;
    private static Material fontMaterial;
    private static FieldInfo frailtyRowField;
    /// <summary>
    /// Set after the first reflection lookup, so a missing field isn't searched for again.
    /// </summary>
    private static bool frailtyChecked;

    internal static void Hide()
    {
        if (row != null) row.gameObject.SetActive(false);
    }

    internal static void Update()
    {
        MedConfig cfg = MedConfig.Instance;
        HUDManager hud = HUDManager.Instance;
        // With the option off or no HUD container, the row is hidden rather than destroyed, so it
        // can reappear later.
        if (!cfg.ShowIconsWithoutEladsHud.Value || hud == null || hud.HUDContainer == null)
        {
            Hide();
            return;
        }

        // Buffs are listed before debuffs, and each group keeps the Buffs.All order.
        shown.Clear();
        foreach (Buff b in Buffs.All)
            if (!Buffs.IsDebuff(b.kind)) shown.Add(b);
        foreach (Buff b in Buffs.All)
            if (Buffs.IsDebuff(b.kind)) shown.Add(b);
        // With nothing to show, the row is hidden before it is ever created.
        if (shown.Count == 0) { Hide(); return; }
        if (row == null && !Create(hud)) return;

        row.gameObject.SetActive(true);
        float size = cfg.IconsSize.Value;
        const int PerLine = 10;
        // 35 + 3.38 gives 38.38 units per icon.
        const float Pitch = IconSize + Spacing;       // step to the right
        const float LineStep = 44.25f;                // between lines
        // count tracks how many icons already occupy the shared line, and x is where the next one
        // goes. For example, 3 Frailty icons give x = 15.85 + 3 × 38.38 = 130.99.
        int count = FrailtyIcons();
        float x = FrailtyRow.x + count * Pitch;
        // Our row starts where the last line of the other status mods' row above it ends; a
        // wrapped line shifts it right, so measure that.
        foreach (string n in Before)
        {
            if (!(hud.HUDContainer.transform.Find(n) is RectTransform r) || !r.gameObject.activeSelf) continue;
            int c = 0;
            for (int i = 0; i < r.childCount; i++)
                if (r.GetChild(i).gameObject.activeSelf) c++;
            // A row's count is capped at one line of 10 icons.
            c = Mathf.Min(c, PerLine);
            if (c == 0) continue;
            count += c;
            // Another row ends at its own x plus its icons scaled by its localScale, and the
            // furthest end wins.
            x = Mathf.Max(x, r.anchoredPosition3D.x + c * Pitch * r.localScale.x);
        }

        // The config offsets move the whole row, and z is kept from Frailty's row.
        row.anchoredPosition3D = new Vector3(x + cfg.IconsOffsetX.Value, FrailtyRow.y + cfg.IconsOffsetY.Value, FrailtyRow.z);
        row.localScale = Vector3.one * size;
        // For example, 3 icons already on the line leave 7 slots for ours. When the line is full
        // or overfull, at least one of our icons still goes on it.
        int first = Mathf.Max(1, PerLine - count);   // free slots on the line where we sit

        while (slots.Count < shown.Count) slots.Add(MakeSlot(slots.Count));
        // Slots are only ever added, and surplus ones from earlier calls are hidden rather than
        // destroyed.
        for (int i = 0; i < slots.Count; i++)
        {
            Slot s = slots[i];
            if (i >= shown.Count) { s.rect.gameObject.SetActive(false); continue; }

            Buff b = shown[i];
            s.rect.gameObject.SetActive(true);
            // Icons past the first line wrap onto further lines, 10 per line.
            int line = i < first ? 0 : 1 + ((i - first) / PerLine);
            float xp = i < first ? i * Pitch : ((i - first) % PerLine) * Pitch - (x - FrailtyRow.x) / size;
            // The line index times 44.25 moves wrapped lines upward.
            s.rect.anchoredPosition = new Vector2(xp, line * LineStep);

            bool good = !Buffs.IsDebuff(b.kind);
            // Debuff frames use BuffInfo.Red at 0.22 alpha, whatever their kind's colour, while
            // buffs use their own colour at 0.5.
            Color orig = good ? BuffInfo.Color(b.kind) : BuffInfo.Red;
            s.frame.color = good ? new Color(orig.r, orig.g, orig.b, 0.5f) : new Color(orig.r, orig.g, orig.b, 0.22f);
            s.icon.sprite = Assets.Icon(b.kind.ToString());
            // A kind with no sprite hides the icon image and leaves only the frame.
            s.icon.enabled = s.icon.sprite != null;

            s.value.text = Hud.FormatTime(b.Left);
            float urgency = b.Left <= 5f ? 0.55f : 1f;
            s.value.color = good ? new Color(orig.r, orig.g, orig.b, urgency) : new Color(1f, 1f, 1f, urgency);
        }
    }

    /// <summary>Counts the visible icons in Frailty's own condition row, read by reflection;
    /// 0 when that row is missing or hidden.</summary>
    private static int FrailtyIcons()
    {
        try
        {
            if (!frailtyChecked)
            {
                frailtyChecked = true;
                // Frailty's condition panel is a static field on its HUD patch class. If the type
                // or field isn't found, the field stays null and the count is 0.
                frailtyRowField = typeof(Frailty.FrailtyApi).Assembly.GetType("Frailty.Patches.HUDPatch")
                    ?.GetField("conditionHud", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            }
            if (frailtyRowField?.GetValue(null) is GameObject panel && panel != null && panel.activeInHierarchy)
            {
                CanvasGroup g = panel.GetComponent<CanvasGroup>();
                // A panel faded to near-zero alpha counts as empty even while its children are
                // active.
                if (g != null && g.alpha <= 0.01f) return 0;
                int c = 0;
                // Only the panel's direct children are counted.
                foreach (Transform t in panel.transform)
                    if (t.gameObject.activeSelf) c++;
                return c;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// The slot's width and height in row units; together with Spacing it gives the 38.38 pitch.
    /// </summary>
    private const float IconSize = 35f;
    private const float Spacing = 3.38f;   // gap between our icons
    private const float ValueHeight = 14f;
    /// <summary>
    /// The frame fills 75% of the slot and the icon 75% of the frame, which is 56.25% of the slot.
    /// </summary>
    private const float FrameScale = 0.75f;
    private const float PictureScale = 0.75f;

    /// <summary>
    /// Returns true in every case. The row is anchored at the container's bottom-left with a
    /// left-middle pivot, so anchoredPosition3D is measured from that corner.
    /// </summary>
    private static bool Create(HUDManager hud)
    {
        GameObject rowGo = new GameObject("FrailtyMedical_StatusRow", typeof(RectTransform));
        rowGo.transform.SetParent(hud.HUDContainer.transform, false);
        row = (RectTransform)rowGo.transform;
        row.anchorMin = row.anchorMax = Vector2.zero;
        row.pivot = new Vector2(0f, 0.5f);
        row.sizeDelta = Vector2.zero;
        row.anchoredPosition3D = FrailtyRow;
        // Sets the world rotation, not the local one, and only once, at creation.
        row.rotation = Quaternion.Euler(0f, -14.141f, 0f);

        // The first control-tip line supplies both the font and its shared material, while the
        // weight counter supplies only a font.
        if (hud.controlTipLines != null && hud.controlTipLines.Length > 0 && hud.controlTipLines[0] != null)
        {
            font = hud.controlTipLines[0].font;
            fontMaterial = hud.controlTipLines[0].fontSharedMaterial;
        }
        else if (hud.weightCounter != null) font = hud.weightCounter.font;

        // Existing slots were children of any earlier row, so they are dropped and rebuilt under
        // the new one.
        slots.Clear();
        return true;
    }

    private class Slot
    {
        public RectTransform rect;
        public Image frame;
        public Image icon;
        public TextMeshProUGUI value;
    }

    private static readonly System.Collections.Generic.List<Slot> slots = new System.Collections.Generic.List<Slot>();
    private static readonly System.Collections.Generic.List<Buff> shown = new System.Collections.Generic.List<Buff>();

    /// <summary>
    /// Nests frame and icon inside the slot and adds a value label. The icon sprite is assigned
    /// later, in Update.
    /// </summary>
    private static Slot MakeSlot(int index)
    {
        Slot s = new Slot();
        GameObject go = new GameObject("Buff" + index, typeof(RectTransform));
        go.transform.SetParent(row, false);
        s.rect = (RectTransform)go.transform;
        s.rect.anchorMin = s.rect.anchorMax = new Vector2(0f, 0.5f);
        s.rect.pivot = new Vector2(0f, 0.5f);
        s.rect.sizeDelta = new Vector2(IconSize, IconSize);

        s.frame = NewImage("Frame", s.rect, Assets.Icon("BuffFrame"));
        s.frame.rectTransform.localScale = Vector3.one * FrameScale;
        s.icon = NewImage("Icon", s.frame.rectTransform, null);
        s.icon.rectTransform.localScale = Vector3.one * PictureScale;
        s.icon.preserveAspect = true;

        GameObject vgo = new GameObject("Value", typeof(RectTransform));
        vgo.transform.SetParent(s.rect, false);
        RectTransform vr = (RectTransform)vgo.transform;
        vr.anchorMin = vr.anchorMax = new Vector2(0.5f, 0.5f);
        // A bottom-centre pivot at y 14.125 puts the label's bottom edge 14.125 above the slot's
        // centre, so the text grows upward.
        vr.pivot = new Vector2(0.5f, 0f);
        vr.sizeDelta = new Vector2(55f, ValueHeight);
        vr.anchoredPosition = new Vector2(0f, 14.125f); // on top of the icon
        s.value = vgo.AddComponent<TextMeshProUGUI>();
        if (font != null) s.value.font = font;
        if (fontMaterial != null) s.value.fontSharedMaterial = fontMaterial; // the game's outline
        s.value.fontSize = 11f;
        s.value.alignment = TextAlignmentOptions.Bottom;
        // With no wrapping and Overflow mode, long times run past the 55-unit box instead of being
        // cut off.
        s.value.enableWordWrapping = false;
        s.value.overflowMode = TextOverflowModes.Overflow;
        s.value.raycastTarget = false;
        return s;
    }

    /// <summary>
    /// Stretches the image over its parent with zero offsets, and turns raycasting off so it never
    /// catches pointer events.
    /// </summary>
    private static Image NewImage(string name, RectTransform parent, Sprite sprite)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        Image img = go.AddComponent<Image>();
        img.sprite = sprite;
        img.raycastTarget = false;
        return img;
    }
}
