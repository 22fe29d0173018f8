using UnityEngine;

namespace FrailtyMedical;

/// <summary>Cycles four icon frames for an active buff, driven by Time.time.</summary>
internal static class FrameAnim
{
    /// <summary>Where each frame stops, in seconds into the loop.</summary>
    private static readonly float[] Ends = { 0.1333f, 0.2667f, 0.3667f, 0.4833f };

    private static Sprite[] frames;

    internal static Sprite Current(Sprite fallback)
    {
        if (frames == null)
        {
            frames = new Sprite[4];
            for (var i = 0; i < 4; i++) frames[i] = Assets.Icon("BuffFrame_" + (i + 1));
        }
        // The loop lasts 0.4833 s; the first end above the phase picks the frame, otherwise it is
        // the last frame.
        var phase = UnityEngine.Time.time % Ends[3];
        var f = 3;
        for (var i = 0; i < 3; i++)
            if (phase < Ends[i]) { f = i; break; }
        // A frame that fails to load shows the fallback.
        return frames[f] != null ? frames[f] : fallback;
    }

    /// <summary>Tints toward red and back over a two-second cycle.</summary>
    internal static Color Blink(float alpha = 1f)
    {
        var phase = UnityEngine.Time.time % 2f;
        // Triangle wave 0→1→0, eased by smoothstep; the peak colour is (0.651, 0.359, 0.359).
        var sine = phase < 1f ? phase : 2f - phase;
        var shade = sine * sine * (3f - 2f * sine);
        return new Color(1f - 0.349f * shade, 1f - 0.641f * shade,
            1f - 0.641f * shade, alpha);
    }
}
