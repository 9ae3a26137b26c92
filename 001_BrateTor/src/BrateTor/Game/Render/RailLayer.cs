using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

// Track lines, generated rather than painted: each tile's links gather into a single
// centre node, so a two-branch turn is a smooth arc and a junction or dead end is a short
// fan — exactly like roads.
public partial class RailLayer : Node2D
{
    // Textures shared by every layer, one per track look and pass.
    static readonly ConcurrentDictionary<(TrackArt.Key, TrackArt.Pass), ImageTexture>
        Drawn = new();

    /// <summary>
    /// Tiles listed here are left undrawn; SetSkip replaces the whole set on each call.
    /// </summary>
    readonly HashSet<int> _skip = new();
    readonly List<int> _ghostTiles = new();
    Host.Mirror _mirror;
    Map _ghostMap;
    IReadOnlyList<Building> _ghostBuildings;

    bool _gates;
    // Whether tracks over a road draw gates; a change redraws.
    public bool Gates
    {
        get => _gates;
        set
        {
            if (_gates == value)
                return;
            _gates = value;
            QueueRedraw();
        }
    }

    // Redraws only when rail, network or building changes arrive, or on a full push.
    public void Refresh(Host.Mirror mirror, Host.MirrorChanges changes)
    {
        _mirror = mirror;
        if (changes.Full || changes.Rail.Count > 0 || changes.Network.Count > 0 ||
            changes.Buildings)
            QueueRedraw();
    }

    // Tiles left undrawn until the next change of the set; an unchanged empty set costs
    // no redraw.
    public void SetSkip(IReadOnlyCollection<int> skip)
    {
        // Only an empty set replacing an empty set is skipped; any non-empty set redraws even if
        // it matches the current one.
        if (skip.Count == 0 && _skip.Count == 0)
            return;
        _skip.Clear();
        _skip.UnionWith(skip);
        QueueRedraw();
    }

    // The build cursor: tiles of a line being laid, drawn on the given map. A null map
    // clears it.
    public void ShowGhost(Map map,
        IReadOnlyList<int> tiles, IReadOnlyList<Building> buildings)
    {
        if (map is null && _ghostMap is null)
            return;
        _ghostMap = map;
        _ghostBuildings = buildings;
        _ghostTiles.Clear();
        // Tiles are kept only alongside a map, so clearing the ghost also empties its tile list.
        if (map is not null)
            _ghostTiles.AddRange(tiles);
        QueueRedraw();
    }

    // Everything that decides a track's look, and nothing that does not — so it IS the
    // cache key. Bare track carries its links and platform side; track over a road also
    // carries the road's width, its axis and whether gates draw.
    public static TrackArt.Key KeyOf(Map map, int x, int y, bool gates,
        IReadOnlyList<Building> buildings = null)
    {
        int links = Rails.Links(map, x, y);
        // An off-map exit counts as a link toward that edge.
        int pip = Borders.OffMap(map, x, y, ExportMode.Rail);
        // A negative result means no off-map exit here; otherwise it is the direction whose bit is
        // set.
        if (pip >= 0)
            links |= 1 << pip;
        // Bare track keys carry radius 0, no diagonal flag and no gates, so toggling Gates never
        // changes a bare track's key.
        if (!Roads.IsRoad(map, x, y))
            return new TrackArt.Key(links, 0, false, false, PlatformSide(map, x, y, buildings));
        // Ballast sized by the road's kind.
        int si = Roads.IsDirt(map, x, y) ? 12 : Roads.IsStreet(map, x, y) ? 16 : 22;
        // Radius is half the ballast size: dirt 12 gives 6, street 16 gives 8, any other road 22
        // gives 11.
        int radius = si / 2;
        int shared = Roads.Links(map, x, y);
        // Rail ties follow the road's own tangent. A bare track has no road to borrow
        // one from, so it falls back to the rail's own links.
        bool diagonal = (shared & 0b0100_0100) != 0 || (shared == 0 && (links & 0b0001_0001) != 0);
        // Track over a road never carries a platform side.
        return new TrackArt.Key(links, radius, diagonal, gates, -1);
    }

    // Which face of a station's platform this tile is, as a pass-slot — and -1 wherever
    // nothing qualifies: no buildings given, a tile that is not platform, or no station
    // whose platform holds it.
    public static int PlatformSide(Map map, int x, int y, IReadOnlyList<Building> buildings)
    {
        if (buildings is null || !Stations.IsPlatform(map, map.Index(x, y)))
            return -1;
        foreach (var b in buildings)
        {
            if (!Stations.HasPlatform(b))
                continue;
            var plat = Stations.Platform(b);
            if (plat.Contains(new Tile(x, y)))
                return 2 * (byte)b.Facing;
        }
        return -1;
    }

    /// <summary>
    /// GetOrAdd may run the painter more than once under contention, but only one texture is kept
    /// per key and pass.
    /// </summary>
    static ImageTexture Texture(TrackArt.Key key, TrackArt.Pass pass) =>
        Drawn.GetOrAdd((key, pass), k =>
        {
            // A 48×48 Rgba8 image needs Paint to return exactly 48 * 48 * 4 = 9216 bytes.
            var img = Image.CreateFromData(
                48, 48, false, Image.Format.Rgba8,
                TrackArt.Paint(k.Item1, k.Item2));
            // Edge pixels fixed before the mipmaps, so a scaled-down track keeps no seam.
            img.FixAlphaEdges();
            img.GenerateMipmaps();
            return ImageTexture.CreateFromImage(img);
        });

    // Every bed first, then every top, so no tile's ballast covers a neighbour's rails. The
    // ghost, when there is one, draws only its own tiles on its own map.
    public override void _Draw()
    {
        Map map;
        IEnumerable<int> tiles;
        IReadOnlyList<Building> buildings;
        if (_ghostMap is not null)
        {
            map = _ghostMap;
            tiles = _ghostTiles;
            buildings = _ghostBuildings;
        }
        else if (_mirror is not null)
        {
            map = _mirror.Map;
            tiles = Enumerable.Range(0, map.TileCount).Where(i => !_skip.Contains(i));
            buildings = _mirror.Buildings;
        }
        else return;
        var keys = new List<(Vector2 Corner, TrackArt.Key Key)>();
        foreach (int i in tiles)
        {
            if (!Rails.IsTrack(map, i)) continue;
            int x = i % map.Width, y = i / map.Width;
            // The 48-pixel picture overhangs its 32-pixel tile by 8 on every side.
            keys.Add((new Vector2(x, y) * TileAtlas.PixelsPerCell - new Vector2(8, 8), KeyOf(map, x, y, _gates, buildings)));
        }
        foreach (var pass in new[] { TrackArt.Pass.Bed, TrackArt.Pass.Top })
            foreach (var (corner, key) in keys)
                DrawTexture(Texture(key, pass), corner);
    }

    // Builds both passes of every track texture the map needs up front, so the first
    // frame does not build them all.
    public void Warm(Host.Mirror m)
    {
        var map = m.Map;
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
                if (Rails.IsTrack(map, x, y))
                {
                    // Keys are built with the current Gates value, so a later toggle can ask for
                    // textures not warmed here.
                    var key = KeyOf(map, x, y, _gates, m.Buildings);
                    Texture(key, TrackArt.Pass.Bed);
                    Texture(key, TrackArt.Pass.Top);
                }
    }
}
