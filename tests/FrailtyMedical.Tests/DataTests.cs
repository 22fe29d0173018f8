/*
 * Tests of the plug-in's data rules, each run against a fresh world. They cover matching medical
 * item names and the Sedatives and Calm info texts, which change with whether TZPPlus is listed in
 * Chainloader.PluginInfos. They also cover how Add and AddStacking set a buff's time left and
 * length, how damage reductions combine, and the weight a player feels under Strained and Pack
 * Mule.
 */
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace FrailtyMedical.Tests
{
    public class DataTests
    {
        public DataTests() => World.Fresh();

        /// <summary>
        /// A bare Item carrying only a name, enough for name matching.
        /// </summary>
        private static Item Named(string name)
        {
            Item item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            return item;
        }

        [Fact]
        public void IsMedicalMatchesTheNineNamesWithoutCaseOrSpaces()
        {
            foreach (string n in new[] { "Bandage", "First Aid Kit", "Morphine", "Epinephrine", "Painkillers", "Antibiotics", "Antifungal", "Steroids", "Sedatives" })
                Assert.True(Api.IsMedical(Named(" " + n.ToUpperInvariant() + "  ")), n);
            Assert.False(Api.IsMedical(Named("Pill bottle")));
            // A null item gives false rather than an exception.
            Assert.False(Api.IsMedical(null));
        }

        [Fact]
        public void SedativesInfoLineFollowsTzpPlusBeingLoaded()
        {
            // The terminal's info text is rewritten on every Awake.
            static string Info()
            {
                GameWorld.Terminal.Awake();
                return GameWorld.Terminal.Submit("info sedatives");
            }
            Assert.Contains("cough up spores. Also eases TZP Withdrawal.", Info());
            Assert.EndsWith(" Withdrawal eases off faster.", BuffInfo.Description(BuffKind.Calm));
            // TZPPlus is looked up by its metadata name, because its key is not known here.
            string guid = Chainloader.PluginInfos.First(kv => kv.Value.Metadata.Name == "TZPPlus").Key;
            var info = Chainloader.PluginInfos[guid];
            // Removing the entry makes the plug-in act as if TZPPlus were not installed.
            Chainloader.PluginInfos.Remove(guid);
            try
            {
                Assert.DoesNotContain("Withdrawal", Info());
                Assert.DoesNotContain("Withdrawal", BuffInfo.Description(BuffKind.Calm));
            }
            finally
            {
                // Put back and re-Awakened, so the terminal text includes the Withdrawal line
                // again for later tests.
                Chainloader.PluginInfos[guid] = info;
                GameWorld.Terminal.Awake();
            }
        }

        [Fact]
        public void AddOnlyLengthensAndAddStackingAdds()
        {
            // A zero duration adds no buff and returns null.
            Assert.Null(Buffs.Add(BuffKind.Numb, 0f));
            Buffs.Add(BuffKind.Numb, 30f);
            EngineLoop.Run(10f);
            // 20 s are left: a shorter time changes nothing, a longer one than what is left wins.
            Assert.Equal(20f, Buffs.Add(BuffKind.Numb, 15f).Left, 1);
            Buff numb = Buffs.Add(BuffKind.Numb, 25f);
            Assert.Equal(25f, numb.Left, 1);
            // Length becomes the new 25 s total, not the original 30 s.
            Assert.Equal(25f, numb.length);
            Buff calm = Buffs.AddStacking(BuffKind.Calm, 10f);
            Assert.Equal(10f, calm.Left, 1);
            Buffs.AddStacking(BuffKind.Calm, 30f);
            // Stacking adds the times: 10 + 30 = 40 s, and the length grows to match.
            Assert.Equal(40f, calm.Left, 1);
            Assert.Equal(40f, calm.length, 1);
        }

        [Fact]
        public void DamageReductionsMultiply()
        {
            // Numb 30 % and Painless 60 %: 50 damage becomes 50 * 0.7 * 0.4 = 14, not 50 * 0.1.
            Buffs.Add(BuffKind.Numb, 60f);
            Buffs.Add(BuffKind.Painless, 60f);
            GameWorld.Players[0].DamagePlayer(50);
            // 100 − 14 = 86 health left.
            Assert.Equal(86, GameWorld.Players[0].health);
        }

        [Fact]
        public void FeltWeightUnderPackMuleAndStrained()
        {
            Assert.Equal(1.4f, Buffs.FeltWeight(1.4f));
            // Strained 25 %: only the part above 1 grows.
            Buffs.Add(BuffKind.Strained, 60f);
            // Traced: 1.4 has 0.4 above 1, and 0.4 × 1.25 = 0.5, so 1.5.
            Assert.Equal(1.5f, Buffs.FeltWeight(1.4f), 4);
            // Pack Mule makes any load feel like none, Strained or not.
            Buffs.Add(BuffKind.PackMule, 60f);
            Assert.Equal(1f, Buffs.FeltWeight(1.4f));
        }
    }
}
