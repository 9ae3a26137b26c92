// Hand-authored low-poly Model definitions for the lots (shops and apartments).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BrateTor.Game.Render;

public static partial class LotModels
{
    /// <summary>
    /// Builds a half-round arch in the x–z plane and extrudes it in y from y0 to y1. Faces are
    /// filled at both depths, roof strips run between them, a 0.4-deep trim band sits in front of
    /// y0, and a collision solid is added. The arch spans the full width x0..x1 and rises by rise
    /// above z.
    /// </summary>
    private static void ArchFront(Model m, float x0, float x1, float y0, float y1, float z, float rise, Material face, Material roof)
    {
        Vector3 Pt(float x, int k)
        {
            // The angle runs from 0 to π in ten steps. At k=0 the point is at x1 and height z, at
            // k=5 it is at the centre and z+rise, and at k=10 it is at x0 and z again.
            float a = MathF.PI * k / 10f;
            return new(x + (x1 - x0) / 2f * MathF.Cos(a), 0, z + rise * MathF.Sin(a));
        }
        var arch = new Vector3[11];
        for (int k = 0; k <= 10; k++) arch[k] = Pt((x0 + x1) / 2f, k);
        m.Poly(face, [.. arch.Select(p => WithY(p, y0))]);
        // The back face uses the points in reverse order so its winding is opposite to the front
        // face at y0.
        m.Poly(face, [.. Enumerable.Reverse(arch).Select(p => WithY(p, y1))]);
        for (int k = 0; k < 10; k++) m.Poly(roof, [WithY(arch[k], y0), WithY(arch[k], y1), WithY(arch[k + 1], y1), WithY(arch[k + 1], y0)]);
        for (int k = 0; k < 10; k++)
            m.Poly(Materials.Flat(SignWhite.Tone(.9f)),
                [WithY(arch[k], y0 - .4f), WithY(arch[k], y0), WithY(arch[k + 1], y0), WithY(arch[k + 1], y0 - .4f)]);
        // The solid covers only 60% of the rise, so its top is lower than the crown of the arch.
        m.Solids.Add(new Model.Solid(x0, x1, y0, y1, z, z + rise * .6f));
    }

    private static void Carts(Model m, float x0, float x1, float y)
    {
        // The using scope keeps the piece open until the method returns, so both boxes are added
        // while it is active.
        using var p = m.Piece();
        var body = Materials.Stripes(Palette.Metal.Tone(1.1f), Palette.Metal.Tone(.7f), .9f);
        m.Box(x0, y, x1, y + 2.2f, .4f, 2.6f, body, Materials.Flat(Palette.Metal.Tone(.85f)), false);
        // A red block at the x1 end stands higher than the striped body, from 2.6 to 3.4.
        m.Box(x1 - .5f, y, x1, y + 2.2f, 2.6f, 3.4f, Materials.Flat(Rgb.Hex(0xC8352B)), null, false);
    }

    private static void Corral(Model m, float x0, float x1, float y0, float y1, Rgb brand)
    {
        using var p = m.Piece();
        var rails = Materials.Flat(Palette.Metal.Tone(.9f));
        // Rails stand on the two side edges and the back edge (y1). The front edge at y0 is left
        // open.
        m.Box(x0, y0, x0 + .4f, y1, 0, 2.6f, rails, null, false);
        m.Box(x1 - .4f, y0, x1, y1, 0, 2.6f, rails, null, false);
        m.Box(x0, y1 - .4f, x1, y1, 0, 2.6f, rails, null, false);
        float cx = (x0 + x1) / 2;
        // The central stack is inset 1.5 from both y ends and is 2.2 wide about cx.
        m.Box(cx - 1.1f, y0 + 1.5f, cx + 1.1f, y1 - 1.5f, .4f, 2.4f, Materials.Stripes(Palette.Metal.Tone(1.1f), Palette.Metal.Tone(.7f), .9f),
            Materials.Flat(Palette.Metal.Tone(.85f)), false);
        // A corner post at the back left rises from 2.6 to 6. The brand-coloured board at 4.2–6.2
        // is fixed to it.
        m.Box(x0, y1 - .4f, x0 + .4f, y1, 2.6f, 6, rails, null, false);
        m.Box(x0 - .2f, y1 - .5f, x0 + 2.6f, y1, 4.2f, 6.2f, Materials.Flat(brand), null, false);
    }

    private static void CarDealership(Model m, Site s)
    {
        // Asphalt forecourt.
        Yard(m, s, Materials.Asphalt(Palette.Tarmac.Tone(1.05f), 0, ParkingAisle));
        var brand = s.Pick(DealerBrands);

        // w is a half-width: the hall spans c−w to c+w. The cap at Hx−4 keeps a margin from the
        // plot edges.
        float w = Math.Min(s.Hx - 4f, 28f);
        float sy1 = s.Hy - Math.Min(3f, s.Hy * .12f); // hall back
        float sy0 = sy1 - Math.Min(28f, s.Hy * .6f);  // hall front
        // The hall is set off-centre, alternating sides by variant.
        float c = Math.Min(s.Hx - 4f - w, 10f) * (s.Variant % 2 == 0 ? 1 : -1);
        float x0 = c - w, x1 = c + w;
        var glass = Rgb.Hex(0x4A5560);
        var face = s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Curtain(13, glass, null, null, 6, 14);
        var back = Materials.Concrete(Rgb.Hex(0xD8D4C8), PipeWall);

        // Showroom on a paved apron, with a taller service wing when deep enough.
        m.Ground(x0 - 1.5f, sy0 - 4f, x1 + 1.5f, sy1 + 1, Materials.Paving(Rgb.Hex(0xD0CABC), 6), SkatePadZ);
        m.Box(x0, sy0, x1, sy1, 0, 13f, [face, face, ShopBack(Rgb.Hex(0xD8D4C8), x1 - x0, s.Vacant), face], Materials.Gravel(Roof), true);
        m.Box(x0 - .4f, sy0 - .4f, x1 + .4f, sy1 + .4f, 13, 14.6f, Materials.Flat(SignWhite.Tone(.92f)), Materials.Flat(Rgb.Hex(0xB8B4AA)), false);
        // The service wing is added only when the hall is at least 20 deep. It starts 14 behind
        // the front and is up to 20 wide from x0+2.
        if (sy1 - sy0 >= 20) m.Box(x0 + 2, sy0 + 14, x0 + Math.Min(20f, w), sy1, 13, 16f, back, Materials.Flat(Roof), false);

        // A curved canopy over the showroom front, with the brand sign under it.
        float ox = Math.Min(w * .55f, 14f);
        // oy1 is how far the canopy reaches in front of the hall, capped by PipeWall.
        float oy1 = Math.Min(PipeWall, sy0 + s.Hy - 14f);
        // The canopy starts 6 inside the hall front and curves up and out to sy0−oy1, beginning at
        // the top of the roof band (14.6).
        Swoop(m, c - ox, c + ox, sy0 + 6, sy0 - oy1, 14.6f, 6f, s.Vacant ? Rgb.Hex(0x8F8A7E) : brand);
        m.Box(c - 5, sy0 - .6f, c + 5, sy0, 9, 12.5f,
            Board(brand, SignWhite, DeckRailing, s.Vacant, s.Variant + 29), null, false);
        float cx = 8;
        // Forecourt rows stop 2 short of the canopy's front edge. Bays that overlap an 8-wide band
        // centred on the hall are skipped.
        CarRows(m, s, -s.Hx + 1, s.Hx - 1, -s.Hy + 3, sy0 - oy1 - 2, c - cx / 2, c + cx / 2);
        // More rows flank the hall on its open side.
        if (c > 0) CarRows(m, s, -s.Hx + 1, x0 - 2, sy0 - 2, sy1, float.MaxValue, float.MaxValue);
        else CarRows(m, s, x1 + 2, s.Hx - 1, sy0 - 2, sy1, float.MaxValue, float.MaxValue);

        // A full lot carries its own string: pennant flags along the kerb and
        // back along both sides of the forecourt.
        if (!s.Vacant)
        {
            // fx and fy set the poles 1.2 in from the side and front edges. py brings the side
            // strings back to 1 short of the hall front.
            float fx = s.Hx - 1.2f, fy = -s.Hy + 1.2f, py = sy0 - 1f;
            // Each string gets a different seed, so its colour sequence starts at a different
            // point.
            Pennants(m, -fx, fy, fx, fy, s.Variant);
            Pennants(m, -fx, fy, -fx, py, s.Variant + 1);
            Pennants(m, fx, fy, fx, py, s.Variant + 2);
        }

        // Pole sign at the kerb corner away from the hall.
        using (m.Piece())
        {
            // When c is 0 the condition is false, so the sign goes on the positive-x side.
            float px = (c > 0 ? -1f : 1f) * (s.Hx - 4);
            float py = -s.Hy + 1.6f;
            // gw is the board's half-width: at most 5, and less on narrow lots.
            float gw = Math.Min(5, s.Hx * .3f);
            m.Box(px - .8f, py - .8f, px + .8f, py + .8f, 0, 22, Materials.Flat(Rgb.Hex(0x5E6063)), null, false);
            m.Box(px - gw, py - 1.2f, px + gw, py + 1.2f, 22, 30, Board(brand, SignWhite, 8, s.Vacant, s.Variant + 31), Materials.Flat(s.Vacant ? Rgb.Hex(0x8F8A7E) : brand), false);
        }
    }

    // A canopy curving up from y0 to y1, white above, soffit below, with
    // coloured edge strips along its sides and front.
    private static void Swoop(Model m, float x0, float x1, float y0, float y1, float z, float rise, Rgb edge)
    {
        Vector3 P(float x, int k)
        {
            // t runs 0..1 over six steps. Depth moves linearly from y0 to y1, but height grows
            // with t², so the canopy starts level and steepens toward y1. With rise 6, k=3 (t=.5)
            // is 1.5 above z.
            float t = k / 6f;
            return new(x, y0 + (y1 - y0) * t, z + rise * t * t);
        }
        var trim = Materials.Flat(SignWhite.Tone(.95f));
        var soffit = Materials.Flat(Rgb.Hex(0x9A9890));
        for (int k = 0; k < 6; k++)
        {
            // Trim and soffit use the same four corners in opposite order, one for the upper face
            // and one for the lower face.
            m.Poly(trim, [P(x0, k + 1), P(x1, k + 1), P(x1, k), P(x0, k)]);
            m.Poly(soffit, [P(x0, k), P(x1, k), P(x1, k + 1), P(x0, k + 1)]);
            var d = new Vector3(0, 0, -1);
            // Each side strip hangs one unit below the canopy edge, from x1 and from x0, with
            // opposite winding.
            m.Poly(Materials.Flat(edge.Tone(.85f)), [P(x1, k), P(x1, k + 1), P(x1, k + 1) + d, P(x1, k) + d]);
            m.Poly(Materials.Flat(edge.Tone(.85f)), [P(x0, k + 1), P(x0, k), P(x0, k) + d, P(x0, k + 1) + d]);
        }
        var t6 = P(x0, 6); var t7 = P(x1, 6);
        // The front fascia at k=6 runs from 1.4 below to 0.4 above the canopy tip.
        m.Poly(Materials.Flat(edge), [t6 + new Vector3(0, 0, -1.4f), t7 + new Vector3(0, 0, -1.4f), t7 + new Vector3(0, 0, .4f), t6 + new Vector3(0, 0, .4f)]);
    }

    // Rows of parking bays with painted dividers; bays overlapping [lx0, lx1]
    // are skipped. Most bays hold a car, a few stand empty.
    private static void CarRows(Model m, Site s, float x0, float x1, float y0, float y1, float lx0, float lx1)
    {
        // The method draws nothing if the area cannot hold one 6.2-wide bay or one 11-deep row.
        if (x1 - x0 < 6.2f || y1 - y0 < 11) return;
        var white = Materials.Flat(Rgb.Hex(0xD8D6C8));
        // Rows are 11 deep and start every 13, leaving a 2-unit gap. A row is placed only if it
        // fits entirely.
        for (float y = y0; y + 11 <= y1; y += 13)
        {
            // x is the bay centre. Bays are 6.2 wide and start half a bay in from x0. For x0=−29
            // and x1=29 this gives nine bays.
            for (float x = x0 + 3.1f; x + 3.1f <= x1; x += 6.2f)
            {
                // A bay is skipped when its span x±3.1 overlaps the excluded range.
                if (x + 3.1f > lx0 && x - 3.1f < lx1) continue;
                // The divider is a 0.6-wide stripe along each bay's left edge, drawn before the
                // vacancy check. Empty lots and empty bays still show their markings.
                m.Ground(x - 3.1f, y, x - 3.1f + .6f, y + 11, white, .4f);
                if (s.Vacant || Materials.Noise(x, y, s.Variant + 107) < .12f) continue;
                // The final modulo keeps the index in range even if Noise returns exactly 1.
                int ci = (int)(Materials.Noise(x, y, s.Variant + 109) * ShinyCars.Length) % ShinyCars.Length;
                // y+5.5 puts the car at the middle of the 11-deep bay.
                Car(m, x + SkatePadZ, y + 5.5f, Rgb.Hex(ShinyCars[ci]).Tone(1.06f));
            }
        }
    }

    // A string of pennants between two poles, sagging in the middle.
    private static void Pennants(Model m, float xa, float ya, float xb, float yb, int seed)
    {
        using var p = m.Piece();
        var pole = Materials.Flat(Rgb.Hex(0x8A8C8E));
        foreach (var (px, py) in new[] { (xa, ya), (xb, yb) })
            m.Box(px - .4f, py - .4f, px + .4f, py + .4f, 0, 9.5f, pole, null, false);
        // One flag is placed per 2.2 units of string length. Flags run from i=1 to n−1, so none
        // sit on a pole. A 22-long string gives n=10 and nine flags. Strings shorter than 4.4 get
        // no flags.
        int n = (int)(MathF.Sqrt((xb - xa) * (xb - xa) + (yb - ya) * (yb - ya)) / 2.2f);
        for (int i = 1; i < n; i++)
        {
            float u = (float)i / n;
            float px = xa + (xb - xa) * u, py = ya + (yb - ya) * u;
            // The sag is 9 at both poles and drops to 7 at the midpoint (u=.5, 8·.25=2).
            float z = 9 - 8 * u * (1 - u); // droop
            var c = Rgb.Hex(PennantColors[(i + seed) % PennantColors.Length]);
            // Each flag hangs 1.4 below the string height z.
            m.Box(px - .45f, py - .45f, px + .45f, py + .45f, z - 1.4f, z, Materials.Flat(c), Materials.Flat(c), false);
        }
    }

    private static void GardenCenter(Model m, Site s)
    {
        Yard(m, s, Materials.Paving(Rgb.Hex(0xB9B2A3), 7));
        var corRoof = s.Pick(GardenRoofs);
        var wall = s.Pick(GardenWalls);

        // back and front are y values. The hall occupies the band between them.
        float back = s.Hy - Math.Min(3f, s.Hy * .12f);                 // back wall (north)
        float front = back - Math.Min(28f, s.Hy * .6f);                 // sheds stand off the road
        // Despite their names, sy0 and sy1 are x bounds here: the plot width less up to 3 on each
        // side.
        float sy0 = -s.Hx + Math.Min(3f, s.Hx * .1f), sy1 = s.Hx - Math.Min(3f, s.Hx * .1f);
        float w = Math.Min(30f, (sy1 - sy0) * .4f);
        // The shop hall sits on one side, alternating by variant.
        bool westFit = s.Variant % 2 == 0;
        // An even variant puts the hall at the western edge. Otherwise it goes against sy1.
        // yc0..yc1 is the remaining flank, with a 1.5 gap from the hall. For Hx=40 and an even
        // variant: w=29.6, the hall spans −37..−7.4, and the flank spans −5.9..37.
        float x0 = westFit ? sy0 : sy1 - w, x1 = x0 + w;
        float yc0 = westFit ? x1 + 1.5f : sy0, yc1 = westFit ? sy1 : x0 - 1.5f;

        // Shop hall: sided walls with a shopfront and a side window at the front.
        var siding = Materials.Siding(wall);
        // The main shopfront is a 10-wide patch centred on the wall, 8.5 high.
        var screen = Materials.Patch(siding, w / 2 - 5, w / 2 + 5, 0, 8.5f, Materials.Shopfront(8, s.Vacant));
        // The side window runs from u=2 to w/2−7. When w/2−7 is below 2, the Max makes the patch
        // zero width.
        screen = Materials.Patch(screen, 2, Math.Max(2f, w / 2 - 7), 3, 8, Materials.Shopfront(5, s.Vacant));
        var fabric = Materials.Windows(siding, 11, Trim, s.Vacant, 11, DeckRailing, 4.5f, PipeWall, 5, 0);
        m.Box(x0, front, x1, back, 0, 11, [screen, fabric, ShopBack(wall, w, s.Vacant), fabric], null, true);
        var arch = Materials.Patch(siding, w / 2 - 8, w / 2 + 8, 12, 16, Board(corRoof, SignWhite, 4, s.Vacant, s.Variant + 33));
        m.Gable(x0, front, x1, back, 11, Math.Min(9f, w * .32f), Materials.Corrugated(corRoof), arch, false, 1.2f);
        Porch(m, (x0 + x1) / 2 - 7, (x0 + x1) / 2 + 7, front, 3, 9, Materials.Corrugated(corRoof.Tone(.9f)));

        // Greenhouse along the flank.
        if (yc1 - yc0 >= ParkingAisle)
        {
            // The greenhouse sits slightly behind the hall front, by at most 4 or 15% of the
            // depth.
            float eave = front + Math.Min(4f, (back - front) * .15f);
            var greenhouse = GreenhousePanes(s.Vacant, true);
            m.Box(yc0, eave, yc1, back, 0, 8, greenhouse, null, true);
            // The roof uses panes without plants. The plant tint is only for the lower walls.
            m.Gable(yc0, eave, yc1, back, 8, Math.Min(7f, (back - eave) * .3f),
                GreenhousePanes(s.Vacant, false), greenhouse, true, .3f);
        }

        float rl0 = 23f; // customer parking when the depth allows
        // Customer parking takes the first 23 units from the kerb. It is added only if what
        // remains before the apron (front−5) still leaves PipeWall to spare.
        bool split = front - 5 - -s.Hy >= rl0 + PipeWall;
        if (split) Parking(m, s, -s.Hy, -s.Hy + rl0, Math.Max(2, (int)(s.Hx / ParkingAisle)), null);
        // fy0 is where the yard and pallets may begin. It is just past the parking when there is
        // parking, otherwise 2 from the kerb.
        float fy0 = split ? -s.Hy + rl0 + 2 : -s.Hy + 2;
        if (yc1 - yc0 >= ParkingAisle && front - fy0 >= PipeWall)
            PlantYard(m, s, yc0, yc1, fy0, front - 1);

        // A paved apron before the shop, then rows of mulch pallets, kept
        // clear of the door.
        m.Ground(x0 - 1, front - 5, x1 + 1, front, Materials.Paving(Rgb.Hex(0xC5BDAC), 5), SkatePadZ);
        // Pallet rows start 6.5 in front of the apron and step 7 toward the street. They stop at
        // fy0 or 20 beyond the apron, whichever comes first.
        for (float y = front - 5 - 6.5f; y >= fy0 && y >= front - 5 - 20; y -= 7)
        {
            for (float x = x0 + 1; x + 6 <= x1 - 1; x += 7)
            {
                // A pallet is skipped if its centre (x+3) is within 6 of the hall centre. This
                // clears two columns each side of a centred door.
                if (MathF.Abs(x + 3 - (x0 + x1) / 2) <= 6) continue; // keep clear of the door
                MulchPallet(m, x, y, s.Vacant, (int)(x + y) + s.Variant);
            }
        }

    }

    /// <summary>
    /// The material is a function of surface coordinates (u,v) that returns a colour. Panes are 4
    /// by 3 cells.
    /// </summary>
    private static Material GreenhousePanes(bool vacant, bool plants) => (u, v) =>
    {
        // Glazing bars every 4 by 3 units; the lower panes show plants when stocked.
        float gx = u - 4f * MathF.Floor(u / 4f);
        float gy = v - 3f * MathF.Floor(v / 3f);
        // The first 0.5 of each cell in u and 0.4 in v draw as white glazing bars.
        if (gx < .5f || gy < .4f) return Rgb.Hex(0xF0F0EA);
        // Brightness varies per pane because the noise is keyed to the cell indices.
        var pane = Rgb.Hex(vacant ? 0xB8BCB4 : 0xD8ECE6).Tone(.94f + .06f * Materials.Noise(MathF.Floor(u / 4f), MathF.Floor(v / 3f), 5));
        // Stocked walls below v=5 blend 55% toward a noisy green.
        if (plants && !vacant && v < 5) return pane.Mix(Rgb.Hex(0x4F8A3A).Tone(.8f + .3f * Materials.Noise(MathF.Floor(u), MathF.Floor(v), 7)), .55f);
        return pane;
    };

    // Fenced plant yard: gravel, a mesh fence with a gate gap, rows of
    // flowering benches, and tubbed trees along the back when deep enough.
    private static void PlantYard(Model m, Site s, float x0, float x1, float y0, float y1)
    {
        m.Ground(x0, y0, x1, y1, Materials.Gravel(Rgb.Hex(0xB5A98E)), .3f);
        var crate = Materials.Flat(Rgb.Hex(0x7A7D80));
        // The fence mesh is a diagonal crosshatch made from two stripe families with a period of
        // 1.6.
        var pot = new Material((u, v) => (u + v) % 1.6f < .4f || (u - v + 100) % 1.6f < .4f ? Rgb.Hex(0x9A9D9F) : Rgb.Hex(0x6A6D70));
        // The gate gap is 8 wide and centred on the front edge. The front fence segments each side
        // are drawn only if longer than 0.5.
        float gx0 = (x0 + x1) / 2 - 4, gx1 = gx0 + 8;
        foreach (var (ga, gb) in new[] { (x0, gx0), (gx1, x1) })
            if (gb - ga > .5f) m.Box(ga, y0, gb, y0 + .3f, 0, 5, pot, null, false);
        m.Box(x0, y0, x0 + .3f, y1, 0, 5, pot, null, false);
        m.Box(x1 - .3f, y0, x1, y1, 0, 5, pot, null, false);
        // Despite its name, y steps along x here, placing fence posts every 8 along the front
        // edge.
        for (float y = x0; y <= x1; y += 8) m.Box(y - .3f, y0 - .3f, y + .3f, y0 + .3f, 0, 5.5f, crate, null, false);

        var shed = Materials.Siding(Timber.Tone(.85f));
        // Benches are placed every 7 in depth while a 4-deep bench plus a 1 margin still fits
        // before y1.
        for (float sy = y0 + 3; sy + 4 <= y1 - 1; sy += 7)
        {
            float sx0 = x0 + 3, sx1 = x1 - 3;
            // sx0 and sx1 do not change between rows, so a yard narrower than 6+6 gets no benches.
            if (sx1 - sx0 < 6) break;
            m.Box(sx0, sy, sx1, sy + DeckRailing, 0, 2.2f, shed, Materials.Flat(Timber.Tone(.75f)), false);
            if (!s.Vacant)
                for (float px = sx0 + .3f; px + 1.6f <= sx1 - .3f; px += RailTop)
                    for (int row = 0; row < 2; row++)
                    {
                        // bx groups pots into 5.4-wide blocks. Neighbouring pots in a block share
                        // the same blossom colour.
                        float bx = MathF.Floor((px - sx0) / 5.4f);
                        var blossom = Blooms[(int)(Materials.Noise(bx, sy + row, s.Variant + 113) * Blooms.Length) % Blooms.Length];
                        // When the noise is at or below 0.3, the pot shows plain green tips
                        // instead of a blossom.
                        var tip = Materials.Noise(bx, sy + row, s.Variant + 117) > .3f ? blossom : Palette.Shrub.Tone(1.15f);
                        float fy = sy + .2f + 1.6f * row;
                        // Pot tops vary by up to 0.5 in height, starting at 3.2.
                        m.Box(px, fy, px + 1.5f, fy + 1.4f, 2.2f, 3.2f + .5f * Materials.Noise(px, fy, 121),
                            Materials.Flat(Palette.Shrub.Tone(.9f)), Materials.Flat(tip), false);
                    }
        }
        // Tubbed trees are added only on stocked yards at least 14 deep. They stand every 7, with
        // 4 kept clear at each side.
        if (!s.Vacant && y1 - y0 >= 14)
        {
            for (float x = x0 + 4; x <= x1 - 4; x += 7)
            {
                m.Box(x - 1.2f, y1 - 3.7f, x + 1.2f, y1 - 1.3f, 0, RailTop, Materials.Flat(Rgb.Hex(0x3A3531)), null, false);
                m.Tree(x, y1 - 2.5f, 2.8f, 4, (int)x + s.Variant, Palette.Leaf.Tone(1.1f));
            }
        }
    }
    // One heap is a stack of bagged loads, each a different mix colour.
    private static void MulchPallet(Model m, float x, float y, bool vacant, int seed)
    {
        using var p = m.Piece();
        m.Box(x, y, x + 6, y + 5, 0, .8f, Materials.Siding(Palette.Crate), Materials.Flat(Palette.Crate.Tone(1.05f)), false);
        if (vacant) return;
        var mixes = new[] { Rgb.Hex(0x5A3A26), Rgb.Hex(0x7A4A2A), Rgb.Hex(0x3A3A2E), Rgb.Hex(0x9A5A3A) };
        // The stack holds two bags, or three when the noise is high enough.
        int bags = 2 + (int)(Materials.Noise(seed, 1, 119) * 2);
        for (int b = 0; b < bags; b++)
        {
            // The double modulo keeps the index non-negative, because seed is (int)(x+y) and can
            // be negative. For example, seed −3 with b=0 gives ((−3%4)+4)%4 = 1.
            var c = mixes[((seed + b) % mixes.Length + mixes.Length) % mixes.Length];
            // Bags are stacked every 1.1 but each is 1.0 tall, so a thin gap separates the layers.
            m.Box(x + .3f, y + .3f, x + 5.7f, y + 4.7f, .8f + 1.1f * b, 1.8f + 1.1f * b,
                Materials.Stripes(c, c.Tone(.85f), 1.8f), Materials.Flat(c.Tone(1.08f)), false);
        }
    }

    private static void FineWalkUp(Model m, Site s)
    {
        Yard(m, s, Lawn(s));
        // The form cycles with variant%4. Floors are looked up by form and by (variant/4)%3, so
        // every twelve variants repeat the same pairing.
        var form = (MansionForm)(s.Variant % 4);
        int floors = WalkUpFloors[(int)form][s.Variant / 4 % 3];
        switch (form)
        {
            case MansionForm.Colonial:
                ColonialApartments(m, s, floors);
                break;
            case MansionForm.Court:
                // The stone court needs a plot at least 24 by 24. Smaller plots fall back to a
                // slate-roofed mansion.
                if (s.Hx >= 24 && s.Hy >= 24) StoneCourt(m, s, floors);
                else Mansion(m, s, floors, copper: false);
                break;
            case MansionForm.Modern:
                ModernApartments(m, s, floors);
                break;
            // Any other form is built as a copper-roofed mansion.
            default:
                Mansion(m, s, floors, copper: true);
                break;
        }
    }

    // Kerb railing along the front, broken at each gap; wide rooms get a lamp
    // either side of every gap.
    private static void CurbFence(Model m, Site s, float x0, float x1, float room, IEnumerable<(float, float)> gaps)
    {
        // Vacant lots get no railing or lamps.
        if (s.Vacant) return;
        float y = -s.Hy + 1;
        float x = x0;
        // Gaps are sorted by start so the railing is drawn left to right.
        foreach (var (g0, g1) in gaps.OrderBy(g => g.Item1))
        {
            // Each railing piece runs from the end of the previous gap to the start of the next
            // gap, clipped at x1.
            Railing(m, x, y, Math.Min(g0, x1), y + SkatePadZ, 0, 2.4f);
            if (room >= 6)
            {
                Lamp(m, g0 - .8f, y + .2f, true, 6);
                Lamp(m, g1 + .8f, y + .2f, true, 6);
            }
            // Max keeps x from moving backward when a gap ends inside an earlier one.
            x = Math.Max(x, g1);
        }
        Railing(m, x, y, x1, y + SkatePadZ, 0, 2.4f);
    }

    private static void Mansion(Model m, Site s, int floors, bool copper)
    {
        // Storeys are 11 high. The eave sits under the last floor, which goes into the mansard
        // attic; for example, three floors gives an eave at 22.
        float eave = (floors - 1) * 11f;
        float attic = 11;

        // Footprint: the plot less a modest margin each side, with a paved
        // forecourt in front and room for a rear garden.
        float halfX = s.Hx - Math.Min(5, s.Hx * .18f);
        // dw is the forecourt depth: at most 11, and 38% of Hy on short plots. footN is the
        // building front line.
        float dw = Math.Min(11f, s.Hy * .38f);
        float footN = -s.Hy + dw;
        // The back wall is placed at most 40 behind the front. It also stops short of the plot
        // rear to leave room for the garden.
        float yMax = Math.Min(s.Hy - Math.Min(PipeWall, s.Hy * .2f), footN + 40); // rear lawn room

        // Rusticated stone ground floor; stone or brick above.
        var stone = PickAt(s, FineStones, s.Variant / 4);
        // Brick upper floors appear only on copper-roofed variants whose variant/4 is odd.
        bool flush = s.Variant / 4 % 2 == 1 && copper;
        var brick = PickAt(s, FineBricks, s.Variant / 4 + 1);
        var rustic = Ashlar(stone.Tone(.97f));
        var upper = flush ? Materials.Brick(brick) : Ashlar(stone);
        // v below 11 is the ground storey, which gets the rusticated stone.
        var body = Plinth(Materials.Windows(
            new Material((u, v) => v < 11 ? rustic(u, v) : upper(u, v)),
            eave, flush ? StoneTrim : SoftFrame, s.Vacant, 11, 3, 6, BowlRim, 3.4f, 0));
        var door = EstateDoor(s);
        var doors = DoorsAlong(-halfX, halfX);
        var front = body;
        foreach (float d in doors)
            front = Materials.Patch(front, d + halfX - 3, d + halfX + 3, 0, 9, door);
        m.Ground(-s.Hx, -s.Hy, s.Hx, footN, Flagstones, .35f);
        m.Box(-halfX, footN, halfX, yMax, 0, eave, [front, body, body, body], null, true);
        // A thin stone band at 10.2–11 marks the top of the ground storey.
        m.Box(-halfX - .4f, footN - .4f, halfX + .4f, yMax + .4f, 10.2f, 11, Materials.Flat(StoneTrim), null, false);
        // The cornice is 1.2 wider than the walls and straddles the eave.
        m.Box(-halfX - 1.2f, footN - 1.2f, halfX + 1.2f, yMax + 1.2f, eave - 1.2f, eave + .4f,
            Materials.Flat(StoneTrim), Materials.Flat(StoneTrim.Tone(1.04f)), false);
        var roof = copper ? Materials.Shingles(Copper) : Materials.Shingles(Slate);
        m.Mansard(-halfX, footN, halfX, yMax, eave + .4f, attic, 3, roof, LeadRoof, .6f);
        // Dormers are placed every 8 along the front roof slope, starting 5 in from the west end.
        for (float dx = -halfX + 5; dx <= halfX - 4; dx += 8)
            Dormer(m, dx, footN + .9f, eave + 2, roof, s.Vacant);

        // Chimney stacks rising through the roof.
        float midN = (footN + yMax) / 2;
        // The two stacks stand 2.5 in from each end at mid-depth and rise 3 above the attic.
        foreach (float cx in new[] { -halfX + 2.5f, halfX - 2.5f })
            m.Box(cx - 1.6f, midN - 2, cx + 1.6f, midN + 2, eave, eave + attic + 3,
                flush ? Materials.Brick(brick.Tone(.9f)) : Ashlar(stone.Tone(.92f)), Materials.Flat(Palette.Soot), false);

        var silk = PickAt(s, FineCloths, s.Variant / 4 + 2);

        // Front step and a cloth awning on iron posts at each door; the door
        // spans are left open in the kerb fence.
        var gaps = new List<(float, float)>();
        foreach (float d in doors)
        {
            using var move = m.Piece();
            // The step is 2 deep in front of the façade and 2·DeckRailing wide.
            m.Box(d - DeckRailing, footN - 2, d + DeckRailing, footN, 0, 1.2f,
                Ashlar(StoneTrim.Tone(.92f)), Materials.Flat(StoneTrim.Tone(.97f)), false);
            // Awnings need at least 4 between the kerb line (−Hy+1.5) and the façade.
            if (footN - (-s.Hy + 1.5f) >= 4)
            {
                var iron = Materials.Flat(Ironwork);
                foreach (float px in new[] { d - 2.6f, d + 2.6f })
                    m.Box(px - .25f, -s.Hy + 1.5f, px + .25f, -s.Hy + 2, 0, 8, iron, null, false);
                if (s.Vacant)
                    m.Box(d - 2.8f, -s.Hy + 1.5f, d + 2.8f, footN, 8, 8.3f, iron, null, false);
                else
                {
                    m.Box(d - 2.8f, -s.Hy + 1.5f, d + 2.8f, footN, 8, 9.4f, Materials.Flat(silk), Materials.Flat(silk.Tone(1.1f)), false);
                    // A valance hangs at the kerb end of the awning.
                    m.Box(d - 2.9f, -s.Hy + 1.4f, d + 2.9f, -s.Hy + 1.7f, 7.6f, 9.4f, Materials.Flat(silk.Tone(.85f)), null, false);
                }
            }
            // The ±3 gap matches the door patch width and is added even when there is no awning.
            gaps.Add((d - 3, d + 3));
        }
        if (!s.Vacant)
        {
            foreach (float d in doors)
                foreach (float ex in new[] { d - 5, d + 5 })
                    if (MathF.Abs(ex) < halfX - 1 && dw >= 7)
                        PlanterBox(m, ex, footN - 2, (int)ex + s.Variant, 1.3f);
            if (s.Hx >= 20)
                foreach (float fx in new[] { -s.Hx + 3, s.Hx - 3 })
                    StreetTree(m, fx, -s.Hy + 3, s.Variant + (int)fx, 3.2f);
        }
        // A room of 0 means no lamps are placed at the door gaps.
        CurbFence(m, s, -s.Hx + .6f, s.Hx - .6f, 0, gaps);

        // The garden fills the plot behind the back wall at yMax.
        EstateGarden(m, s, -halfX, halfX, yMax);
    }
}
