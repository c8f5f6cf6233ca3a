using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using GameNetcodeStuff;
using ModMenu;

namespace HeavyScrap
{
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "daniel.lethalcompany.modmenu";
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            foreach (var kind in Registry.Defs)
            {
                var k = kind;
                var noun = k.Key.ToLowerInvariant();
                MenuApi.Button("Heavy Scrap", "Spawn " + noun, () =>
                {
                    var c = DebugSpawn.SpawnInFront(k.Key);
                    // null when nothing was spawned
                    return c != null ? $"spawned a {noun} (${c.scrapValue})" : null;
                }, true, true, () => k.Prefab == null ? noun + " not built" : GameNetworkManager.Instance?.localPlayerController == null ? "not in a game" : null, null);
            }
        }
    }
}
