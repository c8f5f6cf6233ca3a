/*
 * The kinds of heavy scrap. Build makes each kind's prefab once, from the bundle's model or else a
 * grey box, with a network object, the HeavyCargo, its Item, two audio sources and a scan node,
 * sleeping under an inactive holder so that only its clones run, and registers it with the
 * network. AddToItemList puts each Item into the round's item list once.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace HeavyScrap;

/// <summary>why a carriage ended; sent as a byte</summary>
internal enum DropReason : byte { Tilt, PulledApart, Jumped, LetGo, CarrierDown, CarrierLeft, RoundOver, SetDown, Sold, Grabbed, Apart }

/// <summary>one kind of heavy scrap</summary>
internal class CargoDef
{
    public string Key, Name;
    public GameObject Prefab;
    public int MinValue, MaxValue;
    public string Crash;            // the sound word played when it crashes down
}

internal static class Registry
{
    internal static readonly CargoDef[] Defs =
    {
        new CargoDef { Key = "Safe", Name = "Safe", MinValue = 150, MaxValue = 250, Crash = "crash_metal" },
    };

    /// <summary>An extra animator bool for the carry pose; none is named, so SetPose skips it.</summary>
    internal static string HoldAnim;

    internal static GameObject SafePrefab => Def("Safe")?.Prefab;

    internal static CargoDef Def(string key) => Defs.FirstOrDefault(d => d.Key == key);

    internal static void Build()
    {
        var holder = new GameObject("HeavyScrap prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        foreach (var def in Defs)
        {
            var model = Assets.Model(def.Key);
            var go = model != null ? Object.Instantiate(model) : GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.transform.SetParent(holder.transform, false);
            go.name = "HeavyScrap." + def.Key;
            go.layer = 6;   // props: the floor rays pass through it
            if (model == null) go.GetComponent<Renderer>().material.color = Color.grey;
            go.AddComponent<NetworkObject>();
            var cargo = go.AddComponent<HeavyCargo>();
            cargo.Kind = def.Key;
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = def.Name;
            item.weight = cargo.Pounds / 100f;    // 160 lb weighs 1.6
            cargo.itemProperties = item;
            go.AddComponent<AudioSource>();
            go.AddComponent<AudioSource>().loop = true;   // LoopSource: the scrape
            var scan = new GameObject("ScanNode");
            scan.transform.SetParent(go.transform, false);
            scan.AddComponent<ScanNodeProperties>();
            NetworkManager.Singleton.AddNetworkPrefab(go);
            def.Prefab = go;
            Plugin.Log.LogInfo($"HeavyScrap: built {def.Name} ({cargo.Pounds:0} lb, {(model != null ? "model" : "grey box")}).");
        }
    }

    /// <summary>The scan node's second line: the value and the weight.</summary>
    internal static string ScanText(float pounds, int value) => $"Value: ${value}, {pounds:0} lb";

    internal static void AddToItemList(StartOfRound sor)
    {
        var items = sor.allItemsList.itemsList;
        foreach (var def in Defs)
        {
            var item = def.Prefab != null ? def.Prefab.GetComponent<HeavyCargo>().itemProperties : null;
            if (item != null && !items.Contains(item)) items.Add(item);
        }
    }
}
