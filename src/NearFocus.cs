/*
 * Drives one global HDRP volume that carries a manual depth-of-field override with a near focus
 * range of 0 to 0.001, blended in by a weight from 0 to 1. Set is the only entry point. It builds
 * the volume on the first positive weight. After that it only changes the weight, and it disables
 * the volume at zero. If building fails, the warning is logged and the volume stays null, so the
 * next positive Set tries again.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace FrailtyMedical
{
    internal static class NearFocus
    {
        /// <summary>
        /// Null until Make succeeds. Once it is built, the same volume is reused and never
        /// destroyed here.
        /// </summary>
        private static Volume volume;
        private static float current;

        internal static void Set(float weight)
        {
            weight = Mathf.Clamp01(weight);
            if (volume == null)
            {
                // A zero weight with no volume needs no object, so nothing is created just to stay
                // off.
                if (weight <= 0f) return;
                Make();
                if (volume == null) return;
            }
            current = weight;
            volume.weight = weight;
            // At weight zero the volume is disabled as well as zero-weighted. For example, Set(-3)
            // clamps to 0 and turns it off.
            volume.enabled = weight > 0f;
        }

        private static void Make()
        {
            try
            {
                int layer = 0;
                // Copies the layer of the first global volume whose shared profile already has
                // depth of field. If none is found, the object stays on layer 0.
                foreach (Volume v in UnityEngine.Object.FindObjectsOfType<Volume>())
                    if (v.isGlobal && v.sharedProfile != null && v.sharedProfile.Has<DepthOfField>())
                    {
                        layer = v.gameObject.layer;
                        break;
                    }
                GameObject go = new GameObject("FrailtyMedical NearFocus");
                go.layer = layer;
                VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
                DepthOfField dof = profile.Add<DepthOfField>(false);
                dof.active = true;
                dof.focusMode.Override(DepthOfFieldMode.Manual);
                dof.nearFocusStart.Override(0f);
                dof.nearFocusEnd.Override(0.001f);
                volume = go.AddComponent<Volume>();
                volume.isGlobal = true;
                // The high priority makes this volume win over the scene's own depth-of-field
                // volumes when the weights blend.
                volume.priority = 1000f;
                volume.sharedProfile = profile;
                // Starts invisible, and Set assigns the real weight right after Make returns.
                volume.weight = 0f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Near focus volume: " + e.Message);
            }
        }
    }
}
