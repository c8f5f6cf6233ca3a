// Job 16: the HUD that Runner.OnGUI draws above the hotbar.
using System.Linq;
using UnityEngine;
using Xunit;

public class HudTests
{
    [Fact]
    public void TheHudShowsTipTiltPartnerAndKeysAboveTheHotbar()
    {
        var w = Play.Start();
        // Four seconds with nothing carried draw nothing at all.
        StandIn.Frames(4f);
        Assert.Empty(GUI.Drawn);

        var (c, remote) = w.PairLift();
        var ladder = new GameObject("Ladder").AddComponent<InteractTrigger>();
        ladder.isLadder = true;
        ladder.Interact(w.Me.transform);
        w.Hold(c, remote, 0.1f);

        // The slot frames span 825..1095 with their tops at 990; the bar takes the hotbar's width, at least 15 % of the screen.
        var texts = GUI.Drawn.Where(d => d.Text != null).ToList();
        Assert.Equal(new[] { "both crouch 1 s: set down      [G] let go", "Carrying with Player 1", "Not up a ladder with that." },
            texts.Select(d => d.Text).Distinct());
        // GUI y grows downward, so each text lies lower than the one drawn two places after it,
        // and the lines stack upward.
        Assert.True(texts.Zip(texts.Skip(2)).All(p => p.First.Rect.y > p.Second.Rect.y));
        Assert.All(texts, d => Assert.True(d.Rect.y + d.Rect.height <= 990f));
        // The tilt bar is the only untexted 8 px rect drawn at alpha 0.45.
        var bar = GUI.Drawn.Single(d => d.Text == null && d.Rect.height == 8f && d.Color.a == 0.45f).Rect;
        // The 270 px slot span is narrower than 15 % of 1920, which is 288, so the bar is 288 wide
        // and is centred on 960 at x 816.
        Assert.Equal((816f, 288f), (bar.x, bar.width));
        // A 2 px mark is centred at 70 % of the bar: 816 + 201.6 - 1.
        Assert.Contains(GUI.Drawn, d => d.Rect.width == 2f && d.Rect.x == bar.x + bar.width * 0.7f - 1f);

        Screen.width = 800;
        remote.playerUsername = new string('x', 100);
        StandIn.Frame();
        var name = GUI.Drawn.Last(d => d.Text != null && d.Text.StartsWith("Carrying with x"));
        Assert.InRange(name.FontSize, 8, 16);
        // At half a font size per character, the name must fit 90 % of the 800 px screen less 16
        // px, which is 704 px.
        Assert.True(name.Text.Length * name.FontSize * 0.5f <= 800 * 0.9f - 16f);
    }
}
