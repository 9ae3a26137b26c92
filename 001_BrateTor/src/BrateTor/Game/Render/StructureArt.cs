using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Buildings, parks, trees and the map's small pieces, drawn from their 3D models in
/// <c>LotModels</c> and <c>TreeModels</c> and kept as sprites for the camera's turn.
/// 
/// Every facing is rendered at its own yaw rather than mirrored from another.
///</summary>
public sealed class StructureArt
{
    /// <summary>One art per <c>Iso.Turns</c>, so the camera's quarter turns index straight in.</summary>
    static readonly StructureArt[] Turns = new StructureArt[Iso.Turns.Length];

    readonly Iso _iso;
    readonly LotArt _lotArt;
    const int TreeSprites = 4;
    readonly ConcurrentDictionary<BuildingKey, StructureSprite> _buildings = [];
    /// <summary>
    /// This holds keys whose background drawing is under way; the byte is never read.
    /// </summary>
    readonly ConcurrentDictionary<BuildingKey, byte> _pending = [];
    readonly ConcurrentDictionary<(string Piece, int Which), StructureSprite> _pieces = [];
    readonly Lazy<TreeSprite[]> _trees;

    StructureArt(Iso iso, LotArt lotArt)
    {
        _iso = iso;
        _lotArt = lotArt;
        // Lazy's default mode lets only one thread run DrawTreeAtlas, and the others wait for its
        // result. The atlas is turned for this art's camera turn.
        _trees = new Lazy<TreeSprite[]>(DrawTreeAtlas);
    }

    /// <summary>
    /// The art for a view turn (0 to 3), made on first use and kept, so every layer and screen
    /// drawing that turn shares one set of sprites.
    /// </summary>
    public static StructureArt For(int turn) => Turns[turn] ??= new StructureArt(Iso.Turns[turn], LotArt.Shared);

    /// <summary>A lot, as the lot art draws it for the camera's turn.</summary>
    public StructureSprite Lot(Lot lot, LotState state, Ground ground, SiteKind site, int roadCorners)
        => _lotArt.Get(lot, state, ground, site, roadCorners, _iso.Turn);


    // A building is drawn once and shown many times, so it's kept rather than redrawn
    // every frame.
    /// <summary>
    /// Drawn the instant it's asked for, on the calling thread, and kept for every building
    /// that shares its key.
    /// </summary>
    public StructureSprite Building(Building b, Map map = null, int? home = null)
    {
        var key = KeyOf(b, map, home);

        // GetOrAdd is handed a drawn sprite rather than a factory, so the drawing happens before
        // it is called. Looking first skips that drawing when the key is already kept. If two
        // threads miss at once, both draw, but the first stored sprite is what both get back.
        if (!_buildings.TryGetValue(key, out var sprite))
            sprite = _buildings.GetOrAdd(key, Draw(b, key.Look, key.Lawn));

        return sprite;
    }

    /// <summary>
    /// A big building costs the frame a hitch unless it's drawn on another thread first.
    /// Returns the sprite if it's ready, otherwise null, and the drawing it starts calls
    /// <paramref name="ready"/> back on the main thread once it's done.
    /// </summary>
    public StructureSprite BuildingSoon(Building b, Map map, Action ready)
    {
        var key = KeyOf(b, map);

        if (_buildings.TryGetValue(key, out var sprite))
            return sprite;

        // Only the first caller for a key starts a drawing. Later callers get null until it lands,
        // and their own callbacks are never queued.
        if (_pending.TryAdd(key, 0))
            Task.Run(() =>
            {
                try
                {
                    // If Building drew this key on the main thread in the meantime, that sprite
                    // stays and this one is dropped.
                    _buildings.GetOrAdd(key, Draw(b, key.Look, key.Lawn));
                }
                finally
                {
                    // This runs in finally, so a drawing that throws still frees its key and a
                    // later ask can try again. It is removed before the callback is queued, so the
                    // callback's own ask can start a fresh drawing.
                    _pending.TryRemove(key, out _);

                    // The drawing runs on a pool thread, and CallDeferred brings the callback back
                    // to the main thread. It is called whether the drawing succeeded or threw.
                    Callable.From(ready).CallDeferred();
                }
            });

        // Null is returned even when a drawing for this key is already under way.
        return null;
    }

    /// <summary>
    /// Position goes into the key only through the lawn, so buildings of one kind, facing and look
    /// share a sprite. For example, a site at X 2, Y 3 gives 146 + 453 = 599, so lawn 3. The uint
    /// cast keeps negative sums in 0..3, because 2^32 is a multiple of 4. A trailhead asked for
    /// without a map keys under look 4, apart from its map-derived openings.
    /// </summary>
    static BuildingKey KeyOf(Building b, Map map, int? home = null) => new(
        b.Kind,
        b.Facing,

        // A fire station takes the look it's handed, three if none; a trailhead opens toward
        // what the map has around it.
        b.Kind == BuildingKind.Fire ? Math.Clamp(home ?? 3, 0, 3) :
        b.Kind == BuildingKind.TrailHead ? map == null ? 4 :
            LotModels.TrailHeadOpenings(map, b) : b.Look,
        Recreation.OnLawn(b.Kind)
                // One of a civic lawn's four looks, picked by where the site sits: fixed, so no
                // neighbour can shoulder one aside, and the same whatever else has been built on the
                // block since.
                ? (int)((uint)(b.X * 73 + b.Y * 151) % 4) : 0);

    /// <summary>A building's model from <see cref="LotModels"/>, sized by its footprint and drawn at its facing.</summary>
    StructureSprite Draw(Building b, int look, int lawn) => b.Kind switch
    {
        BuildingKind.CoalPlant => DrawModel(LotModels.CoalPlant(b.W * 32 / 2f, b.H * 32 / 2f), b.Facing),
        BuildingKind.BrateTor => DrawModel(LotModels.BrateTor(b.W * 32 / 2f, b.H * 32 / 2f), b.Facing),
        BuildingKind.MayorsHouse => DrawModel((Stations.EastWest(b.Facing) ? LotModels.MayorsHouse(b.W * 32 / 2f, b.H * 32 / 2f) : LotModels.MayorsHouse(b.H * 32 / 2f, b.W * 32 / 2f)), b.Facing),
        BuildingKind.School => DrawModel(LotModels.School(b.W * 32 / 2f, b.H * 32 / 2f), b.Facing),
        BuildingKind.Clinic => DrawModel(LotModels.Clinic(b.W * 32 / 2f, b.H * 32 / 2f), b.Facing),
        BuildingKind.Police => DrawModel(LotModels.Police(b.W * 32 / 2f, b.H * 32 / 2f), b.Facing),
        BuildingKind.WaterTower => DrawModel(LotModels.WaterTower(b.W * 32 / 2f, b.H * 32 / 2f), b.Facing),
        BuildingKind.Fire => DrawModel(LotModels.FireStation(b.W * 32 / 2f, b.H * 32 / 2f, look), b.Facing),
        BuildingKind.Station => DrawModel((Stations.EastWest(b.Facing) ? LotModels.Station(b.W * 32 / 2f, b.H * 32 / 2f) : LotModels.Station(b.H * 32 / 2f, b.W * 32 / 2f)), b.Facing),
        BuildingKind.Depot => DrawModel((Stations.EastWest(b.Facing) ? LotModels.Depot(b.W * 32 / 2f, b.H * 32 / 2f) : LotModels.Depot(b.H * 32 / 2f, b.W * 32 / 2f)), b.Facing),
        // The prefab blocks: a court, a tennis court, a ball diamond, each on the yard it
        // rests in.
        BuildingKind.BasketballCourt => (DrawGround(LotModels.Court(b.W * 32 / 2f, b.H * 32 / 2f, lawn), b.Facing)),
        BuildingKind.TennisCourts => (DrawGround(LotModels.Tennis(b.W * 32 / 2f, b.H * 32 / 2f, lawn), b.Facing)),
        BuildingKind.BaseballField => (DrawGround(LotModels.Ballfield(b.W * 32 / 2f, b.H * 32 / 2f, lawn), b.Facing)),

        // The square, the splash pad and the parks are drawn the one way, whatever way
        // they face.
        BuildingKind.Plaza => (DrawGround(LotModels.Plaza(b.W * 32 / 2f, b.H * 32 / 2f), default)),

        BuildingKind.SoccerPitch => (DrawGround(LotModels.Soccer(b.W * 32 / 2f, b.H * 32 / 2f, lawn), b.Facing)),
        BuildingKind.FootballField => (DrawGround(LotModels.Football(b.W * 32 / 2f, b.H * 32 / 2f, lawn), b.Facing)),
        BuildingKind.Skatepark => (DrawGround(LotModels.Skatepark(b.W * 32 / 2f, b.H * 32 / 2f, lawn), b.Facing)),
        BuildingKind.IceRink => (DrawGround(LotModels.Rink(b.W * 32 / 2f, b.H * 32 / 2f, lawn), b.Facing)),
        BuildingKind.Gym => (DrawGround(LotModels.Gym(b.W * 32 / 2f, b.H * 32 / 2f, lawn), b.Facing)),
        BuildingKind.CommunityPool => (DrawGround(LotModels.Pool(b.W * 32 / 2f, b.H * 32 / 2f, lawn), b.Facing)),
        BuildingKind.SplashPad => (DrawGround(LotModels.SplashPad(b.W * 32 / 2f, b.H * 32 / 2f, lawn), default)),
        BuildingKind.TrailHead => (DrawGround(Stations.EastWest(b.Facing) ? LotModels.TrailHead(b.W * 32 / 2f, b.H * 32 / 2f, look, lawn, lawn) : LotModels.TrailHead(b.H * 32 / 2f, b.W * 32 / 2f, look, lawn, lawn), b.Facing)),
        BuildingKind.ParkMedium => (DrawGround(LotModels.MediumPark(b.W * 32 / 2f, b.H * 32 / 2f, (MediumParkLook)b.Look, lawn), default)),
        BuildingKind.ParkLarge => (DrawGround(LotModels.LargePark(b.W * 32 / 2f, b.H * 32 / 2f, (LargeParkLook)b.Look, lawn), default)),
        _ => (DrawGround(LotModels.Park(b.W * 32 / 2f, b.H * 32 / 2f, (ParkLook)b.Look, lawn), default)),
    };

    /// <summary>
    /// One of the town's trees, by species, size and variant, out of the atlas drawn the first
    /// time any tree is asked for.
    /// </summary>
    public TreeSprite Tree(Species species, int size, int variant)
        => _trees.Value[TreeIndex(species, size, variant)];

    /// <summary>Draws the tree atlas now rather than the first time a tree is asked for.</summary>
    public void DrawTrees()
    {
        _ = _trees.Value;
    }

    /// <summary>
    /// Where a tree sits in the atlas: by species, then size, then its three variants.
    /// </summary>
    static int TreeIndex(Species species, int size, int variant) =>
        ((byte)species - 1) * TreeModels.Sizes.Length * 3 + size * 3 + variant;

    /// <summary>
    /// Padding between the cells, so filtering and mipmaps don't bleed one tree into the next.
    /// </summary>
    const int AtlasGap = 4;

    /// <summary>
    /// The width of the one texture that holds every tree, in rows of cells.
    /// </summary>
    const int AtlasWidth = 1024;

    TreeSprite[] DrawTreeAtlas()
    {
        // The count is Palm's last index plus one, so Palm must stay the highest species or any
        // after it get no cell.
        var count = TreeIndex(Species.Palm, TreeModels.Sizes.Length - 1, 2) + 1;
        var drawn = new ModelRenderer.Result[count];

        // Turned with the camera, as the buildings are.
        var yaw = 22.5f + _iso.Turn * 90f;

        // Each k writes only its own slot, so the renders need no locking.
        Parallel.For(0, count, k =>
        {
            // Variant is what spins fastest, so each run of three is one size of one
            // species, its three drawings together.
            var variant = k % 3;
            var size = k / 3 % TreeModels.Sizes.Length;
            // This undoes TreeIndex. With three sizes, k 14 gives variant 2, size 14 / 3 % 3 = 1,
            // and species 14 / 3 / 3 + 1 = 2. That is the cell TreeIndex puts at 1 * 9 + 3 + 2.
            var species = (Species)(byte)(k / 3 / TreeModels.Sizes.Length + 1);

            drawn[k] = TreeModels.Render(species, size, variant, yaw);
        });

        // Rows in order, each as high as its tallest cell, each cell packed against the
        // one before it and the rows one against the next: that's what keeps the texture the
        // fixed width rather than the sum of them.
        var origins = new Vector2I[count];
        var x = AtlasGap;
        var y = AtlasGap;
        var row = 0;

        for (var k = 0; k < count; k++)
        {
            // A cell moves to a new row when it and the gap after it would pass the atlas's right
            // edge.
            if (x + drawn[k].Width + AtlasGap > AtlasWidth)
            {
                x = AtlasGap;
                // The next row starts below the tallest cell of this one, plus a gap.
                y += row + AtlasGap;
                row = 0;
            }

            origins[k] = new Vector2I(x, y);

            x += drawn[k].Width + AtlasGap;
            row = Math.Max(row, drawn[k].Height);
        }

        var height = y + row + AtlasGap;
        // Four bytes a pixel, matching Rgba8.
        var pixels = new byte[AtlasWidth * height * 4];

        // Row by row, each cell's rows copied into its place in the atlas.
        for (var k = 0; k < count; k++)
            for (var h = 0; h < drawn[k].Height; h++)
                Array.Copy(drawn[k].Pixels, h * drawn[k].Width * 4, pixels, ((origins[k].Y + h) * AtlasWidth + origins[k].X) * 4, drawn[k].Width * 4);

        var atlas = Image.CreateFromData(AtlasWidth, height, false, Image.Format.Rgba8, pixels);
        // This spreads colour into transparent pixels so filtering doesn't pull dark fringes in.
        // It comes before the mipmaps so they are built from the fixed colours.
        atlas.FixAlphaEdges();
        atlas.GenerateMipmaps();

        var texture = ImageTexture.CreateFromImage(atlas);

        var trees = new TreeSprite[count];

        for (var k = 0; k < count; k++)
            trees[k] = new TreeSprite(texture,
                new Rect2(origins[k], new Vector2(drawn[k].Width, drawn[k].Height)),
                new Vector2(drawn[k].OffsetX, drawn[k].OffsetY));

        return trees;
    }

    /// <summary>
    /// What's left on a cut forest tile: stumps, felled logs or cleared ground, in one of
    /// four clumps picked by where the tile sits.
    /// </summary>
    public StructureSprite CutTimber(int x, int y, ForestLook look) => look switch
    {
        ForestLook.Thinned => Piece("stumps", Clump(x, y), () => LotModels.Stumps(Clump(x, y))),
        ForestLook.Felled => Piece("felled", Clump(x, y), () => LotModels.Felled(Clump(x, y))),
        ForestLook.Cleared => Piece("cleared", Clump(x, y), () => LotModels.Cleared(Clump(x, y))),
        _ => null,
    };

    /// <summary>The band along one edge of a civic lawn, by the site's kind and which way the edge runs.</summary>
    public StructureSprite ClaimEdge(SiteKind kind, bool alongX) =>
        Piece("edge", (int)kind * 2 + (alongX ? 1 : 0), () => LotModels.ClaimEdge(kind, alongX));

    /// <summary>A crossing's gates, one half of the road at a time, by which way the road runs.</summary>
    public StructureSprite Gates(TrackArt.Key key) =>
        Piece("gates", key.RoadHalf * 2 + (key.RoadAlongX ? 1 : 0), () => LotModels.CrossingGates(key));

    /// <summary>
    /// What's under a deck along an axis, at a height counted in quarter steps; a pier is
    /// kept apart from a bridge.
    /// </summary>
    public StructureSprite DeckUnder(int axis, int quarters, bool pier) =>
        Piece("deck", axis + 1 | quarters << 3 | (pier ? 1024 : 0), () => LotModels.DeckUnder(axis, quarters * 12f / 4f, pier));

    /// <summary>The same deck's railings, along an axis at a height counted in quarter steps.</summary>
    public StructureSprite DeckRailings(int axis, int quarters) =>
        Piece("railings", axis + 1 | quarters << 3, () => LotModels.DeckRailings(axis, quarters * 12f / 4f));

    /// <summary>One of the spoil heaps, by its number.</summary>
    public StructureSprite Spoil(int k) => Piece("spoil", k, () => LotModels.Spoil(k));

    /// <summary>
    /// One of four clumps, picked by where the tile sits, so neighbours differ but a tile
    /// always draws the same.
    /// </summary>
    static int Clump(int x, int y) => (int)((uint)(x * 73 + y * 151) % 4);

    /// <summary>
    /// A small model drawn once for the camera's turn and kept under its name and number.
    /// </summary>
    StructureSprite Piece(string piece, int which, System.Func<Model> build)
    {
        var key = (piece, which);

        if (!_pieces.TryGetValue(key, out var sprite))
        {
            // Pieces turn with the camera alone; they have no facing.
            var r = ModelRenderer.Render(build(), 22.5f + _iso.Turn * 90f, ModelPart.All);
            // As with buildings, a racing thread's drawing is dropped, and every caller gets the
            // first one stored.
            sprite = _pieces.GetOrAdd(key, SpriteCanvas.ToSprite(r.Width, r.Height, r.Pixels, new Vector2(r.OffsetX, r.OffsetY)));
        }

        return sprite;
    }

    /// <summary>A building's model drawn whole, turned by the camera and its facing.</summary>
    StructureSprite DrawModel(Model model, Facing facing)
    {
        // The facing's byte value adds quarter turns to the camera's. For example, turn 1 with
        // facing 2 gives 22.5 + 3 * 90 = 292.5 degrees.
        return StructureSprite.From(ModelRenderer.Render(model, 22.5f + (_iso.Turn + (byte)facing) * 90f, ModelPart.All));
    }

    /// <summary>
    /// A model drawn twice: what stands on it, and its ground on its own as the sprite's yard.
    /// </summary>
    StructureSprite DrawGround(Model model, Facing facing)
    {
        // Both passes use one yaw, so the yard lines up under what stands on it.
        var yaw = 22.5f + (_iso.Turn + (byte)facing) * 90f;

        var everything = ModelRenderer.Render(model, yaw, ModelPart.Standing);
        var ground = ModelRenderer.Render(model, yaw, ModelPart.Ground);

        // with copies the sprite and keeps the vents From read, adding only the yard.
        return ToSprite(everything) with
        {
            Yard = ToSprite(ground),
        };
    }

    static StructureSprite ToSprite(ModelRenderer.Result r) =>
        StructureSprite.From(r);

    /// <summary>
    /// As a record struct, two keys with the same four fields find the same sprite.
    /// </summary>
    readonly record struct BuildingKey(BuildingKind Kind, Facing Facing, int Look, int Lawn);
}

public sealed record StructureSprite(Godot.Texture2D Texture, Image Image, Vector2 Offset, StructureSprite Yard = null)
{
    public SmokeVent[] Vents { get; init; } = [];

    /// <summary>
    /// A render with no vents gives an empty array, never null.
    /// </summary>
    public static StructureSprite From(ModelRenderer.Result r) => SpriteCanvas.ToSprite(r.Width, r.Height, r.Pixels, new Vector2(r.OffsetX, r.OffsetY)) with
    {
        Vents = r.Vents?.Select(p => new SmokeVent(new Vector2(p.X, p.Y), p.Radius)).ToArray() ?? [],
    };
}

/// <summary>A chimney's mouth on a model's own screen: where smoke is born, if the building is the sort to have a smoke.</summary>
public readonly record struct SmokeVent(Vector2 At, float Radius);
