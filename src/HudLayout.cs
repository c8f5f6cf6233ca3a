/*
 * Estimates where the hotbar sits from slot rectangles. It keeps boxes on screen, joins neighbours
 * into rows with a union-find, and takes the lowest row that spans the screen centre, falling back
 * to fixed shares of the screen. FitFont shrinks a font size until a measured width fits.
 */
using System;
using System.Collections.Generic;

namespace HeavyScrap;

/// <summary>finds the game's hotbar on screen from its slot boxes</summary>
internal static class HudLayout
{
    internal const float FallbackWidthShare = 0.343f;
    internal const float FallbackTopShare = 0.8f;

    /// <summary>
    /// The hotbar's centre, top and width on a w x h screen: the lowest row of slots that spans the
    /// centre, or the fallback shares when there is none
    /// </summary>
    internal static void Hotbar(float w, float h, IList<SlotBox> boxes, out float cx, out float top, out float width)
    {
        // Defaults on a 1920 × 1080 screen: cx 960, top 864, width about 659.
        cx = w / 2f; top = h * FallbackTopShare; width = w * FallbackWidthShare;
        if (boxes == null || boxes.Count == 0) { return; }

        List<SlotBox> live = new List<SlotBox>();
        foreach (SlotBox b in boxes)
        {
            // Keeps boxes over 2 px each way that lie at least partly on screen.
            if (b.W > 2f && b.H > 2f && b.X1 > 0f && b.X0 < w && b.Y1 > 0f && b.Y0 < h) { live.Add(b); }
        }
        if (live.Count == 0) { return; }
        live.Sort((a, b) => a.X0.CompareTo(b.X0));

        // group the boxes into rows: their bottoms line up and the gap between them is under a slot's size
        int[] group = new int[live.Count];
        for (int i = 0; i < live.Count; i++) { group[i] = i; }
        Func<int, int> root = null;
        // Finds a group's root and flattens the path on the way so later lookups are short.
        root = x => group[x] != x ? (group[x] = root(group[x])) : group[x];
        for (int a = 0; a < live.Count; a++) for (int b = a + 1; b < live.Count; b++)
        {
            SlotBox sa = live[a], sb = live[b];
            float span = Math.Max(Math.Max(sa.W, sb.W), Math.Max(sa.H, sb.H));
            // Bottoms must lie within half of the taller box's height.
            bool lineUp = Math.Abs(sa.Y1 - sb.Y1) < 0.5f * Math.Max(sa.H, sb.H);
            // The gap is negative when the two boxes overlap across x.
            float gap = Math.Max(sa.X0, sb.X0) - Math.Min(sa.X1, sb.X1);
            if (lineUp && gap < span) { group[root(b)] = root(a); }
        }

        float best = float.MinValue, l = 0f, r = 0f, rowTop = 0f;
        HashSet<int> rows = new HashSet<int>();
        for (int i = 0; i < live.Count; i++)
        {
            int g = root(i);
            if (!rows.Add(g)) { continue; }
            float rl = float.MaxValue, rr = float.MinValue, rt = float.MaxValue, rb = float.MinValue;
            for (int j = 0; j < live.Count; j++) { if (root(j) == g) { rl = Math.Min(rl, live[j].X0); rr = Math.Max(rr, live[j].X1); rt = Math.Min(rt, live[j].Y0); rb = Math.Max(rb, live[j].Y1); } }
            if (rl <= cx && rr >= cx && rb > best) { best = rb; l = rl; r = rr; rowTop = rt; }        // lowest such row
        }
        // No row spans the centre, so the defaults stand.
        if (best == float.MinValue) { return; }                          // nothing of it on this screen

        // The row's top edge is used only when it lies in the lower half of the screen.
        if (rowTop > h * 0.5f && rowTop < h) { top = rowTop; }
        float half = Math.Max(cx - l, r - cx);
        // Twice the wider half, kept within 15% to 90% of w: a row from 800 to 1100 on 1920 gives
        // half 160 and width 320.
        width = Math.Min(Math.Max(2f * half, w * 0.15f), w * 0.9f);
    }

    /// <summary>the largest size up to want, not below 8, whose measure fits maxWidth</summary>
    internal static int FitFont(int want, float maxWidth, Func<int, float> measure)
    {
        int size = want;
        // Tries each size downward, one measure call per size; it returns 8 even when 8 does not
        // fit, and returns want unchanged when want is 8 or less.
        while (size > 8 && measure(size) > maxWidth) { size--; }
        return size;
    }
}
