using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FrailtyMedical.Tests
{
    public class AnimTests
    {
        public AnimTests() => World.Fresh();

        private static readonly string[] KitSounds =
        {
            "KitSetDown", "KitZip", "KitSearch", "InjectorPierce", "InjectorClick", "InjectorHiss",
            "ClothDrop", "ClothGrab", "BandageWrap", "KitPickUp", "KitClose"
        };

        // The plug-in lists its folder once, so World.Ensure writes these before the plug-in loads:
        // each a valid 16-bit mono PCM WAV of two silent samples.
        internal static void WriteSounds(string folder)
        {
            foreach (string name in KitSounds) File.WriteAllBytes(Path.Combine(folder, name + ".wav"), ItemsTests.Wav(0, 0));
        }

        private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        private static bool Finite(Quaternion q) => float.IsFinite(q.x) && float.IsFinite(q.y) && float.IsFinite(q.z) && float.IsFinite(q.w);

        private static Volume Focus() => UnityEngine.Object.FindObjectsOfType<Volume>().FirstOrDefault(v => v.name == "FrailtyMedical NearFocus");

        // Frames until the use ends; every frame the held item and every bone of the body stay finite, and the still
        // bones keep their rotation. Gives the use's length and the highest near-focus weight seen.
        private static float RunUse(PlayerControllerB p, GrabbableObject item, out float focus, params Transform[] still)
        {
            float start = Time.time;
            focus = 0f;
            Transform[] bones = p.playerBodyAnimator.GetComponentsInChildren<Transform>();
            Quaternion[] rest = still.Select(b => b.localRotation).ToArray();
            do
            {
                EngineLoop.Step();
                Assert.True(Finite(item.transform.position) && Finite(item.transform.rotation), "item at " + Time.time);
                foreach (Transform b in bones) Assert.True(Finite(b.position) && Finite(b.rotation), b.name + " at " + Time.time);
                for (int i = 0; i < still.Length; i++) Assert.True(Quaternion.Angle(rest[i], still[i].localRotation) < 0.1f, still[i].name + " at " + Time.time);
                if (Focus() != null) focus = Mathf.Max(focus, Focus().weight);
            } while (Using.Busy && Time.time - start < 30f);
            return Time.time - start;
        }

        [Fact]
        public void FirstAidKitUseRunsTheSequenceToItsEndWithFinitePosesSoundsInOrderAndNearFocus()
        {
            PlayerControllerB p = GameWorld.Players[0];
            GrabbableObject kit = World.Hold("First Aid Kit");
            // A rig whose rest pose isn't identity, as every real one: the body animator takes the turned bones as its
            // pose from the next frame, and the placeholder clip leaves them as they are.
            FieldInfo restPose = typeof(PlayerControllerB).GetField("restPose", BindingFlags.NonPublic | BindingFlags.Instance);
            Transform[] still = p.playerBodyAnimator.GetComponentsInChildren<Transform>()
                .Where(b => new[] { "spine.003", "shoulder.L", "arm.L_upper", "arm.L_lower", "hand.L" }.Contains(b.name)).ToArray();
            foreach (Transform b in still) b.localRotation = Quaternion.Euler(10f, 20f, 30f);
            restPose.SetValue(p, null);
            p.itemAudio.played.Clear();
            GameWorld.PressUse(p);
            try { RunUse(p, kit, out float focus, still); Assert.Equal(1f, focus, 3); }
            finally
            {
                GameWorld.ReleaseUse(p);
                foreach (Transform b in still) b.localRotation = Quaternion.identity;
                restPose.SetValue(p, null);
            }
            Assert.Equal(KitSounds, p.itemAudio.played.Select(c => c.name));
            EngineLoop.Run(0.5f);
            Assert.Equal(0f, Focus().weight);
            Assert.False(Focus().enabled);
        }

        [Fact]
        public void BloomingAntifungalPlaysTheKitsPenShotForItsTimeWithFinitePosesAndItsSoundsInOrder()
        {
            PlayerControllerB p = GameWorld.Players[0];
            var growth = new GameObject("Cadaver").AddComponent<CadaverGrowthAI>();
            growth.transform.position = new Vector3(50f, 0f, 0f);
            growth.playerInfections[0].infected = true;
            growth.playerInfections[0].infectionMeter = 1f;
            // Turned away from Player2, who stands in front: the pen goes into oneself.
            p.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            try
            {
                // The plug-in looks for the growth at most once a second.
                EngineLoop.Run(1.1f);
                GrabbableObject pen = World.Hold("Antifungal");
                p.itemAudio.played.Clear();
                GameWorld.PressUse(p);
                GameWorld.ReleaseUse(p);
                float time = RunUse(p, pen, out _);
                Assert.InRange(time, ArmAnims.BloomShot.Time, ArmAnims.BloomShot.Time + 0.05f);
                Assert.NotEqual(MedConfig.Instance.AntifungalUseTime.Value, ArmAnims.BloomShot.Time, 1);
                Assert.Equal(new[] { "InjectorClick", "InjectorPierce", "InjectorClick", "InjectorHiss" }, p.itemAudio.played.Select(c => c.name));
                Assert.False(growth.playerInfections[0].infected);
            }
            finally
            {
                UnityEngine.Object.Destroy(growth.gameObject);
                p.transform.rotation = Quaternion.identity;
            }
        }

        [Fact]
        public void RigApplyTurnsEachClipBoneOfTheBodyByTheWeight()
        {
            Transform hand = GameWorld.Players[0].localItemHolder.parent;
            Transform shoulderL = hand.parent.parent.parent.parent.Find("shoulder.L");
            Quaternion turn = Quaternion.Euler(0f, 90f, 0f);
            float[] keys = { turn.x, turn.y, turn.z, turn.w, turn.x, turn.y, turn.z, turn.w };
            var anim = new ArmAnim(null, "Kit_Hold", "Kit_Action")
            {
                // A clip may name a bone by its path; the other arm is reached through the chain's root.
                Bones = new[] { "hand.R", "Armature/spine.003/shoulder.L" },
                Rotations = new[] { keys, keys },
            };
            ArmAnims.Rig.From(hand).Apply(anim, 0.5f, 0.25f);
            Assert.Equal(22.5f, Quaternion.Angle(Quaternion.identity, hand.localRotation), 1);
            Assert.Equal(22.5f, Quaternion.Angle(Quaternion.identity, shoulderL.localRotation), 1);
            Assert.Equal(Quaternion.identity, hand.parent.localRotation);
            EngineLoop.Step();
        }
    }
}
