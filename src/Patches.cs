using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace HeavyScrap;

/// <summary>
/// The Harmony patches on the game's own code.
/// </summary>
[HarmonyPatch]
internal static class Patches
{
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> IsJumping = AccessTools.FieldRefAccess<PlayerControllerB, bool>("isJumping");

    private static float soloCap = float.NaN;

    private static bool IsLocal(PlayerControllerB? p) => p != null && p == GameNetworkManager.Instance?.localPlayerController;

    /// <summary>Carrying, and this is the local player.</summary>
    private static bool Locked(PlayerControllerB? p) => Carry.LocalCarrying && IsLocal(p);

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void UpdatePre(PlayerControllerB __instance) => NoRefill(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void UpdatePost(PlayerControllerB __instance) => NoRefill(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void LateUpdatePre(PlayerControllerB __instance) => NoRefill(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void LateUpdatePost(PlayerControllerB __instance) => NoRefill(__instance);

    /// <summary>
    /// While the local player carries a load alone, the sprint meter never rises above the lowest it has been since;
    /// it can still drain. Checked before and after both Update and LateUpdate. Once not carrying alone, the cap is
    /// cleared.
    /// </summary>
    private static void NoRefill(PlayerControllerB p)
    {
        if (!IsLocal(p))
        {
            return;
        }
        if (!Carry.LocalSolo)
        {
            soloCap = float.NaN;
            return;
        }
        if (float.IsNaN(soloCap) || p.sprintMeter < soloCap)
        {
            soloCap = p.sprintMeter;
            return;
        }
        if (p.sprintMeter > soloCap)
        {
            p.sprintMeter = soloCap;
        }
    }

    /// <summary>The items are built by whichever of these two starts runs first.</summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    private static void GnmStart() => Build("GameNetworkManager.Start");

    [HarmonyPatch(typeof(MenuManager), "Start")]
    [HarmonyPostfix]
    private static void MenuStart() => Build("MenuManager.Start");

    private static void Build(string from)
    {
        if (Registry.SafePrefab != null)
        {
            return;        // both can run, and one is enough
        }
        try
        {
            Registry.Build();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("HeavyScrap: building the items failed (" + from + "): " + e);
        }
    }

    /// <summary>Once the value is set, the scan node's text is written from the weight and that value.</summary>
    [HarmonyPatch(typeof(GrabbableObject), "SetScrapValue")]
    [HarmonyPostfix]
    private static void ScanText(GrabbableObject __instance, int setValueTo)
    {
        if (__instance is not HeavyCargo hc)
        {
            return;
        }
        ScanNodeProperties? n = hc.GetComponentInChildren<ScanNodeProperties>(true);
        if (n != null)
        {
            n.subText = Registry.ScanText(hc.Pounds, setValueTo);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void SorAwake(StartOfRound __instance) => Registry.AddToItemList(__instance);

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void SorStart()
    {
        Carry.ResetAll();
        Net.Register();
    }

    [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    [HarmonyPostfix]
    private static void SorDestroy() => Carry.ResetAll();

    /// <summary>When the ship leaves, the host drops every load still being carried.</summary>
    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
    [HarmonyPostfix]
    private static void ShipHasLeft()
    {
        if (Net.IsHost)
        {
            Carry.HostDropAll(DropReason.RoundOver);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
    [HarmonyPrefix]
    private static bool SwitchSlot(PlayerControllerB __instance) => !Locked(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
    [HarmonyPrefix]
    private static bool Scroll(PlayerControllerB __instance) => !Locked(__instance);

    /// <summary>No picking anything else up while carrying.</summary>
    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
    [HarmonyPrefix]
    private static bool Grab(PlayerControllerB __instance) => !Locked(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), "Discard_performed")]
    [HarmonyPrefix]
    private static bool Discard(PlayerControllerB __instance)
    {
        if (!Locked(__instance))
        {
            return true;
        }
        Carry.LocalLetGo();
        return false;
    }

    /// <summary>A jump counts only if it was started by this call.</summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    [HarmonyPrefix]
    private static void JumpPre(PlayerControllerB __instance, out bool __state) => __state = IsJumping(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    [HarmonyPostfix]
    private static void JumpPost(PlayerControllerB __instance, bool __state)
    {
        if (Locked(__instance) && IsJumping(__instance) && !__state)
        {
            Carry.LocalJumped();
        }
    }

    /// <summary>Dying lets go of the load.</summary>
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    [HarmonyPostfix]
    private static void Killed(PlayerControllerB __instance)
    {
        if (Locked(__instance) && __instance.isPlayerDead)
        {
            Carry.LocalRelease();
        }
    }

    /// <summary>No climbing ladders while carrying.</summary>
    [HarmonyPatch(typeof(InteractTrigger), "Interact")]
    [HarmonyPrefix]
    private static bool Ladder(InteractTrigger __instance, Transform playerTransform)
    {
        if (!__instance.isLadder || !Carry.LocalCarrying)
        {
            return true;
        }
        if (!IsLocal(playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null))
        {
            return true;
        }
        Carry.Tip("Not up a ladder with that.", 2.5f);
        return false;
    }

    /// <summary>The carry decides whether an entrance teleport goes ahead.</summary>
    [HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
    [HarmonyPrefix]
    private static bool Door(EntranceTeleport __instance) => Carry.LocalUseDoor(__instance);

    /// <summary>While carrying, pressing the deposit desk's trigger goes through the carry.</summary>
    [HarmonyPatch(typeof(InteractTrigger), "Interact", new System.Type[] { typeof(Transform) })]
    [HarmonyPrefix]
    private static bool Desk(InteractTrigger __instance)
    {
        if (!Carry.LocalCarrying)
        {
            return true;
        }
        DepositItemsDesk? d = Carry.DeskOf(__instance);
        return d == null || Carry.LocalDesk(d);
    }

    /// <summary>Keeps the desk's trigger usable while carrying, after the desk's own update has run.</summary>
    [HarmonyPatch(typeof(DepositItemsDesk), "Update")]
    [HarmonyPostfix]
    private static void DeskUsable(DepositItemsDesk __instance)
    {
        if (Carry.LocalCarrying && __instance.triggerScript != null)
        {
            __instance.triggerScript.interactable = true;
        }
    }

    /// <summary>No terminal while carrying; a tip says why.</summary>
    [HarmonyPatch(typeof(Terminal), "BeginUsingTerminal")]
    [HarmonyPrefix]
    private static bool UseTerminal()
    {
        if (!Carry.LocalCarrying)
        {
            return true;
        }
        Carry.Tip("Your hands are full.", 2.5f);
        return false;
    }
}
