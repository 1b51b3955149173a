/*
 * Computes widget window positions in physical pixels from a list of monitor work areas, without
 * touching any UI. Positions address the whole transparent canvas, while margins and edges apply
 * to the opaque body, which lies inset pixels inside it; Grow and the width-minus-inset terms
 * convert between the two. Initial chooses a saved position or the default corner, and Snap
 * settles a dragged window onto the nearby edges of its monitor. Both end in ClampInto, so the
 * body stays on one monitor.
 */
namespace TalriRia.Services;

/// <summary>
/// A rectangle in physical pixels, used for monitor work areas and window bounds.
/// </summary>
public readonly record struct PxRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>Area of overlap with <paramref name="o"/> (0 when disjoint).</summary>
    public long OverlapArea(PxRect o)
    {
        // Example: (0,0,100,100) and (50,50,100,100) give w = 100 - 50 = 50 and h = 50, so the
        // area is 2500; rectangles that only touch or stand apart give w or h of 0 or less, so the
        // area is 0.
        long w = Math.Min(Right, o.Right) - Math.Max(X, o.X);
        long h = Math.Min(Bottom, o.Bottom) - Math.Max(Y, o.Y);
        return (w > 0 && h > 0) ? w * h : 0;
    }
}

/// <summary>
/// Where a closeable desktop widget starts, and how it settles at the desktop
/// edges. A pure function of the given work areas, so every monitor is taken
/// into account.
/// </summary>
public static class DesktopWidgetPlacement
{
    /// <summary>Inset from the work-area edge both initially and after a settle.</summary>
    public const int EdgeMargin = 12;

    /// <summary>
    /// How close the visible body must be to an edge to settle onto it (px).
    /// Farther than this, a drag keeps its free position.
    /// </summary>
    public const int SnapDistance = 24;

    /// <summary>
    /// Initial position in physical pixels. A saved position wins only when it
    /// still lands on a monitor; mostly-offscreen coordinates revert to the
    /// primary-work-area corner. <paramref name="inset"/> is the empty
    /// transparent canvas around the opaque body.
    /// </summary>
    public static (int X, int Y) Initial(int? savedX, int? savedY, int width, int height, int inset,
        IReadOnlyList<PxRect> workAreas, PxRect primaryWorkArea, int margin = EdgeMargin)
    {
        // Both saved coordinates and at least one work area are required; otherwise the default
        // corner is used.
        if (savedX is { } x0 && savedY is { } y0 && workAreas.Count > 0)
        {
            // At least half of the window must overlap the best-matching
            // monitor for the saved position to be reused; otherwise it
            // reverts to the default corner.
            var window = new PxRect(x0, y0, width, height);
            PxRect? bestArea = null;
            long best = 0;
            foreach (var a in workAreas)
            {
                long overlap = window.OverlapArea(a);
                // The strict comparison leaves bestArea null when the window touches no monitor,
                // and on a tie the earlier area wins.
                if (overlap > best) { best = overlap; bestArea = a; }
            }
            // Example: a 300×200 window needs at least 30000 px² of overlap, and exactly half
            // passes. The position is then clamped into that monitor's area, not the primary one.
            if (bestArea is { } ba && best * 2 >= (long)width * height)
                return ClampInto(x0, y0, width, height, Grow(ba, inset));
        }
        // Example: a primary area of (0,0,1920,1040) with width 300, inset 20 and margin 12 gives
        // x = 1920 - 12 - 280 = 1628, which puts the body's right edge at 1908, 12 px inside the
        // area.
        return DefaultCorner(width, height, inset, primaryWorkArea, margin);
    }

    /// <summary>Bottom-right corner of the primary work area.</summary>
    public static (int X, int Y) DefaultCorner(int width, int height, int inset, PxRect area, int margin = EdgeMargin)
        => ClampInto(
            area.Right - margin - (width - inset),
            area.Bottom - margin - (height - inset),
            width, height, Grow(area, inset));

    /// <summary>Area grown by the shadow inset, so window positions address the BODY within it.</summary>
    private static PxRect Grow(PxRect a, int inset)
        => new(a.X - inset, a.Y - inset, a.Width + 2 * inset, a.Height + 2 * inset);

    /// <summary>Keep a window of the given size fully inside the area.</summary>
    public static (int X, int Y) ClampInto(int x, int y, int width, int height, PxRect area)
    {
        int maxX = area.Right - width;
        int maxY = area.Bottom - height;
        // A window larger than the area is pinned to the left or top edge instead of being
        // clamped, because Math.Clamp throws when min exceeds max.
        x = maxX < area.X ? area.X : Math.Clamp(x, area.X, maxX);
        y = maxY < area.Y ? area.Y : Math.Clamp(y, area.Y, maxY);
        return (x, y);
    }

    /// <summary>
    /// Settle a just-moved window onto the work area it is mostly on: within
    /// <paramref name="snapDistance"/> of an edge, or past it, the visible BODY
    /// goes flush with that edge minus the margin; otherwise the position is
    /// kept. The result is always kept on the matched monitor.
    /// </summary>
    public static (int X, int Y) Snap(int x, int y, int width, int height, int inset,
        IReadOnlyList<PxRect> workAreas, int margin = EdgeMargin, int snapDistance = SnapDistance)
    {
        if (workAreas.Count == 0)
            return (x, y);

        // Monitor the window is mostly on; with no overlap at all, the first
        // one is used.
        var window = new PxRect(x, y, width, height);
        PxRect area = workAreas[0];
        // Starting at -1 lets the first area win when the window overlaps no area, since an
        // overlap of 0 still beats -1; ties keep the earlier area.
        long bestOverlap = -1;
        foreach (var a in workAreas)
        {
            long overlap = window.OverlapArea(a);
            if (overlap > bestOverlap) { bestOverlap = overlap; area = a; }
        }

        // BODY edges = canvas position + inset.
        int bodyLeft = x + inset, bodyTop = y + inset;
        int bodyRight = x + width - inset, bodyBottom = y + height - inset;

        // Left is tested before right, so in an area too narrow for both snaps the left edge wins.
        // Example: with area X = 0, margin 12, inset 20 and snap 24, a body left edge at 30 is 18
        // px from the line at 12, so x becomes -8 and the body sits at 12. A body left edge at 50
        // is 38 px away and keeps its position unless the right edge is close.
        if (Math.Abs(bodyLeft - (area.X + margin)) <= snapDistance || bodyLeft < area.X + margin)
            x = area.X + margin - inset;
        else if (Math.Abs(area.Right - margin - bodyRight) <= snapDistance || bodyRight > area.Right - margin)
            x = area.Right - margin - (width - inset);

        // Same rule vertically, with top tested before bottom; a body above the top margin line is
        // pulled down onto it.
        if (Math.Abs(bodyTop - (area.Y + margin)) <= snapDistance || bodyTop < area.Y + margin)
            y = area.Y + margin - inset;
        else if (Math.Abs(area.Bottom - margin - bodyBottom) <= snapDistance || bodyBottom > area.Bottom - margin)
            y = area.Bottom - margin - (height - inset);

        // Never strand the window between monitors or off the desktop.
        return ClampInto(x, y, width, height, Grow(area, inset));
    }
}
