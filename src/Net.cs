/*
 * Carries this mod's custom named messages over Unity Netcode's CustomMessagingManager. Each
 * client-side Send method does one of two things. On the host it calls the matching Carry host
 * method directly with the local slot; otherwise it writes its fields into a temporary
 * FastBufferWriter and sends them to the server. Host handlers read the same fields in the same
 * order and pass Carry the sender's slot, not one from the payload. The host answers with
 * Broadcast methods that reach every connected client but itself, and clients apply those only
 * when they are not host. Register can be called repeatedly, and _registeredOn keeps it from
 * adding handlers twice to the same manager.
 */
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HeavyScrap;

/// <summary>
/// The transport. One direction of authority: clients send things to the host, the host says what happened to everyone.
///
/// Messages are registered by our own names, so that two mods that both pick "Message" do not end up sharing one
/// handler.
/// </summary>
internal static class Net
{
    /// <summary>
    /// Each name is the namespace name, a dot and the constant's own name, for example
    /// "HeavyScrap.LiftReq".
    /// </summary>
    internal const string LiftReq = nameof(HeavyScrap) + "." + nameof(LiftReq);
    internal const string Lift = nameof(HeavyScrap) + "." + nameof(Lift);
    internal const string Slam = nameof(HeavyScrap) + "." + nameof(Slam);
    internal const string State = nameof(HeavyScrap) + "." + nameof(State);
    internal const string Jump = nameof(HeavyScrap) + "." + nameof(Jump);
    internal const string LetGo = nameof(HeavyScrap) + "." + nameof(LetGo);
    internal const string Tilt = nameof(HeavyScrap) + "." + nameof(Tilt);
    internal const string Drop = nameof(HeavyScrap) + "." + nameof(Drop);
    internal const string Door = nameof(HeavyScrap) + "." + nameof(Door);
    internal const string Desk = nameof(HeavyScrap) + "." + nameof(Desk);
    internal const string DoorGo = nameof(HeavyScrap) + "." + nameof(DoorGo);
    internal const string Ping = nameof(HeavyScrap) + "." + nameof(Ping);
    internal const string Pong = nameof(HeavyScrap) + "." + nameof(Pong);

    /// <summary>
    /// The manager the handlers were last added to; a different manager gets a fresh registration,
    /// while the same one is skipped.
    /// </summary>
    private static CustomMessagingManager? _registeredOn;

    internal static NetworkManager NM => NetworkManager.Singleton;
    /// <summary>
    /// Online needs a NetworkManager that is listening and has a messaging manager; IsHost implies
    /// Online.
    /// </summary>
    internal static bool Online => NM != null && NM.IsListening && NM.CustomMessagingManager != null;
    internal static bool IsHost => Online && NM.IsServer;

    internal static void Register()
    {
        NetworkManager? nm = NM;
        // With no manager yet this returns without marking anything, so a later call can still
        // register.
        if (nm == null || nm.CustomMessagingManager == null || ReferenceEquals(_registeredOn, nm.CustomMessagingManager))
        {
            return;
        }
        CustomMessagingManager c = nm.CustomMessagingManager;
        // Every client-to-host handler drops the message unless this peer is host, and reads
        // fields in exactly the order the matching Send method writes them; a different order
        // would misread every later field.
        c.RegisterNamedMessageHandler(LiftReq, (s, r) => { if (IsHost) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out byte side); Carry.HostLiftRequest(PlayerOf(s), id, side); } });
        c.RegisterNamedMessageHandler(State, (s, r) =>
        {
            if (!IsHost) { return; }
            // rms is the client's round-trip time in whole milliseconds, so dividing by 1000 gives
            // seconds; for example 120 becomes 0.12.
            r.ReadValueSafe(out ulong id); r.ReadValueSafe(out Vector3 pos); r.ReadValueSafe(out Vector3 vel); r.ReadValueSafe(out byte flags); r.ReadValueSafe(out ushort rms);
            Carry.HostState(PlayerOf(s), id, pos, vel, flags, rms / 1000f);
        });
        c.RegisterNamedMessageHandler(Jump, (s, r) => { if (IsHost) { r.ReadValueSafe(out ulong id); Carry.HostJumped(PlayerOf(s), id); } });
        c.RegisterNamedMessageHandler(LetGo, (s, r) => { if (IsHost) { r.ReadValueSafe(out ulong id); Carry.HostLetGo(PlayerOf(s), id); } });
        c.RegisterNamedMessageHandler(Ping, (s, r) =>
        {
            if (!IsHost) { return; }
            r.ReadValueSafe(out float t);
            // The reply echoes the received float back to the sender unchanged, and like the ping
            // it is unreliable.
            using var w = new FastBufferWriter(8, Allocator.Temp);
            w.WriteValueSafe(t);
            c.SendNamedMessage(Pong, s, w, NetworkDelivery.Unreliable);
        });
        // Pong is handled whatever this peer's role is; only the Ping handler above sends it.
        c.RegisterNamedMessageHandler(Pong, (_, r) => { r.ReadValueSafe(out float t); Carry.OnPong(t); });
        // Host-to-client handlers are skipped on the host, so only clients apply what the host
        // broadcasts.
        c.RegisterNamedMessageHandler(Lift, (_, r) => { if (!IsHost) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int b); r.ReadValueSafe(out int f); r.ReadValueSafe(out int v); Carry.ApplyLift(id, b, f, v); } });
        c.RegisterNamedMessageHandler(Slam, (_, r) => { if (!IsHost) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int p); Carry.ApplySlam(id, p); } });
        // Tilt arrives as a byte from 0 to 255 and is scaled back to 0..1; for example 128 becomes
        // about 0.502.
        c.RegisterNamedMessageHandler(Tilt, (_, r) => { if (!IsHost) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out byte t); Carry.ApplyTilt(id, t / 255f); } });
        c.RegisterNamedMessageHandler(Drop, (_, r) => { if (!IsHost) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out Vector3 pos); r.ReadValueSafe(out float yaw); r.ReadValueSafe(out int v); r.ReadValueSafe(out byte why); Carry.ApplyDrop(id, pos, yaw, v, (DropReason)why); } });
        c.RegisterNamedMessageHandler(Door, (s, r) => { if (IsHost) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out ulong door); Carry.HostDoor(PlayerOf(s), id, door); } });
        c.RegisterNamedMessageHandler(DoorGo, (_, r) => { if (!IsHost) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out ulong door); Carry.ApplyDoorGo(id, door); } });
        c.RegisterNamedMessageHandler(Desk, (s, r) => { if (IsHost) { r.ReadValueSafe(out ulong id); Carry.HostDesk(PlayerOf(s), id); } });
        // Marked only after every handler has been added.
        _registeredOn = c;
        Plugin.Log.LogInfo("HeavyScrap: messages registered.");
    }

    /// <summary>
    /// Client id to player slot. The id from a message is only trusted for finding the item; who is doing what is always
    /// taken from the sender, or one bad client could speak for another.
    /// </summary>
    private static int PlayerOf(ulong clientId)
    {
        // Returns -1 when there is no round object, or when the client id is not in the player
        // list.
        StartOfRound? sor = StartOfRound.Instance;
        if (sor == null) { return -1; }
        // The server's own client id maps to the local player's slot.
        if (clientId == NetworkManager.ServerClientId)
        {
            return LocalIdx;
        }
        return sor.ClientPlayerList != null && sor.ClientPlayerList.TryGetValue(clientId, out int p) ? p : -1;
    }

    /// <summary>
    /// ulong.MaxValue means no such player; SendTilt checks for it.
    /// </summary>
    internal static ulong ClientIdOf(int playerIdx)
    {
        PlayerControllerB? p = HeavyCargo.Player(playerIdx);
        return p != null ? p.actualClientId : ulong.MaxValue;
    }

    internal static void SendLiftReq(ulong id, byte side)
    {
        // On the host the request is handled in place with the local slot, and no message is sent.
        if (IsHost) { Carry.HostLiftRequest(LocalIdx, id, side); return; }
        using FastBufferWriter w = new(16, Allocator.Temp);
        w.WriteValueSafe(id); w.WriteValueSafe(side);
        ToHost(LiftReq, w, NetworkDelivery.ReliableSequenced);
    }

    internal static void SendState(ulong id, Vector3 pos, Vector3 vel, byte flags, float rtt)
    {
        // Only clients send state; the host has nothing to report to itself.
        if (IsHost || !Online) { return; }
        using FastBufferWriter w = new(48, Allocator.Temp);
        w.WriteValueSafe(id); w.WriteValueSafe(pos); w.WriteValueSafe(vel); w.WriteValueSafe(flags);
        // The round-trip time in seconds becomes milliseconds, clamped to 0–65000 so it fits a
        // ushort, and the cast truncates; for example 0.0834 s becomes 83.
        w.WriteValueSafe((ushort)Mathf.Clamp(rtt * 1000f, 0f, 65000f));
        ToHost(State, w, NetworkDelivery.Unreliable);
    }

    /// <summary>
    /// Jump and LetGo send only the item id, reliably and in order, through SendId.
    /// </summary>
    internal static void SendJump(ulong id) { if (IsHost) { Carry.HostJumped(LocalIdx, id); } else { SendId(Jump, id); } }
    internal static void SendLetGo(ulong id) { if (IsHost) { Carry.HostLetGo(LocalIdx, id); } else { SendId(LetGo, id); } }

    internal static void SendDoor(ulong id, ulong door)
    {
        if (IsHost) { Carry.HostDoor(LocalIdx, id, door); return; }
        using FastBufferWriter w = new(16, Allocator.Temp);
        w.WriteValueSafe(id); w.WriteValueSafe(door);
        ToHost(Door, w, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Takes effect only on the host, because ToClients returns otherwise.
    /// </summary>
    internal static void BroadcastDoorGo(ulong id, ulong door)
    {
        using FastBufferWriter w = new(16, Allocator.Temp);
        w.WriteValueSafe(id); w.WriteValueSafe(door);
        ToClients(DoorGo, w, NetworkDelivery.ReliableSequenced);
    }

    internal static void SendDesk(ulong id)
    {
        if (IsHost) { Carry.HostDesk(LocalIdx, id); return; }
        SendId(Desk, id);
    }

    internal static void SendPing(float t)
    {
        if (IsHost || !Online) { return; }
        using FastBufferWriter w = new(8, Allocator.Temp);
        w.WriteValueSafe(t);
        ToHost(Ping, w, NetworkDelivery.Unreliable);
    }

    private static void SendId(string msg, ulong id)
    {
        using FastBufferWriter w = new(8, Allocator.Temp);
        w.WriteValueSafe(id);
        ToHost(msg, w, NetworkDelivery.ReliableSequenced);
    }

    private static void ToHost(string msg, FastBufferWriter w, NetworkDelivery d)
    {
        if (!Online) { return; }
        NM.CustomMessagingManager.SendNamedMessage(msg, NetworkManager.ServerClientId, w, d);
    }

    /// <summary>
    /// The local slot is the local controller's playerClientId cast to int, or 0 when there is no
    /// local controller.
    /// </summary>
    internal static int LocalIdx => (int)(GameNetworkManager.Instance?.localPlayerController?.playerClientId ?? 0UL);

    internal static void BroadcastLift(ulong id, int back, int front, int value)
    {
        using FastBufferWriter w = new(24, Allocator.Temp);
        w.WriteValueSafe(id); w.WriteValueSafe(back); w.WriteValueSafe(front); w.WriteValueSafe(value);
        ToClients(Lift, w, NetworkDelivery.ReliableSequenced);
    }

    internal static void BroadcastSlam(ulong id, int player)
    {
        using FastBufferWriter w = new(16, Allocator.Temp);
        w.WriteValueSafe(id); w.WriteValueSafe(player);
        ToClients(Slam, w, NetworkDelivery.ReliableSequenced);
    }

    internal static void SendTilt(ulong id, float tilt, int carrierIdx)
    {
        ulong to = ClientIdOf(carrierIdx);
        // Nothing is sent when the carrier is unknown or is the host itself.
        if (to == ulong.MaxValue || to == NetworkManager.ServerClientId) { return; }
        using FastBufferWriter w = new(16, Allocator.Temp);
        w.WriteValueSafe(id);
        // Packs the tilt into a byte. For example, 0.5 gives RoundToInt(127.5) = 128. Values
        // outside 0..1 clamp to 0 or 255.
        w.WriteValueSafe((byte)Mathf.Clamp(Mathf.RoundToInt(tilt * 255f), 0, 255));
        // Unreliable: a stale one is replaced by the next.
        NM.CustomMessagingManager.SendNamedMessage(Tilt, to, w, NetworkDelivery.Unreliable);
    }

    internal static void BroadcastDrop(ulong id, Vector3 floor, float yaw, int value, DropReason reason)
    {
        using FastBufferWriter w = new(40, Allocator.Temp);
        // The reason travels as a single byte, and the Drop handler casts it back to DropReason.
        w.WriteValueSafe(id); w.WriteValueSafe(floor); w.WriteValueSafe(yaw); w.WriteValueSafe(value); w.WriteValueSafe((byte)reason);
        ToClients(Drop, w, NetworkDelivery.ReliableSequenced);
    }

    private static void ToClients(string msg, FastBufferWriter w, NetworkDelivery d)
    {
        if (!IsHost) { return; }
        // Sends one copy to each connected client, skipping the server's own id, and reuses the
        // same writer for every send.
        foreach (ulong c in NM.ConnectedClientsIds)
        {
            if (c != NetworkManager.ServerClientId)
            {
                NM.CustomMessagingManager.SendNamedMessage(msg, c, w, d);
            }
        }
    }
}
