/*
 * Sets up a BepInEx plugin. Awake runs once when the loader creates it: it binds six settings to
 * static fields, loads assets, applies Harmony patches and creates a persistent object that hosts
 * the Runner. Other code reads the settings through these fields, so binding comes first.
 */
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
    /// <summary>
    /// What the mod loader starts: binds the settings, loads the sounds, patches the game, starts the
    /// runner and, when ModMenu is loaded, adds the menu page.
    /// </summary>
    [BepInPlugin(Guid, "HeavyScrap", "1.0.0")]
    [BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin ID and the Harmony instance ID.
        /// </summary>
        internal const string Guid = "heavyscrap.carry";

        /// <summary>
        /// Assigned in Awake and null before it runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> SoloDrag, VerboseLog;
        internal static ConfigEntry<float> SoloSpeed, DropPenalty, ValueFloor, DropNoiseRange;

        private void Awake()
        {
            Log = Logger;
            // Config.Bind reads each value from the plugin's config file and writes the default
            // there when the key is missing.
            SoloDrag = Config.Bind("Carry", "SoloDrag", true, "One player may drag a heavy item alone, slow and loud.");
            SoloSpeed = Config.Bind("Carry", "SoloSpeed", 0.5f, "Walk speed while dragging alone, as a share of your own.");
            DropPenalty = Config.Bind("Carry", "DropPenalty", 0.25f, "Share of the first value lost at each hard drop.");
            ValueFloor = Config.Bind("Carry", "ValueFloor", 0.5f, "Drops never take the value below this share of the first value.");
            DropNoiseRange = Config.Bind("Carry", "DropNoiseRange", 20f, "How far enemies hear a hard drop, in metres; 0 is silent.");
            VerboseLog = Config.Bind("Testing", "VerboseLog", false, "The host logs why a carried item tilts, once a second.");

            Assets.Load();
            // Patches every annotated class in the assembly that holds Patches.
            new Harmony(Guid).PatchAll(typeof(Patches).Assembly);
            var runner = new GameObject("HeavyScrap");
            // Keeps the runner alive across scene loads, so it is not destroyed along with a
            // scene.
            DontDestroyOnLoad(runner);
            runner.AddComponent<Runner>();
            // MenuHooks touches ModMenu's types only when it is there.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid)) MenuHooks.Register();
            Log.LogInfo("HeavyScrap: loaded.");
        }
    }
}
