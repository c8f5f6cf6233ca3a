/*
 * Runs Carry.Tick every frame and logs any exception it throws instead of letting it escape, and
 * draws the carry HUD from OnGUI.
 */
using System;
using UnityEngine;

namespace HeavyScrap;

/// <summary>drives each carry every frame and draws its HUD</summary>
internal class Runner : MonoBehaviour
{
    private void Update() { try { Carry.Tick(); } catch (Exception ex) { Plugin.Log.LogError("HeavyScrap tick: " + ex); } }

    private void OnGUI() => Carry.DrawHud();
}
