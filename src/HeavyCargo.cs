/*
 * Places a heavy prop each frame from the player slots of its two carriers. With two different
 * carriers it hangs level on the line between them, at a smoothed midpoint with a small bob and a
 * sway taken from Carry.TiltFor. With one slot in both ends it trails on the floor behind that
 * player. With no carrier it runs the base prop's own update and landing. Instances keep
 * themselves in a static list while enabled, send interaction and landing to Carry, and report
 * despawn and destroy to Carry so it can clear the carry.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace HeavyScrap;

/// <summary>
/// A heavy prop two players carry between them, or one player drags alone.
/// </summary>
public class HeavyCargo : PhysicsProp
{
    public string Kind = "Safe";
    public float Pounds = 160f;
    public float HalfLength = 0.4f;
    public float HandleHeight = 0.56f;
    public float Height = 0.9f;

    internal const float CarryHeight = 0.62f;

    internal static readonly List<HeavyCargo> All = new List<HeavyCargo>();
    internal int BackIdx = -1;              // who carries this; -1 when nobody does
    internal int FrontIdx = -1;
    internal int LastBack = -1;
    internal bool CrashPending;
    private AudioSource _loop;
    public override void LateUpdate()   // LateUpdate, so nothing of the game's own carry pose can place it last
    {
        if (!Carried)
        {
            // Cleared so the next lift starts the midpoint at the carriers instead of sliding in
            // from a stale spot.
            _hasSmoothed = false;
            base.LateUpdate();      // nobody carries it: a plain PhysicsProp
            return;
        }
        PlayerControllerB back = Back, front = Front;
        // A slot outside the player array, or no round yet, leaves the transform where it was this
        // frame.
        if (back == null || front == null) { return; }
        if (Solo)
        {
            PlaceDragged(back);
            return;
        }

        Vector3 b = back.transform.position, f = front.transform.position;
        Vector3 along = f - b;
        along.y = 0f;
        // Carriers under 0.1 m apart give no usable direction, and LookRotation of a zero vector
        // fails, so the back carrier's facing is used instead.
        if (along.sqrMagnitude < 0.01f) { along = back.transform.forward; }
        Vector3 mid = (b + f) * 0.5f + Vector3.up * HeavyCargo.CarryHeight;
        // Smoothing that does not depend on frame rate: at 60 fps the factor is 1 - e^-0.3, about
        // 0.26 of the gap each frame.
        SmoothedMid = _hasSmoothed ? Vector3.Lerp(SmoothedMid, mid, 1f - Mathf.Exp(-18f * Time.deltaTime)) : mid;
        _hasSmoothed = true;

        // The bob is ±2 cm with a period of about 0.97 s (2π/6.5), counted from LiftedAt.
        float bob = Mathf.Sin((Time.time - LiftedAt) * 6.5f) * 0.02f;
        float tilt = Carry.TiltFor(this);

        // the LINE between the palms, held level -- NOT the player's facing
        transform.position = SmoothedMid + Vector3.up * (bob - HangDepth());
        // The roll swings by tilt × 12 degrees, so a tilt of 1 rocks the item ±12° at 9 rad/s.
        transform.rotation = Quaternion.LookRotation(along.normalized, Vector3.up)
                           * Quaternion.Euler(0f, 0f, tilt * 12f * Mathf.Sin(Time.time * 9f));

        if (radarIcon != null) { radarIcon.position = transform.position; }
    }

    /// <summary>
    ///   dragged alone: it trails behind her along her facing, on the floor, or at her own
    ///   height where no floor is found
    /// </summary>
    private void PlaceDragged(PlayerControllerB p)
    {
        Vector3 facing = p.transform.forward;
        facing.y = 0f;
        if (facing.sqrMagnitude < 0.01f) { facing = Vector3.forward; }
        facing.Normalize();

        // The item sits 0.55 + HalfLength + 0.15 behind the player, which is 1.1 m with the
        // default HalfLength of 0.4.
        Vector3 mid = p.transform.position - facing * (0.55f + HalfLength + 0.15f);
        // The ray starts 1.2 m up and reaches 3 m, so it finds floor up to 1.8 m below the player;
        // with no hit, y stays at the player's height.
        if (Physics.Raycast(mid + Vector3.up * 1.2f, Vector3.down, out var hit, 3f, 268437760, QueryTriggerInteraction.Ignore))
            mid.y = hit.point.y;

        // At 60 fps the factor is 1 - e^(-14/60), about 0.21 of the gap each frame.
        transform.position = Vector3.Lerp(transform.position, mid + Vector3.up * 0.02f, 1f - Mathf.Exp(-14f * Time.deltaTime));
        // A -6° pitch about local x raises the leading end slightly.
        transform.rotation = Quaternion.LookRotation(facing, Vector3.up) * Quaternion.Euler(-6f, 0f, 0f);
        if (radarIcon != null) { radarIcon.position = transform.position; }
    }

    private bool _hasSmoothed;
    internal float LiftedAt;
    internal Vector3 SmoothedMid;

    // the object's second audio source, if it has one
    internal AudioSource LoopSource
    {
        get
        {
            // With a single source _loop stays null, so GetComponents runs again on every read.
            if (_loop == null)
            {
                AudioSource[] all = GetComponents<AudioSource>();
                _loop = all.Length > 1 ? all[1] : null;
            }
            return _loop;
        }
    }

    internal bool Carried => BackIdx >= 0 && FrontIdx >= 0;
    internal bool Solo => Carried && BackIdx == FrontIdx;           // one player drags it alone
    internal PlayerControllerB Back => Carried ? Player(BackIdx) : null;
    internal PlayerControllerB Front => Carried ? Player(FrontIdx) : null;

    internal static PlayerControllerB Player(int i)
    {
        PlayerControllerB[] all = StartOfRound.Instance?.allPlayerScripts;
        // Returns null for a negative slot, a slot past the end, or a missing round instance.
        return (all != null && i >= 0 && i < all.Length) ? all[i] : null;
    }

    /// <summary>What the generic machinery gets: trying to take it lifts it.</summary>
    public override void InteractItem()
    {
        base.InteractItem();
        // Runs after the base interaction, so a take attempt always ends in a lift request.
        Carry.LocalTryLift(this);
    }

    public override void Update()
    {
        // The base update is skipped while carried, and LateUpdate places the item instead.
        if (Carried) { return; }
        base.Update();
    }

    /// <summary>
    /// The handle height is capped at 0.5: the default of 0.56 lowers the item 0.5 below the
    /// smoothed midpoint.
    /// </summary>
    private float HangDepth() => Mathf.Min(HandleHeight, 0.5f);    // a small standoff in the hand

    /// <summary>each end's handle, in world space</summary>
    internal Vector3 HandlePoint(int side) => transform.position + transform.rotation * new Vector3(0f, HandleHeight, side == 0 ? -HalfLength : HalfLength);

    /// <summary>
    /// Side 0 lies gap/2 behind along the flattened forward and any other side lies gap/2 ahead, so
    /// the default is 1.1 m each way; a straight-up forward normalizes to zero and returns the
    /// item's own position.
    /// </summary>
    internal Vector3 StandPoint(int side, float gap = 2.2f)
    {
        Vector3 fwd = transform.forward; fwd.y = 0;
        fwd.Normalize();
        return transform.position + fwd * (side == 0 ? -gap / 2f : gap / 2f);
    }

    /// <summary>Let it go: it falls from where it is down to the floor point, turned to the given yaw</summary>
    internal void FallTo(Vector3 floorPoint, float yaw)
    {
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        // Both fall positions are kept in the parent's local space when the item has a parent, and
        // in world space otherwise.
        startFallingPosition = transform.parent != null ? transform.parent.InverseTransformPoint(transform.position) : transform.position;
        Vector3 aim = floorPoint + Vector3.up * itemProperties.verticalOffset;
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(aim) : aim;
        floorYRot = -1;
        // Resetting the timer and both landing flags starts the fall again from the current
        // position.
        fallTime = 0f;
        hasHitGround = false;
        reachedFloorTarget = false;
    }

    public override void OnHitGround()
    {
        base.OnHitGround();
        // Carry hears of the landing only after the base prop has handled it.
        Carry.OnCargoHitGround(this);
    }

    /// <summary>
    /// Guarded so that enabling the item again adds no duplicate.
    /// </summary>
    private void OnEnable() { if (!All.Contains(this)) { All.Add(this); } }

    private void OnDisable() => All.Remove(this);

    public override void OnNetworkDespawn()
    {
        // Carry is told before the base despawn runs.
        Carry.OnCargoGone(this);
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        // Destroy removes and reports again, so an item destroyed without a despawn is still
        // cleared, and Carry.OnCargoGone may run twice for one item.
        All.Remove(this);
        Carry.OnCargoGone(this);
        base.OnDestroy();
    }
}
