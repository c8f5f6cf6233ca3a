/*
 * Adds the mod's menu entries and makes host-only test spawns. Register adds one spawn button per
 * cargo definition and a verbose-log toggle, then the other settings through a call whose errors
 * are swallowed. A button goes to SpawnInFront, which picks a value and a spot 2.5 m ahead; Spawn
 * then drops the item onto the floor, spawns it on the network and syncs its value. SlotBox is the
 * screen rectangle that the hotbar layout reads.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using ModMenu;
using UnityEngine;

namespace HeavyScrap;

/// <summary>registers the spawn buttons and the settings with ModMenu</summary>
internal static class MenuHooks
{
    internal const string ModMenuGuid = "daniel.lethalcompany.modmenu";

    /// <summary>
    /// NoInlining keeps the menu calls in their own method body, compiled only when this method
    /// runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        foreach (CargoDef def in Registry.Defs)
        {
            string noun = def.Key.ToLowerInvariant();
            // The button is disabled, with the returned text as its reason, while the prefab is
            // missing or there is no local player; null enables it.
            ModMenu.MenuApi.Button(category: "Heavy Scrap", name: "Spawn " + noun, onClick: () =>
            {
                HeavyCargo spawned = DebugSpawn.SpawnInFront(def.Key);
                // The returned text is the button's message, e.g. "spawned a safe ($64)"; null
                // when the spawn fails.
                return spawned != null ? $"spawned a {noun} (${spawned.scrapValue})" : null;
            }, deferred: true, masterOnly: true, disabled: () => def.Prefab == null ? noun + " not built" : (GameNetworkManager.Instance?.localPlayerController == null ? "not in a game" : null));
        }

        ModMenu.MenuApi.Toggle(category: "Heavy Scrap", name: "Verbose log", getter: () => Plugin.VerboseLog.Value, setter: (bool on) =>
        {
            Plugin.VerboseLog.Value = on;
            return "verbose log " + (on ? "on" : "off");
        }, description: "Testing > VerboseLog: the host logs why a carried item tilts, once a second; saved in the config");

        try { AllSettings(); } catch (Exception) { }   // an absent or mismatched ModMenu must never fail the carry
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AllSettings()
    {
        ModMenu.MenuApi.Setting(category: "Heavy Scrap", entry: Plugin.SoloDrag, label: "Solo drag", livePreview: true, description: "drag a heavy item alone, slow and loud");
        ModMenu.MenuApi.Tuning(() =>
        {
            ModMenu.MenuApi.Setting(category: "Heavy Scrap", entry: Plugin.DropPenalty, label: "Value lost per drop", livePreview: true, description: "share of the first value");
            ModMenu.MenuApi.Setting(category: "Heavy Scrap", entry: Plugin.ValueFloor, label: "Value floor", livePreview: true, description: "share of the first value");
            ModMenu.MenuApi.Setting(category: "Heavy Scrap", entry: Plugin.DropNoiseRange, label: "Drop noise range (m)", livePreview: true);
            // Unlike the settings above, this one has no live preview.
            ModMenu.MenuApi.Setting(category: "Heavy Scrap", entry: Plugin.SoloSpeed, label: "Solo drag speed", description: "share of your walk speed; yours alone");
        });
    }
}

/// <summary>host-only debugging spawns</summary>
internal static class DebugSpawn
{
    internal static HeavyCargo SpawnInFront(string key = "Safe")
    {
        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        CargoDef def = Registry.Def(key);
        // Returns null without spawning for a client, a missing local player, an unknown key or an
        // unbuilt prefab.
        if (me == null || !Net.IsHost || def?.Prefab == null) { return null; }

        // A value drawn between MinValue and MaxValue + 1, cut to 40% and rounded: a draw of 100
        // gives 40.
        int value = Mathf.RoundToInt(UnityEngine.Random.Range(def.MinValue, def.MaxValue + 1) * 0.4f);
        Vector3 at = me.transform.position + Flat(me.transform.forward) * 2.5f;
        // The item faces along the player's right, so its length lies across the view.
        return Spawn(at, Quaternion.LookRotation(Flat(me.transform.right)), value, def);
    }

    internal static HeavyCargo Spawn(Vector3 near, Quaternion rot, int value, CargoDef def = null)
    {
        // With no definition given, the first registered one is used.
        def = def ?? Registry.Defs[0];
        if (def.Prefab == null) { return null; }

        Vector3 at = near + Vector3.up * 0.5f;
        // The ray starts 1.5 m up and reaches 6 m; a hit places the item 0.3 m above the floor,
        // otherwise it goes 0.5 m above the given point.
        if (Physics.Raycast(near + Vector3.up * 1.5f, Vector3.down, out var hit, 6f, 268437760, QueryTriggerInteraction.Ignore)) { at = hit.point + Vector3.up * 0.3f; }

        GameObject go = UnityEngine.Object.Instantiate(def.Prefab, at, rot);
        Unity.Netcode.NetworkObject no = go.GetComponent<Unity.Netcode.NetworkObject>();
        // Spawned on the network before its value is set; destroyWithScene false keeps it through
        // a scene unload.
        no.Spawn(destroyWithScene: false);
        HeavyCargo item = go.GetComponent<HeavyCargo>();
        item.SetScrapValue(value);
        // Sends the value to clients, and is skipped when there is no RoundManager.
        RoundManager.Instance?.SyncScrapValuesClientRpc(
            new Unity.Netcode.NetworkObjectReference[] { no },
            new int[] { value });
        Carry.Tip($"Spawned a test {def.Name.ToLowerInvariant()} (${value}).", 2.5f);
        Plugin.Log.LogInfo($"HeavyScrap: debug spawn {item.itemProperties.itemName} ${value} at {at}");
        return item;
    }

    private static Vector3 Flat(Vector3 v)
    {
        // Gives a horizontal unit vector, or world forward when the vector points almost straight
        // up or down.
        v.y = 0; return v.sqrMagnitude < 0.001f ? Vector3.forward : v.normalized;
    }
}

/// <summary>a HUD slot's rectangle on screen</summary>
internal struct SlotBox
{
    /// <summary>
    /// Screen edges; W and H are negative if an edge pair is reversed.
    /// </summary>
    public float X0, Y0, X1, Y1;
    public float W => X1 - X0;
    public float H => Y1 - Y0;

    public SlotBox(float x0, float y0, float x1, float y1)
    {
        X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
    }
}
