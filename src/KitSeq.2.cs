using UnityEngine;

namespace FrailtyMedical;

/// <summary>Plays an arm animation over a chosen use time. The part between LoopStart and LoopEnd
/// repeats; the whole is sped up when the use time is shorter than the animation, and the loop is
/// repeated to fill a longer one.
///
/// Event times are authored on the animation as written and mapped along the plan so each keeps
/// its offset from the loop.</summary>
internal class KitSeq
{
    public ArmAnim Anim;
    public float LoopStart, LoopEnd;       // seconds; the repeating part
    public Vector3 PenPos;    public Quaternion PenRot;
    public float KitDown, KitUp;
    public float PenShow, PenHide, PenPress, PenEmpty;
    public float DressingShow, DressingHide;   // first/last frame the cloth is in the hand
    public float SndKitDown, SndZip, SndPickPen, SndPierce, SndPress, SndHiss,
        SndPutPen, SndPickDressing, SndWrap, SndKitUp;

    /// <summary>
    /// Assumes LoopEnd &gt; LoopStart; a zero period would divide by zero in the plan and the
    /// mapping.
    /// </summary>
    private float Period => LoopEnd - LoopStart;
    private float Tail => Anim.Duration - LoopEnd;
    /// <summary>The animation's own length.</summary>
    public float Natural => LoopStart + Period + Tail;

    public struct Plan { public float k; public int wraps; public float wrapReal; }

    public Plan PlanFor(float useTime)
    {
        Plan p = new Plan();
        float t = Mathf.Max(0.1f, useTime);
        // k ≥ 1 compresses the clip to fit a short use time; longer times play at normal speed and
        // add loops instead.
        p.k = t < Natural ? Natural / t : 1f;
        // Example: Natural 4s with loop 1–2s, tail 2s, and useTime 6 gives k 1 and wrapTime 3, so
        // 3 wraps of 1s each.
        float wrapTime = t * p.k - LoopStart - Tail;
        // At least one wrap always plays, even when the loop is squeezed.
        p.wraps = Mathf.Max(1, Mathf.RoundToInt(wrapTime / Period));
        p.wrapReal = wrapTime / p.wraps;
        return p;
    }

    /// <summary>
    /// Maps a real elapsed time to time along the unrolled animation, where each wrap is stretched
    /// to wrapReal.
    /// </summary>
    public float Unroll(Plan pl, float t)
    {
        float u = t * pl.k;
        if (u <= LoopStart) return u;
        float untilLoop = LoopStart + pl.wraps * pl.wrapReal;
        if (u < untilLoop) return LoopStart + (u - LoopStart) / pl.wrapReal * Period;
        return LoopStart + pl.wraps * Period + (u - untilLoop);
    }

    /// <summary>
    /// Folds unrolled time back into clip time and reports which wrap it falls in. Times after the
    /// loop map into the tail.
    /// </summary>
    public float Tau(Plan pl, float u, out int wrap)
    {
        wrap = 0;
        if (u <= LoopStart) return u;
        float within = (u - LoopStart) / Period;
        if (within < pl.wraps)
        {
            wrap = Mathf.Min(pl.wraps - 1, (int)within);
            return LoopStart + (within - wrap) * Period;
        }
        wrap = pl.wraps - 1;
        return LoopEnd + (u - LoopStart - pl.wraps * Period);
    }

    /// <summary>
    /// Events after the loop move later by the extra wraps; those before or inside it keep their
    /// time.
    /// </summary>
    public float After(Plan pl, float authored) => authored <= LoopEnd ? authored : authored + (pl.wraps - 1) * Period;

    public float Spin(Plan pl, float u)
    {
        float tau = Tau(pl, u, out int wrap);
        float step = Anim.SampleSpin(LoopEnd) - Anim.SampleSpin(LoopStart);
        // Spin keeps growing across wraps by one loop's spin change per wrap, so it never jumps
        // back.
        return Anim.SampleSpin(tau) + wrap * step;
    }
}

/// <summary>The pen and dressing props held in the hand while a kit is used.</summary>
internal static class KitProps
{
    private static GameObject pen;
    private static GameObject dressing;
    private static readonly Color Red = new Color(0.9f, 0.08f, 0.1f);

    private static GameObject Pen => pen != null ? pen : pen = MedItems.MakeProp("ETGc", MedItems.ModelScale(MedId.Morphine), Red);
    private static GameObject Dressing => dressing != null ? dressing : dressing = MedItems.MakeProp("Dressing", MedItems.ModelScale(MedId.Bandage), null);

    /// <summary>Places a prop relative to the hand on the given layer, or hides it.</summary>
    internal static void Place(bool isPen, bool show, Transform hand, Vector3 localPos, Quaternion localRot, int layer, float liquid = 1f)
    {
        // Hiding a prop never creates it; showing one creates it on first use.
        GameObject go = isPen ? (show ? Pen : pen) : (show ? Dressing : dressing);
        if (go == null) return;
        if (!show || hand == null) { if (go.activeSelf) go.SetActive(false); return; }

        // The layer is reapplied to every child, so viewmodel and world cameras render the prop as
        // they should.
        if (go.layer != layer)
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        go.transform.SetPositionAndRotation(hand.position + hand.rotation * localPos, hand.rotation * localRot);
        if (isPen) MedItems.SetPropLiquid(go, liquid);
        if (!go.activeSelf) go.SetActive(true);
    }

    internal static void HideAll()
    {
        if (pen != null && pen.activeSelf) pen.SetActive(false);
        if (dressing != null && dressing.activeSelf) dressing.SetActive(false);
    }
}
