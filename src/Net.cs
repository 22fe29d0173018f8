/*
 * Syncs medical item use, per-item used counts, revives, a list of gone indices, limp state and
 * injections over Netcode named messages. Most messages use a host hub: a client sends to the
 * host, the host acts and rebroadcasts through Forward, and every machine skips the echo of its
 * own send with Own. Register must run once per messaging manager. On a client it then asks the
 * host for a snapshot of item state and gone indices. State for items that are not yet spawned on
 * this machine waits in pending until ApplyPending claims it. Revives are decided by the host,
 * then applied everywhere.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using GameNetcodeStuff;

namespace FrailtyMedical
{
    // Custom network messages. Item uses are synced explicitly so remote players
    // know who is using an item and for how long.
    internal static class Net
    {
        /// <summary>
        /// Every message name shares this prefix, and each handler is registered under its own full
        /// name.
        /// </summary>
        private const string P = "Tobin.FrailtyMedical.";
        private const string UseMsg = P + "Use";
        private const string StateMsg = P + "State";
        private const string SyncMsg = P + "SyncReq";
        private const string ReviveReqMsg = P + "ReviveReq";
        private const string ReviveMsg = P + "Revive";
        private const string GoneMsg = P + "Gone";
        private const string LimpMsg = P + "Limp";
        private const string InjectMsg = P + "Inject";

        /// <summary>
        /// Remembers which messaging manager holds the handlers. A different manager means a new
        /// session, so Register runs again.
        /// </summary>
        private static CustomMessagingManager registeredOn;
        /// <summary>
        /// Maps a network object id to a used count that arrived before the item could be found. A
        /// later message for the same id overwrites the earlier value.
        /// </summary>
        private static readonly Dictionary<ulong, int> pending = new Dictionary<ulong, int>();

        private static NetworkManager NM => NetworkManager.Singleton;

        internal static void Register()
        {
            NetworkManager nm = NM;
            if (nm == null || nm.CustomMessagingManager == null) return;
            if (registeredOn == nm.CustomMessagingManager) return;
            registeredOn = nm.CustomMessagingManager;
            // Ids parked under an earlier manager don't belong to this session, so they are
            // dropped.
            pending.Clear();
            CustomMessagingManager m = nm.CustomMessagingManager;
            m.RegisterNamedMessageHandler(UseMsg, OnUse);
            m.RegisterNamedMessageHandler(StateMsg, OnState);
            m.RegisterNamedMessageHandler(SyncMsg, OnSyncRequest);
            m.RegisterNamedMessageHandler(ReviveReqMsg, OnReviveRequest);
            m.RegisterNamedMessageHandler(ReviveMsg, OnRevive);
            m.RegisterNamedMessageHandler(GoneMsg, OnGone);
            m.RegisterNamedMessageHandler(LimpMsg, OnLimp);
            m.RegisterNamedMessageHandler(InjectMsg, OnInject);
            // A client sends an empty request to the host. OnSyncRequest answers only this client,
            // with one State message and one Gone message per gone index.
            if (!nm.IsServer)
                using (FastBufferWriter w = new FastBufferWriter(0x4, Allocator.Temp, -1))
                    m.SendNamedMessage(SyncMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
        }

        /// <summary>
        /// A host broadcasts to everyone, itself included, and Own filters that echo out. A client
        /// sends only to the host, which forwards. NM is not null-checked here, so callers check it
        /// first.
        /// </summary>
        private static void Send(string msg, FastBufferWriter w)
        {
            NetworkManager nm = NM;
            if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(msg, w, NetworkDelivery.Reliable);
            else nm.CustomMessagingManager.SendNamedMessage(msg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
        }

        // The host gets its own messages, and the copies it forwards, back (Netcode delivers to the host itself);
        // it acted on those when it sent or forwarded them.
        private static bool Own(ulong sender) => NM.IsServer && sender == NM.LocalClientId;

        // Host rebroadcast: a client's message is re-sent to everyone.
        private static void Forward(string msg, ulong sender, Action<FastBufferWriter> write, int size = 0x40)
        {
            NetworkManager nm = NM;
            // Only the host forwards, and never its own sends, so no message is rebroadcast twice.
            if (!nm.IsServer || sender == nm.LocalClientId) return;
            using (FastBufferWriter w = new FastBufferWriter(size, Allocator.Temp, -1))
            {
                // The callback must write the fields in exactly the order the handler reads them
                // back.
                write(w);
                nm.CustomMessagingManager.SendNamedMessageToAll(msg, w, NetworkDelivery.Reliable);
            }
        }

        internal static void SendUse(GrabbableObject item, MedId id, float time, bool teammate)
        {
            // Wire format: user client id, item network object id, med id, use time, teammate
            // flag.
            SendUseRaw(item, (int)id, time, teammate);
        }

        internal static void SendUseStop(GrabbableObject item)
        {
            // A med of -1 means stop. OnUse treats any negative med as a stop.
            SendUseRaw(item, -1, 0f, false);
        }

        private static void SendUseRaw(GrabbableObject item, int med, float time, bool teammate)
        {
            NetworkManager nm = NM;
            if (nm == null || item == null || item.NetworkObject == null) return;
            using (FastBufferWriter w = new FastBufferWriter(0x28, Allocator.Temp, -1))
            {
                // The sender's own client id travels with the message. The copy the host forwards
                // comes back to the original user, who skips it by this id.
                ulong u = nm.LocalClientId;
                w.WriteValueSafe(ref u); u = item.NetworkObjectId;
                w.WriteValueSafe(ref u);
                w.WriteValueSafe(ref med);
                w.WriteValueSafe(ref time);
                w.WriteValueSafe(ref teammate);
                Send(UseMsg, w);
            }
        }

        private static void OnUse(ulong sender, FastBufferReader r)
        {
            try
            {
                // The host acted when it sent this message, so its echo is ignored. Reading and
                // forwarding happen before any item lookup, so the message is still relayed if the
                // item is missing here.
                if (Own(sender)) return;
                r.ReadValueSafe(out ulong user); r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int med);
                r.ReadValueSafe(out float time); r.ReadValueSafe(out bool teammate);
                Forward(UseMsg, sender, w =>
                {
                    w.WriteValueSafe(ref user);
                    w.WriteValueSafe(ref id);
                    w.WriteValueSafe(ref med);
                    w.WriteValueSafe(ref time);
                    w.WriteValueSafe(ref teammate);
                });
                if (user == NM.LocalClientId) return;

                GrabbableObject item = Find(id);
                // The acting player comes from whoever holds the item on this machine, not from
                // the message. If the item is unspawned, not held, or held by the local player,
                // nothing happens.
                PlayerControllerB p = item != null ? item.playerHeldBy : null;
                if (p == null || Local.Is(p)) return;
                if (med < 0) { Using.RemoteStop(p); Sfx.Stop(p); return; }
                Using.RemoteStart(p, item, time, teammate);
                Sfx.Start(p, (MedId)med);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Use message: " + e.Message); }
        }

        /// <summary>
        /// Applies the count locally first, then sends a list with a count prefix and one entry.
        /// This matches OnState and the host's snapshot format, so one handler serves both.
        /// </summary>
        internal static void SendState(GrabbableObject item, int used, int value)
        {
            if (NM == null || item == null) return;
            Apply(item, used);
            using (FastBufferWriter w = new FastBufferWriter(0x20, Allocator.Temp, -1))
            {
                int one = 1;
                w.WriteValueSafe(ref one);
                ulong id = item.NetworkObjectId;
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref used);
                Send(StateMsg, w);
            }
        }

        private static void OnState(ulong sender, FastBufferReader r)
        {
            try
            {
                if (Own(sender)) return;
                r.ReadValueSafe(out int count);
                // Each entry takes 12 bytes (an 8-byte id and a 4-byte count), so count is capped
                // by the bytes left. For example, 36 bytes left allows at most 3 entries. A
                // negative or oversized count drops the whole message.
                if (count < 0 || count > (r.Length - r.Position) / (sizeof(ulong) + sizeof(int))) return;
                ulong[] ids = new ulong[count];
                int[] used = new int[count];
                for (int j = 0; j < count; j++)
                {
                    r.ReadValueSafe(out ids[j]);
                    r.ReadValueSafe(out used[j]);
                    GrabbableObject item = Find(ids[j]);
                    // An id that is not yet spawned here is parked in pending instead of lost.
                    if (item != null) Apply(item, used[j]);
                    else pending[ids[j]] = used[j];
                }
                // The buffer is sized at 16 bytes per entry plus 16. For example, count 2 gives 48
                // bytes, more than the 4 + 24 needed.
                Forward(StateMsg, sender, w =>
                {
                    w.WriteValueSafe(ref count);
                    for (int j = 0; j < count; j++)
                    {
                        w.WriteValueSafe(ref ids[j]);
                        w.WriteValueSafe(ref used[j]);
                    }
                }, 0x10 + count * 0x10);
            }
            catch (Exception e) { Plugin.Log.LogWarning("State message: " + e.Message); }
        }

        // Host answers a client's request with the current item state and gone list.
        private static void OnSyncRequest(ulong sender, FastBufferReader r)
        {
            NetworkManager nm = NM;
            // Only the host holds the authoritative snapshot, so a client ignores this request.
            if (!nm.IsServer) return;
            try
            {
                // Only spawned items with a used count above zero are sent. The client keeps
                // whatever count it already has for any other item.
                List<MedItem> items = new List<MedItem>();
                foreach (MedItem m in UnityEngine.Object.FindObjectsOfType<MedItem>())
                    if (m.used > 0 && m.item != null && m.item.NetworkObject != null && m.item.NetworkObject.IsSpawned)
                        items.Add(m);
                using (FastBufferWriter w = new FastBufferWriter(0x10 + items.Count * 0x10, Allocator.Temp, -1))
                {
                    int count = items.Count;
                    w.WriteValueSafe(ref count);
                    foreach (MedItem m in items)
                    {
                        ulong id = m.item.NetworkObjectId;
                        w.WriteValueSafe(ref id);
                        int used = m.used;
                        w.WriteValueSafe(ref used);
                    }
                    // Sent to the requester only, in the State format. The client's OnState
                    // applies each entry or parks it, and a client never forwards.
                    nm.CustomMessagingManager.SendNamedMessage(StateMsg, sender, w, NetworkDelivery.Reliable);
                }
                // Each gone index goes in its own message, read by OnGone on the client.
                foreach (int gone in Revive.Gone)
                {
                    int index = gone;
                    using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp, -1))
                    {
                        w.WriteValueSafe(ref index);
                        nm.CustomMessagingManager.SendNamedMessage(GoneMsg, sender, w, NetworkDelivery.Reliable);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sync request: " + e.Message); }
        }

        private static void Apply(GrabbableObject item, int used)
        {
            // MedItem.For returns null for items that are not medical items, and such items are
            // ignored.
            MedItem data = MedItem.For(item);
            if (data != null) data.SetUsed(used);
        }

        // State that arrived before the item was spawned is applied once it appears.
        internal static void ApplyPending(MedItem data)
        {
            // Returns quickly when nothing is parked. The entry is removed when it is used, so a
            // parked count is applied only once.
            if (pending.Count == 0 || data.item == null || data.item.NetworkObject == null) return;
            ulong id = data.item.NetworkObjectId;
            if (pending.TryGetValue(id, out int used))
            {
                pending.Remove(id);
                data.used = used;
            }
        }

        // Client revive request; the host handles it directly.
        internal static void SendReviveRequest(int index, Vector3 pos, bool inside, bool elevator, bool shipRoom)
        {
            NetworkManager nm = NM;
            if (nm == null) return;
            // The host handles its own revive directly instead of sending a message to itself.
            if (nm.IsServer) { Revive.HostRevive(index, pos, inside, elevator, shipRoom); return; }
            using (FastBufferWriter w = new FastBufferWriter(0x30, Allocator.Temp, -1))
            {
                w.WriteValueSafe(ref index);
                w.WriteValueSafe(ref pos);
                w.WriteValueSafe(ref inside);
                w.WriteValueSafe(ref elevator);
                w.WriteValueSafe(ref shipRoom);
                nm.CustomMessagingManager.SendNamedMessage(ReviveReqMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        private static void OnReviveRequest(ulong sender, FastBufferReader r)
        {
            try
            {
                // Only the host decides revives. HostRevive receives the client's request values
                // unchanged.
                if (!NM.IsServer) return;
                r.ReadValueSafe(out int index); r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out bool inside); r.ReadValueSafe(out bool elevator); r.ReadValueSafe(out bool shipRoom);
                Revive.HostRevive(index, pos, inside, elevator, shipRoom);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Revive request: " + e.Message); }
        }

        internal static void SendRevive(int index, Vector3 pos, bool inside, bool elevator, bool shipRoom)
        {
            // Applies the revive on this machine first, then broadcasts to everyone. The host's
            // own copy is dropped by the IsServer check in OnRevive.
            Revive.DoRevive(index, pos, inside, elevator, shipRoom);
            using (FastBufferWriter w = new FastBufferWriter(0x30, Allocator.Temp, -1))
            {
                w.WriteValueSafe(ref index);
                w.WriteValueSafe(ref pos);
                w.WriteValueSafe(ref inside);
                w.WriteValueSafe(ref elevator);
                w.WriteValueSafe(ref shipRoom);
                NM.CustomMessagingManager.SendNamedMessageToAll(ReviveMsg, w, NetworkDelivery.Reliable);
            }
        }

        private static void OnRevive(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out int index);
                r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out bool inside);
                r.ReadValueSafe(out bool elevator);
                r.ReadValueSafe(out bool shipRoom);
                // The host already applied it in SendRevive.
                if (NM.IsServer) return;
                // Clients apply every Revive message without checking the sender.
                Revive.DoRevive(index, pos, inside, elevator, shipRoom);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Revive: " + e.Message); }
        }

        internal static void SendInject(PlayerControllerB target, MedId id)
        {
            NetworkManager nm = NM;
            PlayerControllerB me = Local.Player;
            if (nm == null || target == null || me == null) return;
            // Both players are identified by playerClientId, which the receiver uses as an index
            // into allPlayerScripts. The sender does not apply the effect here.
            int to = (int)target.playerClientId, from = (int)me.playerClientId;
            using (FastBufferWriter w = new FastBufferWriter(0x10, Allocator.Temp, -1))
            {
                w.WriteValueSafe(ref to);
                w.WriteValueSafe(ref from);
                int med = (int)id;
                w.WriteValueSafe(ref med);
                Send(InjectMsg, w);
            }
        }

        private static void OnInject(ulong sender, FastBufferReader r)
        {
            try
            {
                if (Own(sender)) return;
                r.ReadValueSafe(out int to);
                r.ReadValueSafe(out int from);
                r.ReadValueSafe(out int med);
                Forward(InjectMsg, sender, w =>
                {
                    w.WriteValueSafe(ref to);
                    w.WriteValueSafe(ref from);
                    w.WriteValueSafe(ref med);
                }, 0x10);
                PlayerControllerB me = Local.Player;
                // Every machine gets the message, but only the targeted player's own machine
                // applies it, and only while that player is alive.
                if (me == null || (int)me.playerClientId != to || me.isPlayerDead) return;
                MedDef def = MedDefs.Get((MedId)med);
                StartOfRound sr = StartOfRound.Instance;
                // An out-of-range source index, or a missing StartOfRound, passes a null source to
                // ApplyGiven.
                PlayerControllerB src = sr != null && from >= 0 && from < sr.allPlayerScripts.Length
                    ? sr.allPlayerScripts[from] : null;
                Effects.ApplyGiven(me, def, src);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Inject message: " + e.Message); }
        }

        internal static void SendGone(int index)
        {
            if (NM == null) return;
            using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp, -1))
            {
                // The payload is just the index. Receivers mark it with Revive.SetGone, except for
                // the sender's own echo on the host.
                w.WriteValueSafe(ref index);
                Send(GoneMsg, w);
            }
        }

        private static void OnGone(ulong sender, FastBufferReader r)
        {
            try
            {
                if (Own(sender)) return;
                r.ReadValueSafe(out int index);
                Forward(GoneMsg, sender, w => w.WriteValueSafe(ref index), 8);
                Revive.SetGone(index);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gone message: " + e.Message); }
        }

        internal static void SendLimp(PlayerControllerB p, bool on)
        {
            if (NM == null || p == null) return;
            using (FastBufferWriter w = new FastBufferWriter(0x10, Allocator.Temp, -1))
            {
                // The player is sent by playerClientId. OnLimp range-checks it against
                // allPlayerScripts before using it.
                int idx = (int)p.playerClientId;
                w.WriteValueSafe(ref idx);
                w.WriteValueSafe(ref on);
                Send(LimpMsg, w);
            }
        }

        private static void OnLimp(ulong sender, FastBufferReader r)
        {
            try
            {
                if (Own(sender)) return;
                r.ReadValueSafe(out int index); r.ReadValueSafe(out bool on);
                Forward(LimpMsg, sender, w => { w.WriteValueSafe(ref index); w.WriteValueSafe(ref on); }, 0x10);
                StartOfRound sr = StartOfRound.Instance;
                // Bad indices are dropped after forwarding, so other machines still get the
                // message and make the same check.
                if (sr == null || index < 0 || index >= sr.allPlayerScripts.Length) return;
                PlayerControllerB p = sr.allPlayerScripts[index];
                // The local player's limp is driven on this machine.
                if (p != null && !Local.Is(p)) BuffPatches.SetLimp(p, on);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Limp message: " + e.Message); }
        }

        private static GrabbableObject Find(ulong id)
        {
            NetworkManager nm = NM;
            // Returns null when the id is not spawned on this machine or the object has no
            // GrabbableObject component.
            if (nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj) && obj != null)
                return obj.GetComponent<GrabbableObject>();
            return null;
        }
    }
}
