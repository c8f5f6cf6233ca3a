using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using GameNetcodeStuff;
using ModMenu;

namespace HeavyScrap
{
    // Tick loop + HUD.
    internal class Runner : MonoBehaviour
    {
        void Update() { try { Carry.Tick(); } catch (Exception e) { Plugin.Log.LogError("HeavyScrap tick: " + e); } }
        void OnGUI()  => Carry.DrawHud();
    }

    // spawn test cargo onto the host
    internal static class DebugSpawn
    {
        internal static HeavyCargo SpawnInFront(string key = "Safe")
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            var def = Registry.Def(key);
            if (me == null || !Net.IsHost || def?.Prefab == null) return null;
            int v = Mathf.RoundToInt(UnityEngine.Random.Range(def.MinValue, def.MaxValue + 1) * 0.4f);
            return Spawn(me.transform.position + Flat(me.transform.forward) * 2.5f, Quaternion.LookRotation(Flat(me.transform.right)), v, def);
        }
        internal static HeavyCargo Spawn(Vector3 near, Quaternion rot, int value, CargoDef def = null)
        {
            def = def ?? Registry.Defs[0];
            if (def.Prefab == null) return null;
            var pos = near + Vector3.up * 0.5f;
            if (Physics.Raycast(near + Vector3.up * 1.5f, Vector3.down, out var hit, 6f, 268437760, QueryTriggerInteraction.Ignore))
                pos = hit.point + Vector3.up * 0.3f;
            var obj = UnityEngine.Object.Instantiate(def.Prefab, pos, rot);
            var no = obj.GetComponent<NetworkObject>();
            no.Spawn();
            var cargo = obj.GetComponent<HeavyCargo>();
            cargo.SetScrapValue(value);
            RoundManager.Instance?.SyncScrapValuesClientRpc(new NetworkObjectReference[] { no }, new[] { value });
            Carry.Tip($"Spawned a test {def.Name.ToLowerInvariant()} (${value}).", 2.5f);
            Plugin.Log.LogInfo($"HeavyScrap: debug spawn {cargo.itemProperties.itemName} ${value} at {pos}");
            return cargo;
        }
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude < 0.001f ? Vector3.forward : v.normalized; }
    }

    public class HeavyCargo : PhysicsProp
    {
        public string Kind = "Safe";
        public float Pounds = 160f;
        public float HalfLength = 0.40f;
        public float HandleHeight = 0.56f;
        public float Height = 0.9f;

        internal const float CarryHeight = 0.62f;

        UnityEngine.AudioSource _loop;            // our 2nd source (index 0 is vanilla's)
        internal float LiftedAt;                     // sway phase starts here
        internal bool CrashPending;
        internal UnityEngine.Vector3 SmoothedMid;
        internal int BackIdx = -1, FrontIdx = -1, LastBack = -1;
        bool _hasSmoothed;
        internal UnityEngine.AudioSource LoopSource
        {
            get
            {
                if (_loop == null)
                {
                    var sources = GetComponents<UnityEngine.AudioSource>();
                    _loop = sources.Length > 1 ? sources[1] : null;
                }
                return _loop;
            }
        }
        // anyone carries it (yours or not)
        internal bool Carried => BackIdx >= 0 && FrontIdx >= 0;
        // lifted by one player alone: both ends are the same player
        internal bool Solo => Carried && BackIdx == FrontIdx;
        internal PlayerControllerB Back => Carried ? Player(BackIdx) : null;
        internal PlayerControllerB Front => Carried ? Player(FrontIdx) : null;
        internal static PlayerControllerB Player(int i)
        {
            var arr = StartOfRound.Instance?.allPlayerScripts;
            return arr == null || i < 0 || i >= arr.Length ? null : arr[i];
        }

        public override void InteractItem()
        {
            base.InteractItem();
            Carry.LocalTryLift(this);
        }
        public override void Update()
        {
            if (Carried) return; // our own follow logic places us
            base.Update();
        }
        public override void LateUpdate()
        {
            if (!Carried) { _hasSmoothed = false; base.LateUpdate(); return; }
            var back = Back; var front = Front;
            if (back == null || front == null) return;
            if (Solo) { PlaceDragged(back); return; }
            var a = back.transform.position;
            var b = front.transform.position;
            var axis = b - a; axis.y = 0f;
            if (axis.sqrMagnitude < 0.01f) axis = back.transform.forward;
            var target = (a + b) * 0.5f + Vector3.up * CarryHeight;
            SmoothedMid = _hasSmoothed
                ? Vector3.Lerp(SmoothedMid, target, 1f - Mathf.Exp(-18f * Time.deltaTime))
                : target;
            _hasSmoothed = true;
            // small bob, keyed off LiftedAt so it starts at zero when the lift lands
            float sway = Mathf.Sin((Time.time - LiftedAt) * 6.5f) * 0.020f;
            float incline = Carry.TiltFor(this);
            transform.position = SmoothedMid + Vector3.up * (sway - HangDepth());
            transform.rotation = Quaternion.LookRotation(axis.normalized, Vector3.up)
                               * Quaternion.Euler(0f, 0f, incline * 12f * Mathf.Sin(Time.time * 9f));
            if (radarIcon != null) radarIcon.position = transform.position;
        }
        // dragged: behind the carrier, on the floor, facing where they're headed
        void PlaceDragged(PlayerControllerB p)
        {
            var fwd = p.transform.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            var pos = p.transform.position - fwd * (0.55f + HalfLength + 0.15f);
            if (Physics.Raycast(pos + Vector3.up * 1.2f, Vector3.down, out var hit, 3f,
                    268437760, QueryTriggerInteraction.Ignore))
                pos.y = hit.point.y;
            transform.position = Vector3.Lerp(transform.position, pos + Vector3.up * 0.02f,
                1f - Mathf.Exp(-14f * Time.deltaTime));
            transform.rotation = Quaternion.LookRotation(fwd, Vector3.up)
                               * Quaternion.Euler(-6f, 0f, 0f);
            if (radarIcon != null) radarIcon.position = transform.position;
        }
        // how far below the carry midpoint the cargo hangs, capped at 0.5
        float HangDepth() => Mathf.Min(HandleHeight, 0.5f);
        internal Vector3 HandlePoint(int side) => transform.position +
            transform.rotation * new Vector3(0f, HandleHeight, side == 0 ? -HalfLength : HalfLength);
        // where a carrier puts their feet: along the cargo's axis, at either end
        internal Vector3 StandPoint(int side, float gap = 2.2f)
        {
            var fwd = transform.forward; fwd.y = 0f; fwd.Normalize();
            return transform.position + fwd * (side == 0 ? -gap / 2f : gap / 2f);
        }
        // vanilla fall: drops onto floorPoint, facing yaw
        internal void FallTo(Vector3 floorPoint, float yaw)
        {
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            startFallingPosition = transform.parent != null ? transform.parent.InverseTransformPoint(transform.position) : transform.position;
            var p = floorPoint + Vector3.up * itemProperties.verticalOffset;
            targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(p) : p;
            floorYRot = -1;
            fallTime = 0f;
            hasHitGround = false;
            reachedFloorTarget = false;
        }
        public override void OnHitGround()
        {
            base.OnHitGround();
            Carry.OnCargoHitGround(this);
        }
        public override void OnNetworkDespawn()
        {
            Carry.OnCargoGone(this);
            base.OnNetworkDespawn();
        }
        public override void OnDestroy()
        {
            Carry.OnCargoGone(this);
            base.OnDestroy();
        }
    }
}
