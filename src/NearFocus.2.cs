/*
 * Drives a single near depth-of-field blur through one weight from 0 to 1. Set clamps the weight
 * and creates the volume lazily the first time a positive weight is asked for. It then applies the
 * weight and disables the volume at zero. Make builds a global volume with a manual-focus
 * DepthOfField whose near range runs from 0 to 0.001, at priority 1000.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace FrailtyMedical
{
    // A global depth-of-field volume, created on first use. Its weight turns the near-focus
    // effect on and off.
    internal static class NearFocus
    {
        static Volume volume;
        static float current;

        internal static void Set(float weight)   // 0 = off, 1 = full effect
        {
            weight = Mathf.Clamp01(weight);
            if (volume == null)
            {
                // Turning the effect off before it has ever been on creates nothing.
                if (weight <= 0f) return;
                Make();
                // Make catches its own errors and leaves volume null, so Set just stops and the
                // effect stays off.
                if (volume == null) return;
            }
            current = weight;
            volume.weight = weight;
            // At weight 0 the volume is disabled as well as weightless.
            volume.enabled = weight > 0f;
        }

        static void Make()
        {
            try
            {
                // Put it on the same layer as the rest of the volume stack, otherwise the
                // camera may not see it.
                int layer = 0;
                // If no global volume with a DepthOfField profile exists, layer 0 is used.
                foreach (Volume v in Object.FindObjectsOfType<Volume>())
                {
                    if (v.isGlobal && v.sharedProfile != null && v.sharedProfile.Has<DepthOfField>())
                    { layer = v.gameObject.layer; break; }
                }
                GameObject go = new GameObject("FrailtyMedical NearFocus");
                go.layer = layer;
                VolumeProfile prof = ScriptableObject.CreateInstance<VolumeProfile>();
                DepthOfField dof = prof.Add<DepthOfField>(false);
                dof.active = true;
                dof.focusMode.Override(DepthOfFieldMode.Manual);
                dof.nearFocusStart.Override(0f);
                dof.nearFocusEnd.Override(0.001f);
                volume = go.AddComponent<Volume>();
                volume.isGlobal = true;
                // The high priority lets this profile's depth of field win over the scene's own
                // when blended by weight.
                volume.priority = 1000f;
                volume.sharedProfile = prof;
                // It starts invisible; Set assigns the real weight right after Make returns.
                volume.weight = 0f;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Near focus volume: " + e.Message);
            }
        }

    }
}
