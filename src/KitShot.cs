using System.Collections.Generic;
using UnityEngine;
namespace FrailtyMedical
{
	// One pen shot cut out of the kit's take, from one of its moments to
	// another, and played over a whole use: its clip and beats run 0..1
	internal class KitShot
	{
		public readonly ArmAnim Anim;
		public readonly float Time;
		public readonly float Pierce, Press, Hiss, Empty, Out;

		// teammate: the take has one pen track, so the two shots differ only by
		// where they start (PenWindUp instead of PenShow)
		public KitShot(float from, float to, bool teammate)
		{
			KitSeq s = ArmAnims.Kit;
			ArmAnim take = s.Anim;
			// The slice at the take's own speed; a blooming Antifungal use lasts this long
			Time = to - from;
			// Each beat as its share of the slice
			Pierce = Mathf.InverseLerp(from, to, s.SndPierce);
			Press = Mathf.InverseLerp(from, to, s.PenPress);
			Hiss = Mathf.InverseLerp(from, to, s.SndHiss);
			Empty = Mathf.InverseLerp(from, to, s.PenEmpty);
			Out = Mathf.InverseLerp(from, to, s.PenOut);

			// Keys at both ends of the slice and at every take key strictly inside it,
			// so no two keys share a time
			var times = new List<float> { 0f };
			foreach (float t in take.Times)
				if (t > from && t < to) times.Add((t - from) / Time);
			times.Add(1f);

			Anim = new ArmAnim(Kit.Syringe, "Kit_Hold", "Kit_Action");
			Anim.Times = times.ToArray();
			Anim.Bones = take.Bones;
			Anim.Rotations = new float[take.Bones.Length][];
			for (int b = 0; b < take.Bones.Length; b++)
			{
				var r = new float[times.Count * 4];
				for (int k = 0; k < times.Count; k++)
				{
					Quaternion q = take.Sample(b, from + times[k] * Time);
					r[k * 4] = q.x; r[k * 4 + 1] = q.y; r[k * 4 + 2] = q.z; r[k * 4 + 3] = q.w;
				}
				Anim.Rotations[b] = r;
			}
			if (take.Spin != null)
			{
				Anim.Spin = new float[times.Count];
				for (int k = 0; k < times.Count; k++) Anim.Spin[k] = take.SampleSpin(from + times[k] * Time);
			}
			// The held item is the pen, gripped as the kit's pen prop is
			Anim.ItemPos = s.PenPos;
			Anim.ItemRot = s.PenRot;
		}
	}
}
