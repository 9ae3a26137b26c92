using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// A building being placed, drawn at the cursor: the same picture it
/// will build as, but see-through and tinted red where it cannot sit.
/// Drawn for the turn that is showing.
/// </summary>
public partial class GhostLayer : Node2D
{
    /// <summary>
    /// Only a blocked ghost changes colour through Tint; an open one keeps its own colours and is
    /// only faded to this alpha.
    /// </summary>
    public const float GhostAlpha = 0.7f; // the ghost's opacity
    public static readonly Color GhostBlockedTint = new(1f, 0.45f, 0.45f, 1f);

    bool _iso = true;
    int _turn; // Iso.Turns index

    /// <summary>The ground heights the ghost stands on.</summary>
    public required HeightField Heights { get; init; }

    Ghost _ghost;
    Mirror _mirror;
    Building _warm;
    private const float SharpZoom = 1f; // at or above this zoom, pixels are drawn sharp

    public void SetMirror(Mirror mirror)
    {
        _mirror = mirror;
    }

    public void SetView(bool iso, int turn)
    {
        var built = iso && (!_iso || turn != _turn); // turned, or switched on: warm the pictures for the new view
        (_iso, _turn) = (iso, turn);
        if (built) {
            // The ghost being shown comes first; with none, the building last handed to Warm is
            // warmed instead.
            var building = _ghost?.Building ?? _warm;
            if (building != null) {
                DrawAhead(building);
            }
        }

        QueueRedraw();
    }

    // Crisp pixels when close, mipmapped smoothing when far.
    public void SetZoom(float zoom)
    {
        TextureFilter = zoom >= SharpZoom ? CanvasItem.TextureFilterEnum.Nearest : CanvasItem.TextureFilterEnum.LinearWithMipmaps;
    }

    public static Color Tint(bool blocked) => blocked ? GhostBlockedTint with { A = GhostAlpha } : new Color(1, 1, 1, GhostAlpha);

    /// <summary>
    /// Shows what is being placed at the cursor, warming its picture when
    /// it differs from the one showing. `null` clears.
    /// </summary>
    public void Show(Ghost ghost)
    {
        // Ghost is a record, so this compares by value: an equal ghost neither warms nor redraws.
        if (ghost == _ghost) {
            return;
        }

        // Read before the swap, so the check below compares against the picture that was showing.
        var building = _ghost?.Building;
        _ghost = ghost;

        // Only Kind and Look choose the picture, so moving the same building does not warm again.
        if (ghost?.Building is { } shown && (building == null || building.Kind != shown.Kind || building.Look != shown.Look)) {
            DrawAhead(shown); // a different picture than what is showing: warm it
        }

        QueueRedraw();
    }

    /// <summary>Warms the picture a building is shown as, ahead of placing it.</summary>
    public void Warm(Building building)
    {
        _warm = building;
        if (building != null) {
            DrawAhead(building);
        }
    }

    public override void _Draw()
    {
        if (_ghost is not { } ghost || _mirror == null) {
            return;
        }

        var tint = Tint(ghost.Blocked);
        if (!_iso) {
            if (ghost.Building is { } flat) {
                DrawFlat(flat, tint);
            }

            return;
        }

        var art = StructureArt.For(_turn);
        if (ghost.Building is { } building) {
            if (art.BuildingSoon(building, _mirror.Map, Redraw) is { } sprite) {
                // Footprint centre in tiles, times 32 flat pixels: X 3 and W 2 give (3 + 1) * 32 =
                // 128.
                Place(sprite, (new Vector2(building.X, building.Y) + new Vector2(building.W, building.H) / 2) * 32, tint);
            }
        } else if (ghost.Site is { } lot) {
            var sprite = LotArt.Shared.GetSoon(lot, LotState.InUse, _mirror.GroundUnder(lot), ghost.SiteKind, LotArt.RoadCorners(_mirror.Map, lot), _turn, Redraw);
            var outline = lot.Placement.Outline();
            if (sprite != null)
            {
                Place(sprite, new Vector2((float)outline.CenterX, (float)outline.CenterY) * 32, tint);
            }
        }
    }

    /// <summary>
    /// Warms the sprites of one building in every facing, and for lawn
    /// buildings at each row offset, so turning it shows no blank.
    /// Nothing draws, the calls are only there to start the work.
    /// </summary>
    void DrawAhead(Building building)
    {
        if (!_iso || _mirror?.Tuning.SpecFor(building.Kind) is not { } spec) {
            return;
        }

        var art = StructureArt.For(_turn);
        // Lawn buildings are warmed at X, X + 1, X + 2 and X + 3.
        var rows = Recreation.OnLawn(building.Kind) ? 4 : 1;
        foreach (var facing in new[] { Facing.West, Facing.North, Facing.East, Facing.South }) {
            var (w, h) = Stations.Size(spec, facing);
            for (var row = 0; row < rows; row++) {
                // No map and an empty callback: the result is dropped and nothing is asked to
                // redraw.
                art.BuildingSoon(building with { X = building.X + row, W = w, H = h, Facing = facing }, null, () => { });
            }
        }
    }

    void Redraw()
    {
        // Guards a callback that arrives after this node was freed.
        if (IsInstanceValid(this)) {
            QueueRedraw();
        }
    }

    void Place(StructureSprite sprite, Vector2 flat, Color modulate)
    {
        // Projected for the current turn, then raised by the ground height, since screen y grows
        // downward.
        var anchor = Iso.Turns[_turn].Project(flat) - new Vector2(0, Heights.Lift(flat));
        if (sprite.Yard is { } yard) {
            // The yard goes first so the building draws over it; both snap to whole pixels.
            DrawTexture(yard.Texture, (anchor + yard.Offset).Round(), modulate);
        }

        DrawTexture(sprite.Texture, (anchor + sprite.Offset).Round(), modulate);
    }

    void DrawFlat(Building building, Color modulate)
    {
        var rect = new Rect2(new Vector2(building.X, building.Y) * 32, new Vector2(building.W, building.H) * 32);
        DrawRect(rect, MapView.BuildingEdge * modulate);
        // Inset by 2 over the edge colour, leaving a 2-pixel border.
        DrawRect(rect.Grow(-2), MapView.BuildingColor(building.Kind) * modulate);
    }
}
