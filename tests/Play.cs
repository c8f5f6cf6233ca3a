// What the tests share: a hosted game from the example's Game.Start, with the plug-in's patches
// laid once per load; other players joining, moving and sending their messages as their clients
// would; and reading what the host sent them.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using HeavyScrap;
using ModMenu;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Play
{
    internal const ulong RemoteId = 7;   // the remote player's client id, in slot 1

    // Harmony's patches outlive a test; a new load starts from none, as a new game would.
    internal static Game.World Start(bool modMenu = true, bool host = true)
    {
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        return Game.Start(modMenu, host);
    }

    internal static PlayerControllerB Join(this Game.World w, ulong clientId, int slot, Vector3 at)
    {
        w.Network.ConnectedClientsIds.Add(clientId);
        w.Round.ClientPlayerList[clientId] = slot;
        var p = w.Players[slot];
        p.isPlayerControlled = true;
        p.actualClientId = clientId;
        p.transform.position = at;
        return p;
    }

    // The host spawns a safe from ModMenu: 2.5 m ahead of it, lying along x.
    internal static HeavyCargo SpawnSafe(this Game.World w)
    {
        MenuApi.Press("Heavy Scrap", "Spawn safe");
        return HeavyCargo.All.Last();
    }

    // A message as a client sends it to this peer.
    internal static void From(this Game.World w, ulong clientId, string message, params object[] values)
    {
        using var b = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
        foreach (var v in values)
            switch (v)
            {
                case ulong u: b.WriteValueSafe(u); break;
                case int i: b.WriteValueSafe(i); break;
                case byte y: b.WriteValueSafe(y); break;
                case ushort s: b.WriteValueSafe(s); break;
                case float f: b.WriteValueSafe(f); break;
                case Vector3 p: b.WriteValueSafe(p); break;
            }
        w.Network.CustomMessagingManager.Receive(message, clientId, b.ToArray());
    }

    internal static List<CustomMessagingManager.Message> Sent(this Game.World w, string message) =>
        w.Network.CustomMessagingManager.Outbox.Where(m => m.Name == message).ToList();

    internal static FastBufferReader Read(this CustomMessagingManager.Message m) => new(m.Bytes, Unity.Collections.Allocator.Temp);

    // On a client: the host's safe as it arrives here, the local player at its front handle and the
    // host at its back one.
    internal static HeavyCargo ClientBesideSafe(this Game.World w)
    {
        var c = Object.Instantiate(Registry.SafePrefab, new Vector3(0f, 0.3f, 2.5f), Quaternion.LookRotation(Vector3.right)).GetComponent<HeavyCargo>();
        c.NetworkObject.Spawn();
        w.Players[0].isPlayerControlled = true;
        w.Players[0].transform.position = Floor(c.StandPoint(0));
        w.Me.transform.position = Floor(c.StandPoint(1));
        return c;
    }

    // The host at the back handle and the remote player at the front one lift the safe together.
    internal static (HeavyCargo cargo, PlayerControllerB remote) PairLift(this Game.World w, HeavyCargo c = null)
    {
        c ??= w.SpawnSafe();
        w.Me.transform.position = Floor(c.StandPoint(0));
        var remote = w.Players[1].isPlayerControlled ? w.Players[1] : w.Join(RemoteId, 1, default);
        remote.transform.position = Floor(c.StandPoint(1));
        c.InteractItem();
        w.From(RemoteId, Net.LiftReq, c.NetworkObjectId, (byte)1);
        return (c, remote);
    }

    // Frames in which the host walks to a and the remote carrier to b, the remote client reporting
    // its state each frame, as its own host-bound packets would.
    internal static void Walk(this Game.World w, HeavyCargo c, PlayerControllerB remote, float seconds,
        System.Func<float, Vector3> a, System.Func<float, Vector3> b, byte flags = 2)
    {
        float t0 = Time.time;
        for (int i = Mathf.RoundToInt(seconds * 60f); i > 0; i--)
        {
            float t = Time.time + 1f / 60f - t0;
            Vector3 was = remote.transform.position;
            w.Me.transform.position = a(t);
            remote.transform.position = b(t);
            w.From(RemoteId, Net.State, c.NetworkObjectId, b(t), (b(t) - was) * 60f, flags, (ushort)50);
            StandIn.Frame();
        }
    }

    internal static Vector3 Floor(Vector3 v) => new(v.x, 0f, v.z);

    // The remote carrier stays put beside the host, reporting as its client would.
    internal static void Hold(this Game.World w, HeavyCargo c, PlayerControllerB remote, float seconds, byte flags = 2)
    {
        Vector3 a = w.Me.transform.position, b = remote.transform.position;
        w.Walk(c, remote, seconds, _ => a, _ => b, flags);
    }

    internal static float Tilt(HeavyCargo c) => Carry.Active.TryGetValue(c.NetworkObjectId, out var hc) ? hc.Tilt : -1f;

    internal static bool Logged(string part) => Plugin.Log.Lines.Any(l => l.Contains(part));
}
