using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>Decks: the roadway slab a bridge has been laid on top of, with a railing down each side, drawn by one
/// layer rather than a node per deck tile.</summary>
public partial class DeckLayer : Node2D
{
    public const float Width = 26;
    public const float RailWidth = 1.5f;

    public static readonly Color Slab = Color.Color8(179, 174, 164);
    public static readonly Color Rail = Color.Color8(125, 120, 112);

    Mirror? _mirror;

    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        _mirror = mirror;
        if (changes.Full || changes.Deck.Count > 0 || changes.Network.Count > 0 || changes.Rail.Count > 0)
        {
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        if (_mirror is not { } mirror)
        {
            return;
        }

        Map map = mirror.Map;
        for (var y = 0; y < map.Height; y++)
        {
            for (var x = 0; x < map.Width; x++)
            {
                if (!Bridges.IsDeck(map, map.Index(x, y)))
                {
                    continue;
                }

                var (along, half) = Span(Bridges.Axis(map, x, y));
                // Tiles are 32 pixels, so tile (2, 3) is centred at (80, 112).
                var center = (new Vector2(x, y) + new Vector2(0.5f, 0.5f)) * 32f;
                // Along turned a quarter turn, pointing from one railing to the other.
                var across = new Vector2(-along.Y, along.X);

                // The slab goes first so the railings paint over its edges.
                Band(center, along, across, half, -Width / 2, Width / 2, Slab);
                // Each railing is the outer 1.5 pixels of the 26-pixel deck: -13 to -11.5 and 11.5
                // to 13.
                Band(center, along, across, half, -Width / 2, -Width / 2 + RailWidth, Rail);
                Band(center, along, across, half, Width / 2 - RailWidth, Width / 2, Rail);
            }
        }
    }

    /// <summary>The direction a bridge runs along, as a unit vector, and half a tile's length along it. An axis below
    /// zero is taken as axis 2.</summary>
    public static (Vector2 Along, float Half) Span(int axis)
    {
        if (axis < 0)
        {
            axis = 2;
        }

        var direction = new Vector2(Roads.Dx[axis], Roads.Dy[axis]);
        // A direction of (1, 0) gives half 16, spanning the 32-pixel tile; (1, 1) gives about
        // 22.6, reaching the tile's corners.
        return (direction.Normalized(), 16f * direction.Length());
    }

    /// <summary>
    /// from and to are offsets across the centre line; the quad runs half either way along it.
    /// </summary>
    void Band(Vector2 center, Vector2 along, Vector2 across, float half, float from, float to, Color color) =>
        DrawColoredPolygon(
        [
            center - along * half + across * from,
            center + along * half + across * from,
            center + along * half + across * to,
            center - along * half + across * to,
        ], color);
}
