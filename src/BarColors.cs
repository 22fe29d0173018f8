using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace FrailtyMedical
{
	// Buffs colour the stamina meter while the "Bar colors" setting is on. The
	// health colours are for EladsHUD+'s bars, and nothing in the plug-in says how
	// those are reached, so only the game's own stamina meter is coloured.
	internal static class BarColors
	{
		// A bar and the colour it had when a buff first coloured it, put back once no
		// buff does; the bar is left alone otherwise.
		private class Bar
		{
			private Image image;
			private Color own;
			private bool painted;

			internal void Paint(Image img, Color? tint)
			{
				if (img == null) return;
				// A new Image (a new player or HUD) has never been coloured.
				if (img != image) { image = img; painted = false; }
				if (!tint.HasValue)
				{
					if (painted) img.color = own;
					painted = false;
					return;
				}
				if (!painted) own = img.color;
				painted = true;
				// The bar keeps its own alpha.
				img.color = new Color(tint.Value.r, tint.Value.g, tint.Value.b, own.a);
			}
		}

		private static readonly Bar stamina = new Bar();

		// Patched here rather than by PatchAll, so a failure costs only the colours.
		internal static void TryPatch(Harmony harmony)
		{
			try
			{
				harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "LateUpdate"),
					postfix: new HarmonyMethod(typeof(BarColors), nameof(Paint)));
			}
			catch (Exception e) { Plugin.Log.LogWarning("Bar colors: " + e.Message); }
		}

		// After the game's own frame, so its colours never win over ours.
		private static void Paint(PlayerControllerB __instance)
		{
			if (!Local.Is(__instance)) return;
			Color? sp = null;
			if (MedConfig.Instance.BarColors.Value)
			{
				if (Buffs.Has(BuffKind.ShallowBreath) || Buffs.Has(BuffKind.Winded) || Buffs.Has(BuffKind.Strained)) sp = BuffInfo.Red;
				else if (Buffs.Has(BuffKind.PackMule)) sp = BuffInfo.Color(BuffKind.PackMule);
			}
			stamina.Paint(__instance.sprintMeterUI, sp);
		}
	}
}
