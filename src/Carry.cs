/*
 * Lets two players carry one heavy cargo object together, with the host as the only authority. A
 * player's lift request reaches the host. The host pairs two requests made within 0.75 s into a
 * carriage. After a failed lift it can instead start a lone drag. It stores the carriage in
 * Active, broadcasts the lift, and every client applies it through ApplyLift. Each frame, Tick
 * tracks player velocities. On the host it runs HostTick ten times a second per carriage to raise
 * or bleed the shared tilt from the carriers' state packets. On the carriers it sends state, keeps
 * the pose and tethers to the partner. Every end of a carriage goes through HostDrop, which prices
 * the damage, broadcasts the drop and applies it locally.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace HeavyScrap;

/// Everything that turns two people walking in step into one pair of hands on an object.
/// The host runs the tilt simulation; carriers send it their state.
internal static class Carry
{
    // --- local, per client --------------------------------------------------------

    /// <summary>Our carriage, partner or drag.</summary>
    internal static HeavyCargo LocalCargo;

    internal static int LocalSide;          // 0 = back, 1 = front (0 when dragging alone)
    internal static bool LocalSolo => LocalCargo != null && LocalCargo.Solo;

    /// <summary>
    /// How much ApplyLift actually raised our carryWeight after clamping, so LocalRelease takes
    /// back exactly that amount; zero when nothing was added.
    /// </summary>
    private static float _addedWeight;
    /// <summary>
    /// Next realtime at which a non-host carrier sends its state packet; Tick spaces these 0.05 s
    /// apart, twenty a second.
    /// </summary>
    private static float _nextState;
    private static float _nextPing;
    /// <summary>
    /// Tip text that DrawHud shows until _tipUntil, in realtime; a new Tip replaces the old one,
    /// and ApplyLift clears it for the carriers.
    /// </summary>
    private static string _tip;
    private static float _tipUntil;
    /// <summary>
    /// Whether SetPose last turned the carry pose on; KeepPose only reasserts the pose while this
    /// is set.
    /// </summary>
    private static bool _posed;

    /// <summary>
    /// True only around our own door.TeleportPlayer call in ApplyDoorGo, so LocalUseDoor lets that
    /// teleport through instead of sending another door request.
    /// </summary>
    internal static bool BypassDoor;
    private static DepositItemsDesk _desk;       // Company counter, cached
    internal static int DragNoises;              // scrape noises made while dragging alone
    /// <summary>
    /// HostDesk sets this just before HostDrop, which uses it instead of its own floor raycast and
    /// then clears it.
    /// </summary>
    private static Vector3? _floorOverride;      // Sold drop: put it on the counter, not under it
    /// <summary>
    /// Time of the next tilt creak; ScrapeSounds spaces creaks a random 1.1 to 1.8 s apart.
    /// </summary>
    private static float _nextCreak;

    private static GUIStyle _title, _small, _tipStyle, _shadow;
    private static Texture2D _px;

    internal static Rect LastHotbar;             // last drawn, so info panels can dock above the belt
    internal static Rect LastBar;

    /// <summary>
    /// Null until the network manager has a local player, so every caller checks it.
    /// </summary>
    private static PlayerControllerB Me => GameNetworkManager.Instance?.localPlayerController;

    internal static bool LocalCarrying => LocalCargo != null;

    /// <summary>
    /// Cargo that is null or has no shown tilt reads as level, 0.
    /// </summary>
    internal static float TiltFor(HeavyCargo c) => c != null && ShownTilt.TryGetValue(c, out var t) ? t : 0f;

    /// <summary>Round trip to the host, measured twice a second on clients.</summary>
    internal static float Rtt;

    // --- shown tilt, both clients ------------------------------------------------

    /// <summary>Tilt each client displays; the host sends it to the carriers.</summary>
    private static readonly Dictionary<HeavyCargo, float> ShownTilt = new();

    /// <summary>Last position and velocity estimate per player.</summary>
    private static readonly Dictionary<int, Kin> Kins = new();

    /// <summary>Velocity estimate from a player's own position history (XZ).</summary>
    internal class Kin
    {
        /// <summary>
        /// Pos and At are the last sample; Vel is the smoothed velocity, of which callers use only
        /// X and Z.
        /// </summary>
        public Vector3 Pos, Vel;
        public float At;
    }

    internal static Kin KinOf(PlayerControllerB p)
    {
        // Keyed by playerClientId. A new entry starts at the player's current position with zero
        // velocity, so the first real velocity comes from the next TrackKin sample.
        var id = (int)p.playerClientId;
        if (!Kins.TryGetValue(id, out var k)) Kins[id] = k = new Kin { Pos = p.transform.position, At = Time.time };
        return k;
    }

    private static void TrackKin(PlayerControllerB p)
    {
        if (p == null) return;
        var k = KinOf(p);
        var dt = Time.time - k.At;
        // A second call in the same frame, such as a local player who is also a carrier, has dt 0
        // and is skipped, avoiding a division by zero.
        if (dt <= 0) return;
        var v = (p.transform.position - k.Pos) / dt;
        // Samples more than 0.5 s apart or faster than 20 m/s (compared squared, against 400)
        // count as teleports; the raw velocity becomes zero, so the estimate decays instead of
        // spiking.
        if (dt > 0.5f || v.sqrMagnitude > 20 * 20) v = Vector3.zero;     // teleport: do not fling the estimate
        // Frame-rate independent smoothing with a 0.15 s time constant: after dt = 0.1 s the new
        // sample's weight is 1 − e^(−0.667) ≈ 0.49, so the estimate moves about halfway toward it.
        k.Vel = Vector3.Lerp(k.Vel, v, 1 - Mathf.Exp(-dt / 0.15f));      // half-life ~100 ms
        k.Pos = p.transform.position;
        k.At = Time.time;
    }

    internal static void Tip(string s, float secs = 2.5f)
    {
        _tip = s;
        // Realtime, so the tip's duration does not depend on the game's time scale.
        _tipUntil = Time.realtimeSinceStartup + secs;
        Plugin.Log.LogInfo("HeavyScrap tip: " + s);
    }

    /// <summary>"E" on the scrap. Ask the host which handle we get.</summary>
    internal static void LocalTryLift(HeavyCargo c)
    {
        var me = Me;
        if (me == null || c == null || LocalCarrying) return;
        // A carried cargo may only be requested when it is a lone drag by someone else, which lets
        // us join it on a handle; the host makes the final decision.
        if (c.Carried && !(c.Solo && c.Back != me)) return;
        if (me.currentlyHeldObjectServer != null && me.isHoldingObject)
        {
            Tip("Hands full. Pocket what you're holding first.");
            return;
        }

        // Picks the handle whose stand point is nearer: front when StandPoint(0) is farther away
        // than StandPoint(1), and back on a tie. The host still swaps us to the other handle if
        // someone claimed first.
        var useFront = Vector3.Distance(me.transform.position, c.StandPoint(0)) > Vector3.Distance(me.transform.position, c.StandPoint(1));
        Tip("Lifting... it needs someone on the other handle [E]", 1.5f);
        Net.SendLiftReq(c.NetworkObjectId, (byte)(useFront ? 1 : 0));
    }

    internal static void ApplyLift(ulong id, int back, int front, int value)
    {
        var c = Find(id);
        if (c == null) return;
        c.BackIdx = back;
        c.FrontIdx = front;
        c.LiftedAt = Time.time;
        c.SetScrapValue(value);
        // Every client takes the cargo out of the ship, crediting the back carrier for the
        // ship-room flags.
        LeaveShip(c, HeavyCargo.Player(back));
        // A fresh carriage starts level, before the host's first tilt update arrives.
        ShownTilt[c] = 0;
        Sfx.Play(c, "grunt", 0.9f);

        var me = Me;
        if (me == null) return;
        var mine = (int)me.playerClientId;
        // When a lone drag is joined, the dragger gets a new lift for the same cargo. Releasing
        // first rebuilds the added weight and pose for the new role instead of stacking them.
        if (LocalCargo == c) LocalRelease();
        // Players who are not carriers stop here, having updated only the shared cargo state.
        if (mine != back && mine != front) return;

        LocalCargo = c;
        _tip = null;
        // Front only when we hold the front index and the carriage is not solo; a solo drag always
        // counts as back.
        LocalSide = mine == front && back != front ? 1 : 0;
        var before = me.carryWeight;
        if (back == front)
        {
            // Dragging alone: at least a carrier's share of the weight, and at least the slowdown
            // the solo speed setting asks for.
            var share = before + (c.itemProperties.weight - 1f) / 2f;
            var slowed = before / Mathf.Max(0.1f, Plugin.SoloSpeed.Value);
            // Example: a weight of 1.6 and a current carryWeight of 1.2 give share = 1.5. With
            // SoloSpeed 0.5, slowed = 2.4, so carryWeight becomes 2.4. The Max with 0.1 keeps a
            // zero or negative setting from dividing by zero.
            me.carryWeight = Mathf.Clamp(Mathf.Max(share, slowed), 1f, 10f);
        }
        else me.carryWeight = Mathf.Clamp(me.carryWeight + (c.itemProperties.weight - 1f) / 2f, 1f, 10f);
        _addedWeight = me.carryWeight - before;
        // The hold pose is only used in a pair carry; a solo drag passes false, which clears the
        // pose.
        SetPose(me, back != front);
        Plugin.Log.LogInfo("HeavyScrap: lifted " + c.itemProperties.itemName + " as " + (LocalSide == 1 ? "front" : "back")
            + " with " + Partner()?.playerUsername + "; " + $"carryWeight {before:F2} -> {me.carryWeight:F2}");
    }

    /// <summary>
    /// Runs on every client when a host claim expired unanswered. Only the player who reached sees
    /// the tip, worded by the SoloDrag setting; everyone hears the sounds.
    /// </summary>
    internal static void ApplySlam(ulong id, int player)
    {
        var c = Find(id);
        if (c == null) return;
        if (Me != null && (int)Me.playerClientId == player)
            Tip(Plugin.SoloDrag.Value ? "Too heavy to lift alone. [E] again to drag it (slow and loud)." : "Too heavy. It needs a second person on the other handle.", 4f);
        Sfx.Play(c, "grunt", 0.6f);
        Sfx.Play(c, "thunk", 0.8f);
    }

    /// <summary>
    /// Clients store the host's tilt only for display; the host writes its own copy in HostTick.
    /// </summary>
    internal static void ApplyTilt(ulong id, float t)
    {
        var c = Find(id);
        if (c != null) ShownTilt[c] = t;
    }

    internal static void ApplyDrop(ulong id, Vector3 floor, float yaw, int value, DropReason reason)
    {
        var c = Find(id);
        if (c == null) return;
        var mine = LocalCargo == c;

        // A crash sound is queued for landing only when a pair carry ends by failure;
        // OnCargoHitGround consumes it.
        c.CrashPending = reason is not (DropReason.RoundOver or DropReason.SetDown or DropReason.Sold) && !c.Solo;
        // Keeps the last back carrier across drops, so EnterShip can still credit someone after
        // both indices are cleared.
        c.LastBack = c.BackIdx >= 0 ? c.BackIdx : c.LastBack;
        // Both indices at -1 clear the carriage on this client.
        c.BackIdx = c.FrontIdx = -1;
        ShownTilt.Remove(c);
        c.SetScrapValue(value);

        var by = HeavyCargo.Player(c.LastBack);
        // Sold: it goes into the counter's container instead of onto the ship.
        var desk = reason == DropReason.Sold ? Object.FindObjectOfType<DepositItemsDesk>() : null;
        if (desk != null) c.transform.SetParent(desk.deskObjectsContainer.transform);
        else EnterShip(c, floor, by);
        // The floor and yaw come from the host, so every client lands the cargo in the same place.
        c.FallTo(floor, yaw);

        // Only the carriers of this cargo release it and see the reason.
        if (mine)
        {
            LocalRelease();
            Tip(ReasonText(reason), 3.5f);
        }
        Plugin.Log.LogInfo($"HeavyScrap: {c.itemProperties.itemName} dropped ({reason}), now ${value}.");
    }

    /// <summary>
    /// Reasons not listed here, such as Apart from HostTick, fall through to the default split-up
    /// text.
    /// </summary>
    internal static string ReasonText(DropReason r) => r switch
    {
        DropReason.Tilt => "You lost your grip on it: walk steady together.",
        DropReason.PulledApart => "You pulled it out of your partner's hands.",
        DropReason.Jumped => "It slipped when you jumped. It crashed to the floor.",
        DropReason.LetGo => "Let go.",
        DropReason.CarrierDown => "Your partner went down. It crashed to the floor.",
        DropReason.CarrierLeft => "Your partner left. It crashed to the floor.",
        DropReason.RoundOver => "The ship is leaving.",
        DropReason.SetDown => "Set down.",
        DropReason.Sold => "On the counter.",
        DropReason.Grabbed => "Something grabbed one of you. It crashed to the floor.",
        _ => "You split up. It crashed to the floor.",
    };

    /// <summary>Inside the ship room it counts as collected; anywhere in the ship it is parented to the
    /// elevator so it rides along. With a known carrier, SetItemInElevator sets the flags.</summary>
    private static void EnterShip(HeavyCargo c, Vector3 floor, PlayerControllerB by)
    {
        var s = StartOfRound.Instance;
        if (s == null) return;
        // Bounds are tested 0.3 m above the floor point, so a point lying on the floor surface
        // still counts as inside the volume.
        bool room = s.shipInnerRoomBounds != null && s.shipInnerRoomBounds.bounds.Contains(floor + Vector3.up * 0.3f);
        // Being in the ship room implies being in the elevator; otherwise the wider ship bounds
        // decide.
        bool elevator = room || s.shipBounds != null && s.shipBounds.bounds.Contains(floor + Vector3.up * 0.3f);
        // Outside the ship the cargo is unparented.
        c.transform.SetParent(elevator ? s.elevatorTransform : null);
        if (by != null) by.SetItemInElevator(room, elevator, c);
        else { c.isInShipRoom = room; c.isInElevator = elevator; }
        // Only cargo landing in the ship room is counted as collected for the round.
        if (room) RoundManager.Instance?.CollectNewScrapForThisRound(c);
    }

    private static void LeaveShip(HeavyCargo c, PlayerControllerB by)
    {
        if (c.transform.parent != null) c.transform.SetParent(null);
        // The game's ship flags are cleared through the carrier only if the cargo had been in the
        // ship room and a carrier is known.
        if (c.isInShipRoom && by != null) by.SetItemInElevator(false, false, c);
        c.isInElevator = false;
    }

    /// <summary>
    /// Works even when nothing is carried. It subtracts only what ApplyLift added, clamps
    /// carryWeight to 1..10, and clears the pose only if a cargo was held.
    /// </summary>
    internal static void LocalRelease()
    {
        var me = Me;
        if (me != null && _addedWeight > 0) me.carryWeight = Mathf.Clamp(me.carryWeight - _addedWeight, 1f, 10f);
        _addedWeight = 0;
        if (LocalCargo != null && me != null) SetPose(me, false);
        LocalCargo = null;
    }

    private static void KeepPose(PlayerControllerB me)
    {
        var a = me.playerBodyAnimator;
        if (a == null || !_posed) return;
        // If any of the three grab parameters no longer matches the carry pose, _posed is cleared
        // so that SetPose does not return early, and the pose is applied again. Tick calls this
        // every frame for pair carriers.
        if (!a.GetBool("GrabValidated") || a.GetBool("cancelHolding") || !a.GetBool("Grab"))
        {
            _posed = false;
            SetPose(me, true);
        }
    }

    private static void SetPose(PlayerControllerB me, bool on)
    {
        // Only a repeated turn-on is skipped; turning off always runs, so a release clears the
        // animator even if _posed is out of date.
        if (on == _posed && on) return;
        var a = me.playerBodyAnimator;
        if (a == null) return;
        try
        {
            a.SetBool("Grab", on);
            // An extra hold parameter is set only when the registry supplies a name for it.
            if (!string.IsNullOrEmpty(Registry.HoldAnim)) a.SetBool(Registry.HoldAnim, on);
            if (on)
            {
                a.SetBool("GrabValidated", true);
                a.SetBool("cancelHolding", false);
            }
            else if (!me.isHoldingObject) a.SetBool("cancelHolding", true);
            // Updated only after every SetBool call succeeds; an exception leaves _posed unchanged
            // and is only logged.
            _posed = on;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("HeavyScrap: carry pose failed: " + e.Message); }
    }

    /// <summary>
    /// The carrier on the other handle; null when nothing is carried or when dragging alone.
    /// </summary>
    internal static PlayerControllerB Partner()
    {
        var c = LocalCargo;
        if (c == null || c.Solo) return null;
        return LocalSide == 1 ? c.Back : c.Front;
    }

    // --- the door: one player opens it, the carriage goes through with both --------

    /// <summary>While carrying, using a door asks the host instead of teleporting us alone.</summary>
    internal static bool LocalUseDoor(EntranceTeleport door)
    {
        // True lets the game's door use go ahead, and false blocks it. Players not carrying, and
        // our own teleport from ApplyDoorGo, pass through.
        if (LocalCargo == null || BypassDoor) return true;
        var me = Me;
        var partner = Partner();
        if (me == null) return false;
        if (LocalSolo)
        {
            // Dragging alone: no partner to wait for.
            Net.SendDoor(LocalCargo.NetworkObjectId, door.NetworkObjectId);
            return false;
        }
        if (partner == null) return false;
        // This local check uses 3 m, while HostDoor allows the carriers up to 3.6 m apart.
        if (Vector3.Distance(me.transform.position, partner.transform.position) > 3f)
        {
            Tip("Your partner needs to be with you.", 2.5f);
            return false;
        }
        Net.SendDoor(LocalCargo.NetworkObjectId, door.NetworkObjectId);
        return false;
    }

    internal static void HostDoor(int player, ulong id, ulong doorId)
    {
        // Only a current carrier of an active carriage may trigger the door.
        if (!Active.TryGetValue(id, out var hc) || (hc.B.Idx != player && hc.F.Idx != player)) return;
        var door = FindDoor(doorId);
        var me = HeavyCargo.Player(player);
        var b = HeavyCargo.Player(hc.B.Idx);
        var f = HeavyCargo.Player(hc.F.Idx);
        if (door == null || me == null || b == null || f == null)
        {
            Plugin.Log.LogInfo($"HeavyScrap host: door refused (door {door != null}, carriers {b != null}/{f != null})");
            return;
        }

        // Whoever used the door must be at it...
        var from = Vector3.Distance(me.transform.position, door.transform.position);
        // Distance to the nearer of the door object and its entrance point, so a player 7 m from
        // the door but 2 m from entrancePoint passes the 6 m check.
        if (door.entrancePoint != null) from = Mathf.Min(from, Vector3.Distance(me.transform.position, door.entrancePoint.position));
        if (from > 6f)
        {
            Plugin.Log.LogInfo($"HeavyScrap host: door refused, user {from:F1} m from it");
            return;
        }
        // ...and the two carriers close together.
        var span = Vector3.Distance(b.transform.position, f.transform.position);
        // b != f skips the spacing check for a lone drag, where both handles belong to the same
        // player.
        if (b != f && span > 3.6f)
        {
            Plugin.Log.LogInfo($"HeavyScrap host: door refused, carriers {span:F1} m apart");
            return;
        }

        // The teleport moves both carriers at once: nothing tilts for a while, and old state
        // packets are ignored until fresh ones arrive.
        hc.GraceUntil = Time.realtimeSinceStartup + 2.5f;
        // RecvAt -1 makes Estimate ignore samples from before the teleport and use the live
        // transform until new packets arrive.
        hc.B.RecvAt = hc.F.RecvAt = -1;

        // Every client updates the cargo; each carrier teleports itself.
        Net.BroadcastDoorGo(id, doorId);
        // The host applies the step directly, as it does for lifts and drops.
        ApplyDoorGo(id, doorId);
    }

    internal static void ApplyDoorGo(ulong id, ulong doorId)
    {
        var c = Find(id);
        var door = FindDoor(doorId);
        if (c == null || door == null) return;
        // Every client updates inside or outside from the direction of the door.
        c.isInFactory = door.isEntranceToBuilding;
        var me = Me;
        if (LocalCargo != c || me == null) return;

        BypassDoor = true;
        // While this call runs, LocalUseDoor returns true; finally resets the flag even if the
        // teleport throws.
        try { door.TeleportPlayer(); }
        finally { BypassDoor = false; }

        // The front carrier steps a little past the exit so the pair does not land on one spot.
        if (LocalSide != 1 || door.exitScript == null) return;
        var point = door.exitScript.entrancePoint;
        var away = point.forward;
        away.y = 0;
        away.Normalize();
        foreach (var step in new[] { 2.2f, 1.6f, 1.1f })
        {
            if (NavMesh.SamplePosition(point.position + away * step, out var hit, 0.6f, NavMesh.AllAreas)
                && !Physics.Linecast(point.position + Vector3.up, hit.position + Vector3.up, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
            {
                me.TeleportPlayer(hit.position, true, point.eulerAngles.y);
                return;
            }
        }
    }

    private static EntranceTeleport FindDoor(ulong id)
    {
        var nm = Net.NM;
        // Null when the id is not spawned or the object has no EntranceTeleport.
        return nm?.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) && no != null
            ? no.GetComponent<EntranceTeleport>() : null;
    }

    /// <summary>"E" on the counter while carrying: the host puts the cargo on it.</summary>
    internal static bool LocalDesk(DepositItemsDesk desk)
    {
        // True lets the normal counter interaction run; while carrying, it is replaced by a desk
        // request to the host.
        if (LocalCargo == null) return true;
        Net.SendDesk(LocalCargo.NetworkObjectId);
        return false;
    }

    internal static DepositItemsDesk DeskOf(InteractTrigger t)
    {
        if (t == null) return null;
        // The first desk found is cached. Unity's == treats a destroyed desk as null, so a new one
        // is found after the scene changes.
        if (_desk == null) _desk = Object.FindObjectOfType<DepositItemsDesk>();
        // Returns the desk only when the trigger is that desk's own trigger.
        return _desk != null && _desk.triggerScript == t ? _desk : null;
    }

    /// <summary>Whether a point is within 3 m of the Company counter's trigger.</summary>
    private static bool NearDesk(Vector3 at)
    {
        var level = StartOfRound.Instance?.currentLevel;
        if (level == null || level.sceneName != "CompanyBuilding") return false;
        if (_desk == null) _desk = Object.FindObjectOfType<DepositItemsDesk>();
        if (_desk == null || _desk.triggerCollider == null) return false;
        var b = _desk.triggerCollider.bounds;
        // ClosestPoint returns the point itself when it lies inside the bounds, which gives a
        // distance of 0.
        var p = b.ClosestPoint(at);
        return Vector3.Distance(at, p) < 3f;
    }

    internal static void HostDesk(int player, ulong id)
    {
        // Only a carrier of an active carriage may sell it.
        if (!Active.TryGetValue(id, out var hc) || (hc.B.Idx != player && hc.F.Idx != player)) return;
        var desk = Object.FindObjectOfType<DepositItemsDesk>();
        var me = HeavyCargo.Player(player);
        if (desk == null || me == null || desk.triggerCollider == null) return;
        // Within reach of the counter.
        var b = desk.triggerCollider.bounds;
        // The host allows 4 m from the trigger bounds here, wider than the 3 m that NearDesk uses
        // for the wall rule.
        if (Vector3.Distance(me.transform.position, b.ClosestPoint(me.transform.position)) > 4f) return;
        // When the counter already holds 150 or more grabbable objects, the request is ignored and
        // the carriage continues.
        if (desk.deskObjectsContainer.GetComponentsInChildren<GrabbableObject>().Length >= 150) return;

        // Drop it onto whatever lies under the middle of the counter's trigger.
        var spot = b.center;
        spot.y = b.min.y;
        // Casts down from 3 m above the bottom centre of the trigger, up to 8 m, including
        // triggers; on a miss the bottom centre itself is used.
        if (Physics.Raycast(new Ray(spot + Vector3.up * 3f, Vector3.down), out var gh, 8f, 1048640, QueryTriggerInteraction.Collide))
            spot = gh.point;
        // Must be set before HostDrop, which consumes it. HostDrop with Sold parents the cargo
        // under the counter's container through ApplyDrop, before AddObjectToDeskServerRpc hands
        // it to the counter.
        _floorOverride = spot;
        HostDrop(hc, DropReason.Sold);
        desk.AddObjectToDeskServerRpc(hc.Cargo.NetworkObject);
        // Sold is a gentle drop, so the logged value is unchanged by the drop.
        Plugin.Log.LogInfo($"HeavyScrap host: {hc.Cargo.itemProperties.itemName} on the Company counter (${hc.Cargo.scrapValue})");
    }

    // --- local input ---------------------------------------------------------------

    internal static void LocalJumped()
    {
        // The host alone decides whether the jump was in step.
        if (LocalCargo != null) Net.SendJump(LocalCargo.NetworkObjectId);
    }

    internal static void LocalLetGo()
    {
        if (LocalCargo != null) Net.SendLetGo(LocalCargo.NetworkObjectId);
    }

    // --- RTT ----------------------------------------------------------------------

    internal static void OnPong(float t)
    {
        // t is this client's own send time echoed back, so the difference is a round trip with no
        // clock sync; samples below 0 or above 3 s are rejected.
        var rtt = Time.realtimeSinceStartup - t;
        if (rtt < 0 || rtt > 3) return;
        // The first sample is taken as it is; after that each sample moves the estimate 25 % of
        // the way, so 0.1 followed by 0.2 gives 0.125.
        Rtt = Rtt <= 0 ? rtt : Mathf.Lerp(Rtt, rtt, 0.25f);
    }

    // =====================================================================================
    //  HOST
    // =====================================================================================

    /// <summary>One carrier's handle as the host last heard it.</summary>
    internal class Side
    {
        /// <summary>
        /// Pos, Vel, Flags and Rtt come from the last state packet. Flags bits: 1 sprinting, 2
        /// grounded, 4 crouching, as Tick builds them. RecvAt -1 means there is no fresh sample.
        /// </summary>
        public int Idx;
        public Vector3 Pos, Vel;
        public byte Flags;
        public float Rtt;
        public float RecvAt = -1;
    }

    /// <summary>One carriage: who is on which side, and the shared tilt.</summary>
    internal class HostCarry
    {
        public HeavyCargo Cargo;
        public Side B = new(), F = new();
        /// <summary>
        /// One player on both handles is a lone drag.
        /// </summary>
        public bool Solo => B.Idx == F.Idx;     // dragging alone: one body on both handles
        public float NextScrape;
        public float Tilt;
        /// <summary>
        /// NextTick schedules HostTick, NextLog spaces the verbose log, and GraceUntil pauses the
        /// rules after a door.
        /// </summary>
        public float NextTick, NextLog, GraceUntil;
        public int JumpBy = -1;                 // who jumped first, waiting for the partner to follow
        public float JumpAt, LastJumpAt = -99, LastBumpAt = -99;
        /// <summary>
        /// Seconds that each condition has held without a break, counted in 0.1 s ticks; each
        /// resets to zero as soon as its condition lapses.
        /// </summary>
        public float StopFor, WallFor, AirFor, CrouchFor;
        /// <summary>
        /// Consecutive ticks beyond the pull-apart limit.
        /// </summary>
        public int ApartTicks;
        public int Jumps, SyncedJumps;
        /// <summary>
        /// Statistics for the logs; GapMin starts at 99, so the first gap replaces it.
        /// </summary>
        public float StartedAt, TiltMax, GapMax, GapSum, GapMin = 99;
        public readonly Dictionary<string, float> RuleTime = new();  // seconds each rule was pushing
        /// <summary>
        /// The latest tick's gap, slack and rules, kept for the drop summary.
        /// </summary>
        public float LastGap, LastSlack;
        public string LastRules = "";
        public int Ticks;
    }

    /// <summary>
    /// Keyed by cargo NetworkObjectId. The lift paths check Active.Values, so a player is a carrier
    /// in at most one carriage.
    /// </summary>
    internal static readonly Dictionary<ulong, HostCarry> Active = new();
    internal static readonly Dictionary<ulong, Claim> Claims = new();    // who was reaching for which scrap
    /// <summary>
    /// Realtime of each failed lift per cargo and player; reaching again within 4 s while SoloDrag
    /// is on becomes a solo claim.
    /// </summary>
    internal static readonly Dictionary<(ulong, int), float> SlammedAt = new();
    /// <summary>
    /// The cargo's value at its first lift, kept across carries as the base for the drop penalty
    /// and value floor; only ResetAll clears it.
    /// </summary>
    internal static readonly Dictionary<ulong, int> FirstValue = new();
    internal static readonly List<string> DropLog = new();               // one summary line per drop

    internal class Claim
    {
        public int Player;
        public byte Side;       // 0 back / 1 front
        public float At;
        public bool Solo;       // reached again after a slam: drag alone if no partner comes in time
    }

    /// <summary>
    /// Ids of cargo dropped hard on the host, waiting for landing to make an enemy-audible noise.
    /// </summary>
    private static readonly HashSet<ulong> PendingNoise = new();
    /// <summary>
    /// Per cargo, the time until which the scrape loop keeps playing.
    /// </summary>
    private static readonly Dictionary<HeavyCargo, float> NextScrapeSound = new();

    internal static void HostLiftRequest(int player, ulong id, byte side)
    {
        var c = Find(id);
        var p = HeavyCargo.Player(player);
        // side must be 0 or 1, and the player must be alive, controlled and within 3.5 m of the
        // cargo's transform.
        if (c == null || p == null || side > 1) return;
        if (!p.isPlayerControlled || p.isPlayerDead) return;
        if (Vector3.Distance(p.transform.position, c.transform.position) > 3.5f) return;
        var now = Time.realtimeSinceStartup;

        if (Active.TryGetValue(id, out var hc))
        {
            // Someone joining a lone drag takes the handle they asked for.
            if (hc.Solo && hc.B.Idx != player && !Active.Values.Any(h => h.B.Idx == player || h.F.Idx == player))
            {
                // The carriage is removed before StartCarry adds the new one. The joiner takes the
                // handle they asked for and the dragger takes the other. Requests on an active
                // pair carry do nothing.
                Active.Remove(id);
                if (side == 0) StartCarry(c, player, hc.B.Idx);
                else StartCarry(c, hc.B.Idx, player);
            }
            return;
        }
        // Refused if the cargo is already carried or the requester is in another carriage.
        if (c.Carried || Active.Values.Any(h => h.B.Idx == player || h.F.Idx == player)) return;

        var solo = Plugin.SoloDrag.Value && SlammedAt.TryGetValue((id, player), out var slam) && now - slam <= 4f;
        if (Claims.TryGetValue(id, out var other))
        {
            // A second person reaching in time: the first keeps the handle they chose.
            if (other.Player != player && now - other.At <= 0.75f)
            {
                Claims.Remove(id);
                if (other.Side == 0) StartCarry(c, other.Player, player);
                else StartCarry(c, player, other.Player);
                return;
            }
            // A repeated reach by the same player keeps the original claim and its time, so the
            // 0.75 s window is not extended.
            if (other.Player == player) return;
        }
        // The slam record is used up, so one slam grants one solo attempt.
        if (solo) SlammedAt.Remove((id, player));
        // A new claim replaces any claim by another player that has passed its window but is not
        // yet expired.
        Claims[id] = new Claim { Player = player, Side = side, At = now, Solo = solo };
    }

    private static void StartCarry(HeavyCargo c, int back, int front)
    {
        var id = c.NetworkObjectId;
        // Recorded only on the first lift, so later carries keep the original base value.
        if (!FirstValue.ContainsKey(id)) FirstValue[id] = c.scrapValue;
        // The first tilt tick comes 0.1 s after the lift.
        var hc = new HostCarry { Cargo = c, StartedAt = Time.realtimeSinceStartup, NextTick = Time.realtimeSinceStartup + 0.1f };
        hc.B.Idx = back;
        hc.F.Idx = front;
        Active[id] = hc;
        Net.BroadcastLift(id, back, front, c.scrapValue);
        // The host is a player too, so it applies the lift after broadcasting it.
        ApplyLift(id, back, front, c.scrapValue);
        Plugin.Log.LogInfo("HeavyScrap host: lift " + c.itemProperties.itemName
            + " back=" + HeavyCargo.Player(back)?.playerUsername + " front=" + HeavyCargo.Player(front)?.playerUsername);
    }

    internal static void HostState(int player, ulong id, Vector3 pos, Vector3 vel, byte flags, float rtt)
    {
        if (!Active.TryGetValue(id, out var hc)) return;
        // Samples from anyone who is not a carrier of this carriage are dropped.
        var s = hc.B.Idx == player ? hc.B : hc.F.Idx == player ? hc.F : null;
        if (s == null) return;
        s.Pos = pos;
        s.Vel = vel;
        s.Flags = flags;
        s.Rtt = rtt;
        s.RecvAt = Time.realtimeSinceStartup;
    }

    /// <summary>A jump answered by the partner within 0.4 s is in step; otherwise it tilts.</summary>
    internal static void HostJumped(int player, ulong id)
    {
        if (!Active.TryGetValue(id, out var hc) || (hc.B.Idx != player && hc.F.Idx != player)) return;
        var now = Time.realtimeSinceStartup;
        // The jump time is recorded even for a solo drag, before the solo check returns.
        hc.LastJumpAt = now;
        if (hc.Solo) return;
        // The partner answered within 0.4 s: in step, with no tilt. For example, A jumps at 0 and
        // B at 0.3.
        if (hc.JumpBy >= 0 && hc.JumpBy != player && now - hc.JumpAt <= 0.4f)
        {
            hc.JumpBy = -1;
            hc.SyncedJumps++;
            Plugin.Log.LogInfo("HeavyScrap host: " + hc.Cargo.itemProperties.itemName + " jump in step, no tilt");
            return;
        }
        // A pending jump not answered by the other carrier, such as the same player jumping twice,
        // costs its bump before the new wait starts.
        if (hc.JumpBy >= 0) ApplyJumpBump(hc);
        hc.JumpBy = player;
        hc.JumpAt = now;
    }

    private static void ApplyJumpBump(HostCarry hc)
    {
        // Adds 0.3 at once, clamped to 0..1. LastBumpAt pauses the tilt bleed for 0.6 s in
        // HostTick, and a tilt of 1 is dropped on the next tick.
        const float bump = 0.3f;
        hc.JumpBy = -1;
        hc.Jumps++;
        hc.LastBumpAt = Time.realtimeSinceStartup;
        hc.Tilt = Mathf.Clamp01(hc.Tilt + bump);
        Plugin.Log.LogInfo($"HeavyScrap host: {hc.Cargo.itemProperties.itemName} jump out of step, tilt +{bump:F2} -> {hc.Tilt:F2}");
    }

    internal static void HostLetGo(int player, ulong id)
    {
        if (Active.TryGetValue(id, out var hc) && (hc.B.Idx == player || hc.F.Idx == player))
            HostDrop(hc, DropReason.LetGo);
    }

    internal static void HostDropAll(DropReason r)
    {
        // ToList copies the carriages, because HostDrop removes each one from Active during the
        // loop.
        foreach (var hc in Active.Values.ToList()) HostDrop(hc, r);
    }

    internal static void HostDrop(HeavyCargo c, DropReason r)
    {
        if (c != null && Active.TryGetValue(c.NetworkObjectId, out var hc)) HostDrop(hc, r);
    }

    private static void HostDrop(HostCarry hc, DropReason reason)
    {
        var c = hc.Cargo;
        var id = c.NetworkObjectId;
        // Removed first, so later ticks and nested calls no longer see this carriage.
        Active.Remove(id);
        var first = FirstValue.TryGetValue(id, out var v) ? v : c.scrapValue;
        // Example: a first value of 200, DropPenalty 0.25 and ValueFloor 0.5. A hard drop from 200
        // gives max(min(200,100), 150) = 150, then 100, then stays at 100. A value already below
        // the floor, such as 80, stays at 80.
        var floorValue = Mathf.RoundToInt(first * Plugin.ValueFloor.Value);
        var value = c.scrapValue;

        // Setting down, selling, the ship leaving and a lone drag cost nothing and make no bang.
        var gentle = reason is DropReason.RoundOver or DropReason.SetDown or DropReason.Sold || hc.Solo;
        if (!gentle)
            value = Mathf.Max(Mathf.Min(value, floorValue), value - Mathf.RoundToInt(first * Plugin.DropPenalty.Value));

        // Casts down from 0.5 m above the cargo, up to 30 m; on a miss the cargo's current
        // position is used.
        var floor = Physics.Raycast(c.transform.position + Vector3.up * 0.5f, Vector3.down, out var hit, 30f, 268437760, QueryTriggerInteraction.Ignore)
            ? hit.point : c.transform.position;
        if (_floorOverride.HasValue)
        {
            floor = _floorOverride.Value;
            _floorOverride = null;
        }
        var yaw = c.transform.eulerAngles.y;
        // Only hard drops make noise, and the noise comes on landing.
        if (!gentle) PendingNoise.Add(id);

        // The summary compares the old scrapValue with the new value; ApplyDrop sets the new
        // value.
        var line = $"{reason} after {Time.realtimeSinceStartup - hc.StartedAt:F1} s, tilt {hc.Tilt:F2}, gap {hc.LastGap:F2} (slack {hc.LastSlack:F2}),"
            + $" rules [{hc.LastRules}], value {c.scrapValue} -> {value}";
        DropLog.Add(line);
        Plugin.Log.LogInfo("HeavyScrap host: drop " + line);
        Net.BroadcastDrop(id, floor, yaw, value, reason);
        ApplyDrop(id, floor, yaw, value, reason);
    }

    /// <summary>A crash plays its sound on landing; on the host it also makes a noise enemies hear,
    /// over the configured range (dampened inside the ship with the doors closed).</summary>
    internal static void OnCargoHitGround(HeavyCargo c)
    {
        // Plays on every client whose copy has CrashPending set; it falls back to crash_metal when
        // the registry gives no def or no crash sound.
        if (c != null && c.CrashPending) { c.CrashPending = false; Sfx.Play(c, Registry.Def(c.Kind)?.Crash ?? "crash_metal", 1f); }
        // The noise is made only on the host, and only once per drop, since Remove returns false
        // the second time.
        if (c == null || !Net.IsHost || !PendingNoise.Remove(c.NetworkObjectId)) return;
        var range = Plugin.DropNoiseRange.Value;
        if (range <= 0) return;
        RoundManager.Instance?.PlayAudibleNoise(c.transform.position, range, 1f, 0, c.isInShipRoom && StartOfRound.Instance.hangarDoorsClosed);
    }

    /// <summary>
    /// When a cargo goes away, the carrier releases it. The host forgets its carriage and claim
    /// without broadcasting a drop.
    /// </summary>
    internal static void OnCargoGone(HeavyCargo c)
    {
        if (c == null) return;
        if (LocalCargo == c) LocalRelease();
        ShownTilt.Remove(c);
        if (Net.IsHost)
        {
            Active.Remove(c.NetworkObjectId);
            Claims.Remove(c.NetworkObjectId);
        }
    }

    internal static void ResetAll()
    {
        // Release first, so carryWeight and the pose are restored while LocalCargo is still set.
        LocalRelease();
        ShownTilt.Clear();
        Claims.Clear();
        SlammedAt.Clear();
        NextScrapeSound.Clear();
        Active.Clear();
        FirstValue.Clear();
        PendingNoise.Clear();
        Kins.Clear();
        Rtt = 0;
    }

    /// <summary>Where the host thinks a client is: its last sent sample extended by half its
    /// own round-trip plus the age of the sample, capped at 350 ms.</summary>
    private static void Estimate(Side s, out Vector3 pos, out Vector3 vel, out bool sprint, out bool grounded)
    {
        var p = HeavyCargo.Player(s.Idx);
        var me = Me;
        // The host's own carrier has no receive time; so does a carrier whose packets stopped.
        if (p == me || s.RecvAt < 0 || Time.realtimeSinceStartup - s.RecvAt > 1)
        {
            var k = KinOf(p);
            pos = p.transform.position;
            vel = k.Vel;
            sprint = p.isSprinting;
            grounded = p == me ? p.thisController.isGrounded : true;
            return;
        }
        // Example: Rtt 0.2 and a sample 0.05 s old give lead = 0.15, so the position is pushed
        // 0.15 s along the horizontal velocity; an Rtt of 1 is capped at 0.35.
        var lead = Mathf.Min(0.35f, s.Rtt * 0.5f + (Time.realtimeSinceStartup - s.RecvAt));
        pos = s.Pos + new Vector3(s.Vel.x, 0, s.Vel.z) * lead;
        vel = s.Vel;
        sprint = (s.Flags & 1) != 0;
        grounded = (s.Flags & 2) != 0;
    }

    /// <summary>Ten times a second: drop for a lost carrier, otherwise raise or bleed off the tilt
    /// from the pair's gap, speed, walls, crouching and jumps.</summary>
    private static void HostTick(HostCarry hc)
    {
        var c = hc.Cargo;
        var a = HeavyCargo.Player(hc.B.Idx);
        var b = HeavyCargo.Player(hc.F.Idx);
        if (c == null) return;
        // Any carrier who is missing ends the carriage as CarrierLeft.
        if (a == null || b == null) { HostDrop(hc, DropReason.CarrierLeft); return; }

        foreach (var p in new[] { a, b })
        {
            if (p.isPlayerDead) { HostDrop(hc, DropReason.CarrierDown); return; }
            if (p.inAnimationWithEnemy != null) { HostDrop(hc, DropReason.Grabbed); return; }
            // The carrier's actualClientId must still be among the connected clients.
            if (!p.isPlayerControlled || !Net.NM.ConnectedClientsIds.Contains(p.actualClientId))
            { HostDrop(hc, DropReason.CarrierLeft); return; }
        }

        // A lone drag skips everything below, so it never tilts.
        if (hc.Solo) { HostDragTick(hc, a); return; }   // dragging: no spring to simulate

        if (Time.realtimeSinceStartup < hc.GraceUntil)      // just through a door: nothing is strained yet
        {
            // During the grace period the timers clear, but Tilt and CrouchFor keep their values.
            hc.StopFor = hc.WallFor = hc.AirFor = 0;
            hc.ApartTicks = 0;
            return;
        }

        if (a.isInsideFactory != b.isInsideFactory)         // one person in, one out
        { HostDrop(hc, DropReason.Apart); return; }

        Estimate(hc.B, out var pa, out var va, out var sa, out var ga);
        Estimate(hc.F, out var pb, out var vb, out var sb, out var gb);

        // --- gap ---------------------------------------------------------------
        var delta = pb - pa;
        delta.y = 0;
        var gap = delta.magnitude;
        var spa = new Vector2(va.x, va.z).magnitude;
        var spb = new Vector2(vb.x, vb.z).magnitude;
        var lat = Mathf.Max(hc.B.Rtt, hc.F.Rtt);
        // Example: speeds of 4 and 3 m/s with lat 0.2 give slack = 0.25 + 0.5·4·0.2 = 0.65. The
        // pair is then pulled apart above 4.05 m, counts as far above 3.65 m and as close below
        // 0.75 m.
        var slack = 0.25f + 0.5f * Mathf.Max(spa, spb) * (lat * 0.5f + 0.1f);
        hc.LastGap = gap;
        hc.LastSlack = slack;

        if (gap > 3.4f + slack)
        {
            // Two consecutive ticks are needed, so a single spike does not drop the cargo.
            if (++hc.ApartTicks >= 2) { hc.LastRules = "apart"; HostDrop(hc, DropReason.PulledApart); return; }
        }
        else hc.ApartTicks = 0;

        float rate = 0;
        var rules = new List<string>();
        // Rates are per second and scaled by 0.1 per tick: a gap of 4.0 with slack 0.65 is 0.35
        // over, adding 0.525 per second.
        float over = gap - (3.0f + slack); if (over > 0) { rate += 1.5f * over; rules.Add("far"); }
        float under = 1.4f - slack - gap; if (under > 0) { rate += 1.5f * under; rules.Add("close"); }

        if (sa || sb) { rate += 0.6f; rules.Add("sprint"); }

        // One still and the other walking: a pull.
        bool pull = (spa < 0.35f && spb > 1.3f) || (spb < 0.35f && spa > 1.3f);
        hc.StopFor = pull ? hc.StopFor + 0.1f : 0;
        if (hc.StopFor > 0.4f) { rate += 0.7f; rules.Add("stop"); }

        // The line between the two handles passes through the world: scrap leaning on a wall,
        // wedged between obstacles, or caught in a doorway.
        var ha = c.HandlePoint(0);
        var hb = c.HandlePoint(1);
        // Tests the straight line between the two handle points against the room and collider
        // layers, ignoring triggers.
        var wallHit = Physics.Linecast(ha, hb, out var wallRay, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
        // The Company counter is not a wall worth tilting over while selling.
        if (wallHit && NearDesk(wallRay.point)) wallHit = false;
        // Logged only on the first tick of a contact.
        if (wallHit && hc.WallFor == 0)
            Plugin.Log.LogInfo($"HeavyScrap host: handle line hits {wallRay.collider?.name} at {wallRay.point}");
        hc.WallFor = wallHit ? hc.WallFor + 0.1f : 0;
        if (hc.WallFor > 0.3f) { rate += 0.9f; rules.Add("wall"); }

        // --- both crouching for a second sets it down -----------------------------
        var ca = a == Me ? a.isCrouching : (hc.B.Flags & 4) != 0;
        var cb = b == Me ? b.isCrouching : (hc.F.Flags & 4) != 0;
        hc.CrouchFor = ca && cb ? hc.CrouchFor + 0.1f : 0;
        // Checked before the jump and air rules. SetDown is gentle, so the set-down costs no
        // value.
        if (hc.CrouchFor >= 1.0f) { hc.LastRules = "crouch"; HostDrop(hc, DropReason.SetDown); return; }

        // --- a jump the partner did not answer -----------------------------------
        if (hc.JumpBy >= 0 && Time.realtimeSinceStartup - hc.JumpAt > 0.4f)
        { ApplyJumpBump(hc); rules.Add("jump"); }

        // Off the ground too long; allowed longer right after a jump.
        bool air = !ga || !gb;
        hc.AirFor = air ? hc.AirFor + 0.1f : 0;
        // Either carrier off the ground adds tilt after 0.6 s, or after 1.4 s within 1.5 s of a
        // jump.
        if (hc.AirFor > (Time.realtimeSinceStartup - hc.LastJumpAt < 1.5f ? 1.4f : 0.6f))
        { rate += 0.8f; rules.Add("air"); }

        var bump = air || Time.realtimeSinceStartup - hc.LastBumpAt < 0.6f;
        // With no rule active, the tilt bleeds 0.035 per tick, so a full bar drains in about 2.9
        // s. The bleed pauses while anyone is airborne or within 0.6 s of a bump. Sprint plus wall
        // adds 0.15 per tick, reaching 1 from 0 in about 0.7 s.
        hc.Tilt = Mathf.Clamp01(hc.Tilt + ((rate > 0 ? rate : (bump ? 0 : -0.35f))) * 0.1f);
        hc.LastRules = string.Join(",", rules);
        // Adds 0.1 s to each rule that pushed the tilt this tick.
        foreach (var r in rules) hc.RuleTime[r] = (hc.RuleTime.TryGetValue(r, out var t) ? t : 0) + 0.1f;

        hc.Ticks++;
        hc.GapSum += gap;
        hc.GapMin = Mathf.Min(hc.GapMin, gap);
        hc.GapMax = Mathf.Max(hc.GapMax, gap);
        hc.TiltMax = Mathf.Max(hc.TiltMax, hc.Tilt);
        if (Plugin.VerboseLog.Value && Time.realtimeSinceStartup >= hc.NextLog)
        {
            hc.NextLog = Time.realtimeSinceStartup + 1f;
            Plugin.Log.LogInfo($"HeavyScrap host: tilt {hc.Tilt:F2} gap {gap:F2} slack {slack:F2}"
                + $" speed {spa:F1}/{spb:F1} rtt {lat * 1000:F0} ms [{string.Join(",", rules)}]");
        }

        // A tilt of 1 drops the cargo before it is shown or sent.
        if (hc.Tilt >= 1) { HostDrop(hc, DropReason.Tilt); return; }

        ShownTilt[c] = hc.Tilt;  // the host is a player: show it locally too
        // Sent to each carrier by player index; the host's own display uses ShownTilt.
        Net.SendTilt(c.NetworkObjectId, hc.Tilt, hc.B.Idx);
        Net.SendTilt(c.NetworkObjectId, hc.Tilt, hc.F.Idx);
    }

    /// <summary>The host side of dragging alone: no gap, no tilt, just noise.</summary>
    private static void HostDragTick(HostCarry hc, PlayerControllerB p)
    {
        // Uses the dragger's packet velocity when they are remote and have sent any; otherwise the
        // host's own tracking.
        var v = p != Me && hc.B.RecvAt > 0 ? hc.B.Vel : KinOf(p).Vel;
        var moving = new Vector2(v.x, v.z).magnitude > 0.3f;
        var now = Time.realtimeSinceStartup;
        // One 15 m scrape noise every two seconds while moving.
        if (moving && now >= hc.NextScrape)
        {
            hc.NextScrape = now + 2f;
            DragNoises++;
            RoundManager.Instance?.PlayAudibleNoise(hc.Cargo.transform.position, 15, 0.6f);
        }
    }

    internal static void Tick()
    {
        if (!Net.Online)
        {
            // Offline, all local and host state is cleared once.
            if (LocalCargo != null || Active.Count > 0) ResetAll();
            return;
        }

        var now = Time.realtimeSinceStartup;
        var me = Me;

        // Velocity estimates for every carrier and ourselves, every frame.
        foreach (var c in HeavyCargo.All)
            if (c != null && c.Carried) { TrackKin(c.Back); TrackKin(c.Front); }
        if (me != null) TrackKin(me);
        ScrapeSounds();

        if (Net.IsHost)
        {
            // Claims nobody answered in time: a reach after a slam starts a lone drag, any other slams.
            foreach (var kv in Claims.ToList())
            {
                if (now - kv.Value.At <= 0.75f) continue;
                Claims.Remove(kv.Key);
                if (kv.Value.Solo)
                {
                    // Checks again that the cargo is still free and the player is still alive,
                    // controlled and in no other carriage.
                    if (Find(kv.Key) is { } c && !c.Carried
                        && HeavyCargo.Player(kv.Value.Player) is { } dragger && dragger.isPlayerControlled && !dragger.isPlayerDead
                        && !Active.Values.Any(h => h.B.Idx == kv.Value.Player || h.F.Idx == kv.Value.Player))
                        StartCarry(c, kv.Value.Player, kv.Value.Player);
                }
                else
                {
                    SlammedAt[(kv.Key, kv.Value.Player)] = now;
                    Net.BroadcastSlam(kv.Key, kv.Value.Player);
                    ApplySlam(kv.Key, kv.Value.Player);
                }
            }

            // ToList again, because HostTick can drop a carriage and remove it from Active.
            foreach (var hc in Active.Values.ToList())
            {
                if (now < hc.NextTick) continue;
                hc.NextTick = now + 0.1f;
                HostTick(hc);
            }
        }
        else if (now >= _nextPing)
        {
            _nextPing = now + 0.5f;
            Net.SendPing(now);
        }

        if (LocalCargo == null || me == null) return;

        // --- local side ----------------------------------------------------------
        if (LocalCargo == null || !LocalCargo.Carried)
        {
            LocalRelease();
            return;
        }
        if (me.isPlayerDead)
        {
            LocalRelease();
            return;
        }

        // Only clients send state; the host reads its own player directly.
        if (!Net.IsHost && now >= _nextState)
        {
            _nextState = now + 0.05f;
            byte f = (byte)((me.isSprinting ? 1 : 0) | (me.thisController.isGrounded ? 2 : 0) | (me.isCrouching ? 4 : 0));
            Net.SendState(LocalCargo.NetworkObjectId, me.transform.position, KinOf(me).Vel, f, Rtt);
        }

        // The pose and the tether apply only to a pair carry.
        if (!LocalSolo) KeepPose(me);
        if (LocalSolo) return;
        Tether(me);
    }

    /// <summary>Scrape loop while someone drags alone, held a third of a second past the last
    /// movement so the walk and the scrape stop together; and a creak when our pair's tilt is high.</summary>
    private static void ScrapeSounds()
    {
        // Walks backwards, so RemoveAt on destroyed entries skips nothing.
        for (var i = HeavyCargo.All.Count - 1; i >= 0; i--)
        {
            var c = HeavyCargo.All[i];
            if (c == null) { HeavyCargo.All.RemoveAt(i); continue; }
            var moving = false;
            if (c.Solo && c.Back != null)
            {
                var k = KinOf(c.Back);
                moving = new Vector2(k.Vel.x, k.Vel.z).magnitude >= 0.3f;
            }
            // Holds the loop 0.35 s past the last movement faster than 0.3 m/s.
            if (moving) NextScrapeSound[c] = Time.time + 0.35f;
            var loop = c.Solo && NextScrapeSound.TryGetValue(c, out var until) && Time.time < until;
            var src = c.LoopSource;
            if (src == null) continue;
            // The clip is fetched each time the loop starts; with no clip, nothing plays.
            if (loop && !src.isPlaying) { src.clip = Assets.Sound("scrape"); if (src.clip != null) { src.volume = 0.8f; src.Play(); } }
            else if (!loop && src.isPlaying) src.Stop();
        }

        // Partner: creak as the pair nears the edge.
        var mine = LocalCargo;
        // Starts creaking at a tilt of 0.7, where the HUD marker sits.
        if (mine != null && !mine.Solo && TiltFor(mine) >= 0.7f && Time.time >= _nextCreak)
        {
            _nextCreak = Time.time + UnityEngine.Random.Range(1.1f, 1.8f);
            Sfx.Play(mine, "creak", 0.9f);
        }
    }

    /// <summary>Pulls us gently towards the partner's estimated position once the pair is more than
    /// 2.8 m apart, at most 0.9 m/s.</summary>
    private static void Tether(PlayerControllerB me)
    {
        var p = Partner();
        // No pull during special interactions or while the character controller is disabled.
        if (p == null || me.inSpecialInteractAnimation || !me.thisController.enabled) return;

        Vector3 where;
        if (Net.IsHost && Active.TryGetValue(LocalCargo.NetworkObjectId, out var hc))
        {
            // The host uses the same extrapolation as its tilt rules, for the partner's side.
            Estimate(hc.B.Idx == (int)p.playerClientId ? hc.B : hc.F, out where, out _, out _, out _);
        }
        else
        {
            var k = KinOf(p);
            where = p.transform.position + new Vector3(k.Vel.x, 0, k.Vel.z) * Mathf.Min(0.35f, Rtt * 0.5f + 0.1f);
        }

        var toIt = where - me.transform.position;
        toIt.y = 0;
        var dist = toIt.magnitude;
        if (dist <= 2.8f || dist < 0.01f) return;
        // Example: at 3.1 m the pull is 1.5·0.3 = 0.45 m/s; from 3.4 m on, the 0.9 cap applies.
        // The pull is horizontal only, through CharacterController.Move.
        var sp = Mathf.Min(0.9f, 1.5f * (dist - 2.8f));
        me.thisController.Move(toIt / dist * sp * Time.deltaTime);
    }

    internal static HeavyCargo Find(ulong id)
    {
        var nm = Net.NM;
        // Null when the id is not spawned or has no HeavyCargo.
        return nm?.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) && no != null
            ? no.GetComponent<HeavyCargo>()
            : null;
    }

    // =====================================================================================
    //  HUD
    // =====================================================================================

    private static readonly Color Orange = new(1f, 0.55f, 0.2f);
    private static readonly Color Plate = new(0.04f, 0.03f, 0.02f, 0.62f);

    private static void Rect(Rect r, Color c)
    {
        // Tints the white pixel texture, then restores GUI.color for later drawing.
        var old = GUI.color; GUI.color = c;
        GUI.DrawTexture(r, _px);
        GUI.color = old;
    }

    private static Vector2 _hotbarScreen;
    private static float _nextHotbar;
    private static Rect _hotbar;
    private static bool _loggedHotbar;

    /// <summary>The hotbar in draw space (origin top-left, y down), measured from the slot frames
    /// at most once a second or when the screen size changes.</summary>
    private static void Hotbar(out float cx, out float top, out float width)
    {
        var sw = Screen.width;
        var sh = Screen.height;
        // Measures again once a second, while there is no result, or when the resolution changes.
        if (Time.realtimeSinceStartup >= _nextHotbar || _hotbar.width <= 0 || _hotbarScreen != new Vector2(sw, sh))
        {
            _nextHotbar = Time.realtimeSinceStartup + 1f;
            _hotbarScreen = new Vector2(sw, sh);
            var boxes = new List<SlotBox>();
            try
            {
                var frames = HUDManager.Instance?.itemSlotIconFrames;
                if (frames != null)
                    foreach (var f in frames)
                        if (f != null && f.gameObject.activeInHierarchy)
                        {
                            var canvas = f.canvas != null ? f.canvas.rootCanvas : null;
                            // Overlay canvases use a null camera, which WorldToScreenPoint treats
                            // as plain screen space.
                            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                            var corners = new Vector3[4];
                            f.rectTransform.GetWorldCorners(corners);
                            float rw = 1, rh = 1;
                            // A camera that renders to a texture is scaled from texture pixels to
                            // screen pixels; a texture half the screen width gives rw = 2.
                            if (cam != null && cam.targetTexture != null) { rw = sw / (float)cam.targetTexture.width; rh = sh / (float)cam.targetTexture.height; }
                            float l = float.MaxValue, r = float.MinValue, t = float.MaxValue, b = float.MinValue;
                            foreach (var wc in corners)
                            {
                                var p = RectTransformUtility.WorldToScreenPoint(cam, wc);
                                l = Mathf.Min(l, p.x * rw); r = Mathf.Max(r, p.x * rw);
                                t = Mathf.Min(t, p.y * rh); b = Mathf.Max(b, p.y * rh);
                            }
                            boxes.Add(new SlotBox(l, sh - b, r, sh - t));     // screen space is y up, draw space y down
                        }
            }
            catch (System.Exception e)
            {
                // Logged only during the first measurement, since _loggedHotbar is set right after
                // it.
                if (!_loggedHotbar) Plugin.Log.LogWarning("HeavyScrap: hotbar frames failed: " + e.Message);
            }

            HudLayout.Hotbar(sw, sh, boxes, out var cx_, out var top_, out var w_);
            // The stored rect runs from the hotbar's top to the bottom of the screen.
            var rect = new Rect(cx_ - w_ / 2, top_, w_, sh - top_);
            if (!_loggedHotbar || rect != _hotbar)
                Plugin.Log.LogInfo($"HeavyScrap: hotbar centre {cx_:0}, top {top_:0}, width {w_:0} on {sw}x{sh}"
                    + $" from {boxes.Count} slot frames");
            _loggedHotbar = true;
            _hotbar = rect;
        }

        cx = _hotbar.center.x; top = _hotbar.y; width = _hotbar.width;
    }

    /// <summary>Small label centred at cx with its bottom edge at yBottom; returns its top edge.</summary>
    private static float Label(float cx, float yBottom, string text, GUIStyle st)
    {
        // Scales from 1080 lines upward only; smaller screens keep 1.
        var s = Mathf.Max(1f, Screen.height / 1080f);
        var content = new GUIContent(text);
        var size = st.fontSize;
        // At most 90 % of the screen width, less the padding
        st.fontSize = HudLayout.FitFont(size, Screen.width * 0.9f - 8 * 2 * s, n =>
        {
            st.fontSize = n;
            return st.CalcSize(content).x;
        });
        var txt = st.CalcSize(content);
        var w = txt.x + 16 * s;
        var h = txt.y + 2 * s;
        var r = new Rect(cx - w / 2, yBottom - h, w, h);
        Rect(r, Plate);
        _shadow.fontSize = st.fontSize;
        _shadow.fontStyle = st.fontStyle;
        // The shadow is drawn 1 px down and right, under the text.
        GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), content, _shadow);
        GUI.Label(r, content, st);
        st.fontSize = size;
        return r.y;
    }

    internal static void DrawHud()
    {
        if (_title == null)
        {
            // The styles are built on the first call, inside GUI drawing, where GUI.skin is
            // available.
            _px = Texture2D.whiteTexture;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
            _title.normal.textColor = Orange;
            _small = new GUIStyle(_title) { fontSize = 14, fontStyle = FontStyle.Normal };
            _small.normal.textColor = Orange;
            _shadow = new GUIStyle(_title);
            _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.75f);
            _tipStyle = new GUIStyle(_title) { fontSize = 16, fontStyle = FontStyle.Normal };
            _tipStyle.normal.textColor = Orange;
        }

        var sh = Screen.height;
        var s = Mathf.Max(1f, sh / 1080f);
        // Sizes are recomputed every frame from the base sizes, so a change in resolution applies
        // at once.
        _title.fontSize = Mathf.RoundToInt(17 * s);
        _small.fontSize = Mathf.RoundToInt(14 * s);
        _tipStyle.fontSize = Mathf.RoundToInt(16 * s);
        var tipNow = _tip != null && Time.realtimeSinceStartup < _tipUntil;

        var c = LocalCargo;
        // Nothing is drawn without a cargo or a live tip.
        if (c == null && !tipNow) return;

        Hotbar(out var cx, out var top, out var w);
        LastHotbar = new Rect(cx - w / 2, top, w, sh - top);
        // Elements stack upward from 6 px above the hotbar, each taking the previous element's top
        // edge.
        var y = top - 6 * s;

        if (c != null)
        {
            var solo = c.Solo;
            y = Label(cx, y, solo ? "[G] let go" : "both crouch 1 s: set down      [G] let go", _small) - 6 * s;
            // Bar: dark fill with a thin orange top line over the hotbar's full width,
            // the drop threshold marked at 70 %.
            var h = 8 * s;
            var bar = new Rect(cx - w / 2, y - h, w, h);
            LastBar = bar;
            // A solo drag shows an empty bar.
            var t = solo ? 0f : TiltFor(c);
            Rect(bar, new Color(0f, 0f, 0f, 0.45f));
            Rect(new Rect(bar.x, bar.y, bar.width, 1f), new Color(1f, 0.55f, 0.2f, 0.55f));
            // Orange below 0.4, deeper orange up to 0.7, then red with alpha pulsing between 0.65
            // and 1 about every 0.39 s.
            var fill = t < 0.4f ? Orange : t < 0.7f ? new Color(1f, 0.42f, 0.12f) : new Color(1f, 0.2f, 0.12f);
            if (t >= 0.7f) fill.a = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(Time.time * 8f));
            if (t > 0f) Rect(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(t), bar.height), fill);
            if (!solo)      // dragging alone has no threshold
            {
                // A 2 px marker at 70 % of the bar width, reaching 2 px above and below the bar.
                var snap = new Rect(bar.x + bar.width * 0.7f - 1, bar.y - 2, 2, bar.height + 4);
                Rect(snap, new Color(1f, 0.25f, 0.15f, 0.85f));
            }
            y = bar.y - 6 * s;
            y = Label(cx, y, solo ? "Dragging it alone" : "Carrying with " + (Partner()?.playerUsername ?? "?"), _title) - 6 * s;
        }

        // The tip sits on top, above the carry labels when they are shown.
        if (tipNow) Label(cx, y, _tip, _tipStyle);
    }
}
