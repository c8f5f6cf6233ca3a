// Job 17: a client applying what the host says, and reporting back while it carries.
using System.Linq;
using HeavyScrap;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class ClientTests
{
    [Fact]
    public void AClientAppliesTheHostsMessagesAndReportsWhileCarrying()
    {
        // Starts as a client, so the messages below arrive from client id 0, the host.
        var w = Play.Start(host: false);
        var (me, host) = (w.Me, w.Players[0]);
        var c = w.ClientBesideSafe();
        ulong id = c.NetworkObjectId;

        w.From(0, Net.Slam, id, 1);
        Assert.True(Play.Logged("Too heavy to lift alone"));

        // The Lift fields follow the host's layout read back in RulesTests: cargo id, back side 0,
        // front side 1, value 55. The expected weight of 1.3 lies between the unloaded 1, which
        // returns after the drop, and the safe's 1.6.
        w.From(0, Net.Lift, id, 0, 1, 55);
        Assert.Same(c, Carry.LocalCargo);
        Assert.Equal((1, 55), (Carry.LocalSide, c.scrapValue));
        Assert.Equal(1.3f, me.carryWeight, 4);

        // Tilt travels as a byte scaled by 255, so 51 reads back as 51 / 255 = 0.2.
        w.From(0, Net.Tilt, id, (byte)51);
        Assert.Equal(0.2f, Carry.TiltFor(c), 3);

        // Clearing the outbox leaves only what the next second of frames sends.
        w.Network.CustomMessagingManager.Outbox.Clear();
        StandIn.Frames(1f);
        Assert.InRange(w.Sent(Net.State).Count, 15, 20);   // 0.05 s apart, on 60 fps frames
        var pings = w.Sent(Net.Ping).Select(m => { m.Read().ReadValueSafe(out float t); return t; }).ToList();
        Assert.InRange(pings.Count, 1, 2);
        // Consecutive ping timestamps must sit 0.5 to 0.52 s apart; with a single ping the zip is
        // empty and the check passes.
        Assert.All(pings.Zip(pings.Skip(1)), p => Assert.InRange(p.Second - p.First, 0.5f, 0.52f));
        // Every message sent during that second is addressed to the server client id.
        Assert.All(w.Network.CustomMessagingManager.Outbox, m => Assert.Equal(NetworkManager.ServerClientId, m.ClientId));

        w.From(0, Net.Pong, Time.realtimeSinceStartup - 0.2f);
        w.From(0, Net.Pong, Time.realtimeSinceStartup - 0.4f);
        // The expected 0.25 is neither the last sample of 0.4 nor the 0.3 mean; it is 0.2 moved a
        // quarter of the way toward 0.4.
        Assert.Equal(0.25f, Carry.Rtt, 3);

        // The partner 6 m away pulls us toward it at 0.9 m/s.
        host.transform.position = me.transform.position + new Vector3(-6f, 0f, 0f);
        float before = me.transform.position.x;
        StandIn.Frames(1f);
        // One second at 0.9 m/s lowers x by 0.9, toward the partner on the -x side.
        Assert.Equal(before - 0.9f, me.transform.position.x, 2);

        var inside = PlaceTests.Door(new Vector3(50f, 0f, 50f), false);
        var door = PlaceTests.Door(new Vector3(0f, 0f, 4f), true, inside);
        w.From(0, Net.DoorGo, id, door.NetworkObjectId);
        // 52.2 is the inside door's x of 50 plus 2.2 m along its entrance point's +x facing.
        Assert.Equal(new Vector3(52.2f, 0f, 50f), me.transform.position);
        Assert.True(c.isInFactory);

        w.From(0, Net.Drop, id, new Vector3(51f, 0f, 50f), 90f, 40, (byte)DropReason.Tilt);
        Assert.Null(Carry.LocalCargo);
        // The value carried in Drop, 40, replaces 55, and the carry weight is back to 1.
        Assert.Equal((40, 1f), (c.scrapValue, me.carryWeight));
        Assert.True(Play.Logged("You lost your grip on it"));
        StandIn.Frames(1f);
        // The safe reaches the floor point sent in Drop only once frames run, and it plays the
        // crash clip.
        Assert.Equal(new Vector3(51f, 0f, 50f), c.transform.position);
        Assert.Contains(c.GetComponent<AudioSource>().OneShots, o => o.clip.name == "HeavyScrap_crash_metal");
    }
}
