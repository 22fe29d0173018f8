using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace FrailtyMedical
{
	// OpenBodyCams renders the world from other cameras while the local player
	// uses a kit: the pen and dressing props, placed at the local hand for the
	// player's own view, are hidden for those cameras and shown again after.
	internal static class BodyCamCompat
	{
		private static bool hidden;

		// The render events need no patch, so harmony goes unused.
		internal static void TryPatch(Harmony harmony)
		{
			// Without the mod nothing is hooked and nothing is logged.
			if (!Chainloader.PluginInfos.ContainsKey("Zaggy1024.OpenBodyCams")) return;
			RenderPipelineManager.beginCameraRendering += BeforeRender;
			RenderPipelineManager.endCameraRendering += AfterRender;
		}

		private static void BeforeRender(ScriptableRenderContext ctx, Camera cam)
		{
			var me = Local.Player;
			// The player's own view keeps the props.
			if (me != null && cam == me.gameplayCamera) return;
			KitProps.HideForCamera();
			hidden = true;
		}

		// Only after a camera the props were hidden for, so the two calls stay paired.
		private static void AfterRender(ScriptableRenderContext ctx, Camera cam)
		{
			if (!hidden) return;
			hidden = false;
			KitProps.ShowAfterCamera();
		}
	}
}
