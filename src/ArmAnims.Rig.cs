using System.Collections.Generic;
using UnityEngine;

namespace FrailtyMedical
{
    internal static partial class ArmAnims
    {
        // The kit sequence is built above with no timings; the placeholder ones (see Kit) go in
        // once every field exists, before anything reads it.
        static ArmAnims()
        {
            FrailtyMedical.Kit.Timings(Kit);
        }

        /// <summary>
        /// The bones a clip turns, found by name around the hand that holds the item.
        /// </summary>
        internal class Rig
        {
            internal Transform hand;
            internal readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();

            internal static Rig From(Transform hand)
            {
                Rig rig = new Rig { hand = hand };
                // The arm chain's root (spine.003, above both shoulders) sits four parents above
                // the hand, as Hold's SetHand reads it; a shorter chain gives its top.
                Transform root = hand;
                for (int i = 0; i < 4 && root.parent != null; i++) root = root.parent;
                // The first bone of a name wins.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (!rig.bones.ContainsKey(t.name)) rig.bones[t.name] = t;
                return rig;
            }

            // Each bone of the clip turned from where it is toward the clip's pose by the weight.
            internal void Apply(ArmAnim anim, float p, float weight)
            {
                for (int i = 0; i < anim.Bones.Length; i++)
                {
                    // A clip names a bone by its path; the rig knows it by the last part.
                    string path = anim.Bones[i];
                    Transform t;
                    if (!bones.TryGetValue(path.Substring(path.LastIndexOf('/') + 1), out t) || t == null) continue;
                    t.localRotation = Quaternion.Slerp(t.localRotation, anim.Sample(i, p), weight);
                }
            }
        }
    }
}
