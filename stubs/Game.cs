// Stand-in for the host game's own classes (global namespace and GameNetcodeStuff), written from
// HeavyScrap's callers: the fields it reads, and the methods it calls or patches, each doing the
// plain version of its job so that a refused or a patched call shows. Every method that the
// plug-in patches is NoInlining, so a direct call always meets its patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class Item : ScriptableObject
{
    public string itemName;
    public float weight = 1f;
    public float verticalOffset;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class SelectableLevel : ScriptableObject
{
    public string sceneName;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string subText;
}

public class EnemyAI : NetworkBehaviour { }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public Transform radarIcon;
    public bool isInShipRoom, isInElevator, isInFactory;
    // At rest until a fall is set up.
    public Vector3 startFallingPosition, targetFloorPosition;
    public int floorYRot;
    public float fallTime = 1f;
    public bool hasHitGround = true, reachedFloorTarget = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node != null) node.subText = $"Value: ${setValueTo}";
    }

    public virtual void InteractItem() { }

    // The fall: half a second from startFallingPosition to targetFloorPosition, in parent space.
    public virtual void Update()
    {
        if (fallTime < 1f)
        {
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
            return;
        }
        if (reachedFloorTarget) return;
        reachedFloorTarget = true;
        if (hasHitGround) return;
        hasHitGround = true;
        OnHitGround();
    }

    public virtual void LateUpdate() { }
    public virtual void OnHitGround() { }
}

public class PhysicsProp : GrabbableObject { }

public class WalkieTalkie : GrabbableObject
{
    public static int Transmitted;   // stand-in: clips sent over the radios

    /// <summary>
    /// Only counts the call, unlike the game, which plays the clip through the walkie-talkies that
    /// are switched on.
    /// </summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol) => Transmitted++;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class MenuManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    public Dictionary<ulong, int> ClientPlayerList = new();
    /// <summary>
    /// Starts as an empty list here, while the game's list is assigned and already holds the game's
    /// own items.
    /// </summary>
    public AllItemsList allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
    public Collider shipInnerRoomBounds, shipBounds;
    public Transform elevatorTransform;
    public int collidersAndRoomMask;
    public bool hangarDoorsClosed;
    public SelectableLevel currentLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft() { }
}

public class RoundManager : NetworkBehaviour
{
    public record Noise(Vector3 Position, float Range, float Loudness, bool InsideClosedShip);   // stand-in

    public static RoundManager Instance { get; private set; }
    public readonly List<GrabbableObject> scrapCollectedThisRound = new();
    public readonly List<Noise> Noises = new();                           // stand-in: noises enemies heard
    public readonly Dictionary<ulong, int> SyncedValues = new();          // stand-in: values sent to clients

    private void Awake() => Instance = this;

    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++) SyncedValues[spawnedScrap[i].NetworkObjectId] = allScrapValue[i];
    }

    public void CollectNewScrapForThisRound(GrabbableObject scrapObject) => scrapCollectedThisRound.Add(scrapObject);

    /// <summary>
    /// Only records the noise, unlike the game, which also finds the enemies within range and lets
    /// each of them hear it.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false) =>
        Noises.Add(new Noise(noisePosition, noiseRange, noiseLoudness, noiseIsInsideClosedShip));
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public Image[] itemSlotIconFrames;

    private void Awake() => Instance = this;
}

public class InteractTrigger : MonoBehaviour
{
    public bool isLadder, interactable = true;
    public Transform interactedBy;   // stand-in: who used it last

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Transform playerTransform) => interactedBy = playerTransform;
}

public class DepositItemsDesk : NetworkBehaviour
{
    public GameObject deskObjectsContainer;
    public InteractTrigger triggerScript;
    public Collider triggerCollider;
    public readonly List<GrabbableObject> itemsOnCounter = new();

    // The trigger is usable only while the local player holds something.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var me = GameNetworkManager.Instance?.localPlayerController;
        if (triggerScript != null) triggerScript.interactable = me != null && me.isHoldingObject;
    }

    public void AddObjectToDeskServerRpc(NetworkObjectReference grabbableObjectNetObject)
    {
        if (grabbableObjectNetObject.TryGet(out var no)) itemsOnCounter.Add(no.GetComponent<GrabbableObject>());
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;

    // Moves the local player to the other side.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer()
    {
        var me = GameNetworkManager.Instance.localPlayerController;
        me.TeleportPlayer(exitScript.entrancePoint.position);
        me.isInsideFactory = isEntranceToBuilding;
    }
}

public class Terminal : NetworkBehaviour
{
    public bool terminalInUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal() => terminalInUse = true;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled = true, isPlayerDead, isSprinting, isCrouching, isInsideFactory;
        public bool inSpecialInteractAnimation, isHoldingObject;
        public GrabbableObject currentlyHeldObjectServer;
        public EnemyAI inAnimationWithEnemy;
        public float carryWeight = 1f, sprintMeter = 1f;
        public Animator playerBodyAnimator;
        public CharacterController thisController;
        private bool isJumping;
        private float jumpTime;
        // stand-in: what the refused input calls leave behind
        public int currentItemSlot;
        public bool isGrabbingObjectAnimation, throwingObject;

        // Sprinting drains the meter in 5 s; resting refills it in 10 s. A jump lasts 0.5 s.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            sprintMeter = Mathf.Clamp01(sprintMeter + (isSprinting ? -Time.deltaTime / 5f : Time.deltaTime / 10f));
            if (isJumping && (jumpTime += Time.deltaTime) >= 0.5f) isJumping = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToItemSlot(int slot) => currentItemSlot = slot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScrollMouse_performed() => currentItemSlot = (currentItemSlot + 1) % 4;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject() => isGrabbingObjectAnimation = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Discard_performed() => throwingObject = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed()
        {
            if (isJumping || !thisController.isGrounded) return;
            isJumping = true;
            jumpTime = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer() => isPlayerDead = true;

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInShipRoom = droppedInShipRoom;
            gObject.isInElevator = droppedInElevator;
        }
    }
}
