using System;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// The world's lots, redrawn each time the mirror applies a frame's changes. Each built
/// lot paints a block in its zone's tint, inset by its height tier, with a darker stroke
/// along the side it faces; burning lots and building sites paint in their own tints.
public partial class LotLayer : Node2D
{
    // Front stroke width, and the block's inset per height tier.
    public const int FrontWidth = 3;
    /// <summary>
    /// Indexed by height tier minus one, so tier 1 insets 6 pixels on each side and tier 3 only 2:
    /// taller tiers fill more of the lot. Tiers above the table's length use the last entry.
    /// </summary>
    public static readonly int[] LotInset = [6, 4, 2];

    // What a vacant lot's tint fades toward.
    private static readonly Color VacantGray = new(0.42f, 0.42f, 0.42f);

    /// <summary>
    /// Setting this queues a redraw, so the toggle shows at once without waiting for the next
    /// mirror frame.
    /// </summary>
    public bool BuildingsShown
    {
        get => _buildingsShown;
        set
        {
            _buildingsShown = value;
            QueueRedraw();
        }
    }
    private bool _buildingsShown = true;

    private Mirror? _mirror;

    /// The tint of a lot whose vacancy marks it as a building site.
    private static readonly Color BuildingSite = new(0.7f, 0.56f, 0.36f);

    // The burning tint, shown in place of the tier color.
    private static readonly Color BurningColor = new(0.92f, 0.36f, 0.10f);
    private static readonly Color RubbleColor = new(0.30f, 0.27f, 0.25f);

    /// <summary>
    /// Keeps the mirror for _Draw and redraws only when a frame touched something this layer
    /// paints.
    /// </summary>
    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        _mirror = mirror;
        if (changes.Full || changes.Lots || changes.Built.Count > 0 || changes.Vacant.Count > 0
            || changes.Claim.Count > 0 || changes.Burning.Count > 0 || changes.Rubble.Count > 0)
            QueueRedraw();
    }

    private const float ClaimEdgeWidth = 2f;

    // Claim boundaries are overlays, not art: a 2px
    // stroke on just the sides where the claim ends.
    private void DrawClaimEdges(Mirror m)
    {
        // Claim edges are drawn per tile, not per lot, so a claim of any shape gets its outline
        // from the tiles that border it.
        int tile = TileAtlas.PixelsPerCell;
        for (int i = 0; i < m.TileCount; i++)
        {
            ushort stamp = m.Map.Claim[i];
            // Stamp 0 marks an unclaimed tile. A stamp with no matching lot draws nothing.
            if (stamp == 0 || !m.Lots.TryGet(stamp, out Lot lot)) continue;
            // Bit flags for the sides where the claim ends: 1 top, 2 right, 4 bottom, 8 left, in
            // screen space with y running down.
            int edges = SiteLooks.Edges(m.Map, i);
            if (edges == 0) continue;
            Color color = ClaimEdgeColor(Sites.KindOf(Sites.SectorOf(m.Map, lot)));
            // Tile index to pixel corner, row-major. With a width of 64, index 130 is column 2,
            // row 2.
            Vector2 corner = new Vector2(i % m.Width, i / m.Width) * tile;
            Vector2 far = corner + new Vector2(tile, tile);
            if ((edges & 1) != 0) DrawLine(corner, new(far.X, corner.Y), color, ClaimEdgeWidth, false);
            if ((edges & 2) != 0) DrawLine(new(far.X, corner.Y), far, color, ClaimEdgeWidth, false);
            if ((edges & 4) != 0) DrawLine(far, new(corner.X, far.Y), color, ClaimEdgeWidth, false);
            if ((edges & 8) != 0) DrawLine(new(corner.X, far.Y), corner, color, ClaimEdgeWidth, false);
        }
    }

    // One colour per site kind, so the boundary names what kind of site the stamp is.
    private static Color ClaimEdgeColor(SiteKind kind) => kind switch
    {
        SiteKind.MineHead => new Color(0.76f, 0.69f, 0.55f),
        SiteKind.LumberCamp => new Color(0.91f, 0.35f, 0.11f),
        _ => new Color(0.82f, 0.70f, 0.23f),
    };

    /// <summary>
    /// Draw order matters: claim edges, then rubble, then lots, so each later pass paints over the
    /// earlier ones wherever they overlap.
    /// </summary>
    public override void _Draw()
    {
        Mirror? m = _mirror;
        if (m is null) return;
        int tile = TileAtlas.PixelsPerCell;
        // The boundary only means something beside real structures: with buildings
        // hidden it would strand an outline around bare ground.
        if (_buildingsShown) DrawClaimEdges(m);
        // The whole rubble loop is skipped while buildings are hidden.
        if (_buildingsShown)
        for (int i = 0; i < m.TileCount; i++)
        {
            if (m.Map.Rubble[i] == 0) continue;
            // Rubble sits 4 pixels in from every side of its cell, so its square is the cell size
            // minus 8.
            Vector2 corner = new Vector2(i % m.Width, i / m.Width) * tile + new Vector2(4, 4);
            DrawRect(new Rect2(corner, new Vector2(tile - 8, tile - 8)), RubbleColor);
        }
        // This loop runs even with buildings hidden, because diagonal lots still draw their walls.
        // Square lots check the flag on each draw.
        foreach (Lot lot in m.Lots.All)
        {
            int anchor = m.Index(lot.X, lot.Y);
            // Only the anchor cell's Built, Vacant and Burning values decide how the whole lot
            // looks.
            if (m.Built[anchor] < 1) continue; // not built yet
            int stage = Tier(lot);
            bool boarded = m.Vacant[anchor] != 0;
            // Tier returns 1 to 3, so the index stays between 0 and 2.
            int inset = LotInset[Math.Min(stage, LotInset.Length) - 1];
            // A building site (Vacant 255) wins over burning, and burning wins over the tier
            // colour. Any nonzero Vacant, 255 included, also counts as boarded.
            Color color = m.Vacant[anchor] == 255 ? BuildingSite
                : m.Map.Burning[anchor] != 0 ? BurningColor : BuildingColor(lot, stage, boarded);
            // A diagonal lot draws as its own box, rotated along its outline.
            if (lot.Placement.IsDiagonal)
            {
                DrawDiagonal(lot, stage, inset, color, boarded);
                continue;
            }
            // The lot's cell rectangle shrunk by the inset on every side. A 2×1 lot with 16-pixel
            // cells and inset 6 comes out 20×4 pixels.
            Rect2 body = new(new Vector2(lot.X, lot.Y) * tile + new Vector2(inset, inset),
                new Vector2(lot.W, lot.H) * tile - new Vector2(2 * inset, 2 * inset));
            if (_buildingsShown) DrawRect(body, color);
            // The front stroke, darker, on the side the lot faces.
            if (_buildingsShown) DrawRect(Front(body, lot.Facing), color.Darkened(0.45f));
            // Corners go clockwise from the top left, which is the order DrawBoards needs for its
            // diagonals.
            if (_buildingsShown && boarded)
                DrawBoards(new[] { body.Position, new Vector2(body.End.X, body.Position.Y), body.End,
                    new Vector2(body.Position.X, body.End.Y) }, color);
        }
    }

    // Three stages, for height. Housing grows with density (Lot.Type, the home bin);
    // every other zone stands at the top tier.
    public static int Tier(Lot lot)
    {
        // Any zone other than Zoning is always tier 3. Unlisted home types also fall to 3.
        if (lot.Zone != Zone.Housing) return 3;
        return lot.Type switch { HomeType.House => 1, HomeType.Duplex or HomeType.Triplex or HomeType.Rowhouses => 2, _ => 3 };
    }

    // The building's block keeps its zone's tint, darker per tier and a little lighter
    // per variant, so a street reads by district at a glance. A vacant lot fades toward
    // gray (VacantFade).
    private const float VacantFade = 0.8f;

    public static Color BuildingColor(Lot lot, int stage, bool vacant)
    {
        Color tint = TileAtlas.ColorOf(lot.Zone);
        // Stage 1 darkens by 0.35 and stage 3 by 0.55. Each variant step lightens by 0.05.
        Color shaded = tint.Darkened(0.25f + 0.1f * stage).Lightened(0.05f * lot.Variant);
        // A vacant block keeps 20% of its tint and takes 80% gray.
        return vacant ? shaded.Lerp(VacantGray, VacantFade) : shaded;
    }

    /// A diagonal lot's box, rotated along its outline: walls in the zone's fill, then
    /// the block and its front stroke.
    private void DrawDiagonal(Lot lot, int stage, int inset, Color color, bool vacant)
    {
        // Centre and half-extents come in cells and are scaled to pixels. Along and back are
        // directions and stay unscaled.
        LotOutline o = lot.Placement.Outline();
        Vector2 center = new Vector2((float)o.CenterX, (float)o.CenterY) * TileAtlas.PixelsPerCell;
        Vector2 along = new((float)o.AlongX, (float)o.AlongY);
        Vector2 back = new((float)o.BackX, (float)o.BackY);
        float halfAlong = (float)o.HalfAlong * TileAtlas.PixelsPerCell;
        float halfBack = (float)o.HalfBack * TileAtlas.PixelsPerCell;

        // The full outline, drawn before the buildings check, so it stays visible when buildings
        // are hidden.
        var walls = Box(center, along, back, halfAlong, halfBack);
        DrawColoredPolygon(walls, TileAtlas.OpaqueZoneFill(lot.Zone, stage));

        // Buildings hidden keeps the walls: they mark where the ground is worked; the
        // block and its front stroke go, as the square lot's do.
        if (!_buildingsShown) return;
        var body = Box(center, along, back,
            halfAlong - inset, halfBack - inset);
        DrawColoredPolygon(body, color);
        const float StrokeWidth = 1.5f; // the square front's stroke, on the tilted face
        // The strip sits on the -back side with half-thickness 1.5, so it is 3 pixels thick in
        // total (FrontWidth). Its outer edge meets the body's edge.
        Vector2 facade = center - back * (halfBack - inset - StrokeWidth);
        DrawColoredPolygon(Box(facade, along, back, halfAlong - inset, StrokeWidth), color.Darkened(0.45f));
        if (vacant) DrawBoards(body, color);
    }

    /// <summary>
    /// Needs exactly four corners in order around the block, so that 0–2 and 1–3 are its diagonals.
    /// </summary>
    private void DrawBoards(Vector2[] corners, Color color)
    {
        // Dark boards across the block's diagonals: boarded shut. Corners come in order
        // around the block (see Box).
        Color boards = color.Darkened(0.5f);
        DrawLine(corners[0], corners[2], boards, 1f);
        DrawLine(corners[1], corners[3], boards, 1f);
    }

    // Corners around a center: the general form (Rect is the unrotated case), for walls
    // that run along a diagonal lot's outline.
    private static Vector2[] Box(Vector2 center, Vector2 along, Vector2 back,
        float halfAlong, float halfBack) => new[]
    {
        center - along * halfAlong - back * halfBack, center + along * halfAlong - back * halfBack,
        center + along * halfAlong + back * halfBack, center - along * halfAlong + back * halfBack,
    };

    /// <summary>
    /// South, and any unlisted facing, takes the bottom strip.
    /// </summary>
    private static Rect2 Front(Rect2 r, Facing facing) => facing switch
    {
        Facing.North => new Rect2(r.Position, new Vector2(r.Size.X, FrontWidth)),
        Facing.East => new Rect2(r.End.X - FrontWidth, r.Position.Y, FrontWidth, r.Size.Y),
        Facing.West => new Rect2(r.Position, new Vector2(FrontWidth, r.Size.Y)),
        _ => new Rect2(r.Position.X, r.End.Y - FrontWidth, r.Size.X, FrontWidth),
    };
}
