// Jobs 1 and 2: loading the plug-in, and building and registering the items.
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HeavyScrap;
using ModMenu;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class LoadTests
{
    [Fact]
    public void LoadingBindsSettingsDecodesSoundsPatchesAndTicks()
    {
        var w = Play.Start();

        // These are the defaults of the five bound settings; the drop noise range is only required
        // to be positive.
        Assert.Equal((true, 0.5f, 0.25f, 0.5f, false), (Plugin.SoloDrag.Value, Plugin.SoloSpeed.Value, Plugin.DropPenalty.Value, Plugin.ValueFloor.Value, Plugin.VerboseLog.Value));
        Assert.True(Plugin.DropNoiseRange.Value > 0);
        // Verbose logging is stored under the Testing section.
        Assert.Equal(("Testing", "VerboseLog"), (Plugin.VerboseLog.Definition.Section, Plugin.VerboseLog.Definition.Key));
        Assert.Equal(new[] { "crash_metal", "creak", "grunt", "scrape", "thunk" }, Assets.Sounds.Keys.OrderBy(k => k));
        // Each of the five sound keys holds exactly one clip with samples in it.
        Assert.All(Assets.Sounds.Values, l => Assert.True(l.Single().samples > 0));

        // Every static non-public method of Patches that carries HarmonyPatch attributes must
        // appear among Harmony's patched methods.
        var patched = Harmony.GetAllPatchedMethods().ToList();
        foreach (var m in typeof(HeavyScrap.Patches).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Where(m => m.GetCustomAttributes<HarmonyPatch>().Any()))
        {
            // A method can carry several HarmonyPatch attributes, one naming the type and another
            // the method. Folding them into the first fills each of its missing fields from the
            // later ones.
            var target = m.GetCustomAttributes<HarmonyPatch>().Select(a => a.info).Aggregate((a, b) => { a.declaringType ??= b.declaringType; a.methodName ??= b.methodName; return a; });
            Assert.Contains(patched, p => p.DeclaringType == target.declaringType && p.Name == target.methodName);
        }

        // The Runner ticks every frame: an unanswered claim turns into a slam after 0.75 s.
        var c = w.SpawnSafe();
        // At the back handle with no partner, the claim goes unanswered; 0.8 s is past the 0.75 s
        // window.
        w.Me.transform.position = c.StandPoint(0);
        c.InteractItem();
        StandIn.Frames(0.8f);
        // SlammedAt is keyed by a tuple whose first item is the cargo id.
        Assert.Contains(Carry.SlammedAt.Keys, k => k.Item1 == c.NetworkObjectId);
        // The config holds six entries, while the menu lists seven in its own order, with the
        // Spawn safe button first.
        Assert.Equal(6, Object.FindObjectOfType<Plugin>().Config.Entries.Count);
        Assert.Equal(new[] { "Spawn safe", "Verbose log", "Solo drag", "Value lost per drop", "Value floor", "Drop noise range (m)", "Solo drag speed" },
            MenuApi.Entries.Where(e => e.Category == "Heavy Scrap").Select(e => e.Name));
    }

    [Fact]
    public void WithoutModMenuNoEntriesAreMade()
    {
        Play.Start(modMenu: false);
        // Without ModMenu the entry list stays empty.
        Assert.Empty(MenuApi.Entries);
    }

    [Fact]
    public void ItemsAreBuiltOnceRegisteredAndListedOnce()
    {
        var w = Play.Start();
        var prefab = Registry.SafePrefab;
        Assert.NotNull(prefab);
        Assert.False(prefab.activeInHierarchy);
        Assert.Equal(Color.grey.r, prefab.GetComponent<Renderer>().material.color.r);
        // The safe is the only network prefab registered.
        Assert.Equal(new[] { prefab }, w.Network.NetworkPrefabs);
        var cargo = prefab.GetComponent<HeavyCargo>();
        Assert.Equal(("Safe", "Safe", 1.6f), (cargo.Kind, cargo.itemProperties.itemName, cargo.itemProperties.weight));
        Assert.NotNull(cargo.LoopSource);

        // The menu's start builds nothing more, and the list takes each item once.
        new GameObject("MenuManager").AddComponent<MenuManager>();
        StandIn.Frame();
        Assert.Same(prefab, Registry.SafePrefab);
        Assert.Single(w.Network.NetworkPrefabs);
        Assert.Equal(new[] { cargo.itemProperties }, w.Round.allItemsList.itemsList);
        // Two more calls still leave one entry, so adding skips an item that is already listed.
        Registry.AddToItemList(w.Round);
        Registry.AddToItemList(w.Round);
        Assert.Single(w.Round.allItemsList.itemsList);

        var safe = w.SpawnSafe();
        safe.SetScrapValue(77);
        // Setting a value updates the scan node's subtext to what ScanText gives for that value.
        Assert.Equal(Registry.ScanText(160f, 77), safe.GetComponentInChildren<ScanNodeProperties>(true).subText);
    }
}
