using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// The edge of each land use: a stripe just inside every side where a zoned tile meets a tile of
/// another zone or none, in its zone's colour, so two zones lying at the same height stay apart.
/// One _Draw for the whole map.
/// </summary>
public partial class ZoneEdges : Node2D
{
    const float StripeWidth = 2f;

    Host.Mirror _mirror;

    /// <summary>Keeps the mirror, and redraws when a zone changed.</summary>
    public void Refresh(Host.Mirror mirror, Host.MirrorChanges changes)
    {
        _mirror = mirror;
        if (changes.Full || changes.Zone.Count > 0)
            QueueRedraw();
    }

    public override void _Draw()
    {
        var m = _mirror;
        if (m is null) return;
        var map = m.Map;
        const float tile = TileAtlas.PixelsPerCell;
        for (int i = 0; i < map.TileCount; i++)
        {
            var zone = (Zone)map.Zone[i];
            if (!zone.IsPainted() && zone != Zone.Site) continue;
            int x = i % map.Width, y = i / map.Width;
            var color = TileAtlas.ColorOf(zone);
            var corner = new Vector2(x, y) * tile;
            // The four sides in turn: north, east, south, west. The map's own border draws no stripe.
            for (int side = 0; side < 4; side++)
            {
                int nx = x + Roads.Dx[side * 2], ny = y + Roads.Dy[side * 2];
                if (!map.InBounds(nx, ny) || map.Zone[map.Index(nx, ny)] == map.Zone[i]) continue;
                var stripe = side switch
                {
                    0 => new Rect2(corner, new Vector2(tile, StripeWidth)),
                    1 => new Rect2(corner + new Vector2(tile - StripeWidth, 0), new Vector2(StripeWidth, tile)),
                    2 => new Rect2(corner + new Vector2(0, tile - StripeWidth), new Vector2(tile, StripeWidth)),
                    _ => new Rect2(corner, new Vector2(StripeWidth, tile)),
                };
                DrawRect(stripe, color);
            }
        }
    }
}
