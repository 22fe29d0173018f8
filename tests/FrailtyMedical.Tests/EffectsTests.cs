/*
 * Tests that use each medical item on the local player through the simulated button and frames.
 * After a fresh world, a test sets up Frailty conditions, health or other player values. It then
 * uses the item through World.Use, or World.Hold and World.Press when the middle of a use must be
 * seen. Finally it reads the result back from the ConditionManager, health and Buffs, with
 * EngineLoop.Run advancing time for effects that play out later.
 */
using System.Linq;
using Frailty.Manager;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace FrailtyMedical.Tests
{
    // Each item used on oneself through the button and frames; the effect read from Frailty's conditions, health and buffs.
    public class EffectsTests
    {
        private static PlayerControllerB P => GameWorld.Players[0];
        /// <summary>
        /// The per-player condition list that Frailty keeps and the items change.
        /// </summary>
        private static ConditionManager Conditions => ConditionManager.For(P);

        public EffectsTests() => World.Fresh();

        /// <summary>
        /// Starts a use without waiting for it to end, and returns the time the use takes, which
        /// the Epinephrine test splits in halves.
        /// </summary>
        private static float Begin(string name) => World.Press(World.Hold(name));

        private static void Use(string name) => World.Use(name);

        [Theory, InlineData(true), InlineData(false)]
        public void BandageSlowsFatalBleedingOrStopsBleedingAndLacerationsThenHeals(bool fatal)
        {
            if (fatal) Conditions.AddCondition(ConditionType.BleedingWound, 60f);
            else { Conditions.AddCondition(ConditionType.Wounded, 60f); Conditions.AddCondition(ConditionType.GrazeWounded, 60f); }
            P.health = 50;
            Use("Bandage");
            // A fatal bleed is bandaged down to a Wounded condition, while a plain Wounded and
            // GrazeWounded are removed outright.
            Assert.Equal(fatal ? new[] { ConditionType.Wounded } : new ConditionType[0], Conditions.conditions.Select(c => c.Type));
            // The condition left from a 60 s bleed must have about 44 to 45 s to go.
            if (fatal) Assert.InRange(Conditions.conditions[0].TimeLeft, 44f, 45f);
            EngineLoop.Run(MedConfig.Instance.BandageHealTime.Value + 0.1f);
            // The heal comes only after BandageHealTime, on top of the 50 health set above.
            Assert.Equal(50 + (int)MedConfig.Instance.BandageHeal.Value, P.health);
        }

        [Fact]
        public void FirstAidKitCuresEveryConditionAndHealsToFull()
        {
            Conditions.AddCondition(ConditionType.BleedingWound, 60f);
            Conditions.AddCondition(ConditionType.BrokenLeg, 60f);
            P.health = 30;
            Use("First Aid Kit");
            Assert.Empty(Conditions.conditions);
            Assert.Equal(100, P.health);
        }

        [Theory, InlineData("Morphine", BuffKind.Painless, BuffKind.Winded), InlineData("Steroids", BuffKind.PackMule, BuffKind.Strained)]
        public void PenGivesABuffAndItsSideEffectFollowsWhenItEnds(string item, BuffKind buff, BuffKind after)
        {
            Use(item);
            Assert.True(Buffs.Has(buff));
            Assert.False(Buffs.Has(after));
            // Runs in 0.5 s frames until a second past the buff's remaining time, so its end and
            // the follow-up are both reached.
            EngineLoop.Run(Buffs.Get(buff).Left + 1f, 0.5f);
            Assert.False(Buffs.Has(buff));
            Assert.True(Buffs.Has(after));
        }

        [Fact]
        public void EpinephrineHealsOverTheCastThenStartsRacingHeartAndConcusses()
        {
            P.health = 10;
            float time = Begin("Epinephrine");
            EngineLoop.Run(time / 2f);
            // Halfway through the use, health from 10 must already be between 30 and 80, showing
            // the heal is spread over the use.
            Assert.InRange(P.health, 30, 80);
            EngineLoop.Run(time / 2f + 0.1f);
            // Only when the use has finished is health full and Racing Heart and Concussion
            // applied.
            Assert.Equal(100, P.health);
            Assert.True(Buffs.Has(BuffKind.RacingHeart));
            Assert.Contains(Conditions.conditions, c => c.Type == ConditionType.Concussion);
        }

        [Fact]
        public void PainkillersNumbAndRegenerate()
        {
            P.health = 50;
            Use("Painkillers");
            Assert.True(Buffs.Has(BuffKind.Numb));
            EngineLoop.Run(10f);
            // Ten seconds of regeneration take 50 health to between 55 and 65.
            Assert.InRange(P.health, 55, 65);
        }

        [Fact]
        public void AntibioticsClearInjuriesButBleedingAndBlockNewOnesWhileImmune()
        {
            Conditions.AddCondition(ConditionType.Wounded, 60f);
            Conditions.AddCondition(ConditionType.BrokenLeg, 60f);
            P.drunkness = 0.5f;
            Use("Antibiotics");
            // Wounded stays and BrokenLeg goes, and drunkenness is reset to zero.
            Assert.Equal(new[] { ConditionType.Wounded }, Conditions.conditions.Select(c => c.Type));
            Assert.Equal(0f, P.drunkness);
            Assert.True(Buffs.Has(BuffKind.Immunity));
            // While Immunity lasts, a new Sprained condition is refused (null), but a GrazeWounded
            // is still added, making two conditions.
            Assert.Null(Conditions.AddCondition(ConditionType.Sprained, 10f));
            Assert.NotNull(Conditions.AddCondition(ConditionType.GrazeWounded, 10f));
            Assert.Equal(2, Conditions.conditions.Count);
        }

        [Fact]
        public void AntifungalCuresACadaverInfectionAndCleansedKeepsSporesOff()
        {
            // A CadaverGrowthAI placed at (50, 0, 50) and destroyed afterwards so it does not
            // remain in later tests.
            var growth = new GameObject("Weeds").AddComponent<CadaverGrowthAI>();
            growth.transform.position = new Vector3(50f, 0f, 50f);
            try
            {
                growth.InfectPlayer(P);
                Use("Antifungal");
                // Entry 0 of the growth's infection list is P's.
                Assert.False(growth.playerInfections[0].infected);
                Assert.True(Buffs.Has(BuffKind.Cleansed));
                growth.InfectPlayer(P);
                // A second infection attempt while Cleansed leaves P uninfected.
                Assert.False(growth.playerInfections[0].infected);
            }
            finally { Object.Destroy(growth.gameObject); }
        }

        [Fact]
        public void SedativesClearParanoiaAndCalm()
        {
            P.insanityLevel = 0.6f;
            Use("Sedatives");
            Assert.Equal(0f, P.insanityLevel);
            Assert.True(Buffs.Has(BuffKind.Calm));
        }
    }
}
