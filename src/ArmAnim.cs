using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.HighDefinition;
using HarmonyLib;
using BepInEx;
using TMPro;

namespace FrailtyMedical
{
    // One full-body anim clip: per-bone rotations sampled at key times (segments cross-faded with
    // smoothstep), plus the item's grip transform inside the right hand.
    internal class ArmAnim
    {
        public float Duration = 1f;
        public float[] Times;             // clip-local key times, Times[0] .. Times[last]
        public string[] Bones;            // bone paths, e.g. "Armature/Pelvis/SpineMid"
        public float[][] Rotations;       // [bone][t*4 .. t*4+3], quaternion xyzw (localRotation)
        public Vector3 ItemPos;           // grip position relative to the right hand
        public Quaternion ItemRot;        // grip rotation relative to the right hand
        public float[] Spin;              // per-key extra twist, degrees
        public bool[] Linear;             // per segment [i..i+1]: blend without the smoothstep ease

        public float Start => Times[0];
        public float End => Times[Times.Length - 1];

        // The clips' art (the prop, its hold and use clips, its grip root) is missing, so every
        // clip is the placeholder (see Kit): keys from 0.1 to 0.9, which AnimWeight eases in
        // before and out after, turning no bone, with the item gripped at the hand.
        public ArmAnim(GameObject prop, string holdClip, string useClip, GameObject gripRoot = null)
        {
            Times = new[] { 0.1f, 0.9f };
            Bones = new string[0];
            Rotations = new float[0][];
            ItemPos = Vector3.zero;
            ItemRot = Quaternion.identity;
        }

        public Quaternion Sample(int bone, float p)
        {
            var r = Rotations[bone];
            int n = Times.Length;
            // Outside the key range the pose holds the first or last key instead of extrapolating.
            if (p <= Times[0]) return Key(r, 0);
            if (p >= Times[n - 1]) return Key(r, n - 1);
            int i = Seg(p);
            return Quaternion.Slerp(Key(r, i), Key(r, i + 1), SegT(i, p));
        }
        // all bones share the same key times, so one segment index serves every bone
        private int Seg(float p)
        {
            int i = 0;
            while (i < Times.Length - 2 && p > Times[i + 1]) i++;
            return i;
        }
        private float SegT(int i, float p)
        {
            float t = Mathf.InverseLerp(Times[i], Times[i + 1], p);
            // Smoothstep 3t²-2t³ eases both ends of a segment, e.g. t=0.25 gives 0.156 and t=0.5
            // stays 0.5; a null Linear array eases every segment.
            return (Linear != null && Linear[i]) ? t : t * t * (3f - 2f * t);
        }
        public float SampleSpin(float p)   // shares Sample's segment lookup and ease
        {
            // Clips without Spin add no twist.
            if (Spin == null) return 0f;
            int n = Times.Length;
            if (p <= Times[0]) return Spin[0];
            if (p >= Times[n - 1]) return Spin[n - 1];
            int i = Seg(p);
            return Mathf.Lerp(Spin[i], Spin[i + 1], SegT(i, p));
        }
        private static Quaternion Key(float[] r, int k)
        {
            // Key k's quaternion sits at offsets k*4..k*4+3 of the bone's flat array.
            return new Quaternion(r[k * 4], r[k * 4 + 1], r[k * 4 + 2], r[k * 4 + 3]);
        }
    }
}
