/*
 * Keeps medical item use, wear, revives, bodies that are gone and limp walking in step across
 * players, using named custom messages over Unity Netcode. A client sends each message to the
 * host. The host broadcasts its own messages and relays a client's messages to everyone through
 * Forward. Receivers ignore entries about their own local player. Wear for objects that are not
 * spawned yet waits in pending until ApplyPending claims it. Register must run on each new
 * NetworkManager before any message can arrive, and a joining client uses it to request the host's
 * current wear state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;

namespace FrailtyMedical
{
    internal static class Net
    {
        /// <summary>
        /// The shared prefix keeps these message names apart from other named messages.
        /// </summary>
        const string P = "Corvin.FrailtyMedical.";
        const string UseMsg = P + "Use";
        const string StateMsg = P + "State";
        const string SyncMsg = P + "SyncReq";
        const string ReviveReqMsg = P + "ReviveReq";
        const string ReviveMsg = P + "Revive";
        const string GoneMsg = P + "Gone";
        const string LimpMsg = P + "Limp";

        static NetworkManager NM => NetworkManager.Singleton;
        /// <summary>
        /// Compared by reference, so a fresh NetworkManager triggers registration again.
        /// </summary>
        static NetworkManager registeredOn;
        /// <summary>
        /// Maps a network object id to a used count that arrived before that object was spawned
        /// locally; it is cleared on every registration.
        /// </summary>
        static readonly Dictionary<ulong, int> pending = new Dictionary<ulong, int>();

        internal static void Register()
        {
            NetworkManager n = NM;
            // Without a messaging manager there is nothing to register on yet.
            if (n == null || n.CustomMessagingManager == null || registeredOn == n) return;
            // Custom messages are registered per NetworkManager session, so re-register when a
            // new one appears.
            registeredOn = n;
            pending.Clear();
            CustomMessagingManager m = n.CustomMessagingManager;
            m.RegisterNamedMessageHandler(UseMsg, OnUse);
            m.RegisterNamedMessageHandler(StateMsg, OnState);
            m.RegisterNamedMessageHandler(SyncMsg, OnSyncRequest);
            m.RegisterNamedMessageHandler(ReviveReqMsg, OnReviveRequest);
            m.RegisterNamedMessageHandler(ReviveMsg, OnRevive);
            m.RegisterNamedMessageHandler(GoneMsg, OnGone);
            m.RegisterNamedMessageHandler(LimpMsg, OnLimp);

            // Anyone joining a session with items already in play asks for the current state.
            if (!n.IsServer)
            {
                // The sync request has no payload; only its arrival matters to the host.
                using (FastBufferWriter w = new FastBufferWriter(4, Allocator.Temp))
                    m.SendNamedMessage(SyncMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        static void Send(string msg, FastBufferWriter w)
        {
            NetworkManager n = NM;
            // The host broadcasts directly, while a client can only reach the server, which relays
            // through Forward.
            if (n.IsServer) n.CustomMessagingManager.SendNamedMessageToAll(msg, w, NetworkDelivery.Reliable);
            else n.CustomMessagingManager.SendNamedMessage(msg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
        }

        // Send a message on to every client. Only the host relays, and never the messages it
        // sent itself.
        static void Forward(string msg, ulong sender, Action<FastBufferWriter> write, int size = 64)
        {
            NetworkManager n = NM;
            // A message from the host's own client id was already broadcast by Send, so relaying
            // it would send it twice.
            if (!n.IsServer || sender == n.LocalClientId) return;
            using (FastBufferWriter w = new FastBufferWriter(size, Allocator.Temp))
            {
                // The callback has to write the fields in the same order the original sender wrote
                // them, since receivers read them positionally.
                write(w);
                n.CustomMessagingManager.SendNamedMessageToAll(msg, w, NetworkDelivery.Reliable);
            }
        }

        // ---- use progress -------------------------------------------------

        internal static void SendUse(GrabbableObject item, MedId id, float time, bool reviving)
        { SendUseRaw(item, (int)id, time, reviving); }

        internal static void SendUseStop(GrabbableObject item)
        { SendUseRaw(item, -1, 0f, false); }

        /// <summary>
        /// Layout: user ulong, object id ulong, med int, time float, reviving bool, which is 25
        /// bytes and fits the 40-byte buffer. A med of -1 is the stop signal.
        /// </summary>
        static void SendUseRaw(GrabbableObject item, int med, float time, bool reviving)
        {
            NetworkManager n = NM;
            if (n == null || item == null || item.NetworkObject == null) return;
            using (FastBufferWriter w = new FastBufferWriter(40, Allocator.Temp))
            {
                ulong user = n.LocalClientId;
                w.WriteValueSafe(in user);
                ulong obj = item.NetworkObjectId;
                w.WriteValueSafe(in obj);
                w.WriteValueSafe(in med);
                w.WriteValueSafe(in time);
                w.WriteValueSafe(in reviving);
                Send(UseMsg, w);
            }
        }

        static void OnUse(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out ulong user);
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out int med);
                r.ReadValueSafe(out float time);
                r.ReadValueSafe(out bool reviving);

                Forward(UseMsg, sender, w =>
                {
                    w.WriteValueSafe(in user); w.WriteValueSafe(in id); w.WriteValueSafe(in med);
                    w.WriteValueSafe(in time); w.WriteValueSafe(in reviving);
                });

                // A user's own message can come back from the host, so it is ignored.
                if (user == NM.LocalClientId) return;
                GrabbableObject item = Find(id);
                PlayerControllerB p = item != null ? item.playerHeldBy : null;
                // The acting player is taken from whoever holds the item, not from the user field,
                // and the local player is skipped.
                if (p == null || Local.Is(p)) return;

                // A negative med is the stop sent by SendUseStop.
                if (med < 0) { Using.RemoteStop(p); Sfx.Stop(p); }
                else
                {
                    Using.RemoteStart(p, item, time, reviving);
                    Sfx.Start(p, (MedId)med);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Use message: " + e.Message); }
        }

        // ---- shared item state --------------------------------------------

        internal static void SendState(GrabbableObject item, int used, int value)
        {
            if (NM == null || item == null) return;
            // The sender applies the new count locally first, so it never has to wait for a relay.
            Apply(item, used);
            using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
            {
                // A single-entry message uses the same layout as a sync reply, an int count
                // followed by id and count pairs, so OnState handles both.
                int count = 1;
                w.WriteValueSafe(in count);
                ulong obj = item.NetworkObjectId;
                w.WriteValueSafe(in obj);
                w.WriteValueSafe(in used);
                Send(StateMsg, w);
            }
        }

        static void OnState(ulong sender, FastBufferReader r)
        {
            try
            {
                // Each entry is 12 bytes, so the count is checked against the bytes left before
                // any arrays are allocated. For example, 24 bytes left allows at most 2, and a
                // count of 3 is rejected.
                r.ReadValueSafe(out int count);
                // Each entry is an object id (ulong) followed by a used count (int).
                if (count < 0 || count > (r.Length - r.Position) / (sizeof(ulong) + sizeof(int)))
                {
                    Plugin.Log.LogWarning("State message: bad entry count " + count);
                    return;
                }
                ulong[] ids = new ulong[count];
                int[] used = new int[count];
                for (int i = 0; i < count; i++)
                {
                    r.ReadValueSafe(out ids[i]);
                    r.ReadValueSafe(out used[i]);
                    // An object that isn't spawned yet has its count parked in pending; a later
                    // entry for the same id overwrites it.
                    GrabbableObject item = Find(ids[i]);
                    if (item != null) Apply(item, used[i]);
                    else pending[ids[i]] = used[i];
                }
                Forward(StateMsg, sender, w =>
                {
                    w.WriteValueSafe(in count);
                    for (int i = 0; i < count; i++) { w.WriteValueSafe(in ids[i]); w.WriteValueSafe(in used[i]); }
                }, 16 + count * 16);
            }
            catch (Exception e) { Plugin.Log.LogWarning("State message: " + e.Message); }
        }

        static void OnSyncRequest(ulong sender, FastBufferReader r)
        {
            NetworkManager n = NM;
            // Only the host answers sync requests.
            if (!n.IsServer) return;
            try
            {
                List<MedItem> meds = new List<MedItem>();
                // Only spawned items with a nonzero count are sent, since zero is the state a
                // fresh item starts in anyway.
                foreach (MedItem m in UnityEngine.Object.FindObjectsOfType<MedItem>())
                    if (m.used > 0 && m.item != null && m.item.NetworkObject != null && m.item.NetworkObject.IsSpawned)
                        meds.Add(m);

                using (FastBufferWriter w = new FastBufferWriter(16 + meds.Count * 16, Allocator.Temp))
                {
                    int count = meds.Count;
                    w.WriteValueSafe(in count);
                    foreach (MedItem m in meds)
                    {
                        ulong obj = m.item.NetworkObjectId;
                        w.WriteValueSafe(in obj);
                        w.WriteValueSafe(in m.used);
                    }
                    // The reply goes only to the client that asked, in the StateMsg format.
                    n.CustomMessagingManager.SendNamedMessage(StateMsg, sender, w, NetworkDelivery.Reliable);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sync request: " + e.Message); }
        }

        static void Apply(GrabbableObject item, int used)
        {
            // Items that yield no MedItem are ignored.
            MedItem med = MedItem.For(item);
            if (med != null) med.SetUsed(used);
        }

        /// <summary>
        /// Each pending count is consumed once: it is removed and written straight into the used
        /// field.
        /// </summary>
        internal static void ApplyPending(MedItem d)
        {
            // Cheap early exit for the usual case where nothing is pending.
            if (pending.Count == 0 || d.item == null || d.item.NetworkObject == null) return;
            if (pending.TryGetValue(d.item.NetworkObjectId, out int used))
            { pending.Remove(d.item.NetworkObjectId); d.used = used; }
        }

        // ---- revive --------------------------------------------------------

        internal static void SendReviveRequest(int index, Vector3 pos, bool inside, bool elevator, bool shipRoom)
        {
            NetworkManager n = NM;
            if (n == null) return;
            // On the host the revive runs directly with no round trip.
            if (n.IsServer) { Revive.HostRevive(index, pos, inside, elevator, shipRoom); return; }
            using (FastBufferWriter w = new FastBufferWriter(48, Allocator.Temp))
            {
                // Field order must match what OnReviveRequest reads: int, Vector3, then three
                // bools.
                w.WriteValueSafe(in index); w.WriteValueSafe(in pos);
                w.WriteValueSafe(in inside); w.WriteValueSafe(in elevator); w.WriteValueSafe(in shipRoom);
                n.CustomMessagingManager.SendNamedMessage(ReviveReqMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        static void OnReviveRequest(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host may act on a revive request.
                if (!NM.IsServer) return;
                r.ReadValueSafe(out int index); r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out bool inside); r.ReadValueSafe(out bool elevator); r.ReadValueSafe(out bool shipRoom);
                Revive.HostRevive(index, pos, inside, elevator, shipRoom);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Revive request: " + e.Message); }
        }

        internal static void SendRevive(int index, Vector3 pos, bool inside, bool elevator, bool shipRoom)
        {
            // The host performs the revive itself first, then broadcasts it so clients do the
            // same.
            Revive.DoRevive(index, pos, inside, elevator, shipRoom);
            using (FastBufferWriter w = new FastBufferWriter(48, Allocator.Temp))
            {
                w.WriteValueSafe(in index); w.WriteValueSafe(in pos);
                w.WriteValueSafe(in inside); w.WriteValueSafe(in elevator); w.WriteValueSafe(in shipRoom);
                NM.CustomMessagingManager.SendNamedMessageToAll(ReviveMsg, w, NetworkDelivery.Reliable);
            }
        }

        static void OnRevive(ulong sender, FastBufferReader r)
        {
            try
            {
                // The payload is read in full before the host check.
                r.ReadValueSafe(out int index); r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out bool inside); r.ReadValueSafe(out bool elevator); r.ReadValueSafe(out bool shipRoom);
                if (NM.IsServer) return;   // the server already spawned its copy
                Revive.DoRevive(index, pos, inside, elevator, shipRoom);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Revive: " + e.Message); }
        }

        internal static void SendGone(int index)
        {
            if (NM == null) return;
            using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
            {
                w.WriteValueSafe(in index);
                Send(GoneMsg, w);
            }
        }

        static void OnGone(ulong sender, FastBufferReader r)
        {
            try
            {
                // The index is relayed by the host before being applied here.
                r.ReadValueSafe(out int index);
                Forward(GoneMsg, sender, w => w.WriteValueSafe(in index), 8);
                Revive.SetGone(index);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gone message: " + e.Message); }
        }

        // ---- limp walk -----------------------------------------------------

        internal static void SendLimp(PlayerControllerB p, bool on)
        {
            if (NM == null || p == null) return;
            using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
            {
                // Players are identified by playerClientId, which receivers use as an index into
                // allPlayerScripts.
                int idx = (int)p.playerClientId;
                w.WriteValueSafe(in idx);
                w.WriteValueSafe(in on);
                Send(LimpMsg, w);
            }
        }

        static void OnLimp(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out int index);
                r.ReadValueSafe(out bool on);
                Forward(LimpMsg, sender, w => { w.WriteValueSafe(in index); w.WriteValueSafe(in on); }, 16);
                StartOfRound sor = StartOfRound.Instance;
                // An index outside allPlayerScripts is dropped without error.
                if (sor == null || index < 0 || index >= sor.allPlayerScripts.Length) return;
                PlayerControllerB p = sor.allPlayerScripts[index];
                // The local player is skipped, so a relayed copy of its own message does nothing
                // here.
                if (p != null && !Local.Is(p)) BuffPatches.SetLimp(p, on);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Limp message: " + e.Message); }
        }

        // ---- helpers -------------------------------------------------------

        static GrabbableObject Find(ulong id)
        {
            NetworkManager n = NM;
            // The result is null when there is no spawn manager, the id is not spawned, or the
            // object has no GrabbableObject.
            if (n != null && n.SpawnManager != null && n.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) && no != null)
                return no.GetComponent<GrabbableObject>();
            return null;
        }
    }
}
