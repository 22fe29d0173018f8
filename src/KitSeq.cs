using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
namespace FrailtyMedical
{
	// Timings of one use, with the loop between LoopStart and LoopEnd repeated
	// to fit the use time
	internal class KitSeq
	{
		public ArmAnim Anim;
		public float LoopStart, LoopEnd;
		public Vector3 PenPos;
		public Quaternion PenRot;
		public float KitDown, KitUp;
		public float PenShow, PenHide;
		public float PenPress, PenEmpty;
		public float DressingShow, DressingHide;
		public float PenWindUp;
		public float PenOut;
		public float SndKitDown, SndZip, SndPickPen, SndPierce, SndPress, SndHiss, SndPutPen, SndPickDressing, SndWrap, SndKitUp;
		public float SndSearch { get { return SndZip + 0.28f; } }

		private float Period => LoopEnd - LoopStart;
		private float Tail => Anim.Duration - LoopEnd;
		public float Natural => LoopStart + Period + Tail;

		public struct Plan
		{
			public float k;
			public int wraps;
			public float wrapReal;
		}

		// Speeds the take up when the use is shorter than it, then spreads the
		// remaining time over a whole number of loops
		public Plan PlanFor(float useTime)
		{
			var plan = new Plan();
			float target = Mathf.Max(0.1f, useTime);
			// k rises above 1 only when the use is shorter than the take. A 4s take in a 2s use
			// plays at double speed.
			plan.k = target < Natural ? Natural / target : 1f;
			float looped = target * plan.k - LoopStart - Tail;
			// At least one loop. A looped span of 3.1s with a 1s period gives 3 wraps.
			plan.wraps = Mathf.Max(1, Mathf.RoundToInt(looped / Period));
			// Each loop is stretched or shrunk to this scaled length (3.1 / 3 ≈ 1.033s), so the
			// take ends right at the use time.
			plan.wrapReal = looped / plan.wraps;
			return plan;
		}

		// Real time into unrolled take time
		public float Unroll(Plan pl, float t)
		{
			float scaled = t * pl.k;
			if (scaled <= LoopStart) return scaled;
			float loopsDone = LoopStart + pl.wraps * pl.wrapReal;
			if (scaled < loopsDone) return LoopStart + (scaled - LoopStart) / pl.wrapReal * Period;
			return LoopStart + pl.wraps * Period + (scaled - loopsDone);
		}

		// Unrolled time back onto the authored take, with the loop it is in
		public float Tau(Plan pl, float u, out int wrap)
		{
			wrap = 0;
			if (u <= LoopStart) return u;
			float cycles = (u - LoopStart) / Period;
			if (cycles < pl.wraps)
			{
				// Min keeps float rounding at the last boundary from producing a wrap past the
				// final one.
				wrap = Mathf.Min(pl.wraps - 1, (int)cycles);
				return LoopStart + (cycles - wrap) * Period;
			}
			wrap = pl.wraps - 1;
			// Past the loops, time carries on from LoopEnd into the tail.
			return LoopEnd + (u - LoopStart - pl.wraps * Period);
		}

		// An authored moment after the loop, moved past the extra loops
		public float After(Plan pl, float authored) =>
			authored <= LoopEnd ? authored : authored + (pl.wraps - 1) * Period;

		// Spin keeps adding up over the loops instead of jumping back
		public float Spin(Plan pl, float u)
		{
			float tau = Tau(pl, u, out int wrap);
			// Spin gained over one loop, added once per finished wrap.
			float perLoop = Anim.SampleSpin(LoopEnd) - Anim.SampleSpin(LoopStart);
			return Anim.SampleSpin(tau) + wrap * perLoop;
		}
	}
}
