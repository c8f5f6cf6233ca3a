// The rules that the jobs rest on: the host's tilt and drop rules, the value penalty and its floor,
// the claim windows, jump timing, the door's and the desk's refusals, the hotbar layout and the
// font fit, and each network message read back as its sender wrote it.
using System;
using System.Linq;
using HeavyScrap;
using UnityEngine;
using Xunit;

public class RulesTests
{
    [Theory]
    [InlineData("far")]
    [InlineData("close")]
    [InlineData("sprint")]
    [InlineData("stop")]
    [InlineData("wall")]
    [InlineData("air")]
    public void EachStrainRaisesTheTilt(string rule)
    {
        var w = Play.Start();
        var (c, remote) = w.PairLift();
        // Only the wall case adds a thin 0.1 m collider across z 2.5 on the colliders layer.
        if (rule == "wall") PlaceTests.Box(new Vector3(0f, 0.7f, 2.5f), new Vector3(0.1f, 1f, 1f), Game.CollidersLayer);
        Vector3 a = w.Me.transform.position, b = remote.transform.position;
        // The partner's path for each rule: far holds 3.5 m off along x and close 1 m. Stop starts
        // 2.2 m along +x and circles the host at that radius at 0.7 rad/s, about 1.54 m/s. The
        // other rules keep the partner at its lift position.
        Func<float, Vector3> partner = rule switch
        {
            "far" => _ => a + new Vector3(3.5f, 0f, 0f),
            "close" => _ => a + new Vector3(1f, 0f, 0f),
            "stop" => t => a + 2.2f * new Vector3(Mathf.Sin(t * 0.7f + 1.5708f), 0f, -Mathf.Sin(t * 0.7f)),
            _ => _ => b,
        };
        // Flags are 3 for sprint, 0 for air and 2 for the rest, which is the default Walk uses.
        w.Walk(c, remote, 1f, _ => a, partner, rule == "sprint" ? (byte)3 : rule == "air" ? (byte)0 : (byte)2);

        // The host's record of the last rule applied must name this case.
        Assert.Equal(rule, Carry.Active[c.NetworkObjectId].LastRules);
        Assert.True(Play.Tilt(c) > 0f);
    }

    [Theory]
    [InlineData("Tilt")]
    [InlineData("Apart")]
    [InlineData("CarrierDown")]
    [InlineData("CarrierLeft")]
    [InlineData("Grabbed")]
    public void TheHostDropsItWhenACarrierIsLostOrTheTiltIsFull(string reason)
    {
        var w = Play.Start();
        var (c, remote) = w.PairLift();
        // Flags 2 is Hold's default report, kept for every case except Tilt.
        byte flags = 2;
        switch (reason)
        {
            case "Tilt": flags = 1; break;   // sprinting, then airborne
            case "Apart": remote.isInsideFactory = true; break;
            case "CarrierDown": remote.isPlayerDead = true; break;
            // Only the connection goes; the player object stays in its slot.
            case "CarrierLeft": w.Network.ConnectedClientsIds.Remove(Play.RemoteId); break;
            case "Grabbed": remote.inAnimationWithEnemy = new GameObject("Enemy").AddComponent<EnemyAI>(); break;
        }
        // Two seconds of holding give every case time to end in a drop.
        w.Hold(c, remote, 2f, flags);

        // After the drop no carry remains active, and the log line starts with the reason's name
        // and a space.
        Assert.Empty(Carry.Active);
        Assert.StartsWith(reason + " ", Carry.DropLog.Last());
        // The reason is the last byte of Drop, matching the layout read back in
        // TheHostsMessagesReadBackAsWritten.
        if (reason == "CarrierLeft") Assert.Empty(w.Sent(Net.Drop));   // nobody left to tell
        else Assert.Equal((byte)Enum.Parse<DropReason>(reason), w.Sent(Net.Drop).Single().Bytes.Last());
    }

    [Fact]
    public void EachHardDropCostsAQuarterOfTheFirstValueDownToHalfOfIt()
    {
        var w = Play.Start();
        var c = w.SpawnSafe();
        // From 200, each drop costs a quarter of 200, which is 50, down to a floor of half, 100:
        // so the values are 150, then 100, then 100.
        c.SetScrapValue(200);
        var values = new int[4];
        for (int i = 0; i < 3; i++)
        {
            w.PairLift(c);
            w.Me.Discard_performed();
            StandIn.Frames(1f);
            values[i] = c.scrapValue;
        }
        w.PairLift(c);
        w.Round.ShipHasLeft();
        // The value stays at 100 when the ship leaves during the carry.
        values[3] = c.scrapValue;
        Assert.Equal(new[] { 150, 100, 100, 100 }, values);
    }

    [Fact]
    public void ClaimsLastAThreeQuarterSecondAndASlamFourSeconds()
    {
        var w = Play.Start();
        var c = w.SpawnSafe();
        w.Me.transform.position = Play.Floor(c.StandPoint(0));
        w.Join(Play.RemoteId, 1, Play.Floor(c.StandPoint(1)));
        c.InteractItem();
        // 0.8 s passes the 0.75 s claim window, so the host's own claim slams.
        StandIn.Frames(0.8f);
        w.From(Play.RemoteId, Net.LiftReq, c.NetworkObjectId, (byte)1);   // too late: a claim of its own
        StandIn.Frames(0.8f);
        Assert.Empty(Carry.Active);
        // The remote's late request also times out, making two slams.
        Assert.Equal(2, w.Sent(Net.Slam).Count);

        StandIn.Frames(3.5f);   // past the 4 s after the slam: a new lift, not a drag
        c.InteractItem();
        StandIn.Frames(0.8f);
        // After the wait a fresh claim is still not answered; it is not carried, and a third Slam
        // goes out.
        Assert.False(c.Carried);
        Assert.Equal(3, w.Sent(Net.Slam).Count);

        Plugin.SoloDrag.Value = false;
        c.InteractItem();
        StandIn.Frames(0.8f);
        Assert.False(c.Carried);
        // With solo drag off, the unanswered claim leaves the safe on the ground and logs that a
        // second person is needed.
        Assert.True(Play.Logged("Too heavy. It needs a second person on the other handle."));
    }

    [Fact]
    public void AJumpAnsweredLateOrRepeatedByOnePlayerTilts()
    {
        var w = Play.Start();
        var (c, remote) = w.PairLift();
        var hc = Carry.Active[c.NetworkObjectId];
        // The host jumps 0.3 s into the carry; the remote's jump arrives 0.5 s later and counts as
        // late.
        w.Hold(c, remote, 0.3f);
        w.Me.Jump_performed();
        w.Hold(c, remote, 0.5f);
        w.From(Play.RemoteId, Net.Jump, c.NetworkObjectId);
        // The late jump is counted but not synced, and it adds 0.3 to the tilt.
        Assert.Equal((1, 0), (hc.Jumps, hc.SyncedJumps));
        Assert.Equal(0.3f, hc.Tilt, 3);

        w.From(Play.RemoteId, Net.Jump, c.NetworkObjectId);
        Assert.Equal((2, 0), (hc.Jumps, hc.SyncedJumps));
        // A second jump from the same player, with no host jump to match, brings the tilt to 0.6.
        Assert.Equal(0.6f, hc.Tilt, 3);
    }

    [Fact]
    public void TheHostRefusesADoorFarFromItsUserOrWithTheCarriersApart()
    {
        var w = Play.Start();
        var (c, remote) = w.PairLift();
        var inside = PlaceTests.Door(new Vector3(50f, 0f, 50f), false);
        // The far entrance is at z 10.5 and the near one at 4.5; a request for the far one is
        // refused, with the user's distance logged.
        var far = PlaceTests.Door(new Vector3(0f, 0f, 10.5f), true, inside);
        var near = PlaceTests.Door(new Vector3(0f, 0f, 4.5f), true, inside);
        w.From(Play.RemoteId, Net.Door, c.NetworkObjectId, far.NetworkObjectId);
        Assert.True(Play.Logged("door refused, user 8.1 m from it"));

        // Carriers 3.8 m apart are refused the near door.
        remote.transform.position = w.Me.transform.position + new Vector3(3.8f, 0f, 0f);
        w.From(Play.RemoteId, Net.Door, c.NetworkObjectId, near.NetworkObjectId);
        Assert.True(Play.Logged("door refused, carriers 3.8 m apart"));

        remote.transform.position = w.Me.transform.position + new Vector3(2.2f, 0f, 0f);
        // Player 8 joins in slot 2 without carrying, and its request sends no DoorGo; the remote
        // carrier's request does, addressed to it.
        w.Join(8, 2, remote.transform.position);
        w.From(8, Net.Door, c.NetworkObjectId, near.NetworkObjectId);
        Assert.Empty(w.Sent(Net.DoorGo));
        w.From(Play.RemoteId, Net.Door, c.NetworkObjectId, near.NetworkObjectId);
        Assert.Contains(w.Sent(Net.DoorGo), m => m.ClientId == Play.RemoteId);
    }

    [Fact]
    public void TheHostRefusesASaleFromAfarOnAFullCounterOrByANonCarrier()
    {
        var w = Play.Start();
        var desk = PlaceTests.Desk(w);
        var (c, remote) = w.PairLift();
        Vector3 at = remote.transform.position;
        // At (1.1, 0, -2) the remote is too far from the counter, so the sale is refused and the
        // safe stays carried.
        remote.transform.position = new Vector3(1.1f, 0f, -2f);
        w.From(Play.RemoteId, Net.Desk, c.NetworkObjectId);
        Assert.True(c.Carried);

        remote.transform.position = at;
        // 150 items parented to the counter fill it, so the sale is refused.
        for (int i = 0; i < 150; i++)
            new GameObject("Sold").AddComponent<PhysicsProp>().transform.SetParent(desk.deskObjectsContainer.transform);
        w.From(Play.RemoteId, Net.Desk, c.NetworkObjectId);
        Assert.True(c.Carried);

        // With the counter cleared, a non-carrier's request is refused and the carrier's request
        // sells the safe.
        foreach (var sold in desk.deskObjectsContainer.GetComponentsInChildren<PhysicsProp>()) UnityEngine.Object.Destroy(sold.gameObject);
        w.Join(8, 2, at);
        w.From(8, Net.Desk, c.NetworkObjectId);
        Assert.True(c.Carried);
        w.From(Play.RemoteId, Net.Desk, c.NetworkObjectId);
        Assert.False(c.Carried);
    }

    [Fact]
    public void TheHotbarIsTheLowestRowAcrossTheCentreElseTheFallback()
    {
        // Wraps HudLayout.Hotbar for a 1920 × 1080 screen into a (centre x, top, width) tuple.
        static (float, float, float) Hotbar(params SlotBox[] boxes)
        {
            HudLayout.Hotbar(1920f, 1080f, boxes, out var cx, out var top, out var width);
            return (cx, top, width);
        }
        // Builds n square slots of the given size, starting at (x0, y0) and spaced step apart in
        // x.
        static SlotBox[] Row(float x0, float y0, int n, float size = 60f, float step = 70f) =>
            Enumerable.Range(0, n).Select(i => new SlotBox(x0 + i * step, y0, x0 + i * step + size, y0 + size)).ToArray();

        // The fallback is centred at 960 with its top at 864, which is 0.8 × 1080, and a width of
        // 34.3 % of 1920, about 658.6.
        var fallback = (960f, 864f, 1920f * 0.343f);
        Assert.Equal(fallback, Hotbar());
        // Neither box spans x 960: one lies off screen to the left and the other covers only 900
        // to 901.
        Assert.Equal(fallback, Hotbar(new SlotBox(-100f, 900f, -40f, 960f), new SlotBox(900f, 900f, 901f, 960f)));
        // Two slots spanning 100 to 230 miss the centre, so the fallback holds.
        Assert.Equal(fallback, Hotbar(Row(100f, 990f, 2)));
        // Of two rows across the centre the lower wins: 800..1070, so a half of 160.
        Assert.Equal((960f, 990f, 320f), Hotbar(Row(850f, 800f, 3).Concat(Row(800f, 990f, 4)).Concat(Row(100f, 1000f, 2)).ToArray()));
        // A row in the upper half keeps the fallback top; the width stays within 15 % to 90 %.
        Assert.Equal((960f, 864f, 288f), Hotbar(Row(930f, 300f, 1)));
        // 27 slots from 10 reach 1890, a half of 950 and a width of 1900, which is clamped to 90 %
        // of 1920, 1728.
        Assert.Equal((960f, 990f, 1728f), Hotbar(Row(10f, 990f, 27)));
    }

    [Fact]
    public void FitFontShrinksToTheWidthButNotBelowEight()
    {
        // Text width is measured as 10 px per unit of font size.
        Func<int, float> measure = n => n * 10f;
        Assert.Equal(17, HudLayout.FitFont(17, 1000f, measure));
        // At 125 px the largest size that fits is 12, since 13 would need 130.
        Assert.Equal(12, HudLayout.FitFont(17, 125f, measure));
        // Nothing fits in 10 px, but the size stops at 8.
        Assert.Equal(8, HudLayout.FitFont(17, 10f, measure));
        // A starting size below 8 is returned unchanged, not raised.
        Assert.Equal(6, HudLayout.FitFont(6, 10f, measure));
    }

    [Fact]
    public void TheHostsMessagesReadBackAsWritten()
    {
        var w = Play.Start();
        var (c, remote) = w.PairLift();
        ulong id = c.NetworkObjectId;
        // Lift carries the cargo id, the back side, the front side and the value; the host took
        // side 0 and the remote side 1.
        var lift = w.Sent(Net.Lift).Single().Read();
        lift.ReadValueSafe(out ulong liftId); lift.ReadValueSafe(out int back); lift.ReadValueSafe(out int front); lift.ReadValueSafe(out int value);
        Assert.Equal((id, 0, 1, c.scrapValue), (liftId, back, front, value));

        // Half a second of sprinting raises the tilt, so a Tilt message goes out; its byte is the
        // tilt times 255, rounded.
        w.Hold(c, remote, 0.5f, flags: 3);
        var tilt = w.Sent(Net.Tilt).Last().Read();
        tilt.ReadValueSafe(out ulong tiltId); tilt.ReadValueSafe(out byte t);
        Assert.Equal((id, Mathf.RoundToInt(Play.Tilt(c) * 255f)), (tiltId, (int)t));

        // A Ping's float comes back unchanged in a Pong addressed to its sender.
        w.From(Play.RemoteId, Net.Ping, 1.25f);
        var pong = w.Sent(Net.Pong).Single();
        pong.Read().ReadValueSafe(out float echoed);
        Assert.Equal((Play.RemoteId, 1.25f), (pong.ClientId, echoed));

        float yaw = c.transform.eulerAngles.y;
        // Letting go sends Drop with the cargo id, a floor point at height 0, the safe's yaw, the
        // value and LetGo as the reason.
        w.Me.Discard_performed();
        var drop = w.Sent(Net.Drop).Single().Read();
        drop.ReadValueSafe(out ulong dropId); drop.ReadValueSafe(out Vector3 floor); drop.ReadValueSafe(out float dropYaw);
        drop.ReadValueSafe(out int dropValue); drop.ReadValueSafe(out byte why);
        Assert.Equal((id, 0f, yaw, c.scrapValue, (byte)DropReason.LetGo), (dropId, floor.y, dropYaw, dropValue, why));

        var fresh = w.SpawnSafe();
        w.Me.transform.position = Play.Floor(fresh.StandPoint(0));
        fresh.InteractItem();
        // A lone claim slams after 0.8 s; Slam carries the cargo id and the claiming player, 0.
        StandIn.Frames(0.8f);
        var slam = w.Sent(Net.Slam).Single().Read();
        slam.ReadValueSafe(out ulong slamId); slam.ReadValueSafe(out int player);
        Assert.Equal((fresh.NetworkObjectId, 0), (slamId, player));
    }

    [Fact]
    public void AClientsMessagesReadBackAsWritten()
    {
        var w = Play.Start(host: false);
        var me = w.Me;
        var c = w.ClientBesideSafe();
        ulong id = c.NetworkObjectId;
        var desk = PlaceTests.Desk(w);
        var door = PlaceTests.Door(new Vector3(0f, 0f, 4.5f), true, PlaceTests.Door(new Vector3(50f, 0f, 50f), false));
        // Reads the leading cargo id of the latest message with the given name.
        ulong Id(string message) { var r = w.Sent(message).Last().Read(); r.ReadValueSafe(out ulong x); return x; }

        // Standing at handle 1, the client's interaction asks for side 1.
        c.InteractItem();
        var req = w.Sent(Net.LiftReq).Single().Read();
        req.ReadValueSafe(out ulong reqId); req.ReadValueSafe(out byte side);
        Assert.Equal((id, (byte)1), (reqId, side));

        w.From(0, Net.Lift, id, 0, 1, 55);
        // Crouching during the carry adds the 4 bit to flag 2 in the state report. No Pong has
        // arrived, so the rtt field is 0.
        me.isCrouching = true;
        StandIn.Frames(0.5f);
        var state = w.Sent(Net.State).Last().Read();
        state.ReadValueSafe(out ulong stateId); state.ReadValueSafe(out Vector3 pos); state.ReadValueSafe(out Vector3 vel);
        state.ReadValueSafe(out byte flags); state.ReadValueSafe(out ushort rtt);
        Assert.Equal((id, me.transform.position, (byte)(2 | 4), (ushort)0), (stateId, pos, flags, rtt));
        var ping = w.Sent(Net.Ping).Last();
        ping.Read().ReadValueSafe(out float sentAt);
        // The ping holds the realtime clock at the moment it was sent, within the last half
        // second.
        Assert.InRange(sentAt, Time.realtimeSinceStartup - 0.5f, Time.realtimeSinceStartup);

        // Jump, Desk and LetGo each begin with the cargo id; Door adds the door's network id after
        // it.
        me.Jump_performed();
        Assert.Equal(id, Id(Net.Jump));
        door.TeleportPlayer();
        var d = w.Sent(Net.Door).Single().Read();
        d.ReadValueSafe(out ulong doorCargo); d.ReadValueSafe(out ulong doorId);
        Assert.Equal((id, door.NetworkObjectId), (doorCargo, doorId));
        desk.triggerScript.Interact(me.transform);
        Assert.Equal(id, Id(Net.Desk));
        me.Discard_performed();
        Assert.Equal(id, Id(Net.LetGo));
    }
}
