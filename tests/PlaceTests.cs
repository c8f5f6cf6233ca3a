// Jobs 12, 13 and 18: through a door, onto the Company counter and into the ship.
using System.Linq;
using HeavyScrap;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class PlaceTests
{
    /// <summary>
    /// Makes a spawned door with its entrance point at the same spot, facing +x, linked to an
    /// optional exit. Spawning gives it the network id that the Door and DoorGo messages carry.
    /// </summary>
    internal static EntranceTeleport Door(Vector3 at, bool intoBuilding, EntranceTeleport exit = null)
    {
        var d = new GameObject("Door").AddComponent<EntranceTeleport>();
        d.gameObject.AddComponent<NetworkObject>();
        d.transform.position = at;
        d.isEntranceToBuilding = intoBuilding;
        d.entrancePoint = new GameObject("Entrance point").transform;
        d.entrancePoint.position = at;
        d.entrancePoint.rotation = Quaternion.LookRotation(Vector3.right);
        d.exitScript = exit;
        d.NetworkObject.Spawn();
        return d;
    }

    /// <summary>
    /// Makes a box collider of the given size on the given layer; it is solid unless trigger is
    /// set.
    /// </summary>
    internal static Collider Box(Vector3 at, Vector3 size, int layer, bool trigger = false)
    {
        var b = new GameObject("Box") { layer = layer }.AddComponent<BoxCollider>();
        b.transform.position = at;
        b.size = size;
        b.isTrigger = trigger;
        return b;
    }

    // The Company counter just ahead of the spawned safe: a trigger over a counter top at 1 m.
    internal static DepositItemsDesk Desk(Game.World w)
    {
        var desk = new GameObject("Desk").AddComponent<DepositItemsDesk>();
        desk.deskObjectsContainer = new GameObject("Counter items");
        // The trigger spans heights 1 to 2 and the solid box below it spans 0 to 1, so the counter
        // top is at 1 m, where a sold safe settles.
        desk.triggerCollider = Box(new Vector3(0f, 1.5f, 4.5f), new Vector3(2f, 1f, 1f), 9, trigger: true);
        desk.triggerScript = desk.triggerCollider.gameObject.AddComponent<InteractTrigger>();
        Box(new Vector3(0f, 0.5f, 4.5f), new Vector3(2f, 1f, 1f), 6);
        // The round is given a current level whose scene name is CompanyBuilding.
        w.Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        w.Round.currentLevel.sceneName = "CompanyBuilding";
        return desk;
    }

    [Fact]
    public void BothCarriersGoThroughTheDoorTogether()
    {
        var w = Play.Start();
        var c = w.SpawnSafe();
        var inside = Door(new Vector3(50f, 0f, 50f), false);
        // The entrance stands 2 m beyond the safe, on the floor.
        var door = Door(Play.Floor(c.transform.position) + new Vector3(0f, 0f, 2f), true, inside);
        w.Me.transform.position = Play.Floor(c.StandPoint(1));
        var remote = w.Join(Play.RemoteId, 1, Play.Floor(c.StandPoint(0)));
        c.InteractItem();
        // The remote asks for handle 0, since the host stands at handle 1.
        w.From(Play.RemoteId, Net.LiftReq, c.NetworkObjectId, (byte)0);

        remote.transform.position += new Vector3(-1.5f, 0f, 0f);
        // With the partner moved 1.5 m off, the door refuses, and the host stays level with the
        // safe in z.
        door.TeleportPlayer();
        Assert.True(Play.Logged("Your partner needs to be with you."));
        Assert.Equal(0f, w.Me.transform.position.z - c.transform.position.z, 1);

        remote.transform.position += new Vector3(1.5f, 0f, 0f);
        door.TeleportPlayer();
        // The host lands at the exit's x of 50 plus 2.2 m along its +x facing.
        Assert.Equal(new Vector3(52.2f, 0f, 50f), w.Me.transform.position);
        Assert.True(w.Me.isInsideFactory && c.isInFactory);
        // Exactly one DoorGo goes out, to the remote, holding the cargo id and then the door id.
        var go = Assert.Single(w.Sent(Net.DoorGo));
        Assert.Equal(Play.RemoteId, go.ClientId);
        var r = go.Read();
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out ulong doorId);
        Assert.Equal((c.NetworkObjectId, door.NetworkObjectId), (id, doorId));

        // Its client takes the partner through; sprinting strains nothing for 2.5 s.
        remote.transform.position = new Vector3(50f, 0f, 50f);
        remote.isInsideFactory = true;
        // Flags 3 marks sprinting. After 2.3 s the tilt is still zero, and the 2.8 s total passes
        // the 2.5 s grace.
        w.Hold(c, remote, 2.3f, flags: 3);
        Assert.Equal(0f, Play.Tilt(c));
        w.Hold(c, remote, 0.5f, flags: 3);
        Assert.True(Play.Tilt(c) > 0f);
    }

    [Fact]
    public void SoldOnTheCounterWhichIsNoWall()
    {
        var w = Play.Start();
        var desk = Desk(w);
        // This is the same thin box that makes the wall rule tilt in RulesTests, yet with the
        // counter set up the tilt stays at zero.
        Box(new Vector3(0f, 0.7f, 2.5f), new Vector3(0.1f, 1f, 1f), Game.CollidersLayer);
        var (c, remote) = w.PairLift();
        int value = c.scrapValue;
        w.Hold(c, remote, 1f);
        Assert.Equal(0f, Play.Tilt(c));
        Assert.True(desk.triggerScript.interactable);

        desk.triggerScript.Interact(w.Me.transform);
        // The sale takes over the interaction, so the trigger records no user, and the drop log
        // line starts with Sold.
        Assert.Null(desk.triggerScript.interactedBy);
        Assert.StartsWith("Sold", Carry.DropLog.Last());
        Assert.Same(desk.deskObjectsContainer.transform, c.transform.parent);
        Assert.Equal(new object[] { c }, desk.itemsOnCounter);
        StandIn.Frames(1f);
        // After a second the safe rests centred on the counter top at 1 m, and its value is
        // unchanged.
        Assert.Equal(new Vector3(0f, 1f, 4.5f), c.transform.position);
        Assert.Equal(value, c.scrapValue);
        // Once something is sold, the counter trigger stops offering interaction.
        Assert.False(desk.triggerScript.interactable);
    }

    [Fact]
    public void DroppedInTheShipItIsCollectedAndLiftingTakesItOut()
    {
        var w = Play.Start();
        // The inner room lies within the ship bounds, and both are centred at z 10.
        w.Round.shipBounds = Box(new Vector3(0f, 1f, 10f), new Vector3(10f, 4f, 10f), 0, trigger: true);
        w.Round.shipInnerRoomBounds = Box(new Vector3(0f, 1f, 10f), new Vector3(6f, 4f, 6f), 0, trigger: true);
        // The host at z 7.5 puts the spawned safe 2.5 m ahead, at the ship's centre.
        w.Me.transform.position = new Vector3(0f, 0f, 7.5f);
        var (c, remote) = w.PairLift();
        // Letting go inside parents the safe to the elevator, marks it as in the ship and counts
        // it as collected.
        w.Me.Discard_performed();

        Assert.Same(w.Round.elevatorTransform, c.transform.parent);
        Assert.True(c.isInShipRoom && c.isInElevator);
        Assert.Contains(c, w.Rounds.scrapCollectedThisRound);

        StandIn.Frames(1f);
        c.InteractItem();
        // Lifting it again unparents it and clears both ship flags.
        w.From(Play.RemoteId, Net.LiftReq, c.NetworkObjectId, (byte)1);
        Assert.True(c.Carried);
        Assert.Null(c.transform.parent);
        Assert.False(c.isInShipRoom || c.isInElevator);
    }
}
