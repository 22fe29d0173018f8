using UnityEngine;
namespace FrailtyMedical
{
	// What the arm clips were made with: the Syringe and the Gauze the Inject and
	// Bandage clips hold, and the First Aid Kit take's timings. Their art is
	// missing, so all of it is placeholder: Syringe and Gauze are blank
	// GameObjects, hidden under a hidden root, the clips turn no bone, so the arms
	// stay as they are, and the take's beats are spaced out in their order.
	internal static class Kit
	{
		private static readonly GameObject root = Hidden("FrailtyMedical.Kit", null);
		// Parented here at once: ArmAnims reads Syringe's parent when it first loads.
		internal static readonly GameObject Syringe = Hidden("Syringe", root.transform);
		internal static readonly GameObject Gauze = Hidden("Gauze", root.transform);

		private static GameObject Hidden(string name, Transform parent)
		{
			var go = new GameObject(name);
			go.SetActive(false);
			if (parent != null) go.transform.SetParent(parent, false);
			else
			{
				// Never part of a scene, and kept across scene loads like the other holders.
				go.hideFlags = HideFlags.HideAndDontSave;
				Object.DontDestroyOnLoad(go);
			}
			return go;
		}

		// The kit take in seconds. KitSeq is built without timings, and its zero
		// defaults give a zero loop period and no clip; these keep every plan
		// finite and the beats in order: kit down, zip, pen out, pierce, press,
		// hiss, pen back, dressing, the wrap loop, kit up.
		internal static void Timings(KitSeq s)
		{
			s.Anim = new ArmAnim(Gauze, "Kit_Hold", "Kit_Action") { Duration = 7.4f };
			// Keys from 0.3 s to 7.1 s, eased in before and out after.
			s.Anim.Times = new[] { 0.3f, 7.1f };
			s.PenPos = Vector3.zero;
			s.PenRot = Quaternion.identity;
			s.KitDown = s.SndKitDown = 0.4f;
			s.SndZip = 0.8f;
			s.PenShow = s.SndPickPen = 1.4f;
			s.PenWindUp = 1.8f;
			s.SndPierce = 2.2f;
			s.PenPress = s.SndPress = 2.4f;
			s.SndHiss = 2.5f;
			s.PenEmpty = 3f;
			s.PenOut = 3.3f;
			s.PenHide = s.SndPutPen = 3.8f;
			s.DressingShow = s.SndPickDressing = 4.2f;
			s.LoopStart = s.SndWrap = 4.6f;
			s.LoopEnd = 5.8f;
			s.DressingHide = 6.4f;
			s.KitUp = s.SndKitUp = 6.8f;
		}
	}
}
