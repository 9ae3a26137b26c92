/*
 * Builds the 3D models for small lots: a police station, a railroad crossing, basketball and
 * tennis courts, a ballfield and a plaza, plus fixtures such as benches, swings, a slide, lamps,
 * fences and bleachers. Each lot builder starts a new Model and adds boxes, polygons, cylinders,
 * trees and shrubs around the lot's origin. Every builder except CrossingGates lays its ground
 * through Yard and scales a fixed design grid to the half-extents hx and hy. Fixtures wrap their
 * geometry in m.Piece() scopes, and a few also add a matching Model.Solid. Park lawns use
 * ParkLawn, a noise material seeded per lawn whose coordinates wrap on ParkTile so the texture
 * tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

public static partial class LotModels
{
    // ---- The small rooms.

    // A painted bench on its short posts, run along +X or +Y. The back sits on the +Y side when
    // run along X, on the +X side when run along Y.
    private static void Bench(Model m, float x, float y, bool alongX)
    {
        // Everything drawn until the method returns belongs to this one piece.
        using var _ = m.Piece();
        // The half-extents swap with the run direction: 2.5 along the run and 0.6 across it, which
        // gives a seat 5 by 1.2.
        float hx = alongX ? 2.5f : 0.6f;
        float hy = alongX ? 0.6f : 2.5f;
        var mat = Materials.Flat(BenchWood);
        m.Box(x - hx, y - hy, x + hx, y + hy, 1.0f, 1.5f, mat, mat, false);
        // The back is a slab SkatePadZ deep, flush with the seat's far edge, standing from seat
        // height 1.5 up to 2.6 with no top material.
        if (alongX) m.Box(x - hx, y + hy - SkatePadZ, x + hx, y + hy, 1.5f, 2.6f, mat, null, false);
        else m.Box(x + hx - SkatePadZ, y - hy, x + hx, y + hy, 1.5f, 2.6f, mat, null, false);
    }

    // Two swings hung from a bar on A-frame legs.
    private static void Swings(Model m, float x, float y)
    {
        using var _ = m.Piece();
        var seatMat = Materials.Flat(SwingBlue);
        // The quads at x±5 slope from feet 2.5 either side of y up to height 8 under the bar,
        // forming the A-frame legs at both ends.
        foreach (float seatX in new[] { x - 5.0f, x + 5.0f })
        {
            m.Poly(seatMat, new Vector3(seatX - 0.3f, y - 2.5f, 0.0f), new Vector3(seatX + 0.3f, y - 2.5f, 0.0f), new Vector3(seatX + 0.3f, y, 8.0f), new Vector3(seatX - 0.3f, y, 8.0f));
            // This quad mirrors the first one toward +Y, with its vertices listed in the opposite
            // order.
            m.Poly(seatMat, new Vector3(seatX + 0.3f, y + 2.5f, 0.0f), new Vector3(seatX - 0.3f, y + 2.5f, 0.0f), new Vector3(seatX - 0.3f, y, 8.0f), new Vector3(seatX + 0.3f, y, 8.0f));
        }
        // The top bar is 10 long and joins the two A-frames between heights 7.4 and 8.
        m.Box(x - 5.0f, y - 0.3f, x + 5.0f, y + 0.3f, 7.4f, 8.0f, seatMat, seatMat, false);
        // Each swing at x±2.2 has two thin hangers 1.7 apart, running from 2.0 up to the bar's
        // underside at 7.4, and a seat box from RailTop to 2.2.
        foreach (float postX in new[] { x - 2.2f, x + 2.2f })
        {
            m.Box(postX - 0.9f, y - 0.1f, postX - 0.8f, y + 0.1f, 2.0f, 7.4f, Materials.Flat(Palette.Dark), null, false);
            m.Box(postX + 0.8f, y - 0.1f, postX + 0.9f, y + 0.1f, 2.0f, 7.4f, Materials.Flat(Palette.Dark), null, false);
            m.Box(postX - 1.0f, y - 0.6f, postX + 1.0f, y + 0.6f, RailTop, 2.2f, Materials.Flat(SwingRed), Materials.Flat(SwingRed), false);
        }
        // Only the bar is added as a solid, and it is wider across Y than drawn (±0.5 against
        // ±0.3).
        m.Solids.Add(new Model.Solid(x - 5.0f, x + 5.0f, y - 0.5f, y + 0.5f, 7.0f, 8.0f));
    }

    // A slide: a deck on four posts under a hip roof, its chute running down toward -Y.
    private static void Slide(Model m, float x, float y)
    {
        using var _ = m.Piece();
        var blue = Materials.Flat(SwingBlue);
        // The deck is 3.6 square, from y+1 to y+4.6 and between heights 4.5 and 5.
        m.Box(x - 1.8f, y + 1.0f, x + 1.8f, y + 4.6f, 4.5f, 5.0f, blue, Materials.Flat(SlideYellow), true);
        // The offsets are the lower-left corners of the 0.3-wide posts, so the posts sit just
        // inside the deck's corners. They rise to 8 to carry the roof.
        foreach (var (postX, postY) in new[] { (-1.8f, 1.0f), (1.5f, 1.0f), (-1.8f, 4.3f), (1.5f, 4.3f) })
            m.Box(x + postX, y + postY, x + postX + 0.3f, y + postY + 0.3f, 0.0f, 8.0f, blue, null, false);
        m.Hip(x - 1.8f, y + 1.0f, x + 1.8f, y + 4.6f, 8.0f, 2.0f, Materials.Flat(SwingRed), 0.4f);
        // The chute with its two side lips.
        var gutter = Materials.Flat(SlideYellow);
        // The bed is 2 wide and drops from the deck's front edge (y+1, height 5) to y-6 at height
        // 0.6.
        m.Poly(gutter, new Vector3(x - 1.0f, y - 6.0f, 0.6f), new Vector3(x + 1.0f, y - 6.0f, 0.6f), new Vector3(x + 1.0f, y + 1.0f, 5.0f), new Vector3(x - 1.0f, y + 1.0f, 5.0f));
        // Each lip is a 0.2-wide strip that slopes outward and stays 0.6 above the bed edge along
        // its whole length.
        m.Poly(gutter, new Vector3(x + 1.0f, y - 6.0f, 0.6f), new Vector3(x + 1.2f, y - 6.0f, 1.2f), new Vector3(x + 1.2f, y + 1.0f, 5.6f), new Vector3(x + 1.0f, y + 1.0f, 5.0f));
        m.Poly(gutter, new Vector3(x - 1.2f, y - 6.0f, 1.2f), new Vector3(x - 1.0f, y - 6.0f, 0.6f), new Vector3(x - 1.0f, y + 1.0f, 5.0f), new Vector3(x - 1.2f, y + 1.0f, 5.6f));
    }

    // Every park's lawn: per-metre tone noise over soft mowing patches, seeded per lawn.
    private static Material ParkLawn(int lawn) => new((u, v) =>
    {
        // The 0.4 shift moves where the one-metre cells start relative to u and v.
        u -= 0.4f; v -= 0.4f;
        // Hashed on whole metres of the wrapped coordinates, so the pattern tiles seamlessly.
        float gu = MathF.Floor(Wrap(u)), gv = MathF.Floor(Wrap(v));
        // Seeds step by 7 for each lawn index. Lawn 0 hashes with 41 and 21, and lawn 2 with 55
        // and 35.
        float bias = Materials.Noise(gu, gv, 41 + 7 * lawn);
        // Cells with bias above 0.93 brighten by 1.13 and cells below ParkShadedBlades darken by
        // 0.87; the brighter test runs first. All other cells keep 1.0.
        float blade = bias > 0.93f ? 1.13f : bias < ParkShadedBlades ? 0.87f : 1.0f;
        // Subtracting 0.5 centres the grit on zero, so it shifts the tone both up and down, scaled
        // by ParkGrain.
        float grit = (Materials.Noise(gu, gv, 21 + 7 * lawn) - 0.5f) * ParkGrain;
        // The base 0.96 plus the patch and grit terms is multiplied by the blade factor. For
        // example, patches of 0.5 with zero grit give (0.96 + 0.5 × ParkPatches) × blade.
        return ParkGreen.Tone((0.96f + LawnPatches(u, v, lawn) * ParkPatches + grit) * blade);
    });

    // Periodic wrap onto 0..ParkTile.
    private static float Wrap(float a) => a - ParkTile * MathF.Floor(a / ParkTile);

    // Mowed vs. unmowed: smoothed value noise on an 8-metre lattice that repeats every four
    // cells, so it tiles with the 32-metre lawn.
    private static float LawnPatches(float u, float v, int lawn)
    {
        float Point(int a, int k)
        {
            // Indices wrap modulo 4, so cell 3 reads its neighbour 4 as column 0 and the lattice
            // repeats every four cells.
            int x = a % 4, y = k % 4;
            // Lattice points on row or column 0 use seed 31 for every lawn, so those values are
            // the same on all lawns. Other points get a seed that depends on lawn.
            return Materials.Noise(x, y, x == 0 || y == 0 ? 31 : 31 + 1000 * (lawn + 1));
        }
        const float cell = 8.0f;
        // Both coordinates wrap first, so fu and fv are never negative. For example, u = 12 gives
        // fu = 1.5, cell i = 1 and fraction 0.5.
        float fu = Wrap(u) / cell, fv = Wrap(v) / cell;
        int i = (int)fu, j = (int)fv;
        float su = fu - i, sv = fv - j;
        // Smoothstep (3s² − 2s³) eases the fraction so the blend is flat at each lattice point. s
        // = 0.5 stays 0.5, and s = 0.25 becomes 0.15625.
        su = su * su * (3.0f - 2.0f * su);
        sv = sv * sv * (3.0f - 2.0f * sv);
        // This is a bilinear blend: it interpolates along u on rows j and j + 1, then along v
        // between those two results.
        float inner = Point(i, j) + (Point(i + 1, j) - Point(i, j)) * su;
        float outer = Point(i, j + 1) + (Point(i + 1, j + 1) - Point(i, j + 1)) * su;
        return inner + (outer - inner) * sv;
    }

    // ---- The police station with its fenced lot and patrol cars.

    public static Model Police(float hx, float hy)
    {
        // Plan positions sit on a 16-unit design grid scaled to the lot's half-extents, so X(16) =
        // hx. With hx = 24, X(-44) = -66.
        float X(float px) => px * hx / 16.0f;
        float Y(float py) => py * hy / 16.0f;
        var m = new Model();
        var site = new Site(hx, hy, 0, false, Ground.Plain, 1);
        Yard(m, site, Materials.Grass(Palette.Lawn, 0));
        var inkstone = Rgb.Hex(0x8F8D88);
        // A walk runs along the front from design x -48 to 48, between y -34 and -29, lying 0.4
        // above the yard.
        m.Ground(X(-48.0f), Y(-34.0f), X(48.0f), Y(-29.0f), Materials.Paving(Palette.Walk, 5.0f), 0.4f);
        m.Ground(X(RailX0), Y(-29.0f), X(-6.0f), Y(RailX0), Materials.Paving(Palette.Walk, 4.0f), 0.4f);
        Material stoneMat = Materials.Concrete(PoliceStone, ParkingAisle);
        // The station's walls: concrete with a row of windows on each floor and a blue band under
        // the parapet.
        Material windows = Materials.Windows(stoneMat, 21.0f, PoliceBlue.Tone(0.8f));
        // Rows with v in [21, 23.5) are painted solid blue just under the 25-high roof line. The
        // rest of each wall face comes from the window material.
        Rgb WallFace(float u, float v) => v >= 21.0f && v < 23.5f ? PoliceBlue : windows(u, v);
        Material blueMat = new(WallFace);
        float baseX0 = X(-44.0f), baseX1 = X(14.0f), baseY0 = Y(-18.0f), baseY1 = Y(22.0f);
        // The main block spans design x -44..14 and y -18..22 and is 25 high; baseY0 is its front
        // face.
        m.Box(baseX0, baseY0, baseX1, baseY1, 0.0f, 25.0f, blueMat, null, true);
        m.Parapet(baseX0, baseY0, baseX1, baseY1, 25.0f, PoliceStone.Tone(0.92f), Materials.Gravel(inkstone), 1.5f);
        // A corrugated housing on the roof.
        m.Box(X(-34.0f), Y(4.0f), X(-24.0f), Y(12.0f), 25.6f, 29.0f, Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(0x8E9092)), true);
        // The glass entrance projects from the block's front at baseY0 forward to wallY, at design
        // y -25.
        float wallX0 = X(-24.0f), wallX1 = X(-4.0f), wallY = Y(-25.0f);
        Material glass = Materials.Curtain(19.0f, PoliceBlue.Tone(0.8f));
        // The glass front stands on a stone sill and is capped by a stone band.
        Rgb GlassFace(float u, float v) => v < 1.0f || v >= 17.5f ? PoliceStone.Tone(0.9f) : glass(u, v);
        Material sideGlass = new(GlassFace);
        m.Box(wallX0, wallY, wallX1, baseY0, 0.0f, 19.0f, new[] { sideGlass, sideGlass, sideGlass, sideGlass }, Materials.Flat(PoliceStone.Tone(0.9f)), true);
        // A stone step 0.8 high runs in front of the entrance, 2.5 deep and 1.5 wider than it on
        // each side.
        m.Box(wallX0 - 1.5f, wallY - 2.5f, wallX1 + 1.5f, wallY, 0.0f, 0.8f, Materials.Stucco(Palette.Stone), Materials.Stucco(Palette.Stone), false);
        // A beacon stands 3 outside each side of the entrance: a dark post 9 high topped by a lamp
        // head from 9 to 11.5.
        foreach (float beaconX in new[] { wallX0 - 3.0f, wallX1 + 3.0f })
        {
            m.Box(beaconX - 0.4f, wallY - 1.4f, beaconX + 0.4f, wallY - 0.6f, 0.0f, 9.0f, Materials.Flat(Palette.Dark), null, false);
            m.Box(beaconX - 1.3f, wallY - 2.3f, beaconX + 1.3f, wallY + 0.3f, 9.0f, 11.5f, Materials.Flat(PoliceLamp), Materials.Flat(PoliceLamp.Tone(1.2f)), false);
        }
        Flagpole(m, X(-36.0f), Y(-27.0f), ParkTile);
        // The fenced lot runs from design x 17 to 47. Its asphalt reaches forward to the front
        // walk at design y -34, while the east fence starts at lotY0.
        float lotX0 = X(17.0f), lotX1 = X(47.0f), lotY0 = Y(BenchY), lotY1 = Y(30.0f);
        m.Ground(lotX0, Y(-34.0f), lotX1, lotY1, Materials.Asphalt(Palette.Tarmac, 0.0f, ParkingAisle), BowlFloor);
        // Only the north and east sides get a fence.
        Fence(m, lotX0, lotY1, lotX1, lotY1);
        Fence(m, lotX1, lotY0, lotX1, lotY1);
        // Four cars stand in two columns at design x 26 and 38, each at rows -6 and 8.
        foreach (float carY in new[] { Y(-6.0f), Y(8.0f) }) PatrolCar(m, X(26.0f), carY);
        PatrolCar(m, X(38.0f), Y(-6.0f));
        PatrolCar(m, X(38.0f), Y(8.0f));
        // A raised wall band crosses the lot between quayY0 and quayY1. It is inset 1 from each
        // side and runs from PipeWall to 1.6 above it.
        float quayY0 = Y(1.0f), quayY1 = Y(PierAcross);
        // The band is blue above v 0.6 and stone below.
        Material wallFace = new((_, v) => v > 0.6f ? PoliceBlue : PoliceStone.Tone(0.85f));
        m.Box(lotX0 + 1.0f, quayY0, lotX1 - 1.0f, quayY1, PipeWall, PipeWall + 1.6f, new[] { wallFace, wallFace, wallFace, wallFace }, Materials.Concrete(PoliceStone, 8.0f), false);
        // The same bounds are added to Solids, so the band counts as solid as well as being drawn.
        m.Solids.Add(new Model.Solid(lotX0 + 1.0f, lotX1 - 1.0f, quayY0, quayY1, PipeWall, PipeWall + 1.6f));
        // Three columns hold up the band, at both ends and the middle. Each is 1 square, starts at
        // quayY0 and stands from the ground to PipeWall.
        foreach (float ladderX in new[] { lotX0 + 1.5f, (lotX0 + lotX1) / 2.0f, lotX1 - 1.5f })
            m.Box(ladderX - 0.5f, quayY0 + 0.5f - 0.5f, ladderX + 0.5f, quayY0 + 0.5f + 0.5f, 0.0f, PipeWall, Materials.Flat(PoliceStone.Tone(0.9f)), null, false);
        // The mast group at design (-6, 34) has a 4-square plinth 1 high, a mast to 46, a crossbar
        // from 40 to 41 and a cap from 46 to 47.
        float ribbonX = X(-6.0f), ribbonY = Y(34.0f);
        m.Box(ribbonX - 2.0f, ribbonY - 2.0f, ribbonX + 2.0f, ribbonY + 2.0f, 0.0f, 1.0f, Materials.Stucco(Palette.Stone), Materials.Stucco(Palette.Stone), false);
        m.Box(ribbonX - 0.4f, ribbonY - 0.4f, ribbonX + 0.4f, ribbonY + 0.4f, 1.0f, 46.0f, Materials.Flat(Rgb.Hex(0xB8B8B4)), null, true);
        m.Box(ribbonX - 1.6f, ribbonY - 0.2f, ribbonX + 1.6f, ribbonY + 0.2f, 40.0f, 41.0f, Materials.Flat(Rgb.Hex(0xB8B8B4)), null, false);
        m.Box(ribbonX - 0.5f, ribbonY - 0.5f, ribbonX + 0.5f, ribbonY + 0.5f, 46.0f, 47.0f, Materials.Flat(Rgb.Hex(0xD23A32)), null, false);
        // Two runs of shrubs line the station front at design y -20.5, spaced DeckRailing apart.
        // The second run adds 5 to its x-based seeds.
        for (float shrubX = -42.0f; shrubX <= PadY0; shrubX += DeckRailing)
            m.Shrub(X(shrubX), Y(-20.5f), 2.0f, (int)shrubX);
        for (float shrubX = -4.0f; shrubX <= PipeWall; shrubX += DeckRailing)
            m.Shrub(X(shrubX), Y(-20.5f), 2.0f, (int)shrubX + 5);
        // Each tree's seed mixes its design coordinates. For example, (8, 38) gives 8 × 5 + 38 =
        // 78.
        foreach (var (treeX, treeY) in new[] { (-40.0f, 36.0f), (PadY0, 40.0f), (8.0f, 38.0f) })
            m.Tree(X(treeX), Y(treeY), 6.0f, 9.0f, (int)(treeX * 5.0f + treeY));
        return m;
    }

    /// <summary>
    /// A patrol car 4.8 by 10 running along Y: a body from SkatePadZ to 3, a cabin 5 long from 3 to
    /// 5, and a light bar split into two colored halves.
    /// </summary>
    private static void PatrolCar(Model m, float x, float y)
    {
        using var _ = m.Piece();
        Rgb black = Rgb.Hex(0x1E1F22);
        // Body faces are white where v is above 1 and u lies within 2.4 of 5, and black elsewhere,
        // which gives a white panel on the upper body.
        Material body = new((u, v) => v > 1.0f && Math.Abs(u - 5.0f) < 2.4f ? Rgb.Hex(0xF2F2EE) : black);
        m.Box(x - 2.4f, y - 5.0f, x + 2.4f, y + 5.0f, SkatePadZ, 3.0f, body, Materials.Flat(black), false);
        m.Box(x - 2.1f, y - 2.5f, x + 2.1f, y + 2.5f, 3.0f, 5.0f, Materials.Flat(Palette.Dark), Materials.Flat(Rgb.Hex(0xF2F2EE)), false);
        m.Box(x - 1.8f, y - 0.6f, x, y + 0.6f, 5.0f, 5.7f, Materials.Flat(Rgb.Hex(0xD23A32)));
        m.Box(x, y - 0.6f, x + 1.8f, y + 0.6f, 5.0f, 5.7f, Materials.Flat(PoliceLamp));
    }

    // ---- The railroad crossing: gate posts with a short boom to each side and a crossbuck on top.

    public static Model CrossingGates(TrackArt.Key key)
    {
        var m = new Model();
        var pole = Materials.Flat(GatePole);
        // One assembly is built for each position that TrackArt.GatePosts returns for this key.
        foreach (Vector2 post in TrackArt.GatePosts(key))
        {
            float x = post.X, y = post.Y;
            m.Box(x - 0.6f, y - 0.6f, x + 0.6f, y + 0.6f, 0.0f, 12.0f, pole, Materials.Flat(GatePole.Tone(1.08f)), false);
            // across is perpendicular to the road: along Y when the road runs along X, otherwise
            // along X. The booms and the crossbuck extend along it.
            Vector2 across = key.RoadAlongX ? new Vector2(0.0f, 1.0f) : new Vector2(1.0f, 0.0f);
            foreach (float off in new[] { -1.6f, 1.6f }) // the boom springs off each side of the post
            {
                // The two boom blocks sit 1.6 either side of the post, between heights 7 and 8.4.
                Vector2 arm = post + across * off;
                m.Box(arm.X - 0.7f, arm.Y - 0.7f, arm.X + 0.7f, arm.Y + 0.7f, 7.0f, 8.4f, Materials.Flat(GateDark), Materials.Flat(GateRed));
            }
            // The crossbuck is centred at 10.5, below the post's top at 12.
            Crossbuck(m, post, across, 10.5f);
        }
        return m;
    }

    // A crossbuck: two planks across the road, tilted opposite ways, white in front and dark behind.
    private static void Crossbuck(Model m, Vector2 at, Vector2 across, float z)
    {
        // sx flips the tilt. With sx = 1, end a is 1.9 below z and end b 1.9 above; sx = −1 swaps
        // them, so the two planks cross at z.
        foreach (float sx in new[] { 1.0f, -1.0f })
        {
            var wood = Materials.Flat(GateWhite);
            var a = at - across * 3.2f;
            var b = at + across * 3.2f;
            float zA = z - sx * 1.9f, zB = z + sx * 1.9f;
            // Each plank runs 6.4 along across, from a to b, and is 1.1 tall.
            var plank = new[] { new Vector3(a.X, a.Y, zA - 0.55f), new Vector3(b.X, b.Y, zB - 0.55f), new Vector3(b.X, b.Y, zB + 0.55f), new Vector3(a.X, a.Y, zA + 0.55f) };
            m.Poly(wood, plank);
            // The same quad with its vertices reversed faces the other way, which gives each plank
            // its dark back.
            m.Poly(Materials.Flat(GateDark), plank.Reverse().ToArray());
        }
    }

    // ---- The courts: basketball and tennis.

    // A basketball court: asphalt with painted keys, chalk lines, a centre ring and a hoop at
    // each end.
    public static Model Court(float hx, float hy, int lawn = 0)
    {
        float X(float px) => px * hx / 16.0f;
        float Y(float px) => px * hy / 16.0f;
        var m = new Model();
        Yard(m, new Site(hx, hy, 0, false, Ground.Plain, 1), ParkLawn(lawn));
        // The painted keys lie at BowlFloor, above the asphalt at SkatePadZ.
        float x0 = X(RailY), x1 = X(14.0f), y0 = Y(-8.0f), y1 = Y(8.0f);
        m.Ground(x0, y0, x1, y1, Materials.Asphalt(CourtAsphalt, 0.0f, ParkingAisle), SkatePadZ);
        // Each key runs from a baseline in to x ±8.5 and is 5 design units wide.
        m.Ground(x0, Y(-2.5f), X(-8.5f), Y(2.5f), Materials.Flat(CourtPaint), BowlFloor);
        m.Ground(X(8.5f), Y(-2.5f), x1, Y(2.5f), Materials.Flat(CourtPaint), BowlFloor);
        Outline(m, x0, y0, x1, y1, BowlFloor);
        // The half-court line at x = 0 is 0.36 wide and does not scale with the lot.
        Line(m, -0.18f, y0, 0.18f, y1);
        Outline(m, x0, Y(-2.5f), X(-8.5f), Y(2.5f), 0.25f);
        Outline(m, X(8.5f), Y(-2.5f), x1, Y(2.5f), 0.25f);
        Ring(m, 0.0f, 0.0f, Y(2.6f), SkatePadZ);
        foreach (float toward in new float[] { -1.0f, 1.0f })
            Hoop(m, toward * X(14.8f), 0.0f, toward);
        Bench(m, X(-4.0f), Y(-11.0f), true);
        Bench(m, X(4.0f), Y(-11.0f), true);
        m.Tree(X(-11.0f), Y(BayTop), DeckRailing, 5.0f, 17);     // one big tree, one hedge
        m.Shrub(X(11.0f), Y(BayTop), 2.0f, 4);
        return m;
    }

    /// <summary>
    /// The backboard sits 1.4 from the pole on the side opposite toward, and the rim 0.9 beyond it.
    /// With x = −14.8 and toward = −1, the board is at −13.4 and the rim at −12.5, both toward the
    /// centre.
    /// </summary>
    private static void Hoop(Model m, float x, float y, float toward)
    {
        using var _ = m.Piece();
        var iron = Materials.Flat(Palette.Dark);
        m.Box(x - 0.4f, y - 0.4f, x + 0.4f, y + 0.4f, 0.0f, 8.0f, iron, null, true);
        float board = x - toward * 1.4f;
        m.Box(board - 0.2f, y - 1.6f, board + 0.2f, y + 1.6f, 7.0f, 9.4f, Materials.Flat(Chalk), Materials.Flat(Chalk), true);
        // Min and Max let the arm span from pole to board on either side.
        m.Box(Math.Min(x, board), y - 0.2f, Math.Max(x, board), y + 0.2f, 7.6f, 8.0f, iron, null, false);
        float rim = board - toward * 0.9f;
        m.Box(rim - 0.5f, y - 0.5f, rim + 0.5f, y + 0.5f, 7.5f, 7.7f, Materials.Flat(Rgb.Hex(0xD0602E)));
    }

    // Two tennis courts side by side on a blue surround, with chalk lines and nets, inside a
    // chain-link fence.
    public static Model Tennis(float hx, float hy, int lawn = 0)
    {
        // This grid divides by ParkTile rather than by 16.
        float X(float px) => px * hx / ParkTile;
        float Y(float px) => px * hy / ParkTile;
        var m = new Model();
        Yard(m, new Site(hx, hy, 0, false, Ground.Plain, 1), ParkLawn(lawn));
        float x0 = X(29.0f), y0 = Y(29.0f);
        m.Ground(-x0, -y0, x0, y0, Materials.Flat(TennisSurround), SkatePadZ);
        foreach (float cx in new[] { X(-13.5f), X(13.5f) })
        {
            // These are the half-extents of each doubles court.
            float hdx = X(11.0f), hdy = Y(24.0f);
            m.Ground(cx - hdx, -hdy, cx + hdx, hdy, Materials.Flat(TennisCourt), BowlFloor);
            Outline(m, cx - hdx, -hdy, cx + hdx, hdy, 0.3f);                 // the doubles lines
            // 8.23 and 10.97 are the singles and doubles court widths in metres, so the singles
            // lines sit at that fraction of the half-width.
            float singles = hdx * 8.23f / 10.97f;          // the singles sidelines, inboard
            Line(m, cx - singles - 0.15f, -hdy, cx - singles + 0.15f, hdy);
            Line(m, cx + singles - 0.15f, -hdy, cx + singles + 0.15f, hdy);
            // 6.40 over 11.89 is the service line's distance from the net over the court's
            // half-length, scaled onto hdy.
            float service = hdy * 6.4f / 11.89f;           // the service lines
            Line(m, cx - singles, -service - 0.15f, cx + singles, -service + 0.15f);
            Line(m, cx - singles, service - 0.15f, cx + singles, service + 0.15f);
            // The centre service line runs only between the two service lines.
            Line(m, cx - 0.15f, -service, cx + 0.15f, service);              // the center tick
            // The using declaration ends with each loop pass, so each court's net and posts form
            // their own piece.
            using var _ = m.Piece();       // the posts and the net
            // The net spans the doubles width plus 1 on each side and is 1.6 high. Its posts stand
            // 0.8 to 1.4 outside each sideline and are 2 high.
            m.Box(cx - hdx - 1.0f, -0.15f, cx + hdx + 1.0f, 0.15f, 0.0f, 1.6f,
                Materials.Flat(Palette.Dark.Tone(0.8f)), Materials.Flat(Chalk));
            m.Box(cx - hdx - 1.4f, -0.3f, cx - hdx - 0.8f, 0.3f, 0.0f, 2.0f, Materials.Flat(Palette.Dark));
            m.Box(cx + hdx + 0.8f, -0.3f, cx + hdx + 1.4f, 0.3f, 0.0f, 2.0f, Materials.Flat(Palette.Dark));
        }
        // X(4) is the gate's half-width, centred on x = 0.
        ChainFence(m, -x0, -y0, x0, y0, X(4.0f));                           // the gate opens on the south side
        Bench(m, X(-8.0f), Y(-31.0f), true);
        m.Tree(X(-30.0f), Y(30.0f), 4.5f, 6.0f, 21);                         // two trees, one hedge
        m.Tree(X(31.0f), Y(-30.0f), DeckRailing, 5.0f, 23);
        m.Shrub(X(30.0f), Y(31.0f), 2.0f, 6);
        return m;
    }

    // The wire mesh between the posts has an upright wire about every this many metres.
    private const float Panels = 1.5f;

    // Chain-link round a rectangle, posted about every eight metres. gate leaves a gap of that
    // half-width in the middle of the south side.
    private static void ChainFence(Model m, float x0, float y0, float x1, float y1, float gate)
    {
        using var _ = m.Piece();
        var wire = Materials.Flat(ChainLink);
        void Post(float px, float py)
        {
            m.Box(px - 0.1f, py - 0.1f, px + 0.1f, py + 0.1f, 0.0f, 5.6f, wire);
        }
        // The step splits each side into a whole number of spans near 8. For example, a side 58
        // long gives round(7.25) = 7 spans of about 8.29. The +0.01 lets the last post at x1
        // through despite rounding in the running sum.
        for (float px = x0; px <= x1 + 0.01f; px += (x1 - x0) / MathF.Round((x1 - x0) / 8f))
        {
            Post(px, y1);
            // South-side posts go only where |px| is at least gate, so the gap is centred on x =
            // 0.
            if (MathF.Abs(px) >= gate) Post(px, y0);
        }
        for (float py = y0; py <= y1 + 0.01f; py += (y1 - y0) / MathF.Round((y1 - y0) / 8f))
        {
            Post(x0, py);
            Post(x1, py);
        }
        // These two posts mark the gate's edges exactly, since the spaced posts need not land on
        // ±gate.
        Post(-gate, y0);
        Post(gate, y0);
        // The mesh stands from 0 to 5.5, with an upright every Panels metres.
        void RailAlongX(float ax, float bx, float y) => m.Fence(ax, y, bx, y, 0.0f, Panels, 5.5f, wire);
        void RailAlongY(float ay, float by, float x) => m.Fence(x, ay, x, by, 0.0f, Panels, 5.5f, wire);
        RailAlongX(x0, x1, y1);
        // The south mesh is two runs that stop at ±gate, leaving the opening.
        RailAlongX(x0, -gate, y0);
        RailAlongX(gate, x1, y0);
        RailAlongY(y0, y1, x0);
        RailAlongY(y0, y1, x1);
        // The frame boxes are 0.2 thick and the fence's full height. They run along the north,
        // west and east sides; the south side gets none.
        var top = Materials.Flat(ChainLink.Tone(1.2f));          // a lighter frame along the back and sides
        m.Box(x0, y1 - 0.1f, x1, y1 + 0.1f, 0.0f, 5.6f, top);
        m.Box(x0 - 0.1f, y0, x0 + 0.1f, y1, 0.0f, 5.6f, top);
        m.Box(x1 - 0.1f, y0, x1 + 0.1f, y1, 0.0f, 5.6f, top);
    }

    // ---- The ballfield.

    public static Model Ballfield(float hx, float hy, int lawn = 0)
    {
        float X(float px) => px * hx / 16.0f;
        float Y(float py) => py * hy / 16.0f;
        var m = new Model();
        Yard(m, new Site(hx, hy, 0, false, Ground.Plain, 1), ParkLawn(lawn));
        // feetX is home plate's y (design -37, scaled by hy) and feetY is the base-path length
        // (design 19, scaled by hx).
        float feetX = Y(-37.0f), feetY = X(19.0f);
        Material dirt = Materials.Grass(InfieldDirt, 7);
        var outfield = new List<Vector3>() { new(0.0f, feetX - Y(3.0f), SkatePadZ) };        // the fan's hub, just behind home
        for (int i = 0; i <= 12; i++)                                                   // one arc: 45 to 135 degrees, x1.75
        {
            // The arc has thirteen points from 45° to 135° in 7.5° steps.
            float a = MathF.PI / 4.0f + i * MathF.PI / 2.0f / 12.0f;
            float r = feetY * 1.75f;
            // The y term is scaled by hy/hx so the arc stretches with the lot's proportions. With
            // hx = hy = 16, the radius is 19 × 1.75 = 33.25.
            outfield.Add(new Vector3(MathF.Cos(a) * r, feetX + MathF.Sin(a) * r * Y(1.0f) / X(1.0f), SkatePadZ));
        }
        m.Poly(dirt, outfield.ToArray());
        // The grass infield inside the base paths, and the mound.
        float inner = feetY / MathF.Sqrt(2.0f) * 0.82f;
        float innerY = feetX + feetY / MathF.Sqrt(2.0f);
        m.Poly(ParkLawn(lawn), new Vector3(0.0f, innerY - inner, BowlFloor), new Vector3(inner, innerY, BowlFloor), new Vector3(0.0f, innerY + inner, BowlFloor), new Vector3(-inner, innerY, BowlFloor));
        // The mound is a 12-sided cylinder of radius X(2.2), from SkatePadZ to VacantFade.
        m.Cylinder(0.0f, innerY, X(2.2f), SkatePadZ, VacantFade, dirt, dirt, 12, false);
        // Home 0, first 45 right, second up, third 45 left -- a rotated square.
        float third = feetY / MathF.Sqrt(2.0f);
        // Each base is a chalk patch 1.6 square at height 0.4.
        foreach (var (px, py) in new[] { (0.0f, feetX), (third, feetX + third), (0.0f, feetX + 2.0f * third), (-third, feetX + third) })
            m.Ground(px - 0.25f * 3.2f, py - 0.25f * 3.2f, px + 0.25f * 3.2f, py + 0.25f * 3.2f,
                Materials.Flat(Chalk), 0.4f);
        // The foul lines, from home out along the diagonals.
        float foul = X(64.0f);
        float[] lineSigns = { -1.0f, 1.0f };
        foreach (float side in lineSigns)
        {
            // c is the x part of the unit diagonal, so each line ends at (c × foul, feetX +
            // foul/√2).
            float c = side / MathF.Sqrt(2.0f);
            float end = feetX + foul / MathF.Sqrt(2.0f);
            float hw = 0.25f; // strip width
            // The corners are offset by hw perpendicular to the diagonal, so the strip is about 2
            // × 0.25 × √2 ≈ 0.71 wide.
            FlatPoly(m, Materials.Flat(Chalk), 0.4f, new Vector2(-hw * side, feetX + hw), new Vector2(hw * side, feetX - hw),
                new Vector2(c * foul + hw * side, end - hw), new Vector2(c * foul - hw * side, end + hw));
        }
        Material mown = ParkLawn(lawn);
        // The outfield grass, mown in stripes four wide.
        Rgb TrackFace(float u, float v) => mown(u, v).Tone(MathF.Floor(v / 4.0f) % 2 == 0 ? 1.0f : 0.93f);
        Material runMat = new(TrackFace);
        // The outfield fan starts at home and follows 17 arc points at radius foul, from 45° to
        // 135°.
        var running = new List<Vector2>() { new(0.0f, feetX) };
        for (int i = 0; i <= 16; i++)
        {
            float a = MathF.PI / 4.0f + i * MathF.PI / 2.0f / 16.0f;
            running.Add(new Vector2(MathF.Cos(a) * foul, feetX + MathF.Sin(a) * foul));
        }
        FlatPoly(m, runMat, 0.25f, running.ToArray());
        using (m.Piece()) // the outfield wall with its capping stripe
        {
            Material dark = Materials.Flat(Rgb.Hex(0x2F5A3A)), chalk = Materials.Flat(Rgb.Hex(0xD8B23A));
            // The wall joins running[1] through running[17], the arc only, so the hub at index 0
            // gets no wall.
            for (int i = 1; i <= 16; i++)
            {
                // Each segment adds two quads: a dark wall 3.5 high and a capping stripe from 3.5
                // to 3.9.
                m.Faces.Add(new Model.Face(new[] { new Vector3(running[i].X, running[i].Y, 0.0f), new Vector3(running[i + 1].X, running[i + 1].Y, 0.0f), new Vector3(running[i + 1].X, running[i + 1].Y, 3.5f), new Vector3(running[i].X, running[i].Y, 3.5f) }, dark, true));
                m.Faces.Add(new Model.Face(new[] { new Vector3(running[i].X, running[i].Y, 3.5f), new Vector3(running[i + 1].X, running[i + 1].Y, 3.5f), new Vector3(running[i + 1].X, running[i + 1].Y, 3.9f), new Vector3(running[i].X, running[i].Y, 3.9f) }, chalk, true));
            }
        }
        using (m.Piece()) // the backstop: chain-link on posts behind home plate
        {
            var wire = Materials.Flat(ChainLink);
            // The backstop stands Y(6) behind home. Its posts have half-width SkatePadZ, and the
            // mesh box spans X(-7) to X(7) and is 9 high.
            float backY = feetX - Y(6.0f);
            foreach (float px in new[] { X(-7.0f), X(-2.5f), X(2.5f), X(7.0f) })
                m.Box(px - SkatePadZ, backY - SkatePadZ, px + SkatePadZ, backY + SkatePadZ, 0.0f, 9.0f, wire);
            m.Box(X(-7.0f), backY - 0.1f, X(7.0f), backY + 0.1f, 0.0f, 9.0f, Materials.Flat(ChainLink.Tone(1.25f)));
        }
        foreach (float side in lineSigns)
        {
            // Each foul side gets a bench just behind home and stands farther out at X(30).
            Bench(m, side * X(10.0f), feetX - Y(3.0f), true);
            Stands(m, side * X(30.0f), feetX - Y(1.0f));
        }
        m.Tree(X(-42.0f), Y(41.0f), 5.0f, 6.5f, 31);
        m.Tree(X(42.0f), Y(40.0f), 4.5f, 6.0f, 33);
        m.Tree(X(-43.0f), Y(10.0f), 4.0f, 5.5f, 35);
        m.Tree(X(43.0f), Y(12.0f), 4.0f, 5.5f, 37);
        return m;
    }

    // Bleachers: three stepped risers.
    private static void Stands(Model m, float x, float y)
    {
        using var _ = m.Piece();
        var riser = Materials.Flat(Bleacher);
        // Each riser steps back 1.6 toward −Y and rises 1.2. Riser 2 spans y − 5.8 to y − 4.2 and
        // is 3.6 high.
        for (int r = 0; r < 3; r++)
        {
            float drop = r * 1.6f;
            m.Box(x - 6.0f, y - 2.6f - drop, x + 6.0f, y - 1.0f - drop, 0.0f, 1.2f + r * 1.2f,
                riser, Materials.Flat(Bleacher.Tone(1.1f)), true);
        }
    }

    // ---- The plaza: a paved square with a tiered fountain, four planted trees with lamps,
    // and benches.

    public static Model Plaza(float hx, float hy)
    {
        // This plaza uses a 32-unit grid, so X(32) = hx.
        float X(float px) => px * hx / 32.0f;
        float Y(float px) => px * hy / 32.0f;
        var m = new Model();
        Yard(m, new Site(hx, hy, 0, false, Ground.Plain, 1), Materials.Paving(PlazaStone, 8.0f));
        // Four stacked cylinders make the fountain: a paved apron up to BowlFloor, a basin to 2
        // with a water top, a middle tier to DeckRailing and a spout to 7.
        m.Cylinder(0.0f, 0.0f, X(13.0f), 0.0f, BowlFloor, Materials.Paving(PlazaStone.Tone(0.88f), 4.0f), Materials.Paving(PlazaStone.Tone(0.88f), 4.0f), 24, false);
        m.Cylinder(0.0f, 0.0f, X(8.0f), BowlFloor, 2.0f, Materials.Flat(Palette.Stone), Materials.Flat(Water), 20, true);
        m.Cylinder(0.0f, 0.0f, X(2.5f), 2.0f, DeckRailing, Materials.Flat(Palette.Stone.Tone(0.9f)), Materials.Flat(Water), 12, true);
        m.Cylinder(0.0f, 0.0f, X(0.7f), DeckRailing, 7.0f, Materials.Flat(Palette.Stone.Tone(0.85f)), Materials.Flat(Rgb.Hex(0xCFE6F0)), 8, true);
        // The four sign pairs place trees in planters at design (±21, ±21) and lamps at (±14,
        // ±26).
        foreach (var (px, py) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
        {
            float x = X(21 * px), y = Y(21 * py);
            m.Cylinder(x, y, X(4.5f), 0.0f, 1.4f, Materials.Flat(Planter), Materials.Grass(Mulch, 9), 14, true);
            // The seeds 41 + px + 3·py give 37, 39, 43 and 45, one per corner.
            m.Tree(x, y, 5.0f, 7.0f, 41 + px + 3 * py);
            Lamp(m, X(14 * px), Y(26 * py));
        }
        // Benches stand at the four compass points; the east and west ones run along Y.
        Bench(m, 0.0f, Y(-17.0f), true);
        Bench(m, 0.0f, Y(17.0f), true);
        Bench(m, X(-17.0f), 0.0f, false);
        Bench(m, X(17.0f), 0.0f, false);
        return m;
    }

    /// <summary>
    /// A lamp: a dark post from the ground to 7 with half-width SkatePadZ, topped by a lantern 1.6
    /// square from 7 to 8.4.
    /// </summary>
    private static void Lamp(Model m, float x, float y)
    {
        using var _ = m.Piece();
        m.Box(x - SkatePadZ, y - SkatePadZ, x + SkatePadZ, y + SkatePadZ, 0.0f, 7.0f, Materials.Flat(Palette.Dark), null, false);
        m.Box(x - 0.8f, y - 0.8f, x + 0.8f, y + 0.8f, 7.0f, 8.4f, Materials.Flat(Rgb.Hex(0xF1EAD0)), Materials.Flat(Rgb.Hex(0xF6F1DE)), false);
    }
}
