/*
 * Shows the pen or the dressing at a hand during a use. Each prop is built on the first request to
 * show it, and Place moves it to the hand on every call. HideForCamera and ShowAfterCamera work as
 * a pair, remembering which props were on.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
namespace FrailtyMedical
{
	// The pen and the dressing held during a use
	internal static class KitProps
	{
		private static GameObject pen;
		private static GameObject dressing;
		private static bool penWasOn, dressingWasOn;

		private static GameObject Pen =>
			pen != null ? pen : (pen = MedItems.MakeProp("ETGc", MedItems.ModelScale(MedId.Morphine), red));
		private static GameObject Dressing =>
			dressing != null ? dressing : (dressing = MedItems.MakeProp("Dressing", MedItems.ModelScale(MedId.Bandage), null));
		private static readonly Color red = new Color(0.9f, 0.08f, 0.1f);

		internal static void Place(bool isPen, bool show, Transform hand, Vector3 localPos, Quaternion localRot, int layer, float liquid = 1f)
		{
			// When hiding, the raw fields are used, so a hide request never creates a prop.
			var go = isPen ? (show ? Pen : pen) : (show ? Dressing : dressing);
			if (go == null) return;
			if (!show || hand == null) { if (go.activeSelf) go.SetActive(false); return; }
			// Copies the layer to every child, inactive ones included, but only when the root's
			// layer differs.
			if (go.layer != layer)
				foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
			// localPos and localRot are taken relative to the hand's position and rotation; its
			// scale is ignored.
			go.transform.SetPositionAndRotation(hand.position + hand.rotation * localPos, hand.rotation * localRot);
			if (isPen) MedItems.SetPropLiquid(go, liquid);
			if (!go.activeSelf) go.SetActive(true);
		}

		// Hidden while a camera renders, and back on afterwards
		internal static void HideForCamera()
		{
			penWasOn = pen != null && pen.activeSelf;
			dressingWasOn = dressing != null && dressing.activeSelf;
			if (penWasOn) pen.SetActive(false);
			if (dressingWasOn) dressing.SetActive(false);
		}

		internal static void ShowAfterCamera()
		{
			if (penWasOn && pen != null) pen.SetActive(true);
			if (dressingWasOn && dressing != null) dressing.SetActive(true);
			// Reset, so a second ShowAfterCamera without a new HideForCamera turns nothing on.
			penWasOn = dressingWasOn = false;
		}

		internal static void HideAll()
		{
			if (pen != null && pen.activeSelf) pen.SetActive(false);
			if (dressing != null && dressing.activeSelf) dressing.SetActive(false);
		}
	}
}
