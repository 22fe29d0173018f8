using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace FrailtyMedical.Tests
{
    // Using an item on yourself: the button, the timer, the spent uses and what ends a use early.
    public class UseTests
    {
        public UseTests() => World.Fresh();

        private static MedConfig C => MedConfig.Instance;
        private static PlayerControllerB Me => GameWorld.Players[0];
        private static string Header(GrabbableObject item) => item.GetComponentInChildren<ScanNodeProperties>(true).headerText;
        private static string Tip => HUDManager.Instance.controlTipLines[0].text;

        [Fact]
        public void BandageHeldForItsTimeSpendsOneUse()
        {
            var bandage = World.Hold("Bandage");
            Assert.Equal("Put on a bandage (3 left) : Hold [LMB]", Tip);
            GameWorld.PressUse(Me);
            EngineLoop.Run(C.BandageTime.Value + 0.2f);
            GameWorld.ReleaseUse(Me);
            Assert.Equal(1, MedItem.For(bandage).used);
            Assert.Equal("Bandage (2 uses left)", Header(bandage));
            Assert.Equal("Put on a bandage (2 left) : Hold [LMB]", Tip);
        }

        // Each row ends the hold another way (switching to another slot ends it as pocketing does).
        [Theory]
        [InlineData("let go")]
        [InlineData("pocket")]
        [InlineData("drop")]
        public void BandageUseEndedEarlySpendsNothing(string how)
        {
            var bandage = World.Hold("Bandage");
            GameWorld.PressUse(Me);
            EngineLoop.Run(1f);
            if (how == "let go") GameWorld.ReleaseUse(Me);
            else if (how == "pocket") GameWorld.Pocket(Me, 1);
            else GameWorld.Drop(Me);
            EngineLoop.Run(C.BandageTime.Value);
            GameWorld.ReleaseUse(Me);
            Assert.False(Using.Busy);
            Assert.Equal(0, MedItem.For(bandage).used);
            Assert.Equal("Bandage (3 uses left)", Header(bandage));
        }

        // A self-injection holds the hand on the pen; the pen, bought, is gone after its one use.
        [Fact]
        public void SelfInjectionRefusesSlotSwitchUntilItEnds()
        {
            Quaternion facing = Me.transform.rotation;
            try
            {
                Me.transform.rotation = Quaternion.Euler(0f, 180f, 0f);   // away from Player2, so the pen is for oneself
                var flashlight = World.Hold("Flashlight");
                var morphine = World.Hold("Morphine");
                GameWorld.PressUse(Me);
                GameWorld.ReleaseUse(Me);
                EngineLoop.Run(0.5f);
                GameWorld.Pocket(Me, 0);
                Assert.Same(morphine, Me.currentlyHeldObjectServer);
                EngineLoop.Run(C.MorphineUseTime.Value);
                Assert.False(Using.Busy);
                Assert.True(morphine == null);
                GameWorld.Pocket(Me, 0);
                Assert.Same(flashlight, Me.currentlyHeldObjectServer);
            }
            finally { Me.transform.rotation = facing; }
        }

        // The last pill: a bottle with no scrap value was bought and goes; a scrap bottle stays, empty, worth the same.
        [Theory]
        [InlineData(0)]
        [InlineData(20)]
        public void LastPillDespawnsABoughtBottleOnly(int scrapValue)
        {
            var pills = GameWorld.Spawn(GameWorld.Item("Painkillers"));
            pills.scrapValue = scrapValue;
            GameWorld.Give(Me, pills, 0);
            for (int i = 0; i < C.PainkillerUses.Value; i++)
            {
                GameWorld.PressUse(Me);
                GameWorld.ReleaseUse(Me);
                EngineLoop.Run(C.PillTime.Value + 0.2f);
            }
            if (scrapValue == 0)
            {
                Assert.True(pills == null);
                Assert.Equal("", Tip);
                return;
            }
            Assert.Same(pills, Me.currentlyHeldObjectServer);
            Assert.Equal("Empty Painkillers", Header(pills));
            Assert.Equal("(empty)", Tip);
            Assert.Equal(20, pills.scrapValue);
        }
    }
}
