using System;
using BunkbedRevive;
using Frailty.Manager;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UsualScrap.Behaviors;
using Xunit;

namespace FrailtyMedical.Tests
{
    // Pens on a teammate and Morphine into a body, between the host (Player1) and a client peer whose local player is Player2.
    // Both peers share one world here, so a revive is seen on the revived player's own side only when that is the host:
    // the revive tests have Player2, acting as the client, revive Player1.
    public class TeammateTests : IDisposable
    {
        private readonly PlayerControllerB p1, p2;
        private readonly NetworkManager client;
        private static MedConfig C => MedConfig.Instance;
        private static string Tip => HUDManager.Instance.controlTips[0];

        public TeammateTests()
        {
            World.Fresh();
            p1 = GameWorld.Players[0];
            p2 = GameWorld.Players[1];
            // The client joins: its round starts and the plug-in registers its messages there.
            client = GameWorld.JoinClient();
            NetworkManager.SetSingleton(client);
            StartOfRound.Instance.Start();
            NetworkManager.SetSingleton(GameWorld.Host);
        }

        public void Dispose()
        {
            GameWorld.ReleaseUse(p1);
            NetworkManager.SetSingleton(GameWorld.Host);
            EngineLoop.Run(0.5f, 0.25f);
            UnityEngine.Object.Destroy(client.gameObject);
            p1.transform.position = Vector3.zero;
            p1.transform.rotation = Quaternion.identity;
            p2.transform.position = new Vector3(0f, 0f, 1.5f);
            p2.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            p2.gameplayCamera.transform.localRotation = Quaternion.identity;
        }

        [Fact]
        public void HoldingEpinephrineOnATeammateInjectsThemOnTheirSide()
        {
            World.Hold("Epinephrine");
            EngineLoop.Step();
            Assert.Equal("Inject Player2 : Hold [LMB]", Tip);
            p1.health = 50;
            p2.health = 5;
            GameWorld.PressUse(p1);
            EngineLoop.Run(C.TeammateUseTime.Value - 0.5f, 0.25f);
            Assert.Equal(5, p2.health);
            EngineLoop.Run(1f, 0.25f);
            Assert.Equal(5 + C.EpiHeal.Value, p2.health);
            Assert.Equal(50, p1.health);
            Assert.True(Buffs.Has(BuffKind.RacingHeart));
            Assert.Contains(("Epinephrine", "Player1 gave you Epinephrine."), HUDManager.Instance.tips);
        }

        // The host gets the copy it forwards to everyone back, and must not act on it a second time.
        [Fact]
        public void AClientsEpinephrineIntoTheHostActsOnceThere()
        {
            NetworkManager.SetSingleton(client);
            World.Hold("Epinephrine", 1);
            GameWorld.PressUse(p2);
            EngineLoop.Run(C.TeammateUseTime.Value + 0.5f, 0.25f);
            GameWorld.ReleaseUse(p2);
            Assert.Single(HUDManager.Instance.tips, t => t.body == "Player2 gave you Epinephrine.");
            Assert.Single(ConditionManager.For(p1).conditions, c => c.Type == ConditionType.Concussion);
        }

        [Fact]
        public void WalkingOutOfRangeStopsTheInjectionAndKeepsThePen()
        {
            var pen = World.Hold("Epinephrine");
            p2.health = 5;
            GameWorld.PressUse(p1);
            EngineLoop.Run(1f, 0.25f);
            p2.transform.position = new Vector3(0f, 0f, 4f);
            EngineLoop.Run(C.TeammateUseTime.Value, 0.25f);
            Assert.Equal(5, p2.health);
            Assert.Same(pen, p1.currentlyHeldObjectServer);
            Assert.Equal(0, MedItem.For(pen).used);
        }

        // Player1 lies dead; Player2, acting as the client, holds Morphine and looks down at the body.
        private void LookAtBody()
        {
            p1.KillPlayer(Vector3.zero);
            NetworkManager.SetSingleton(client);
            p2.gameplayCamera.transform.localRotation = Quaternion.Euler(45f, 0f, 0f);
            World.Hold("Morphine", 1);
            EngineLoop.Step();
        }

        // Held to the end; the host is acting again as soon as Player1 is back.
        private void InjectTheBody()
        {
            GameWorld.PressUse(p2);
            for (int i = 0; i < 40 && p1.isPlayerDead; i++) EngineLoop.Step(0.25f);
            GameWorld.ReleaseUse(p2);
            NetworkManager.SetSingleton(GameWorld.Host);
        }

        [Fact]
        public void MorphineRevivesABodyOnBorrowedTimeAndRunningOutLeavesThemGoneForTheDay()
        {
            float length = C.BorrowedTimeLength.Value;
            C.BorrowedTimeLength.Value = 5f;
            var defib = new GameObject("Defibrillator").AddComponent<DefibrillatorScript>();
            try
            {
                LookAtBody();
                Assert.Equal("Revive Player1 : Hold [LMB]", Tip);
                InjectTheBody();
                Assert.False(p1.isPlayerDead);
                Assert.Equal(C.BorrowedTimeHealth.Value, p1.health);
                Assert.True(Buffs.Has(BuffKind.BorrowedTime));
                Assert.Contains(HUDManager.Instance.tips, t => t.header == "Borrowed Time");

                EngineLoop.Run(5.5f, 0.25f);
                Assert.True(p1.isPlayerDead);
                Assert.True(Revive.IsGone(p1));
                // The others are told: the client peer got the Gone message for player 0.
                var gone = Assert.Single(GameWorld.Client.CustomMessagingManager.Received, m => m.name == "Tobin.FrailtyMedical.Gone");
                Assert.Equal(0, System.BitConverter.ToInt32(gone.data));
                Assert.Equal("Player1 - can't be revived today", p1.deadBody.GetComponentInChildren<ScanNodeProperties>().headerText);
                Assert.False(BunkbedController.CanRevive(0, false));
                Assert.Null(defib.FindBody());
                defib.RevivePlayer(0, Vector3.zero);
                Assert.True(p1.isPlayerDead);

                // A new day: the other mods may revive them again.
                StartOfRound.Instance.ReviveDeadPlayers();
                p1.KillPlayer(Vector3.zero);
                Assert.True(BunkbedController.CanRevive(0, false));
                Assert.Same(p1.deadBody, defib.FindBody());
            }
            finally
            {
                C.BorrowedTimeLength.Value = length;
                UnityEngine.Object.Destroy(defib.gameObject);
            }
        }

        [Fact]
        public void KilledWhileOnBorrowedTimeTheyAreGoneForTheDay()
        {
            LookAtBody();
            InjectTheBody();
            Assert.True(Buffs.Has(BuffKind.BorrowedTime));
            p1.DamagePlayer(100);
            Assert.True(p1.isPlayerDead);
            Assert.True(Revive.IsGone(p1));
            Assert.False(BunkbedController.CanRevive(0, false));
            NetworkManager.SetSingleton(client);
            World.Hold("Morphine", 1);
            EngineLoop.Step();
            Assert.DoesNotContain("Revive", Tip);
            InjectTheBody();
            Assert.True(p1.isPlayerDead);
        }

        [Fact]
        public void HealedToTheSafeHealthBeforeBorrowedTimeEndsTheyAreSaved()
        {
            float length = C.BorrowedTimeLength.Value;
            C.BorrowedTimeLength.Value = 5f;
            try
            {
                LookAtBody();
                InjectTheBody();
                p1.health = C.SafeHealth.Value - 1;
                EngineLoop.Step(0.25f);
                Assert.True(Buffs.Has(BuffKind.BorrowedTime));
                p1.health = C.SafeHealth.Value;
                EngineLoop.Run(5.5f, 0.25f);
                Assert.False(p1.isPlayerDead);
                Assert.False(Revive.IsGone(p1));
                Assert.Contains(("Stabilized", "You'll live."), HUDManager.Instance.tips);
            }
            finally { C.BorrowedTimeLength.Value = length; }
        }

        // Each row is one reason Teammate.Find passes the body over: the Morphine then goes into Player2.
        [Theory]
        [InlineData("gone")]
        [InlineData("carried")]
        [InlineData("far")]
        [InlineData("off")]
        public void MorphineLeavesABodyItMayNotRevive(string why)
        {
            try
            {
                LookAtBody();
                if (why == "gone") Revive.SetGone(0);
                if (why == "carried") p1.deadBody.grabBodyObject.isHeld = true;
                if (why == "far") p2.transform.position = new Vector3(0f, 0f, 3f);
                if (why == "off") C.ReviveOn.Value = false;
                EngineLoop.Step();
                Assert.DoesNotContain("Revive", Tip);
                GameWorld.PressUse(p2);
                EngineLoop.Run(C.TeammateUseTime.Value + 1f, 0.25f);
                Assert.True(p1.isPlayerDead);
                Assert.True(Buffs.Has(BuffKind.Painless));
            }
            finally { C.ReviveOn.Value = true; }
        }

        // Carried off or gone for the day while the needle is in: the client's use runs out, and the host's own check
        // keeps the body dead.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheHostRefusesABodyThatChangedDuringTheUse(bool gone)
        {
            LookAtBody();
            GameWorld.PressUse(p2);
            EngineLoop.Run(1f, 0.25f);
            if (gone) Revive.SetGone(0);
            else p1.deadBody.grabBodyObject.isHeld = true;
            InjectTheBody();
            Assert.True(p1.isPlayerDead);
            Assert.True(p1.deadBody.grabBodyObject.NetworkObject.IsSpawned);
            Assert.Null(p2.currentlyHeldObjectServer);
        }
    }
}
