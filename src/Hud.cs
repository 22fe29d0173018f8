/*
 * Shows how long each medical buff has left on the HUD, either through EladsHUD+'s status API or
 * through a row of icons built here. Hud.Update is the entry point. EladsAvailable resolves the
 * API by reflection once, then reads its Available property on every call. When the API is up,
 * each buff is pushed through the cached delegate and the fallback row is hidden. Otherwise
 * IconRow.Update lays the row out again, placing it after Frailty's own icons and after the status
 * rows of the other named mods. ShowProgress and HideProgress drive the game's hold-interaction
 * bar separately.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace FrailtyMedical
{
	// Status row display: EladsHUD+ status panel if installed, otherwise a
	// plain row of icons.
	internal static class Hud
	{
		private const string EladsGuid = "me.eladnlg.customhud";

		/// <summary>
		/// Set before the lookup runs, so a missing or failing lookup is tried only once; after
		/// that, show stays null and every check returns false.
		/// </summary>
		private static bool checkedApi;
		/// <summary>
		/// Argument order, as used in Update: key, icon, buff flag, background colour, time text,
		/// time colour, title, description.
		/// </summary>
		private static System.Action<string, Sprite, bool, Color, string, Color, string, string> show;
		/// <summary>
		/// Read on every call, not cached as a value, so the status row can switch between the API
		/// and the fallback row while running.
		/// </summary>
		private static PropertyInfo available;

		// Length for humans: "8s" under a minute, "2:25" after. The countdown
		// rounds up.
		internal static string FormatTime(float s)
		{
			// Rounds up and clamps below zero. For example, 7.2 becomes 8, giving "8s"; 145 gives
			// "2:25"; 60 gives "1:00"; -3 gives "0s".
			int whole = Mathf.CeilToInt(Mathf.Max(0f, s));
			if (whole < 60) return whole + "s";
			return string.Format("{0}:{1:00}", whole / 60, whole % 60);
		}

		// The hold-to-use bar.
		internal static void ShowProgress(float amount, string label)
		{
			var hud = HUDManager.Instance;
			if (hud == null) return;
			if (hud.holdInteractionFillAmount != null) hud.holdInteractionFillAmount.fillAmount = amount;
			// Alpha 1 makes the bar's group visible; HideProgress resets both the fill and the
			// alpha to 0.
			if (hud.holdInteractionCanvasGroup != null) hud.holdInteractionCanvasGroup.alpha = 1f;
		}

		internal static void HideProgress()
		{
			var hud = HUDManager.Instance;
			if (hud == null) return;
			if (hud.holdInteractionFillAmount != null) hud.holdInteractionFillAmount.fillAmount = 0f;
			if (hud.holdInteractionCanvasGroup != null) hud.holdInteractionCanvasGroup.alpha = 0f;
		}

		private static bool EladsAvailable()
		{
			if (!checkedApi)
			{
				checkedApi = true;
				try
				{
					// Looks the plugin up by its GUID in BepInEx's table of loaded plugins; a null
					// Instance is treated as not installed.
					if (Chainloader.PluginInfos.TryGetValue(EladsGuid, out var info) && info.Instance != null)
					{
						// The type is resolved from the plugin's own assembly, so there is no
						// compile-time dependency on it.
						var statusApi = info.Instance.GetType().Assembly.GetType("CustomHUD.StatusApi");
						var method = statusApi?.GetMethod("Show", BindingFlags.Public | BindingFlags.Static);
						available = statusApi?.GetProperty("Available", BindingFlags.Public | BindingFlags.Static);
						// Both members must exist. CreateDelegate throws if the method's signature
						// differs, and the catch below then leaves show null.
						if (method != null && available != null)
							show = (System.Action<string, Sprite, bool, Color, string, Color, string, string>)System.Delegate.CreateDelegate(
								typeof(System.Action<string, Sprite, bool, Color, string, Color, string, string>), method);
					}
				}
				catch (System.Exception e) { Plugin.Log.LogWarning("EladsHUD+ status row: " + e.Message); show = null; }
			}
			// Any failure while reading Available, such as a value that is not a bool, counts as
			// unavailable.
			try { return show != null && (bool)available.GetValue(null); }
			catch { return false; }
		}

		internal static void Update()
		{
			if (EladsAvailable())
			{
				foreach (var b in Buffs.All)
				{
					bool isBuff = !Buffs.IsDebuff(b.kind);
					var col = BuffInfo.Color(b.kind);
					// The background is the kind's colour at alpha 0.5 for buffs and 0.22 for
					// debuffs. While blinking, it is cut to 30%, so 0.5 becomes 0.15.
					var back = new Color(col.r, col.g, col.b, isBuff ? 0.5f : 0.22f);
					// The time text dims to 0.55 in the last 5 seconds or while blinking; debuffs
					// show their time in white.
					float a = (b.Left <= 5f || PackMule.Blink(b)) ? 0.55f : 1f;
					if (PackMule.Blink(b)) back.a *= 0.3f;
					Color timeColor = isBuff ? new Color(col.r, col.g, col.b, a) : new Color(1f, 1f, 1f, a);
					// The key is built from the kind, so each kind is always sent under the same
					// key.
					show("FrailtyMedical." + b.kind, Assets.Icon(b.kind.ToString()), isBuff, back,
						FormatTime(b.Left), timeColor, BuffInfo.Title(b.kind), BuffInfo.Description(b.kind));
				}
				// Hidden so the fallback row and the EladsHUD+ panel never show at the same time.
				IconRow.Hide();
			}
			else IconRow.Update();
		}
	}

	// Fallback row, for when EladsHUD+ isn't installed: colour-coded icons with
	// the seconds on each.
	internal static class IconRow
	{
		private const float IconSize = 35f;
		private const float Spacing = 3.38f;
		private const float ValueHeight = 14f;
		private const float FrameScale = 0.75f;
		private const float PictureScale = 0.75f;
		/// <summary>
		/// One reusable display cell: rect places it, frame is the tinted backing, icon sits inside
		/// the frame, and value shows the time.
		/// </summary>
		private class Slot { public RectTransform rect; public Image frame, icon; public TextMeshProUGUI value; }
		// Where the row sits, and the other mods' rows that come before it; the
		// row wraps after 10 per line
		private static readonly Vector3 FrailtyRow = new Vector3(15.85f, 23.4f, -5.55f);
		/// <summary>
		/// Names of sibling objects under HUDContainer, looked up on each update.
		/// </summary>
		private static readonly string[] Before = { "TZPPlus_StatusRow", "Drinkable_StatusRow" };
		private const int PerLine = 10;
		/// <summary>
		/// Vertical gap between lines; line n sits at n * LineStep.
		/// </summary>
		private const float LineStep = 44.25f;

		private static RectTransform row;
		private static TMP_FontAsset font;
		private static Material fontMaterial;
		private static readonly List<Slot> slots = new List<Slot>();
		/// <summary>
		/// Cleared and refilled on every update, with buffs first and debuffs after.
		/// </summary>
		private static readonly List<Buff> shown = new List<Buff>();
		private static FieldInfo frailtyRowField;
		private static bool frailtyChecked;

		internal static void Hide() { if (row != null) row.gameObject.SetActive(false); }

		internal static void Update()
		{
			var cfg = MedConfig.Instance;
			var hud = HUDManager.Instance;
			// The fallback row hangs off the hud container rather than any of its
			// groups
			bool on = cfg.ShowIconsWithoutEladsHud.Value && hud != null && hud.HUDContainer != null;
			if (!on) { Hide(); return; }
			shown.Clear();
			// good ones ahead, the bad ones after them
			foreach (var b in Buffs.All) if (!Buffs.IsDebuff(b.kind)) shown.Add(b);
			foreach (var b in Buffs.All) if (Buffs.IsDebuff(b.kind)) shown.Add(b);
			// With nothing to show, the row is hidden and is not created.
			if (shown.Count == 0) { Hide(); return; }
			// The row is created on first need. A destroyed row also compares equal to null in
			// Unity, so it is built again, and Create drops the slots that belonged to the old
			// one.
			if (row == null && !Create(hud)) return;
			row.gameObject.SetActive(true);
			// Frailty's own icons and other mods' rows come first, ours goes to
			// the right of them
			float scale = cfg.IconsSize.Value;
			int before = FrailtyIcons();
			// One icon step is IconSize + Spacing = 38.38. If Frailty shows 3 icons, before is 3
			// and shift is 115.14.
			float shift = before * (IconSize + Spacing);
			foreach (string n in Before)
			{
				var other = hud.HUDContainer.transform.Find(n) as RectTransform;
				if (other == null || !other.gameObject.activeSelf) continue;
				int c = 0;
				for (int i = 0; i < other.childCount; i++)
					if (other.GetChild(i).gameObject.activeSelf) c++;
				// no more than what is left of the common line
				c = Mathf.Min(c, Mathf.Max(0, PerLine - before));
				if (c == 0) continue;
				before += c;
				// Scaled by the other row's x scale, because its icons may be drawn larger or
				// smaller than ours.
				shift += c * (IconSize + Spacing) * other.localScale.x;
			}
			row.anchoredPosition3D = new Vector3(
				FrailtyRow.x + cfg.IconsOffsetX.Value, FrailtyRow.y + cfg.IconsOffsetY.Value, FrailtyRow.z);
			// The shift is applied along the row's own rotation, so it follows the angled HUD
			// plane set in Create.
			row.localPosition += row.localRotation * new Vector3(shift, 0f, 0f);
			row.localScale = Vector3.one * scale;
			// Number of our icons that still fit on the shared first line, never less than 1. If
			// before is 3, this is 7; if before is 10 or more, it is 1.
			int firstLine = Mathf.Max(1, PerLine - before);
			while (slots.Count < shown.Count) slots.Add(MakeSlot(slots.Count));
			for (int i = 0; i < slots.Count; i++)
			{
				var s = slots[i];
				// Extra slots are hidden rather than destroyed, so they can be reused when more
				// buffs appear.
				if (i >= shown.Count) { s.rect.gameObject.SetActive(false); continue; }
				var b = shown[i];
				s.rect.gameObject.SetActive(true);
				int n = i < firstLine ? 0 : 1 + (i - firstLine) / PerLine;
				float x = i < firstLine
					? i * (IconSize + Spacing)
					: ((i - firstLine) % PerLine) * (IconSize + Spacing) - shift / scale;
				s.rect.anchoredPosition = new Vector2(x, n * LineStep);
				bool isBuff = !Buffs.IsDebuff(b.kind);
				// Debuff frames always use BuffInfo.Red; buffs use their own colour.
				var col = isBuff ? BuffInfo.Color(b.kind) : BuffInfo.Red;
				s.frame.color = isBuff ? new Color(col.r, col.g, col.b, 0.5f) : new Color(col.r, col.g, col.b, 0.22f);
				s.frame.sprite = FrameAnim.Current(s.frame.sprite);
				s.icon.sprite = Assets.Icon(b.kind.ToString());
				// The icon is turned off when there is no sprite, because a Unity Image without a
				// sprite draws a plain rectangle.
				s.icon.enabled = s.icon.sprite != null;
				s.value.text = Hud.FormatTime(b.Left);
				float a = (b.Left <= 5f || PackMule.Blink(b)) ? 0.55f : 1f;
				// A buff's icon drops to 0.35 alpha while blinking; a debuff's icon colour comes
				// from FrameAnim.Blink.
				if (s.icon != null) s.icon.color = isBuff ? new Color(1f, 1f, 1f, PackMule.Blink(b) ? 0.35f : 1f) : FrameAnim.Blink(1f);
				s.value.color = isBuff ? new Color(col.r, col.g, col.b, a) : new Color(1f, 1f, 1f, a);
			}
		}

		// How many icons Frailty has up on its own group right now, read from
		// HUDPatch's field
		private static int FrailtyIcons()
		{
			try
			{
				// Reflection runs once; if the type or field is absent, the field stays null and
				// the count is 0 from then on.
				if (!frailtyChecked)
				{
					frailtyChecked = true;
					frailtyRowField = typeof(global::Frailty.FrailtyApi).Assembly
						.GetType("Frailty.Patches.HUDPatch")
						?.GetField("conditionHud", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				}
				var go = frailtyRowField?.GetValue(null) as GameObject;
				// An inactive or faded-out row (alpha 0.01 or less) counts as no icons, so our row
				// leaves no gap for it.
				if (go == null || !go.activeInHierarchy) return 0;
				var group = go.GetComponent<CanvasGroup>();
				if (group != null && group.alpha <= 0.01f) return 0;
				int n = 0;
				// Counts only direct children that are active themselves.
				foreach (Transform t in go.transform) if (t.gameObject.activeSelf) n++;
				return n;
			}
			catch { return 0; }
		}

		private static bool Create(HUDManager hud)
		{
			var go = new GameObject("FrailtyMedical_StatusRow", typeof(RectTransform));
			go.transform.SetParent(hud.HUDContainer.transform, false);
			row = (RectTransform)go.transform;
			// Anchored to the container's bottom-left, with the pivot at the left middle, so slot
			// x values grow rightwards from the row's origin.
			row.anchorMin = row.anchorMax = Vector2.zero;
			row.pivot = new Vector2(0f, 0.5f);
			row.sizeDelta = Vector2.zero;
			row.anchoredPosition3D = FrailtyRow;
			// Yaw is set once here. Update then moves the row along its local rotation and never
			// changes the rotation itself.
			row.rotation = Quaternion.Euler(0f, -14.141f, 0f);
			// borrow the font from the hud so it looks like the rest of it
			if (hud.controlTipLines != null && hud.controlTipLines.Length > 0 && hud.controlTipLines[0] != null)
			{
				font = hud.controlTipLines[0].font;
				fontMaterial = hud.controlTipLines[0].fontSharedMaterial;
			}
			else if (hud.weightCounter != null) font = hud.weightCounter.font;
			slots.Clear();
			return true;
		}

		private static Slot MakeSlot(int index)
		{
			var s = new Slot();
			// colour-coded frame with the icon over it
			var go = new GameObject("Buff" + index, typeof(RectTransform));
			go.transform.SetParent(row, false);
			s.rect = (RectTransform)go.transform;
			// Anchored at the row's left middle, matching the row's pivot, so anchoredPosition.x
			// is the distance from the row's origin.
			s.rect.anchorMin = s.rect.anchorMax = new Vector2(0f, 0.5f);
			s.rect.pivot = new Vector2(0f, 0.5f);
			s.rect.sizeDelta = new Vector2(IconSize, IconSize);
			s.frame = NewImage("Frame", s.rect, Assets.Icon("BuffFrame"));
			s.frame.rectTransform.localScale = Vector3.one * FrameScale;
			// The icon is a child of the frame, so its net scale is 0.75 * 0.75 = 0.5625 of the
			// slot.
			s.icon = NewImage("Icon", s.frame.rectTransform, null);
			s.icon.rectTransform.localScale = Vector3.one * PictureScale;
			s.icon.preserveAspect = true;
			// the remaining seconds
			var vgo = new GameObject("Value", typeof(RectTransform));
			vgo.transform.SetParent(s.rect, false);
			var vrt = (RectTransform)vgo.transform;
			vrt.anchorMin = vrt.anchorMax = new Vector2(0.5f, 0.5f);
			vrt.pivot = new Vector2(0.5f, 0f);
			// 20 wider than the icon; with wrapping off and overflow allowed, longer times such as
			// "12:34" are not cut.
			vrt.sizeDelta = new Vector2(IconSize + 20f, ValueHeight);
			// The bottom-centre pivot 14.125 above the slot's centre places the text above the
			// icon.
			vrt.anchoredPosition = new Vector2(0f, 14.125f);
			s.value = vgo.AddComponent<TextMeshProUGUI>();
			if (font != null) s.value.font = font;
			if (fontMaterial != null) s.value.fontSharedMaterial = fontMaterial;
			s.value.fontSize = 11f;
			s.value.alignment = TextAlignmentOptions.Bottom;
			s.value.enableWordWrapping = false;
			s.value.overflowMode = TextOverflowModes.Overflow;
			s.value.raycastTarget = false;
			return s;
		}

		private static Image NewImage(string name, RectTransform parent, Sprite sprite)
		{
			var go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			var rt = (RectTransform)go.transform;
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			// Zero offsets with full anchors make the image fill its parent exactly.
			rt.offsetMin = rt.offsetMax = Vector2.zero;
			var img = go.AddComponent<Image>();
			img.sprite = sprite;
			img.raycastTarget = false;
			return img;
		}
	}
}
