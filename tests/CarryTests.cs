// Jobs 5 to 11, 14 and 15: lifting, dragging, carrying and dropping, jumping, setting down, letting
// go, the ship leaving and the refused inputs, each started as the game or a player starts it.
using System.Linq;
using GameNetcodeStuff;
using HeavyScrap;
using UnityEngine;
using Xunit;

public class CarryTests
{
    /// <summary>
    /// Names of the clips this cargo's AudioSource played as one-shots, in play order, read back
    /// from the stub's record.
    /// </summary>
    private static string[] Played(HeavyCargo c) => c.GetComponent<AudioSource>().OneShots.Select(o => o.clip.name).ToArray();

    [Fact]
    public void TwoPlayersLiftItTogetherAndItHangsLevelBetweenThem()
    {
        var w = Play.Start();
        var (c, remote) = w.PairLift();

        // Carry.Active is keyed by the cargo's network id; after PairLift the B and F ends have
        // indices 0 and 1, and the lift message went once, to the remote client.
        var hc = Carry.Active[c.NetworkObjectId];
        Assert.Equal((0, 1), (hc.B.Idx, hc.F.Idx));
        Assert.Equal(Play.RemoteId, Assert.Single(w.Sent(Net.Lift)).ClientId);
        // Carry weight is 1 when nothing is held (as the end of this test shows), so the pair lift
        // adds 0.3.
        Assert.Equal(1.3f, w.Me.carryWeight, 4);
        Assert.True(w.Me.playerBodyAnimator.GetBool("Grab") && w.Me.playerBodyAnimator.GetBool("GrabValidated"));
        Assert.Contains("HeavyScrap_grunt", Played(c));

        // After a second held still, the cargo sits at the carriers' midpoint in x and z, about
        // 0.12 above the floor, with its right axis flat and its forward along +x.
        w.Hold(c, remote, 1f);
        var mid = (w.Me.transform.position + remote.transform.position) / 2f;
        Assert.Equal(mid.x, c.transform.position.x, 2);
        Assert.Equal(mid.z, c.transform.position.z, 2);
        Assert.InRange(c.transform.position.y, 0.12f - 0.021f, 0.12f + 0.021f);
        Assert.Equal(0f, c.transform.right.y, 3);
        Assert.Equal(1f, c.transform.forward.x, 3);

        // Discarding ends the lift, so the weight goes back to 1 and the Grab flag is cleared.
        w.Me.Discard_performed();
        Assert.Equal(1f, w.Me.carryWeight);
        Assert.False(w.Me.playerBodyAnimator.GetBool("Grab"));
    }

    [Fact]
    public void TooHeavyAloneThenDraggedSlowAndLoud()
    {
        var w = Play.Start();
        var c = w.SpawnSafe();
        // The only other player stands 20 units away, so nobody can help and the lift is refused.
        w.Join(Play.RemoteId, 1, new Vector3(20f, 0f, 0f));
        w.Me.transform.position = Play.Floor(c.StandPoint(0));
        c.InteractItem();
        // 0.8 s lets the attempt finish: one Slam message, the log line and a thunk, with only two
        // grunt or thunk clips played in all.
        StandIn.Frames(0.8f);
        Assert.Single(w.Sent(Net.Slam));
        Assert.True(Play.Logged("Too heavy to lift alone"));
        Assert.Contains("HeavyScrap_thunk", Played(c));
        Assert.Equal(2, Played(c).Count(n => n == "HeavyScrap_grunt" || n == "HeavyScrap_thunk"));

        // A second interaction on the refused cargo starts a solo drag.
        c.InteractItem();
        StandIn.Frames(0.8f);
        Assert.True(c.Solo);
        Assert.Equal(2f, w.Me.carryWeight, 4);   // SoloSpeed 0.5 halves the walk
        w.Me.sprintMeter = 0.5f;
        // 150 frames of 1.5/60 each move the player 3.75 units along z, and the dragged cargo
        // follows.
        for (int i = 0; i < 150; i++)
        {
            w.Me.transform.position += new Vector3(0f, 0f, 1.5f / 60f);
            StandIn.Frame();
        }
        // While dragging, the loop sound plays and the cargo trails 0.9 to 1.4 behind, 0.02 above
        // the floor. Two noises of range 15 are made, and the sprint meter stays at 0.5.
        Assert.True(c.LoopSource.isPlaying);
        Assert.InRange(w.Me.transform.position.z - c.transform.position.z, 0.9f, 1.4f);
        Assert.Equal(0.02f, c.transform.position.y, 2);
        Assert.Equal(2, w.Rounds.Noises.Count(n => n.Range == 15f));
        Assert.Equal(0.5f, w.Me.sprintMeter);

        // A second standing still stops the loop sound, and the sprint meter is still untouched.
        StandIn.Frames(1f);
        Assert.False(c.LoopSource.isPlaying);
        Assert.Equal(0.5f, w.Me.sprintMeter);
    }

    [Fact]
    public void JoiningADragMakesAPairWithTheDraggersLoadRebuilt()
    {
        var w = Play.Start();
        var c = w.SpawnSafe();
        w.Me.transform.position = Play.Floor(c.StandPoint(1));
        c.InteractItem();
        StandIn.Frames(0.8f);
        c.InteractItem();
        StandIn.Frames(0.8f);
        Assert.True(c.Solo);

        // The joiner stands one unit behind and asks to lift from side 0. The drag becomes a pair
        // whose ends read (1, 0), the reverse of PairLift's, with the local player on side 1 and
        // the weight rebuilt to 1.3.
        w.Join(Play.RemoteId, 1, Play.Floor(c.transform.position) + new Vector3(0f, 0f, -1f));
        w.From(Play.RemoteId, Net.LiftReq, c.NetworkObjectId, (byte)0);
        var hc = Carry.Active[c.NetworkObjectId];
        Assert.Equal((1, 0), (hc.B.Idx, hc.F.Idx));
        Assert.Equal(1.3f, w.Me.carryWeight, 4);
        Assert.True(w.Me.playerBodyAnimator.GetBool("Grab"));
        Assert.Equal(1, Carry.LocalSide);
    }

    [Fact]
    public void WalkingInStepLevelsItAndPullingApartDropsItHard()
    {
        var w = Play.Start();
        var (c, remote) = w.PairLift();
        int first = c.scrapValue;
        Vector3 a0 = w.Me.transform.position, b0 = remote.transform.position, step = new(1f, 0f, 0f);

        // In the first second both step 1 unit in x and the tilt must land between 0.3 and 0.99.
        // The next three seconds in step bring it back to exactly 0, and every Tilt message goes
        // to the remote client.
        w.Walk(c, remote, 1f, t => a0 + step * t, t => b0 + step * t, flags: 3);   // the partner sprints
        Assert.InRange(Play.Tilt(c), 0.3f, 0.99f);
        w.Walk(c, remote, 3f, t => a0 + step * (1f + t), t => b0 + step * (1f + t));
        Assert.Equal(0f, Play.Tilt(c));
        Assert.NotEmpty(w.Sent(Net.Tilt));
        Assert.All(w.Sent(Net.Tilt), m => Assert.Equal(Play.RemoteId, m.ClientId));

        Vector3 a1 = w.Me.transform.position, b1 = remote.transform.position;
        // The local carrier stands still while the partner covers 3 units in one second, which
        // breaks the carry.
        w.Walk(c, remote, 1f, _ => a1, t => b1 + step * 3f * t);
        Assert.Empty(Carry.Active);
        Assert.StartsWith("PulledApart", Carry.DropLog.Last());
        // A quarter of the value is lost, rounded by Math.Round to even: a value of 50 gives
        // RoundToInt(12.5) = 12, leaving 38.
        Assert.Equal(first - Mathf.RoundToInt(first * 0.25f), c.scrapValue);
        // The drop message's last byte carries the reason.
        Assert.Equal((byte)DropReason.PulledApart, w.Sent(Net.Drop).Single().Bytes.Last());
        Assert.Equal(1f, w.Me.carryWeight);

        // The cargo then reaches the floor within a second, plays the metal crash and makes one
        // noise at the configured drop range.
        StandIn.Frames(1f);
        Assert.True(c.hasHitGround);
        Assert.Equal(0f, c.transform.position.y, 3);
        Assert.Contains("HeavyScrap_crash_metal", Played(c));
        Assert.Equal(Plugin.DropNoiseRange.Value, Assert.Single(w.Rounds.Noises).Range);
    }

    [Fact]
    public void JumpingTogetherKeepsItLevelAndAloneTiltsIt()
    {
        var w = Play.Start();
        var (c, remote) = w.PairLift();
        w.Hold(c, remote, 0.5f);

        // The remote jump arrives 0.2 s after the local one and counts as one synced jump, so the
        // tilt stays 0. A later jump by the local player alone leaves a tilt of 0.3.
        w.Me.Jump_performed();
        w.Hold(c, remote, 0.2f);
        w.From(Play.RemoteId, Net.Jump, c.NetworkObjectId);
        w.Hold(c, remote, 0.5f);
        Assert.Equal(0f, Play.Tilt(c));
        Assert.Equal(1, Carry.Active[c.NetworkObjectId].SyncedJumps);

        w.Me.Jump_performed();
        w.Hold(c, remote, 0.6f);
        Assert.Equal(0.3f, Play.Tilt(c), 3);
    }

    [Fact]
    public void BothCrouchingForASecondSetsItDownGently()
    {
        var w = Play.Start();
        var (c, remote) = w.PairLift();
        int value = c.scrapValue;
        // After the crouch, 1.5 s held plus one more second ends in SetDown with no value lost, no
        // crash sound and no noise.
        w.Me.isCrouching = true;
        w.Hold(c, remote, 1.5f, flags: 2 | 4);
        StandIn.Frames(1f);

        Assert.StartsWith("SetDown", Carry.DropLog.Last());
        Assert.Equal(value, c.scrapValue);
        Assert.True(c.hasHitGround);
        Assert.DoesNotContain("HeavyScrap_crash_metal", Played(c));
        Assert.Empty(w.Rounds.Noises);
    }

    [Fact]
    public void LettingGoDropsItWithThePenaltyInsteadOfTheGamesDiscard()
    {
        var w = Play.Start();
        var (c, _) = w.PairLift();
        int first = c.scrapValue;
        // Discard while carrying logs LetGo and takes the quarter penalty, and throwingObject
        // stays false.
        w.Me.Discard_performed();

        Assert.StartsWith("LetGo", Carry.DropLog.Last());
        Assert.Equal(first - Mathf.RoundToInt(first * 0.25f), c.scrapValue);
        Assert.False(w.Me.throwingObject);
    }

    [Fact]
    public void TheShipLeavingDropsEveryCarriageWithoutPenalty()
    {
        var w = Play.Start();
        var (c, _) = w.PairLift();
        int value = c.scrapValue;
        // The ship leaving empties Carry.Active with reason RoundOver and keeps the full value.
        w.Round.ShipHasLeft();

        Assert.Empty(Carry.Active);
        Assert.StartsWith("RoundOver", Carry.DropLog.Last());
        Assert.Equal(value, c.scrapValue);
    }

    [Fact]
    public void HandsAreFullWhileCarryingAndDeathLetsGo()
    {
        var w = Play.Start();
        var (c, remote) = w.PairLift();
        var ladder = new GameObject("Ladder").AddComponent<InteractTrigger>();
        ladder.isLadder = true;
        var terminal = new GameObject("Terminal").AddComponent<Terminal>();

        // Every attempt here is refused while carrying: the slot stays 0, no grab animation
        // starts, the ladder and terminal stay unused, and the two messages are logged.
        w.Me.SwitchToItemSlot(2);
        w.Me.ScrollMouse_performed();
        w.Me.BeginGrabObject();
        ladder.Interact(w.Me.transform);
        Assert.True(Play.Logged("Not up a ladder with that."));
        terminal.BeginUsingTerminal();
        Assert.True(Play.Logged("Your hands are full."));
        Assert.Equal(0, w.Me.currentItemSlot);
        Assert.False(w.Me.isGrabbingObjectAnimation);
        Assert.Null(ladder.interactedBy);
        Assert.False(terminal.terminalInUse);

        // Death clears the local cargo and the weight at once; the CarrierDown drop appears in the
        // log after a further 0.2 s of holding.
        w.Me.KillPlayer();
        Assert.Null(Carry.LocalCargo);
        Assert.Equal(1f, w.Me.carryWeight);
        w.Hold(c, remote, 0.2f);
        Assert.StartsWith("CarrierDown", Carry.DropLog.Last());

        // With the cargo gone, switching slots works again.
        w.Me.SwitchToItemSlot(2);
        Assert.Equal(2, w.Me.currentItemSlot);
    }
}
