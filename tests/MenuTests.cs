// Jobs 3 and 4: the ModMenu page's test spawn and settings.
using System.Linq;
using BepInEx.Configuration;
using HeavyScrap;
using ModMenu;
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void TheHostSpawnsATestSafeOnTheFloorAhead()
    {
        var w = Play.Start();
        w.Me.transform.position = new Vector3(1f, 0f, 1f);
        string answer = MenuApi.Press("Heavy Scrap", "Spawn safe");

        var c = Assert.Single(HeavyCargo.All);
        // The button's answer quotes the value with a dollar sign.
        Assert.Equal($"spawned a safe (${c.scrapValue})", answer);
        // From (1, 0, 1) the safe appears 2.5 m further along z and 0.3 m up.
        Assert.Equal(new Vector3(1f, 0.3f, 3.5f), c.transform.position);
        Assert.True(c.NetworkObject.IsSpawned);
        // The value is also synced under the safe's network id.
        Assert.Equal(c.scrapValue, w.Rounds.SyncedValues[c.NetworkObjectId]);
        Assert.InRange(c.scrapValue, 60, 100);
        Assert.True(Play.Logged("Spawned a test safe") && Play.Logged("debug spawn Safe"));
    }

    [Fact]
    public void TheSpawnButtonIsDisabledWithoutASafeOrAGameAndSpawnsNothingOnAClient()
    {
        var w = Play.Start();
        // With no local player the button answers "not in a game"; once the prefab is destroyed it
        // answers "safe not built".
        GameNetworkManager.Instance.localPlayerController = null;
        Assert.Equal("not in a game", MenuApi.Press("Heavy Scrap", "Spawn safe"));
        Object.Destroy(Registry.SafePrefab);
        Assert.Equal("safe not built", MenuApi.Press("Heavy Scrap", "Spawn safe"));

        // A client pressing the button gets no safe.
        Play.Start(host: false);
        MenuApi.Press("Heavy Scrap", "Spawn safe");
        Assert.Empty(HeavyCargo.All);
    }

    [Fact]
    public void TheVerboseToggleTurnsTheHostsTiltLineOnAndOff()
    {
        var w = Play.Start();
        // Five of the seven menu entries carry a setting, in this order; Spawn safe and Verbose
        // log are the two without one.
        Assert.Equal(new ConfigEntryBase[] { Plugin.SoloDrag, Plugin.DropPenalty, Plugin.ValueFloor, Plugin.DropNoiseRange, Plugin.SoloSpeed },
            MenuApi.Entries.Where(e => e.Category == "Heavy Scrap" && e.Setting != null).Select(e => e.Setting));
        var (c, remote) = w.PairLift();
        w.Hold(c, remote, 1.5f);
        // Without verbose logging, 1.5 s of carrying writes no tilt line.
        Assert.False(Play.Logged("HeavyScrap host: tilt"));

        Assert.Equal("verbose log on", MenuApi.Set("Heavy Scrap", "Verbose log", true));
        Assert.True(Plugin.VerboseLog.Value);
        w.Hold(c, remote, 2.05f);
        // 2.05 s with verbose logging on writes exactly two tilt lines.
        Assert.Equal(2, Plugin.Log.Lines.Count(l => l.Contains("HeavyScrap host: tilt")));

        Assert.Equal("verbose log off", MenuApi.Set("Heavy Scrap", "Verbose log", false));
        w.Hold(c, remote, 2f);
        // Once it is turned off, the next 2 s add none, so the count stays at two.
        Assert.Equal(2, Plugin.Log.Lines.Count(l => l.Contains("HeavyScrap host: tilt")));
    }
}
