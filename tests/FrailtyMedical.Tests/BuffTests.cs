/*
 * Tests of the plug-in's timed buffs, driven through the simulated game. Each test starts from a
 * fresh world. It then either uses an item with a press and release or adds buffs and Racing Heart
 * directly. Next it advances EngineLoop.Run, sometimes with a given frame length. Finally it
 * checks health, the Buffs set, the "Limp" animator bool and the named limp message. Buffs and
 * GameWorld.Players are shared static state, so tests that rotate the player or join a client put
 * that back in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace FrailtyMedical.Tests
{
    // Buffs over time, driven by the local player's frames, damage and death (BuffPatches).
    public class BuffTests
    {
        /// <summary>
        /// Index 0 is the host's own player; a client joined later shows up at index 1.
        /// </summary>
        private static PlayerControllerB Me => GameWorld.Players[0];

        /// <summary>
        /// xUnit builds a new instance for every test, so this resets the world before each one.
        /// </summary>
        public BuffTests() => World.Fresh();

        [Fact]
        public void PainkillersHealOverTimeThroughFramesAndStopAtFullHealth()
        {
            Me.health = 70;
            World.Hold("Painkillers");
            GameWorld.PressUse(Me);
            GameWorld.ReleaseUse(Me);
            // The extra 0.1 s lets the use finish, and the 70 to 72 range allows a point or two of
            // regeneration in that time.
            EngineLoop.Run(MedConfig.Instance.PillTime.Value + 0.1f);
            Assert.True(Buffs.Has(BuffKind.Numb));
            Assert.True(Buffs.Has(BuffKind.Regeneration));
            Assert.InRange(Me.health, 70, 72);
            // 50 HP over 60 s: about 25 by the half-way point.
            EngineLoop.Run(30f);
            Assert.InRange(Me.health, 90, 99);
            // Long frames pay a few points each, so the last one would overshoot 100.
            EngineLoop.Run(31f, 2.5f);
            // The 31 s here plus the 30 s before make 61 s, past the 60 s regeneration, and health
            // must end capped at exactly 100.
            Assert.Equal(100, Me.health);
            Assert.False(Buffs.Has(BuffKind.Regeneration));
        }

        // Defaults: Numb 30 % less, Painless 60 % less, and they multiply; Racing Heart's extra takes what is left.
        [Theory]
        [InlineData(true, false, 0, 28)]
        [InlineData(false, true, 0, 16)]
        [InlineData(true, true, 0, 11)]
        [InlineData(true, false, 10, 18)]
        public void DamageIsReducedByNumbAndPainlessThenSoakedByRacingHeart(bool numb, bool painless, int extra, int lost)
        {
            if (numb) Buffs.Add(BuffKind.Numb, 30f);
            if (painless) Buffs.Add(BuffKind.Painless, 30f);
            if (extra > 0) RacingHeart.Start(extra, 30f);
            Me.DamagePlayer(40);
            // Traced losses from 40 damage: Numb 40 × 0.7 = 28; Painless 40 × 0.4 = 16; both 40 ×
            // 0.7 × 0.4 = 11.2, checked as 11; Numb with 10 extra gives 28, and the 10 extra soaks
            // 10 of it, leaving 18 off health.
            Assert.Equal(100 - lost, Me.health);
        }

        [Fact]
        public void PainlessRunningOutLeavesWindedAndTheLimpGoesOut()
        {
            // Records each limp message the joined client hears, as the player index and the
            // on/off flag read in that order.
            var heard = new List<(int player, bool on)>();
            var other = GameWorld.JoinClient();
            other.CustomMessagingManager.RegisterNamedMessageHandler("Tobin.FrailtyMedical.Limp", (sender, r) =>
            {
                r.ReadValueSafe(out int index); r.ReadValueSafe(out bool on);
                heard.Add((index, on));
            });
            // Turned away from Player2, so the pen is for oneself.
            Me.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            try
            {
                World.Hold("Morphine");
                GameWorld.PressUse(Me);
                GameWorld.ReleaseUse(Me);
                // Five seconds covers the pen's use, so Painless is on and Winded has not begun.
                EngineLoop.Run(5f);
                Assert.True(Buffs.Has(BuffKind.Painless));
                Assert.False(Buffs.Has(BuffKind.Winded));
                EngineLoop.Run(MedConfig.Instance.PainlessTime.Value, 0.25f);
                Assert.False(Buffs.Has(BuffKind.Painless));
                Assert.True(Buffs.Has(BuffKind.Winded));
                Assert.True(Me.playerBodyAnimator.GetBool("Limp"));
                // Exactly one message, for player 0 (the host) and on, shows that the limp went
                // out when Painless gave way to Winded.
                Assert.Equal(new[] { (0, true) }, heard);
                EngineLoop.Run(MedConfig.Instance.WindedTime.Value, 0.25f);
                Assert.False(Buffs.Has(BuffKind.Winded));
                Assert.False(Me.playerBodyAnimator.GetBool("Limp"));
                // The second message, off, comes only when Winded itself runs out.
                Assert.Equal(new[] { (0, true), (0, false) }, heard);
            }
            finally
            {
                // Restored so later tests start facing Player2 again.
                Me.transform.rotation = Quaternion.identity;
                Object.Destroy(other.gameObject);
            }
        }

        [Fact]
        public void AClientsLimpMessagePlaysOnThatPlayerForTheHost()
        {
            var client = GameWorld.JoinClient();
            try
            {
                Send(client, true);
                // The host applies the client's message to Players[1] only, and leaves its own
                // player's animator alone.
                Assert.True(GameWorld.Players[1].playerBodyAnimator.GetBool("Limp"));
                Assert.False(Me.playerBodyAnimator.GetBool("Limp"));
                Send(client, false);
                Assert.False(GameWorld.Players[1].playerBodyAnimator.GetBool("Limp"));
            }
            finally { Object.Destroy(client.gameObject); }
        }

        /// <summary>
        /// Writes the int index and then the bool, the order the handler above reads them in; 0x10
        /// bytes holds both.
        /// </summary>
        private static void Send(NetworkManager client, bool on)
        {
            using var w = new FastBufferWriter(0x10, Unity.Collections.Allocator.Temp);
            int index = 1;
            w.WriteValueSafe(ref index);
            w.WriteValueSafe(ref on);
            // Sent to the server's id, so the host is the one that handles it.
            client.CustomMessagingManager.SendNamedMessage("Tobin.FrailtyMedical.Limp", NetworkManager.ServerClientId, w);
        }

        [Fact]
        public void DeathClearsEveryBuffWithoutTheirFollowUps()
        {
            Buffs.Add(BuffKind.Painless, 1f).windedAfter = 60f;
            Buffs.Add(BuffKind.Numb, 30f);
            Buffs.Add(BuffKind.PackMule, 1f).strainedAfter = 60f;
            // Painless and Pack Mule end after 1 s with 60 s follow-ups set. Running 2 s past
            // death would show Winded or Strained had the follow-ups fired on clearing.
            Me.KillPlayer(Vector3.zero);
            EngineLoop.Run(2f);
            Assert.Empty(Buffs.All);
        }

        // The game moves the meter; Shallow Breath doubles the drain and Winded halves the refill (defaults).
        [Fact]
        public void ShallowBreathDrainsAndWindedRefillsTheSprintMeterByTheirSettings()
        {
            try
            {
                Buffs.Add(BuffKind.ShallowBreath, 30f);
                Me.sprintMeter = 1f;
                Me.isSprinting = true;
                EngineLoop.Run(1f);
                // Over 1 s of sprinting the meter must drop by 2/11, twice a drain of 1/11 per
                // second.
                Assert.Equal(1f - 2f / 11f, Me.sprintMeter, 3);
                Me.isSprinting = false;
                Buffs.Add(BuffKind.Winded, 30f);
                Me.sprintMeter = 0.5f;
                EngineLoop.Run(1f);
                // Over 1 s of rest the meter must rise by exactly 0.05, from 0.5 to 0.55.
                Assert.Equal(0.5f + 0.05f, Me.sprintMeter, 3);
            }
            finally
            {
                // Reset even on failure, so later tests do not start sprinting with a drained
                // meter.
                Me.isSprinting = false;
                Me.sprintMeter = 1f;
            }
        }
    }
}
