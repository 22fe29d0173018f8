using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace FrailtyMedical.Tests
{
    // A host and a client in one process. They share the world's objects, so what reached a peer is read from the messages
    // its handlers were given.
    public class SyncTests : IDisposable
    {
        public SyncTests() => World.Fresh();

        public void Dispose()
        {
            NetworkManager.SetSingleton(GameWorld.Host);
            if (GameWorld.Client != null) UnityEngine.Object.Destroy(GameWorld.Client.gameObject);
        }

        // The client starts up as the game's StartOfRound.Start would have it: its handlers, then its request for the state.
        private static NetworkManager Join()
        {
            NetworkManager.SetSingleton(GameWorld.JoinClient());
            Net.Register();
            NetworkManager.SetSingleton(GameWorld.Host);
            return GameWorld.Client;
        }

        // The (item, spent uses) pairs of every State message a peer received.
        private static List<(ulong, int)> States(NetworkManager nm)
        {
            var all = new List<(ulong, int)>();
            foreach (var m in nm.CustomMessagingManager.Received.Where(m => m.name == "Tobin.FrailtyMedical.State"))
            {
                var r = new FastBufferReader(m.data, Allocator.Temp);
                r.ReadValueSafe(out int n);
                for (int i = 0; i < n; i++) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int used); all.Add((id, used)); }
            }
            return all;
        }

        [Theory, InlineData(0), InlineData(1)]
        public void AUseShowsAsTheOthersRemoteProgressAndItsSpentCountReachesThem(int user)
        {
            var peers = new[] { GameWorld.Host, Join() };
            NetworkManager me = peers[user], other = peers[1 - user];
            var p = GameWorld.Players[user];
            NetworkManager.SetSingleton(me);
            var item = World.Hold("Bandage", user);
            GameWorld.PressUse(p);
            EngineLoop.Run(1f);
            NetworkManager.SetSingleton(other);
            Assert.InRange(Using.ProgressOf(p), 0.25f, 0.35f);
            Assert.False(Using.OnTeammateOf(p));
            NetworkManager.SetSingleton(me);
            EngineLoop.Run(MedConfig.Instance.BandageTime.Value);
            GameWorld.ReleaseUse(p);
            Assert.Contains((item.NetworkObjectId, 1), States(other));
        }

        [Fact]
        public void ALateClientGetsTheSpentCountsAndTheGoneList()
        {
            var item = World.Use("Bandage");
            Revive.SetGone(1);
            try
            {
                var client = Join();
                Assert.Contains((item.NetworkObjectId, 1), States(client));
                var gone = Assert.Single(client.CustomMessagingManager.Received, m => m.name == "Tobin.FrailtyMedical.Gone");
                Assert.Equal(1, BitConverter.ToInt32(gone.data));
            }
            finally { Revive.Reset(); }
        }
    }
}
