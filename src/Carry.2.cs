using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace HeavyScrap
{
    internal static class Carry
    {
        internal static HeavyCargo LocalCargo; // what I'm carrying
        internal static int LocalSide;               // which of its hand sockets I'm at
        internal static float Rtt = 0f;                  // smoothed ping to the host, seconds
        static float _addedWeight;
        static float _nextState, _nextPing;

        static string _tip;
        static float _tipUntil;
        static bool _posed;           // my own client's arm pose is on
        internal static bool BypassDoor;     // our own door teleport is running
        static DepositItemsDesk _desk;
        internal static int DragNoises;
        static Vector3? _floorOverride;
        static float _nextCreak;
        const float TickPeriod = 0.1f;
        internal static bool LocalSolo => LocalCargo && LocalCargo.Solo;
        internal static bool LocalCarrying => LocalCargo != null;
        static PlayerControllerB Me => GameNetworkManager.Instance?.localPlayerController;

        static readonly Dictionary<HeavyCargo, float> ShownTilt = new Dictionary<HeavyCargo, float>();
        internal static float TiltFor(HeavyCargo c) => c && ShownTilt.TryGetValue(c, out var t) ? t : 0f;

        // ---------------- client: kinematics ----------------
        // Every client, host included, measures how fast each carrier is really moving.
        internal class Kin { public Vector3 Pos, Vel; public float At; }
        static readonly Dictionary<int, Kin> Kins = new Dictionary<int, Kin>();

        internal static Kin KinOf(PlayerControllerB p)
        {
            var i = (int)p.playerClientId;
            if (!Kins.TryGetValue(i, out var k)) Kins[i] = k = new Kin { Pos = p.transform.position, At = Time.time };
            return k;
        }

        static void TrackKin(PlayerControllerB p)
        {
            if (!p) return;
            var k = KinOf(p);
            var dt = Time.time - k.At;
            if (dt <= 0) return;
            var v = (p.transform.position - k.Pos) / dt;
            // A teleport or a long stall is not movement.
            if (dt > 0.5f || v.sqrMagnitude > 20f * 20f) v = Vector3.zero;
            // Smoothed over about 0.15 s.
            k.Vel = Vector3.Lerp(k.Vel, v, 1f - Mathf.Exp(-dt / 0.15f));
            k.Pos = p.transform.position;
            k.At = Time.time;
        }

        // ---------------- client ----------------

        internal static void Tip(string s, float secs = 2.5f)
        {
            _tip = s; _tipUntil = Time.realtimeSinceStartup + secs;
            Plugin.Log.LogInfo("HeavyScrap tip: " + s);
        }

        internal static void LocalTryLift(HeavyCargo c)
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (!me || !c || LocalCarrying) return;
            if (c.Carried && !(c.Solo && c.Back != me)) return;
            if (me.currentlyHeldObjectServer && me.isHoldingObject) { Tip("Hands full. Pocket what you're holding first."); return; }

            var side = Vector3.Distance(me.transform.position, c.StandPoint(0, 2.2f)) <= Vector3.Distance(me.transform.position, c.StandPoint(1, 2.2f)) ? 0 : 1;
            Tip("Lifting... it needs someone on the other handle [E]", 1.5f);
            Net.SendLiftReq(c.NetworkObjectId, (byte)side);
        }

        internal static void ApplyLift(ulong id, int back, int front, int value)
        {
            var c = Find(id);
            if (!c) return;
            c.BackIdx = back; c.FrontIdx = front; c.LiftedAt = Time.time;
            c.SetScrapValue(value);
            LeaveShip(c, HeavyCargo.Player(back));
            ShownTilt[c] = 0;
            Sfx.Play(c, "grunt", 0.9f);

            var me = GameNetworkManager.Instance?.localPlayerController;
            if (!me) return;
            var mine = (int)me.playerClientId;
            if (LocalCargo == c) LocalRelease();
            if (mine != back && mine != front) return;

            LocalCargo = c;
            LocalSide = mine == front && back != front ? 1 : 0;
            var was = me.carryWeight;
            if (back == front)
            {
                var c2 = Mathf.Max(was + (c.itemProperties.weight - 1f) / 2f, was / Mathf.Max(0.1f, Plugin.SoloSpeed.Value));
                me.carryWeight = Mathf.Clamp(c2, 1f, 10f);
                Tip("Dragging it alone: slow and loud. [G] let go", 3f);
            }
            else me.carryWeight = Mathf.Clamp(me.carryWeight + (c.itemProperties.weight - 1f) / 2f, 1f, 10f);
            _addedWeight = me.carryWeight - was;
            SetPose(me, on: back != front);
            Plugin.Log.LogInfo("HeavyScrap: lifted " + c.itemProperties.itemName + " as " + (LocalSide == 1 ? "front" : "back") + " with " + Partner()?.playerUsername +
                $"; carryWeight {was:F2} -> {me.carryWeight:F2}");
        }

        internal static void ApplySlam(ulong id, int player)
        {
            var c = Find(id);
            if (!c) return;
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (me && (int)me.playerClientId == player)
                Tip(Plugin.SoloDrag.Value
                    ? "Too heavy to lift alone. [E] again to drag it (slow and loud)."
                    : "Too heavy. It needs a second person on the other handle.", 4f);
            Sfx.Play(c, "grunt", 0.6f);
            Sfx.Play(c, "thunk", 0.8f);
        }

        internal static void ApplyTilt(ulong id, float t) { var c = Find(id); if (c) ShownTilt[c] = t; }

        internal static void ApplyDrop(ulong id, Vector3 floor, float yaw, int value, DropReason reason)
        {
            var c = Find(id);
            if (!c) return;
            var was = LocalCargo == c;
            // Sold, set down and round-over are not slips; a solo drag is already on the ground.
            c.CrashPending = reason != DropReason.RoundOver && reason != DropReason.SetDown && reason != DropReason.Sold && !c.Solo;
            c.LastBack = c.BackIdx >= 0 ? c.BackIdx : c.LastBack;
            c.BackIdx = c.FrontIdx = -1;
            ShownTilt.Remove(c);
            c.SetScrapValue(value);

            var by = HeavyCargo.Player(c.LastBack);
            var desk = reason == DropReason.Sold ? UnityEngine.Object.FindObjectOfType<DepositItemsDesk>() : null;
            if (desk) c.transform.SetParent(desk.deskObjectsContainer.transform, true);
            else EnterShip(c, floor, by);
            c.FallTo(floor, yaw);

            if (was) { LocalRelease(); Tip(ReasonText(reason), 3.5f); }
            Plugin.Log.LogInfo($"HeavyScrap: {c.itemProperties.itemName} dropped ({reason}), now ${value}.");
        }

        internal static string ReasonText(DropReason r) => r switch
        {
            DropReason.Tilt        => "You lost your grip on it: walk steady together.",
            DropReason.PulledApart => "You pulled it out of your partner's hands.",
            DropReason.Jumped      => "You can't jump with it. It crashed to the floor.",
            DropReason.LetGo       => "Let go.",
            DropReason.CarrierDown => "Your partner went down. It crashed to the floor.",
            DropReason.CarrierLeft => "Your partner left. It crashed to the floor.",
            DropReason.RoundOver   => "The ship is leaving.",
            DropReason.SetDown     => "Set down.",
            DropReason.Sold        => "On the counter.",
            DropReason.Grabbed     => "Something grabbed one of you. It crashed to the floor.",
            _                      => "You split up. It crashed to the floor.",
        };

        static void EnterShip(HeavyCargo c, Vector3 floor, PlayerControllerB by)
        {
            var r = StartOfRound.Instance;
            if (!r) return;
            var indoor = r.shipInnerRoomBounds && r.shipInnerRoomBounds.bounds.Contains(floor + Vector3.up * .3f);
            var onship = indoor || (r.shipBounds && r.shipBounds.bounds.Contains(floor + Vector3.up * .3f));
            c.transform.SetParent(onship ? r.elevatorTransform : null, true);
            if (by) by.SetItemInElevator(indoor, onship, c);
            else { c.isInShipRoom = indoor; c.isInElevator = onship; }
            if (indoor) RoundManager.Instance?.CollectNewScrapForThisRound(c);
        }

        static void LeaveShip(HeavyCargo c, PlayerControllerB by)
        {
            if (c.transform.parent) c.transform.SetParent(null, true);
            if (c.isInShipRoom && by) by.SetItemInElevator(false, false, c);
            c.isInElevator = false;
        }

        internal static void LocalJumped() { if (LocalCargo) Net.SendJump(LocalCargo.NetworkObjectId); }
        internal static void LocalLetGo()  { if (LocalCargo) Net.SendLetGo(LocalCargo.NetworkObjectId); }

        internal static void LocalRelease()
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (me && _addedWeight > 0) me.carryWeight = Mathf.Clamp(me.carryWeight - _addedWeight, 1f, 10f);
            _addedWeight = 0;
            if (LocalCargo && me) SetPose(me, on: false);
            LocalCargo = null;
        }

        static void KeepPose(PlayerControllerB me)
        {
            var anim = me.playerBodyAnimator;
            if (!anim || !_posed) return;
            // Something else cleared the pose bools: put the pose back.
            if (!anim.GetBool("GrabValidated") || anim.GetBool("cancelHolding") || !anim.GetBool("Grab"))
            {
                _posed = false;
                SetPose(me, on: true);
            }
        }

        static void SetPose(PlayerControllerB me, bool on)
        {
            if (on == _posed && on) return;
            var anim = me.playerBodyAnimator;
            if (!anim) return;
            try
            {
                anim.SetBool("Grab", on);
                if (!string.IsNullOrEmpty(Registry.HoldAnim)) anim.SetBool(Registry.HoldAnim, on);

                if (on)
                {
                    anim.SetBool("GrabValidated", true);
                    anim.SetBool("cancelHolding", false);
                }
                else if (!me.isHoldingObject)
                {
                    anim.SetBool("cancelHolding", true);
                }

                _posed = on;
            }
            catch (Exception e) { Plugin.Log.LogWarning("HeavyScrap: carry pose failed: " + e.Message); }
        }

        // ---------------- client: tether + local motion ----------------

        internal static PlayerControllerB Partner()
        {
            var c = LocalCargo;
            if (!c || c.Solo) return null;
            return LocalSide == 1 ? c.Back : c.Front;
        }

        // ---------------- doors ----------------

        internal static bool LocalUseDoor(EntranceTeleport door)
        {
            if (!LocalCargo || BypassDoor) return true;
            var me = Me;
            var other = Partner();
            if (!me) return false;
            if (LocalSolo)
            {
                Net.SendDoor(LocalCargo.NetworkObjectId, door.NetworkObjectId);
                return false;
            }
            if (!other) return false;
            if (Vector3.Distance(me.transform.position, other.transform.position) > 3f)
            {
                Tip("Your partner needs to be with you.");
                return false;
            }
            Net.SendDoor(LocalCargo.NetworkObjectId, door.NetworkObjectId);
            return false;
        }

        internal static void HostDoor(int player, ulong id, ulong doorId)
        {
            if (!Active.TryGetValue(id, out var hc) || (hc.B.Idx != player && hc.F.Idx != player)) return;
            var door = FindDoor(doorId);
            var back = HeavyCargo.Player(hc.B.Idx);
            var front = HeavyCargo.Player(hc.F.Idx);
            if (!door || !back || !front)
            {
                Plugin.Log.LogInfo($"HeavyScrap host: door refused (door {(bool)door}, carriers {(bool)back}/{(bool)front})");
                return;
            }
            var at = HeavyCargo.Player(player).transform.position;
            var dist = Mathf.Min(Vector3.Distance(at, door.transform.position), door.entrancePoint ? Vector3.Distance(at, door.entrancePoint.position) : float.MaxValue);
            if (dist > 6f)
            {
                Plugin.Log.LogInfo($"HeavyScrap host: door refused, user {dist:F1} m from it");
                return;
            }
            var apart = Vector3.Distance(back.transform.position, front.transform.position);
            if (back != front && apart > 3.6f)
            {
                Plugin.Log.LogInfo($"HeavyScrap host: door refused, carriers {apart:F1} m apart");
                return;
            }
            hc.GraceUntil = Time.realtimeSinceStartup + 2.5f;
            hc.B.RecvAt = hc.F.RecvAt = -1f;
            Net.BroadcastDoorGo(id, doorId);
            ApplyDoorGo(id, doorId);
        }

        internal static void ApplyDoorGo(ulong id, ulong doorId)
        {
            var c = Find(id);
            var door = FindDoor(doorId);
            if (!c || !door) return;
            c.isInFactory = door.isEntranceToBuilding;
            var me = Me;
            if (LocalCargo != c || !me) return;
            BypassDoor = true;
            try { door.TeleportPlayer(); }
            finally { BypassDoor = false; }

            // The front carrier comes out a step ahead of the back one.
            if (LocalSide != 1 || !door.exitScript) return;
            var exit = door.exitScript.entrancePoint;
            var fwd = exit.forward; fwd.y = 0; fwd.Normalize();
            foreach (var d in new[] { 2.2f, 1.6f, 1.1f })
            {
                if (NavMesh.SamplePosition(exit.position + fwd * d, out var hit, 0.6f, NavMesh.AllAreas) &&
                    !Physics.Linecast(exit.position + Vector3.up, hit.position + Vector3.up, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                {
                    me.TeleportPlayer(hit.position, true, exit.eulerAngles.y, false, true);
                    return;
                }
            }
        }

        static EntranceTeleport FindDoor(ulong id)
        {
            var mgr = Net.NM;
            if (mgr?.SpawnManager == null) return null;
            return mgr.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) && no ? no.GetComponent<EntranceTeleport>() : null;
        }

        // ---------------- company counter ----------------

        internal static bool LocalDesk(DepositItemsDesk desk)
        {
            if (!LocalCargo) return true;
            Net.SendDesk(LocalCargo.NetworkObjectId);
            return false;
        }

        internal static DepositItemsDesk DeskOf(InteractTrigger t)
        {
            if (!t) return null;
            if (!_desk) _desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            return _desk && _desk.triggerScript == t ? _desk : null;
        }

        static bool NearDesk(Vector3 at)
        {
            var level = StartOfRound.Instance?.currentLevel;
            if (!level || level.sceneName != "CompanyBuilding") return false;
            if (!_desk) _desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            if (!_desk || !_desk.triggerCollider) return false;
            return Vector3.Distance(at, _desk.triggerCollider.bounds.ClosestPoint(at)) < 3f;
        }

        internal static void HostDesk(int player, ulong id)
        {
            if (!Active.TryGetValue(id, out var hc) || (hc.B.Idx != player && hc.F.Idx != player)) return;
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            var who = HeavyCargo.Player(player);
            if (!desk || !who || !desk.triggerCollider) return;
            var bounds = desk.triggerCollider.bounds;
            if (Vector3.Distance(who.transform.position, bounds.ClosestPoint(who.transform.position)) > 4f) return;
            if (desk.deskObjectsContainer.GetComponentsInChildren<GrabbableObject>().Length >= 150) return;

            var spot = bounds.center;
            spot.y = bounds.min.y;
            if (Physics.Raycast(new Ray(spot + Vector3.up * 3f, Vector3.down), out var hit, 8f, 1048640, QueryTriggerInteraction.Collide))
                spot = hit.point;
            _floorOverride = spot;
            HostDrop(hc, DropReason.Sold);
            desk.AddObjectToDeskServerRpc(hc.Cargo.NetworkObject);
            Plugin.Log.LogInfo($"HeavyScrap host: {hc.Cargo.itemProperties.itemName} on the Company counter (${hc.Cargo.scrapValue})");
        }

        internal static void OnPong(float t)
        {
            var rtt = Time.realtimeSinceStartup - t;
            if (rtt < 0 || rtt > 3f) return;
            Rtt = Rtt <= 0 ? rtt : Mathf.Lerp(Rtt, rtt, 0.25f);
        }

        static void Tether(PlayerControllerB me)
        {
            var other = Partner();
            if (!other || me.inSpecialInteractAnimation || !me.thisController.enabled) return;

            Vector3 expected;
            HostCarry hc;
            if (Net.IsHost && Active.TryGetValue(LocalCargo.NetworkObjectId, out hc))
            {
                var s = hc.B.Idx == (int)other.playerClientId ? hc.B : hc.F;
                Estimate(s, out expected, out var otherVel, out _, out _);
            }
            else
            {
                // The other carrier's measured motion, extrapolated over half a round trip.
                var k = KinOf(other);
                var seen = new Vector3(k.Vel.x, 0, k.Vel.z);
                expected = other.transform.position + seen * Mathf.Min(.35f, Rtt * .5f + .1f);
            }

            var toward = expected - me.transform.position; toward.y = 0;
            var gap = toward.magnitude;
            if (gap <= 2.8f || gap < 0.01f) return;
            var step = Mathf.Min(1.8f * 0.5f, 1.5f * (gap - 2.8f));
            me.thisController.Move(toward / gap * step * Time.deltaTime);
        }

        internal static HeavyCargo Find(ulong id)
        {
            var mgr = Net.NM;
            if (mgr?.SpawnManager == null) return null;
            return mgr.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) && no ? no.GetComponent<HeavyCargo>() : null;
        }

        static GUIStyle _title, _small, _tipStyle;
        static Texture2D _px;
        static readonly Color Orange = new Color(1f, 0.55f, 0.2f);

        static void Rect(Rect r, Color c) { var prev = GUI.color; GUI.color = c; GUI.DrawTexture(r, _px); GUI.color = prev; }

        internal static void DrawHud()
        {
            if (_title == null)
            {
                _px = Texture2D.whiteTexture;
                _title = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
                _title.normal.textColor = Orange;
                _small = new GUIStyle(_title) { fontSize = 14, fontStyle = FontStyle.Normal };
                _small.normal.textColor = new Color(1f, .75f, .5f);
                _tipStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
                _tipStyle.normal.textColor = Orange;
            }
            float w = Screen.width, h = Screen.height;
            var c = LocalCargo;
            if (c)
            {
                var solo = c.Solo;
                var rect = new Rect(w / 2 - 270, h - (solo ? 140 : 168), 540, solo ? 62 : 90);
                Rect(rect, new Color(.05f, .03f, .02f, .72f));
                Rect(new Rect(rect.x, rect.y, rect.width, 2), Orange);
                float x = rect.x + 14, y = rect.y + 6, bw = rect.width - 28;

                var name = c.itemProperties.itemName.ToUpperInvariant();
                if (solo)
                {
                    GUI.Label(new Rect(x, y, bw, 24), "DRAGGING " + name + " ALONE", _title);
                    GUI.Label(new Rect(x, y + 26, bw, 22), "slow and loud: monsters hear the scrape      [G] let go", _small);
                }
                else
                {
                    GUI.Label(new Rect(x, y, bw, 24), "CARRYING " + name + " with " + (Partner()?.playerUsername ?? "?") + " (" + (LocalSide == 1 ? "you: front" : "you: back") + ")", _title);
                    float t = TiltFor(c);
                    var br = new Rect(x + 46, y + 32, bw - 100, 14);
                    GUI.Label(new Rect(x, y + 28, 46, 22), "TILT", _small);
                    Rect(br, new Color(1, 1, 1, .12f));
                    var col = t < .4f ? new Color(.45f, .8f, .35f) : t < .7f ? new Color(1f, .75f, .2f) : new Color(1f, .25f, .15f);
                    if (t >= .7f) col.a = .65f + .35f * Mathf.Abs(Mathf.Sin(Time.time * 8));
                    Rect(new Rect(br.x, br.y, br.width * Mathf.Clamp01(t), br.height), col);
                    Rect(new Rect(br.x + br.width * .7f, br.y - 2, 2, br.height + 4), new Color(1f, .25f, .15f, .8f));
                    GUI.Label(new Rect(br.xMax + 8, y + 28, 50, 22), $"{t * 100:F0}%", _small);

                    GUI.Label(new Rect(x, y + 54, bw, 22), "both crouch 1 s: set down      [G] let go      walk in step, no jumping", _small);
                }
            }

            if (_tip != null && Time.realtimeSinceStartup < _tipUntil)
                GUI.Label(new Rect(w / 2 - 350, h - (c ? 200 : 96), 700, 26), _tip, _tipStyle);
        }

        // ---------------- host: authority ----------------
        // The host alone decides tilt and drops; the result is sent to everyone.

        internal static readonly Dictionary<ulong, Claim> Claims = new Dictionary<ulong, Claim>();
        internal class Claim { public int Player; public byte Side; public float At; public bool Solo; }
        internal static readonly Dictionary<(ulong, int), float> SlammedAt = new Dictionary<(ulong, int), float>();
        internal static readonly Dictionary<ulong, HostCarry> Active = new Dictionary<ulong, HostCarry>();
        internal static readonly Dictionary<ulong, int> FirstValue = new Dictionary<ulong, int>();
        internal static readonly List<string> DropLog = new List<string>();
        static readonly HashSet<ulong> PendingNoise = new HashSet<ulong>();
        static readonly Dictionary<HeavyCargo, float> NextScrapeSound = new Dictionary<HeavyCargo, float>();

        internal static void OnCargoHitGround(HeavyCargo c)
        {
            // The crash sound and the monster noise land on impact, not at release.
            if (c && c.CrashPending) { c.CrashPending = false; Sfx.Play(c, Registry.Def(c.Kind)?.Crash ?? "crash_metal"); }
            if (!c || !Net.IsHost || !PendingNoise.Remove(c.NetworkObjectId)) return;
            var range = Plugin.DropNoiseRange.Value;
            if (range <= 0) return;
            RoundManager.Instance?.PlayAudibleNoise(c.transform.position, range, 1f, 0, c.isInShipRoom && StartOfRound.Instance.hangarDoorsClosed);
        }

        internal static void HostLiftRequest(int player, ulong id, byte side)
        {
            var c = Find(id); var who = HeavyCargo.Player(player);
            if (!c || !who || side > 1) return;
            if (!who.isPlayerControlled || who.isPlayerDead) return;
            if (Vector3.Distance(who.transform.position, c.transform.position) > 3.5f) return;
            var now = Time.realtimeSinceStartup;

            // Someone is dragging it alone: a second player takes the other handle.
            if (Active.TryGetValue(id, out var solo))
            {
                if (solo.Solo && solo.B.Idx != player && !Active.Values.Any(h => h.B.Idx == player || h.F.Idx == player))
                {
                    Active.Remove(id);
                    if (side == 0) StartCarry(c, player, solo.B.Idx); else StartCarry(c, solo.B.Idx, player);
                }
                return;
            }

            if (c.Carried || Active.Values.Any(h => h.B.Idx == player || h.F.Idx == player)) return;

            // A press soon after a failed lift asks to drag it alone.
            bool allowed;
            allowed = Plugin.SoloDrag.Value && SlammedAt.TryGetValue((id, player), out var tried) && now - tried <= 4f;

            if (Claims.TryGetValue(id, out var other) && other.Player != player && now - other.At <= .75f)
            {
                // A second player pressed in time: lift it together.
                var back = other.Side == 0 ? other.Player : player;
                var front = other.Side == 0 ? player : other.Player;
                Claims.Remove(id); StartCarry(c, back, front);
                return;
            }
            if (Claims.TryGetValue(id, out var mine) && mine.Player == player) return;
            if (allowed) SlammedAt.Remove((id, player));
            Claims[id] = new Claim { Player = player, Side = side, At = now, Solo = allowed };
        }

        static void StartCarry(HeavyCargo c, int back, int front)
        {
            var id = c.NetworkObjectId;
            if (!FirstValue.ContainsKey(id)) FirstValue[id] = c.scrapValue;   // before any toll
            Active[id] = new HostCarry { Cargo = c, StartedAt = Time.realtimeSinceStartup, NextTick = Time.realtimeSinceStartup + TickPeriod };
            Active[id].B.Idx = back; Active[id].F.Idx = front;
            Net.BroadcastLift(id, back, front, c.scrapValue);
            ApplyLift(id, back, front, c.scrapValue);
            Plugin.Log.LogInfo("HeavyScrap host: lift " + c.itemProperties.itemName + " back=" + HeavyCargo.Player(back)?.playerUsername + " front=" + HeavyCargo.Player(front)?.playerUsername);
        }

        internal static void HostState(int player, ulong id, Vector3 pos, Vector3 vel, byte flags, float rtt)
        {
            if (!Active.TryGetValue(id, out var hc)) return;
            var s = hc.B.Idx == player ? hc.B : hc.F.Idx == player ? hc.F : null;
            if (s == null) return;
            s.Pos = pos; s.Vel = vel; s.Flags = flags; s.Rtt = rtt; s.RecvAt = Time.realtimeSinceStartup;
        }

        internal static void HostJumped(int player, ulong id)
        { if (Active.TryGetValue(id, out var hc) && (hc.B.Idx == player || hc.F.Idx == player)) HostDrop(hc, DropReason.Jumped); }

        internal static void HostLetGo(int player, ulong id)
        { if (Active.TryGetValue(id, out var hc) && (hc.B.Idx == player || hc.F.Idx == player)) HostDrop(hc, DropReason.LetGo); }

        internal static void HostDropAll(DropReason r) { foreach (var hc in Active.Values.ToList()) HostDrop(hc, r); }

        internal static void HostDrop(HeavyCargo c, DropReason r)
        {
            if (c && Active.TryGetValue(c.NetworkObjectId, out var hc)) HostDrop(hc, r);
        }

        static void HostDrop(HostCarry hc, DropReason reason)
        {
            var c = hc.Cargo;
            var id = c.NetworkObjectId;
            Active.Remove(id);
            var orig = FirstValue.TryGetValue(id, out var o) ? o : c.scrapValue;
            var floor = Mathf.RoundToInt(orig * Plugin.ValueFloor.Value);
            var value = c.scrapValue;
            // A deliberate end, or a solo drag, costs nothing and makes no noise.
            var quiet = reason == DropReason.RoundOver || reason == DropReason.SetDown || reason == DropReason.Sold || hc.Solo;
            if (!quiet)
                value = Mathf.Max(Mathf.Min(value, floor), value - Mathf.RoundToInt(orig * Plugin.DropPenalty.Value));

            var pos = Physics.Raycast(c.transform.position + Vector3.up * .5f, Vector3.down, out var hit, 30f, 268437760, QueryTriggerInteraction.Ignore)
                ? hit.point : c.transform.position;
            if (_floorOverride.HasValue) { pos = _floorOverride.Value; _floorOverride = null; }
            var yaw = c.transform.eulerAngles.y;

            if (!quiet) PendingNoise.Add(id);
            var log = $"{reason} after {Time.realtimeSinceStartup - hc.StartedAt:F1} s, tilt {hc.Tilt:F2}, gap {hc.LastGap:F2} (slack {hc.LastSlack:F2}), rules [{hc.LastRules}], value {c.scrapValue} -> {value}";
            DropLog.Add(log);
            Plugin.Log.LogInfo("HeavyScrap host: drop " + log);

            Net.BroadcastDrop(id, pos, yaw, value, reason);
            ApplyDrop(id, pos, yaw, value, reason);
        }

        internal static void OnCargoGone(HeavyCargo c)
        {
            if (!c) return;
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
            LocalRelease();
            ShownTilt.Clear(); Claims.Clear(); SlammedAt.Clear(); NextScrapeSound.Clear(); Active.Clear(); FirstValue.Clear();
            PendingNoise.Clear(); Kins.Clear();
            Rtt = 0;
        }

        static void Estimate(Side s, out Vector3 pos, out Vector3 vel, out bool sprint, out bool grounded)
        {
            var p = HeavyCargo.Player(s.Idx);
            var me = GameNetworkManager.Instance?.localPlayerController;
            if (p == me || s.RecvAt < 0 || Time.realtimeSinceStartup - s.RecvAt > 1f)
            {
                // Ourselves, or a carrier with no recent report: use what we see.
                var k = KinOf(p);
                pos = p.transform.position; vel = k.Vel; sprint = p.isSprinting;
                grounded = p == me ? p.thisController.isGrounded : true;
                return;
            }
            var dt = Mathf.Min(.35f, s.Rtt * .5f + (Time.realtimeSinceStartup - s.RecvAt));
            pos = s.Pos + new Vector3(s.Vel.x, 0, s.Vel.z) * dt;
            vel = s.Vel; sprint = (s.Flags & 1) != 0; grounded = (s.Flags & 2) != 0;
        }

        static void HostTick(HostCarry hc)
        {
            var c = hc.Cargo;
            var b = HeavyCargo.Player(hc.B.Idx);
            var f = HeavyCargo.Player(hc.F.Idx);
            if (!c) return;
            if (!b || !f) { HostDrop(hc, DropReason.CarrierLeft); return; }

            // Anything that ends a player's carry ends both of theirs
            foreach (var p in new[] { b, f })
            {
                if (p.isPlayerDead) { HostDrop(hc, DropReason.CarrierDown); return; }
                if (p.inAnimationWithEnemy) { HostDrop(hc, DropReason.Grabbed); return; }
                if (!p.isPlayerControlled || !Net.NM.ConnectedClientsIds.Contains(p.actualClientId)) { HostDrop(hc, DropReason.CarrierLeft); return; }
            }

            if (hc.Solo) { HostDragTick(hc, b); return; }

            // The grace period after a door teleport
            if (Time.realtimeSinceStartup < hc.GraceUntil) { hc.StopFor = hc.WallFor = hc.AirFor = 0; hc.ApartTicks = 0; return; }

            if (b.isInsideFactory != f.isInsideFactory)
            { HostDrop(hc, DropReason.SplitUp); return; }

            Estimate(hc.B, out var bp, out var bv, out var bSprint, out var bGrounded);
            Estimate(hc.F, out var fp, out var fv, out var fSprint, out var fGrounded);

            var gap = Vector3.Distance(new Vector3(bp.x, 0, bp.z), new Vector3(fp.x, 0, fp.z));
            var sb = new Vector2(bv.x, bv.z).magnitude;
            var sf = new Vector2(fv.x, fv.z).magnitude;
            var rttMax = Mathf.Max(hc.B.Rtt, hc.F.Rtt);
            // Slack for the two carriers being measured at different times.
            var slack = .25f + .5f * Mathf.Max(sb, sf) * (rttMax * .5f + .1f);
            hc.LastGap = gap; hc.LastSlack = slack;

            // Too far apart on two ticks running: it is pulled out of their hands.
            if (gap > 3.4f + slack) { if (++hc.ApartTicks >= 2) { hc.LastRules = "apart"; HostDrop(hc, DropReason.PulledApart); return; } }
            else hc.ApartTicks = 0;

            float rate = 0; var reasons = new List<string>();
            var far = gap - (3.0f + slack);
            if (far > 0) { rate += 1.5f * far; reasons.Add("far"); }
            var close = 1.4f - slack - gap;
            if (close > 0) { rate += 1.5f * close; reasons.Add("close"); }
            if (bSprint || fSprint) { rate += .6f; reasons.Add("sprint"); }

            // One of them planted while the other kept walking
            var stopping = (sb < .35f && sf > 1.3f) || (sf < .35f && sb > 1.3f);
            hc.StopFor = stopping ? hc.StopFor + TickPeriod : 0;
            if (hc.StopFor > .4f) { rate += .7f; reasons.Add("stop"); }

            var handles = c.HandlePoint(0);
            var wallHandles = c.HandlePoint(1);
            var hitWall = Physics.Linecast(handles, wallHandles, out var wallHit, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
            // The counter itself does not count as a wall.
            if (hitWall && NearDesk(wallHit.point)) hitWall = false;
            if (hitWall && hc.WallFor == 0) Plugin.Log.LogInfo($"HeavyScrap host: handle line hits {wallHit.collider?.name} at {wallHit.point}");
            hc.WallFor = hitWall ? hc.WallFor + TickPeriod : 0;
            if (hc.WallFor > .3f) { rate += .9f; reasons.Add("wall"); }

            var bCrouch = b == Me ? b.isCrouching : (hc.B.Flags & 4) != 0;
            var fCrouch = f == Me ? f.isCrouching : (hc.F.Flags & 4) != 0;
            hc.CrouchFor = bCrouch && fCrouch ? hc.CrouchFor + TickPeriod : 0;
            if (hc.CrouchFor >= 1f) { hc.LastRules = "crouch"; HostDrop(hc, DropReason.SetDown); return; }

            var unsupported = !bGrounded || !fGrounded;
            hc.AirFor = unsupported ? hc.AirFor + TickPeriod : 0;
            if (hc.AirFor > .6f) { rate += .8f; reasons.Add("air"); }

            // Any broken rule raises the tilt; walking steady lets it settle.
            hc.Tilt = Mathf.Clamp01(hc.Tilt + (rate > 0 ? rate : -.35f) * TickPeriod);
            hc.LastRules = string.Join(",", reasons);
            foreach (var r in reasons) hc.RuleTime[r] = (hc.RuleTime.TryGetValue(r, out var t) ? t : 0) + TickPeriod;
            hc.Ticks++; hc.GapSum += gap; hc.GapMin = Mathf.Min(hc.GapMin, gap); hc.GapMax = Mathf.Max(hc.GapMax, gap); hc.TiltMax = Mathf.Max(hc.TiltMax, hc.Tilt);

            var verbose = Plugin.VerboseLog.Value;
            if (verbose && Time.realtimeSinceStartup >= hc.NextLog)
            {
                hc.NextLog = Time.realtimeSinceStartup + 1f;
                Plugin.Log.LogInfo($"HeavyScrap host: tilt {hc.Tilt:F2} gap {gap:F2} slack {slack:F2} speed {sb:F1}/{sf:F1} rtt {rttMax * 1000:F0} ms [{hc.LastRules}]");
            }

            if (hc.Tilt >= 1f) { HostDrop(hc, DropReason.Tilt); return; }
            ShownTilt[c] = hc.Tilt;
            Net.SendTilt(c.NetworkObjectId, hc.Tilt, hc.B.Idx);
            Net.SendTilt(c.NetworkObjectId, hc.Tilt, hc.F.Idx);
        }

        // Dragging it alone: monsters hear the scrape while it moves.
        static void HostDragTick(HostCarry hc, PlayerControllerB p)
        {
            var pos = p != GameNetworkManager.Instance?.localPlayerController && hc.B.RecvAt > 0 ? hc.B.Vel : KinOf(p).Vel;
            bool movingSlow = new Vector2(pos.x, pos.z).magnitude > 0.3f;
            var now = Time.realtimeSinceStartup;
            if (movingSlow && now >= hc.NextScrape)
            {
                hc.NextScrape = now + 2f;
                DragNoises++;
                RoundManager.Instance?.PlayAudibleNoise(hc.Cargo.transform.position, 15f, 0.6f);
            }
        }

        internal static void Tick()
        {
            if (!Net.Online)
            {
                if (LocalCargo || Active.Count > 0) ResetAll();
                return;
            }
            var now = Time.realtimeSinceStartup;
            var me = Me;
            foreach (var cargo in UnityEngine.Object.FindObjectsOfType<HeavyCargo>())
                if (cargo.Carried) { TrackKin(cargo.Back); TrackKin(cargo.Front); }
            if (me) TrackKin(me);
            ScrapeSounds();

            if (Net.IsHost)
            {
                // A claim nobody matched in time: a solo claim starts a drag, the rest are told it is too heavy.
                foreach (var kv in Claims.ToList())
                {
                    if (now - kv.Value.At <= .75f) continue;
                    Claims.Remove(kv.Key);
                    if (kv.Value.Solo)
                    {
                        var c = Find(kv.Key);
                        var p = HeavyCargo.Player(kv.Value.Player);
                        if (c && !c.Carried && p && p.isPlayerControlled && !p.isPlayerDead && !Active.Values.Any(h => h.B.Idx == kv.Value.Player || h.F.Idx == kv.Value.Player))
                            StartCarry(c, kv.Value.Player, kv.Value.Player);
                    }
                    else
                    {
                        SlammedAt[(kv.Key, kv.Value.Player)] = now;
                        Net.BroadcastSlam(kv.Key, kv.Value.Player);
                        ApplySlam(kv.Key, kv.Value.Player);
                    }
                }
                foreach (var hc in Active.Values.ToList())
                {
                    if (now < hc.NextTick) continue;
                    hc.NextTick = now + TickPeriod;
                    HostTick(hc);
                }
            }
            else if (now >= _nextPing)
            {
                _nextPing = now + 0.5f;
                Net.SendPing(now);
            }

            if (!LocalCargo || !me) return;
            if (!LocalCargo.Carried) { LocalRelease(); return; }
            if (me.isPlayerDead) { LocalRelease(); return; }

            if (!Net.IsHost && now >= _nextState)
            {
                _nextState = now + 0.05f;
                var flags = (byte)((me.isSprinting ? 1 : 0) | (me.thisController.isGrounded ? 2 : 0) | (me.isCrouching ? 4 : 0));
                Net.SendState(LocalCargo.NetworkObjectId, me.transform.position, KinOf(me).Vel, flags, Rtt);
            }
            if (!LocalSolo) KeepPose(me);
            if (LocalSolo) return;
            Tether(me);
        }

        static void ScrapeSounds()
        {
            foreach (var cargo in UnityEngine.Object.FindObjectsOfType<HeavyCargo>())
            {
                var moving = false;
                if (cargo.Solo && cargo.Back)
                {
                    var k = KinOf(cargo.Back);
                    moving = new Vector2(k.Vel.x, k.Vel.z).magnitude >= 0.3f;
                }
                if (moving) NextScrapeSound[cargo] = Time.time + 0.35f;
                var scraping = cargo.Solo && NextScrapeSound.TryGetValue(cargo, out var until) && Time.time < until;
                var src = cargo.LoopSource;
                if (!src) continue;
                if (scraping && !src.isPlaying)
                {
                    src.clip = Assets.Sound("scrape");
                    if (src.clip)
                    {
                        src.volume = 0.8f;
                        src.Play();
                    }
                }
                else if (!scraping && src.isPlaying) src.Stop();
            }

            var mine = LocalCargo;
            if (mine && !mine.Solo && TiltFor(mine) >= .7f && Time.time >= _nextCreak)
            {
                _nextCreak = Time.time + UnityEngine.Random.Range(1.1f, 1.8f);
                Sfx.Play(mine, "creak", 0.9f);
            }
        }

        internal class HostCarry
        {
            public HeavyCargo Cargo;
            public float NextScrape;
            public Side B = new Side(), F = new Side();
            public bool Solo => B.Idx == F.Idx;
            public float Tilt;
            public float NextTick, NextLog;
            public float GraceUntil, StopFor, WallFor, AirFor, CrouchFor;
            public int ApartTicks;
            public float StartedAt, TiltMax, GapMin = 99, GapMax, GapSum, LastGap, LastSlack;
            public int Ticks;
            public readonly Dictionary<string, float> RuleTime = new Dictionary<string, float>();
            public string LastRules = "";
        }

        // What the host last heard about one carrier.
        internal class Side { public int Idx; public Vector3 Pos, Vel; public byte Flags; public float Rtt, RecvAt = -1; }
    }
}
