/*
 * Builds the 3D models for upscale lots: townhome and townhouse rows, a boutique, a bistro and an
 * arcade. Each lot is centred on the origin with half-sizes Hx and Hy, and its street side is at
 * -Hy, where curbs, lamps and fences go. Each builder lays the yard, sizes a footprint from the
 * half-sizes, and builds facade materials as (u, v) colour functions with patches layered on. It
 * then adds boxes, roofs and props to the shared Model. Style choices come from s.Variant and from
 * noise seeded by it. Vacant sites get boards, unlit lamps and no planting or furniture.
 */
namespace BrateTor.Game.Render;

using System;
using System.Collections.Generic;
using System.Numerics;

public static partial class LotModels
{
    /// <summary>
    /// Lays out a single row of `units` joined houses with a shared roof. An even Variant gives
    /// stone with a mansard, and an odd one gives brick with a main gable, cross gables and bay
    /// windows. The lot's back is filled either by a coach house with a lane or by the estate
    /// garden.
    /// </summary>
    private static void Townhomes(Model m, Site s, int units)
    {
        Yard(m, s, Lawn(s));
        // Every later choice between door position, roof form, shrub spot and chimney height
        // depends on this flag.
        var mansard = s.Variant % 2 == 0;
        var stone = PickAt(s, FineStones, 0);
        var brick = PickAt(s, FineBricks, 1);
        var wall = mansard ? Ashlar(stone) : Materials.Brick(brick);
        var roof = Materials.Shingles(Slate);

        // Front yard depth: for Hy = 30 it is min(7 + 5.4, 12.6) = 12.4, so the setback grows with
        // the lot but never passes 42% of its half-depth.
        var frontDepth = Math.Min(7f + s.Hy * 0.18f, s.Hy * 0.42f);
        // Row width is capped to leave 2.5 on each side. For Hx = 25 and 3 units it is min(45, 39
        // + 7.5) = 45, giving a unitWidth of 15.
        var rowWidth = Math.Min(2f * s.Hx - 5f, units * 13 + s.Hx * 0.3f);
        // Depth is capped so the house stays at least 2 short of the back edge.
        var depth = Math.Min(2f * s.Hy - frontDepth - 2f, 22f + s.Hy * 0.1f);
        var x0 = -rowWidth / 2f;
        var x1 = rowWidth / 2f;
        var y0 = -s.Hy + frontDepth;
        var y1 = y0 + depth;
        var unitWidth = rowWidth / units;

        // All four walls share one shuttered base. The shutter spacing argument is half a unit, so
        // each unit gets two window columns.
        var facade = Plinth(Shuttered(wall, 22f, s.Vacant, 10.5f, 3f, 5.5f, unitWidth / 2f, Math.Min(3f, unitWidth / 2f - 3f)));
        var door = EstateDoor(s);
        var front = facade;
        for (var i = 0; i < units; i++)
        {
            var doorX = unitWidth * i + (mansard ? unitWidth / 2f : unitWidth * 0.3f);
            front = Materials.Patch(front, doorX - 3f, doorX + 3f, 1.5f, 10f, door);
        }

        // Only one back door is patched, centred on the whole row.
        var back = Materials.Patch(facade, rowWidth / 2f - 3f, rowWidth / 2f + 3f, 0f, 8.5f, door);
        // The four-face array puts the front with its per-unit doors first and the single-door
        // back third.
        m.Box(x0, y0, x1, y1, 0f, 22f, new[] { front, facade, back, facade }, null, true);
        // Cornice band just under the eave, sticking out 0.8 in front of the facade.
        m.Box(x0 - 0.4f, y0 - 0.8f, x1 + 0.4f, y0 + 0.2f, 21.1f, 22.3f, Materials.Flat(StoneTrim), null, false);

        if (mansard)
        {
            m.Mansard(x0, y0, x1, y1, 22.3f, 7f, 2.6f, roof, LeadRoof, 0.4f);
            for (var i = 0; i < units; i++)
                Dormer(m, x0 + unitWidth * (i + 0.5f), y0 + 0.7f, 23.4f, roof, s.Vacant);
        }
        else
        {
            m.Gable(x0, y0, x1, y1, 22f, 8f, roof, wall, true, 0.6f);
            for (var i = 0; i < units; i++)
            {
                // Each cross gable is inset 0.6 from both unit edges so that neighbouring gables
                // don't merge. It runs only from the front wall to the row's midline.
                var gx0 = x0 + i * unitWidth + 0.6f;
                var gx1 = x0 + (i + 1) * unitWidth - 0.6f;
                m.Gable(gx0, y0, gx1, (y0 + y1) / 2f, 22f, Math.Min(10f, unitWidth * 0.7f), roof, wall, false, 0.6f);
                // The bay window sits at 68% of the unit, opposite the door at 30%. It projects
                // 1.8 in front of y0 and rises from 1.5 to 19.
                var bayX = x0 + unitWidth * i + unitWidth * 0.68f;
                var bay = Materials.Windows(Ashlar(StoneTrim.Tone(0.94f)), 19f, DarkFrame, s.Vacant, 10.5f, 3f, 5.5f, 4f, 2.2f, 0f);
                m.Box(bayX - 2.6f, y0 - 1.8f, bayX + 2.6f, y0, 1.5f, 19f, bay, Materials.Flat(Slate), false);
            }
        }

        for (var i = 0; i < units; i++)
        {
            var partyX = x0 + i * unitWidth;
            // Chimney stacks stand only on the inner party walls, so the outer gable ends have
            // none. They rise 9.5 above the eave for mansards and 10 for gables, clearing each
            // roof form.
            if (i > 0)
                m.Box(partyX - 1.2f, (y0 + y1) / 2f - 1.5f, partyX + 1.2f, (y0 + y1) / 2f + 1.5f, 22f, 22f + (mansard ? 9.5f : 10f),
                    Materials.Brick(brick.Tone(0.9f)), Materials.Flat(Palette.Soot), false);
        }

        var walks = new List<(float Left, float Right)>();
        for (var i = 0; i < units; i++)
        {
            var stoopX = x0 + unitWidth * i + (mansard ? unitWidth / 2f : unitWidth * 0.3f);
            // The stoop block and its two railings are grouped as one piece.
            using (m.Piece())
            {
                m.Box(stoopX - 3.2f, y0 - 3f, stoopX + 3.2f, y0, 0f, 1.6f, Ashlar(StoneTrim.Tone(0.92f)), Materials.Flat(StoneTrim.Tone(0.97f)), false);
                Railing(m, stoopX - 3.2f, y0 - 3f, stoopX - 2.9f, y0, 1.6f, 2f);
                Railing(m, stoopX + 2.9f, y0 - 3f, stoopX + 3.2f, y0, 1.6f, 2f);
            }

            // A 3-wide flagstone walk runs from the street edge to the stoop's front step.
            m.Ground(stoopX - 1.5f, -s.Hy, stoopX + 1.5f, y0 - 3f, Flagstones, 0.4f);
            // Each walk's fence gap is recorded 0.2 wider on each side than the walk itself.
            // Entries are added in increasing x order, which the fence loop below relies on.
            walks.Add((stoopX - 1.7f, stoopX + 1.7f));
        }

        // The front fence and planting need a yard at least 8 deep.
        if (!s.Vacant && frontDepth >= 8f)
        {
            var fenceY = -s.Hy + 1f;
            var fenceX = -s.Hx + 0.6f;
            foreach (var (left, right) in walks)
            {
                Railing(m, fenceX, fenceY, left, fenceY + 0.3f, 0f, 2.4f);
                fenceX = right;
            }

            Railing(m, fenceX, fenceY, s.Hx - 0.6f, fenceY + 0.3f, 0f, 2.4f);
            for (var i = 0; i < units; i++)
            {
                // Shrubs sit midway between fence and facade, on the side of the unit away from
                // its door.
                var shrubX = x0 + unitWidth * i + (mansard ? unitWidth * 0.2f : unitWidth * 0.68f);
                m.Shrub(shrubX, (fenceY + y0) / 2f, 1.8f, i + s.Variant, HedgeGreen);
            }

            // A street tree is added only when 5 or more is left beside the row. The variant's
            // parity picks the left or right corner.
            if (s.Hx - rowWidth / 2f >= 5f)
                StreetTree(m, (s.Variant % 2 == 0 ? -1 : 1) * (s.Hx - 2.6f), -s.Hy + 2.8f, s.Variant + 5, 3.2f);
        }

        // The coach house needs at least 28 of yard behind the row and the same 5 side clearance
        // as the lane.
        if (s.Hy - y1 >= 28f && s.Hx - rowWidth / 2f >= 5f)
        {
            // Bit 1 of Variant puts the lane on the right or left side. It sits 4.5 in from the
            // lot edge, so its 6-wide paving fits within the side clearance.
            var laneX = s.Variant / 2 % 2 == 0 ? s.Hx - 4.5f : -s.Hx + 4.5f;
            // From the back edge forward: 1.5 margin, a 12-deep coach house, then a 7-deep paved
            // court.
            var coachBack = s.Hy - 1.5f;
            var coachFront = coachBack - 12f;
            var courtFront = coachFront - 7f;
            m.Ground(laneX - 3f, -s.Hy, laneX + 3f, courtFront, Pavers, 0.38f);
            m.Ground(-s.Hx + 0.5f, courtFront, s.Hx - 0.5f, coachFront, Pavers, 0.38f);
            // The back terrace is at most 6 deep and stops 1 short of the court.
            m.Ground(x0, y1, x1, y1 + Math.Min(6f, courtFront - y1 - 1f), Flagstones, 0.35f);
            // Garage width is 15 per unit, capped at 2 inside each lot edge.
            var halfWidth = Math.Min(s.Hx - 2f, units * 7.5f);
            var brickWall = Materials.Brick(brick);
            var garageDoors = new Material((u, v) =>
            {
                // Doors repeat every 7.5 in u. Below 6.5 high, each bay is a door from 1 to 6.5,
                // leaving a 1-wide brick pier.
                var bay = Wrap(u, 7.5f);
                if (v >= 6.5f || bay < 1f || bay >= 6.5f)
                    return brickWall.Invoke(u, v);
                // The first 0.3 of every 1.8 in u is a dark plank seam. Vacant lots get faded grey
                // doors.
                return Wrap(u, 1.8f) < 0.3f
                    ? Rgb.Hex(0x3A2E24)
                    : Rgb.Hex(s.Vacant ? 0x8A8678 : 0x5A4636);
            });
            using (m.Piece())
            {
                m.Box(-halfWidth, coachFront, halfWidth, coachBack, 0f, 8f, new[] { garageDoors, brickWall, brickWall, brickWall }, null, true);
                m.Gable(-halfWidth, coachFront, halfWidth, coachBack, 8f, 4.5f, roof, brickWall, true, 0.6f);
            }

            // Two trees go on the terrace only if at least 14 separates the row from the court.
            // They are centred between the terrace edge and the court.
            if (!s.Vacant && courtFront - y1 >= 14f)
            {
                foreach (var treeX in new[] { x0 + 3f, x1 - 3f })
                    m.Tree(treeX, (y1 + 6f + courtFront) / 2f, 3.6f, 6.5f, s.Variant + (int)treeX, Rgb.Hex(0x4A7A3C));
            }

            // Returning here means a lot with a coach house gets no estate garden.
            return;
        }

        EstateGarden(m, s, x0, x1, y1);
    }

    /// <summary>
    /// Builds a tall terrace of separate houses across the whole frontage, 3 per frontage unit and
    /// never fewer than 2. Each house gets its own stone or brick wall, door, stoop and railing.
    /// Shared elements are the cornice, the mansard, the chimneys, the street trees and lamps, and
    /// either a walled back garden or a mews with paired garages.
    /// </summary>
    private static void Townhouses(Model m, Site s)
    {
        Yard(m, s, Lawn(s));
        var count = Math.Max(2, s.Frontage * 3);
        var margin = Math.Min(1.5f, s.Hx * 0.08f);
        var x0 = -s.Hx + margin;
        var x1 = s.Hx - margin;
        // unit is the width of each house. For Hx = 20 and count = 6: margin = 1.5, and unit = 37
        // / 6 ≈ 6.17.
        var unit = (x1 - x0) / count;
        var frontDepth = Math.Min(7f, s.Hy * 0.32f);
        var depth = Math.Min(2f * s.Hy - frontDepth - 2f, 24f);
        var y0 = -s.Hy + frontDepth;
        var y1 = y0 + depth;
        var midY = (y0 + y1) / 2f;
        var roof = Materials.Shingles(Slate);
        var door = EstateDoor(s);
        // The whole front yard is paved, so it has no lawn strip.
        m.Ground(-s.Hx, -s.Hy, s.Hx, y0, Flagstones, 0.35f);

        for (var i = 0; i < count; i++)
        {
            var left = x0 + i * unit;
            var right = left + unit;
            // Per-house noise below 0.6 chooses stone over brick. The seeds stay fixed per index
            // and variant, so a house keeps its material between builds.
            var stone = Materials.Noise(i, s.Variant, 53) < 0.6f;
            var color = stone
                ? Rgb.Hex(FineStones[(int)(Materials.Noise(i, s.Variant, 31) * FineStones.Length) % FineStones.Length])
                : Rgb.Hex(FineBricks[(int)(Materials.Noise(i, s.Variant, 31) * FineBricks.Length) % FineBricks.Length]);
            var wall = Plinth(Materials.Windows(stone ? Ashlar(color) : Materials.Brick(color), 27f, stone ? SoftFrame : StoneTrim,
                s.Vacant, 11f, 3f, 6f, unit / 2f, Math.Min(3f, unit / 2f - 1.8f), 0f));
            var inset = 1f;
            // The front door fills u 1 to 7 from each house's left edge. The back door sits at the
            // right end of the back face.
            var front = Materials.Patch(wall, inset, inset + 6f, 2.5f, 11f, door);
            var back = Materials.Patch(wall, unit - inset - 6f, unit - inset, 0f, 8.5f, door);
            m.Box(left, y0, right, y1, 0f, 27f, new[] { front, wall, back, wall }, null, true);
            using (m.Piece())
            {
                // The stoop covers the door span plus 0.4 on each side and reaches 3.6 into the
                // yard.
                m.Box(left + inset - 0.4f, y0 - 3.6f, left + inset + 6.4f, y0, 0f, 2.5f, Ashlar(StoneTrim.Tone(0.92f)), Materials.Flat(StoneTrim.Tone(0.97f)), false);
                Railing(m, left + inset - 0.4f, y0 - 3.6f, left + inset - 0.1f, y0, 2.5f, 2f);
                Railing(m, left + inset + 6.1f, y0 - 3.6f, left + inset + 6.4f, y0, 2.5f, 2f);
            }

            if (!s.Vacant)
            {
                // The area railing runs from just past the stoop to the house's right edge.
                Railing(m, left + inset + 6.6f, y0 - 3.8f, right - 0.3f, y0 - 3.5f, 0f, 2.4f);
                // A projecting band at 60% of the unit, 13 to 14 high, with a green top.
                m.Box(left + unit * 0.6f - 2f, y0 - 0.9f, left + unit * 0.6f + 2f, y0, 13f, 14f,
                    Materials.Flat(StoneTrim.Tone(0.9f)), Materials.Flat(HedgeGreen.Tone(1.25f)), false);
            }

            // A chimney stands on every second party wall (i = 2, 4, …), never on the row's outer
            // ends.
            if (i > 0 && i % 2 == 0)
                m.Box(left - 1.2f, midY - 2f, left + 1.2f, midY + 2f, 27f, 36f, Materials.Brick(Rgb.Hex(0x6A4038)), Materials.Flat(Palette.Soot), false);
        }

        m.Box(x0 - 0.2f, y0 - 1f, x1 + 0.2f, y0 + 0.3f, 26f, 27.4f, Materials.Flat(StoneTrim), Materials.Flat(StoneTrim.Tone(1.05f)), false);
        m.Mansard(x0, y0, x1, y1, 27.4f, 7f, 2.6f, roof, LeadRoof, 0.3f);
        for (var i = 0; i < count; i++)
            Dormer(m, x0 + (i + 0.6f) * unit, y0 + 0.7f, 28.4f, roof, s.Vacant);

        var curbY = -s.Hy + 1.6f;
        // Street furniture is placed per pair of houses. The tree stands on the boundary after
        // each pair, and the lamp sits a quarter unit into the pair. With count = 5 (i = 0, 2, 4),
        // trees go at 1 and 3 units, and the one at 5 units fails the x1 - 1 test. Lamps go only
        // for i = 0 and 2. The count == 2 case makes sure a two-house row still gets a lamp.
        for (var i = 0; i < count; i += 2)
        {
            var treeX = x0 + (i + 1) * unit;
            if (treeX < x1 - 1f)
                StreetTree(m, treeX, curbY, s.Variant + 7 * i, 3.2f);
            if (i + 2 < count || count == 2)
                Lamp(m, x0 + (i + 0.25f) * unit, curbY - 0.4f, !s.Vacant, 8f);
        }

        // A mews needs 30 behind the row: 11 for the lane, 8 for garages and at least 11 for
        // gardens.
        var hasMews = s.Hy - y1 >= 30f;
        var gardenEnd = hasMews ? s.Hy - 20f : s.Hy - 0.6f;
        var gardenWall = Materials.Brick(Rgb.Hex(0x6A4038));
        if (gardenEnd - y1 >= 5f)
        {
            // count + 1 dividers wall every house's garden, outer edges included.
            for (var i = 0; i <= count; i++)
            {
                var wallX = x0 + i * unit;
                m.Box(wallX - 0.4f, y1, wallX + 0.4f, gardenEnd, 0f, 3.5f, gardenWall, Materials.Flat(StoneTrim), false);
            }

            m.Box(x0, gardenEnd - 0.4f, x1, gardenEnd + 0.4f, 0f, 3.5f, gardenWall, Materials.Flat(StoneTrim), false);
            // Each garden gets a terrace up to 5 deep, kept 1 short of the back wall and 0.5 off
            // each divider.
            for (var i = 0; i < count; i++)
                m.Ground(x0 + i * unit + 0.5f, y1, x0 + (i + 1) * unit - 0.5f, y1 + Math.Min(5f, gardenEnd - y1 - 1f), Flagstones, 0.36f);
        }

        if (hasMews)
        {
            m.Ground(-s.Hx, s.Hy - 11f, s.Hx, s.Hy, Pavers, 0.35f);
            var brick = Materials.Brick(Rgb.Hex(0x6A4038));
            var garageDoors = new Material((u, v) =>
                v < 6f && u > 1f && Wrap(u, 1.8f) >= 0.3f && u < unit * 2f - 2f
                    ? Rgb.Hex(s.Vacant ? 0x8A8678 : 0x4A3A2C)
                    : brick.Invoke(u, v));
            // One garage covers each pair of houses. With an odd count, the last house has none.
            for (var i = 0; i + 1 < count; i += 2)
            {
                var gx0 = x0 + i * unit + 0.5f;
                var gx1 = gx0 + unit * 2f - 1f;
                using (m.Piece())
                {
                    m.Box(gx0, s.Hy - 19f, gx1, s.Hy - 11f, 0f, 7.5f, new[] { brick, brick, garageDoors, brick }, null, true);
                    m.Gable(gx0, s.Hy - 19f, gx1, s.Hy - 11f, 7.5f, 3.5f, roof, brick, true, 0.5f);
                }
            }
        }

        if (!s.Vacant && gardenEnd - y1 >= 12f)
        {
            for (var i = 0; i < count; i++)
            {
                // Each house's garden tree comes from noise seeded by its index and variant. It is
                // placed 0.55 + 0.2 × noise of the way down the garden, and some get a reddish
                // canopy.
                if (Materials.Noise(i, s.Variant, 41) < 0.45f)
                {
                    var treeX = x0 + (i + 0.5f) * unit;
                    var treeY = y1 + (gardenEnd - y1) * (0.55f + 0.2f * Materials.Noise(i, s.Variant, 43));
                    Rgb? tint = Materials.Noise(i, s.Variant, 59) < 0.3f ? Rgb.Hex(0x8A4A3A) : null;
                    m.Tree(treeX, treeY, 4f, 6.5f, i + s.Variant, tint);
                }
            }
        }
    }

    /// <summary>
    /// Floored modulo: the result keeps the sign of size even for negative a. For example, Wrap(-1,
    /// 7.5) = -1 + 7.5 = 6.5, while the % operator would give -1. The facade materials use it to
    /// repeat patterns along u and v.
    /// </summary>
    private static float Wrap(float a, float size) => a - size * MathF.Floor(a / size);

    /// <summary>
    /// k shifts the palette index, so calls made for one site with different k get different
    /// entries from the same palette.
    /// </summary>
    private static Rgb PickAt(Site s, int[] colors, int k) => Rgb.Hex(colors[(s.Variant + k) % colors.Length]);

    private static Material Ashlar(Rgb c) => new Material((u, v) =>
    {
        // Courses are 2.5 high. The lowest 0.35 of each course is a darker bed joint.
        var course = MathF.Floor(v / 2.5f);
        if (v - course * 2.5f < 0.35f)
            return c.Tone(0.84f);
        // Odd courses shift by 3, half the 6-wide block, giving a running bond. With v = 3 and u =
        // 2, the course is 1, the offset is 3, (2 + 3) / 6 gives block 0, and 5 ≥ 0.35, so a block
        // face is drawn.
        var offset = course % 2f == 0f ? 0f : 3f;
        var block = MathF.Floor((u + offset) / 6f);
        if (u + offset - block * 6f < 0.35f)
            return c.Tone(0.86f);
        // Each block's tone varies slightly through noise keyed on its block and course numbers.
        return c.Tone(0.95f + Materials.Noise(block, course, 31) * 0.07f);
    });

    private static (Material, Rgb) FineWall(Site s, int k)
    {
        // The parity of Variant + k chooses ashlar or brick. The base colour is returned too, so
        // callers can pass it to ShopBack to match the rear wall.
        if ((s.Variant + k) % 2 == 0)
        {
            var stone = PickAt(s, FineStones, k);
            return (Ashlar(stone), stone);
        }

        var brick = PickAt(s, FineBricks, k);
        return (Materials.Brick(brick), brick);
    }

    private static Material GiltBoard(Rgb cloth, float height, bool blank, int seed) => Board(cloth, Gilt, height, blank, seed);

    private static void StreetTree(Model m, float x, float y, int seed, float r = 3.4f)
    {
        // A dark 3.6-square tree pit is laid under every street tree.
        m.Ground(x - 1.8f, y - 1.8f, x + 1.8f, y + 1.8f, Materials.Flat(Rgb.Hex(0x3A3631)), 0.38f);
        m.Tree(x, y, r, 8f, seed, null);
    }

    private static void Lamp(Model m, float x, float y, bool lit, float h = 9f)
    {
        using (m.Piece())
        {
            // A 0.7-square post up to h, topped by a 1.8-tall lantern box. An unlit lantern is
            // drawn grey instead of lamplight.
            m.Box(x - 0.35f, y - 0.35f, x + 0.35f, y + 0.35f, 0f, h, Materials.Flat(Ironwork), null, false);
            m.Box(x - 0.9f, y - 0.9f, x + 0.9f, y + 0.9f, h, h + 1.8f, Materials.Flat(lit ? Lamplight : Rgb.Hex(0x8A8678)), Materials.Flat(Ironwork), false);
        }
    }

    private static void PlanterBox(Model m, float x, float y, int seed, float r = 1.3f)
    {
        using (m.Piece())
        {
            // A square planter r on each side of centre, 1.6 high, with a shrub slightly wider
            // than its box.
            m.Box(x - r, y - r, x + r, y + r, 0f, 1.6f, Materials.Flat(Ironwork.Mix(Slate, 0.5f)), Materials.Flat(Rgb.Hex(0x4A3A2C)), false);
            m.Shrub(x, y, r * 1.05f, seed, Rgb.Hex(0x3E6E3A));
        }
    }

    private static void FineAwning(Model m, Site s, float x0, float x1, float y, float low, float high, float reach, Rgb cloth)
    {
        // A vacant site shows only the bare iron front rail of the awning, at its outer edge.
        if (s.Vacant)
        {
            m.Box(x0, y - reach, x1, y - reach + 0.3f, low - 0.3f, low, Materials.Flat(Ironwork), null, false);
            return;
        }

        var canvas = Materials.Flat(cloth);
        // Sloped canvas runs from the low outer edge at y - reach up to the wall at height high.
        m.Poly(canvas, new[]
        {
            new Vector3(x0, y - reach, low),
            new Vector3(x1, y - reach, low),
            new Vector3(x1, y, high),
            new Vector3(x0, y, high),
        });
        // A 1.4-deep valance hangs from the awning's outer edge.
        m.Box(x0, y - reach, x1, y - reach + 0.3f, low - 1.4f, low, Materials.Flat(cloth.Tone(0.85f)), null, false);
    }

    private static void BladeSign(Model m, Site s, float x, float y, float z, Rgb cloth, int seed, float reach = 3.2f, float tall = 4f)
    {
        using (m.Piece())
        {
            var board = GiltBoard(cloth, tall, s.Vacant, seed);
            var iron = Materials.Flat(Ironwork);
            // A horizontal iron arm projects reach from the wall just above the board.
            m.Box(x - 0.15f, y - reach, x + 0.15f, y, z + tall, z + tall + 0.4f, iron, null, false);
            // The board hangs 0.3 in from the arm's tip and 0.4 off the wall. The face array
            // alternates iron and board, so the lettering shows on two opposite faces.
            m.Box(x - 0.3f, y - reach + 0.3f, x + 0.3f, y - 0.4f, z, z + tall, new[] { iron, board, iron, board }, Materials.Flat(cloth), false);
        }
    }

    private static void Dormer(Model m, float x, float y, float z, Material roof, bool vacant)
    {
        var face = new Material((u, v) =>
        {
            // A 0.7 frame surrounds a window from u 0.7 to 2.5 and v 0.6 to 2.8 on the 3.2-wide
            // front face.
            if (u < 0.7f || u >= 2.5f || v < 0.6f || v >= 2.8f)
                return StoneTrim;
            // The glass lightens from bottom to top. Vacant dormers are boarded instead.
            return vacant ? Palette.Boards : Rgb.Hex(0x4B6A7C).Mix(Rgb.Hex(0xCFE2E6), v / 3f);
        });
        var trim = Materials.Flat(StoneTrim);
        // Only the first face carries the window. The gable cap is 1.5 high.
        m.Box(x - 1.6f, y, x + 1.6f, y + 2.6f, z, z + 3.4f, new[] { face, trim, trim, trim }, null, false);
        m.Gable(x - 1.6f, y, x + 1.6f, y + 2.6f, z + 3.4f, 1.5f, roof, trim, false, 0.3f);
    }

    /// <summary>
    /// Builds a narrow shop: a display window and a side door on the ground floor, a gilt fascia
    /// above them, two storeys of windows and a mansard.
    /// </summary>
    private static void Boutique(Model m, Site s)
    {
        Yard(m, s, Pavers);
        var (wall, wallColor) = FineWall(s, 0);
        var cloth = PickAt(s, FineCloths, 1);
        var margin = Math.Min(0.8f, s.Hx * 0.06f);
        var x0 = -s.Hx + margin;
        var x1 = s.Hx - margin;
        var width = x1 - x0;
        var frontDepth = Math.Min(5f, s.Hy * 0.4f);
        var y0 = -s.Hy + frontDepth;
        // Depth is capped at 22 and kept 1.5 short of the back edge.
        var y1 = Math.Min(s.Hy - 1.5f, y0 + 22f);
        // The door takes at most 6, or 38% of a narrow front.
        var doorWidth = Math.Min(6f, width * 0.38f);

        var front = Materials.Windows(wall, 21f, StoneTrim, s.Vacant, 10f, 2.5f, 5.5f, Math.Min(width / 2f, 7f), 3f, 12f);
        // The display window runs from 1.2 to 1.5 short of the door's span. The door is at the
        // right end, 0.8 from the edge, and the fascia from 8.6 to 10.8 sits just above the
        // 8.5-high door.
        front = Materials.Patch(front, 1.2f, width - doorWidth - 1.5f, 0.8f, 8.4f, Materials.Shopfront(7.6f, s.Vacant));
        front = Materials.Patch(front, width - doorWidth - 0.8f, width - 0.8f, 0f, 8.5f, s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(cloth));
        front = Materials.Patch(front, 0.6f, width - 0.6f, 8.6f, 10.8f, GiltBoard(cloth, 2.2f, s.Vacant, s.Variant + 3));
        var side = Materials.Windows(wall, 21f, StoneTrim, s.Vacant, 10f, 2.5f, 5.5f, 8f, 3f, 12f);
        m.Box(x0, y0, x1, y1, 0f, 21f, new[] { front, side, ShopBack(wallColor, width, s.Vacant), side }, null, true);
        m.Box(x0 - 0.2f, y0 - 0.8f, x1 + 0.2f, y0 + 0.3f, 20.1f, 21.4f, Materials.Flat(StoneTrim), Materials.Flat(StoneTrim.Tone(1.05f)), false);

        var roof = Materials.Shingles(Slate);
        m.Mansard(x0, y0, x1, y1, 21.4f, 6f, 2.4f, roof, LeadRoof, 0.4f);
        // One dormer per full 8 of width, at least one, centred in equal slots. A width of 20
        // gives 2 dormers at 5 and 15 from x0.
        var dormers = Math.Max(1, (int)(width / 8f));
        for (var i = 0; i < dormers; i++)
            Dormer(m, x0 + width * (i + 0.5f) / dormers, y0 + 0.6f, 22.2f, roof, s.Vacant);

        // The awning covers only the display window. Its reach is kept 0.8 inside the front yard
        // so it stays on the lot.
        FineAwning(m, s, x0 + 1f, x1 - doorWidth - 1.2f, y0, 7.8f, 9.4f, Math.Min(3.2f, frontDepth - 0.8f), cloth);
        // The blade sign hangs on the door side at 12.5, above the fascia.
        BladeSign(m, s, x1 - 0.6f, y0, 12.5f, cloth, s.Variant + 7, Math.Min(3.2f, frontDepth - 0.5f), 4f);
        if (!s.Vacant && frontDepth >= 3f)
            PlanterBox(m, x1 - doorWidth - 2.2f, y0 - 1.3f, s.Variant, 1.1f);
        Lamp(m, x0 + 1.2f, -s.Hy + 0.9f, !s.Vacant, 9f);
        BackGarden(m, s, x0, x1, y1);
    }

    /// <summary>
    /// Fills whatever is behind the building with lawn and trees. It adds nothing when less than 5
    /// remains.
    /// </summary>
    private static void BackGarden(Model m, Site s, float x0, float x1, float y1)
    {
        if (s.Hy - y1 < 5f)
            return;
        m.Ground(x0, y1, x1, s.Hy, Materials.Grass(Palette.Lawn, s.Variant), 0.3f);
        // Trees start a quarter of the width in, then step by half the width, never less than 8. A
        // width of 20 gives trees at 5 and 15, and a width of 12 gives trees at 3 and 11.
        for (var x = x0 + (x1 - x0) / 4f; x < x1; x += Math.Max(8f, (x1 - x0) / 2f))
            m.Tree(x, (y1 + s.Hy) / 2f, 3.2f, 6f, s.Variant + (int)x, null);
    }

    /// <summary>
    /// Builds a low one-storey café with a glazed front, a terrace of planters and tables, and
    /// string lights. Variant mod 3 selects brick, ashlar or siding tinted from the cloth colour.
    /// </summary>
    private static void Bistro(Model m, Site s)
    {
        Yard(m, s, Pavers);
        var style = s.Variant % 3;
        var cloth = PickAt(s, FineCloths, 2);
        Material skin;
        switch (style)
        {
            case 0:
                skin = Materials.Brick(PickAt(s, FineBricks, 0));
                break;
            case 1:
                skin = Ashlar(PickAt(s, FineStones, 0));
                break;
            default:
                skin = Materials.Siding(cloth.Mix(Rgb.Hex(0x3A3A3A), 0.2f));
                break;
        }

        // The back wall colour follows the same style choice as the walls.
        var backColor = style == 1 ? PickAt(s, FineStones, 0) : style == 0 ? PickAt(s, FineBricks, 0) : cloth;
        // Bit 1 of Variant / 3 picks a corrugated patina roof or slate shingles.
        var roof = s.Variant / 3 % 2 == 1 ? Materials.Corrugated(Patina) : Materials.Shingles(Slate);
        var margin = Math.Min(1f, s.Hx * 0.08f);
        var x0 = -s.Hx + margin;
        var x1 = s.Hx - margin;
        var width = x1 - x0;
        // The terrace is 45% of the half-depth, clamped to 6..14.
        var terraceDepth = Math.Clamp(s.Hy * 0.45f, 6f, 14f);
        var y0 = -s.Hy + terraceDepth;
        var y1 = Math.Min(s.Hy - 1.5f, y0 + 16f);
        // Roof pitch is 60% of the building depth, capped at 7.
        var pitch = Math.Min(7f, (y1 - y0) * 0.6f);

        var front = new Material((u, v) =>
        {
            // Glazing repeats every 4 in u: each bay is glass from 0.7 to 3.3 up to 8 high, with
            // 0.8 solid at each end of the front.
            var bay = Wrap(u, 4f);
            if (v >= 0.4f && v < 8f && bay >= 0.7f && bay < 3.3f && u > 0.8f && u < width - 0.8f)
            {
                if (s.Vacant)
                    return Palette.Boards.Tone(0.8f + 0.2f * Wrap(MathF.Floor(u / 2f), 2f));
                // Within the glass, a mullion frame 0.4 wide lines each bay's edges, and glazing
                // bars recur every 2.6 in v above a 0.9 sill.
                if (bay < 1.1f || bay >= 2.9f || Wrap(v, 2.6f) < 0.35f || v < 0.9f)
                    return StoneTrim;
                return Rgb.Hex(0x4B6A7C).Mix(Rgb.Hex(0xD8E6E0), v / 8f);
            }

            return skin.Invoke(u, v);
        });
        // The 12-wide sign is centred on the front and clamped 0.5 inside each end.
        front = Materials.Patch(front, Math.Max(0.5f, width / 2f - 6f), Math.Min(width - 0.5f, width / 2f + 6f), 8.3f, 9.8f,
            GiltBoard(cloth, 1.5f, s.Vacant, s.Variant + 11));
        var side = Materials.Windows(skin, 10f, StoneTrim, s.Vacant, 10f, 3f, 5f, 7f, 3f, 0f);
        m.Box(x0, y0, x1, y1, 0f, 10f, new[] { front, side, ShopBack(backColor, width, s.Vacant), side }, null, true);
        m.Gable(x0, y0, x1, y1, 10f, pitch, roof, skin, true, 1f);
        BackGarden(m, s, x0, x1, y1);
        m.Ground(x0, -s.Hy + 0.5f, x1, y0, Flagstones, 0.33f);
        if (s.Vacant)
            return;

        // Planters line the street edge every 2.6, leaving a gap of about 4.8 at the centre for
        // the entrance.
        var planterY = -s.Hy + 1.1f;
        for (var x = x0 + 1.2f; x < x1 - 1f; x += 2.6f)
        {
            if (Math.Abs(x - (x0 + x1) / 2f) > 2.4f)
                PlanterBox(m, x, planterY, (int)(x * 3f) + s.Variant, 1.1f);
        }

        var parasol = Rgb.Hex(0xECE2C4);
        var table = 0;
        // Tables form a grid 5.5 deep and 6 wide between the planters and a point 2.2 short of the
        // building. table counts across the whole grid.
        for (var y = planterY + 3.6f; y <= y0 - 2.2f; y += 5.5f)
        {
            for (var x = x0 + 3f; x <= x1 - 2.5f; x += 6f, table++)
            {
                using (m.Piece())
                {
                    m.Cylinder(x, y, 1.2f, 0f, 2.6f, Materials.Flat(Linen.Tone(0.92f)), Materials.Flat(Linen), 8, false);
                    // Every other table by count, offset by variant, gets a parasol pole and a hip
                    // canopy.
                    if ((table + s.Variant) % 2 == 0)
                    {
                        m.Box(x - 0.15f, y - 0.15f, x + 0.15f, y + 0.15f, 2.6f, 6f, Materials.Flat(Rgb.Hex(0x8A7A62)), null, false);
                        m.Hip(x - 1.8f, y - 1.8f, x + 1.8f, y + 1.8f, 5.4f, 1.4f, Materials.Flat(parasol), 0f);
                    }
                }
            }
        }

        var poleLeft = x0 + 0.5f;
        var poleRight = x1 - 0.5f;
        var poleY = planterY + 1.4f;
        foreach (var x in new[] { poleLeft, poleRight })
            m.Box(x - 0.25f, poleY - 0.25f, x + 0.25f, poleY + 0.25f, 0f, 8f, Materials.Flat(Ironwork), null, false);
        // Alternating 0.6-long lit and 1.0-long iron segments along the wire.
        var stringLights = new Material((u, v) => Wrap(u, 1.6f) < 0.6f ? Lamplight : Ironwork);
        m.Box(poleLeft, poleY - 0.1f, poleRight, poleY + 0.1f, 7.3f, 7.6f, stringLights, null, false);
    }

    private static void TreeRow(Model m, Site s, float x0, float x1, float y, float every, bool gate)
    {
        // Trees are spaced evenly at the centres of count equal steps. count is the span over
        // `every`, rounded, with at least 1.
        var count = Math.Max(1, (int)MathF.Round((x1 - x0) / every));
        var step = (x1 - x0) / count;
        for (var i = 0; i < count; i++)
        {
            var x = x0 + (i + 0.5f) * step;
            // With gate set, trees within 14 of the lot's centre line are skipped. The continue
            // also drops that tree's lamp. For x0 = -50, x1 = 50 and every = 20, trees are at -40,
            // -20, 20 and 40, and lamps at -30, -10 and 30.
            if (gate && Math.Abs(x) < 14f)
                continue;
            StreetTree(m, x, y, s.Variant + 13 * i, 3.4f);
            // Lamps stand halfway to the next tree, so none follows the last one.
            if (i + 1 < count)
                Lamp(m, x + step / 2f, y, !s.Vacant, 9f);
        }
    }

    /// <summary>
    /// Builds a row of 1 to 6 shops under one mansard. Each shop has an arched shopfront, upper
    /// windows and its own blade sign. A car park goes behind when there is room, and a back garden
    /// otherwise.
    /// </summary>
    private static void Arcade(Model m, Site s)
    {
        Yard(m, s, Pavers);
        var margin = Math.Min(0.4f, s.Hx * 0.03f);
        var x0 = -s.Hx + margin;
        var x1 = s.Hx - margin;
        var width = x1 - x0;
        var frontDepth = Math.Min(7f, s.Hy * 0.32f);
        var y0 = -s.Hy + frontDepth;
        var y1 = Math.Min(s.Hy - 2f, y0 + 30f);
        var parkingDepth = 23f;
        // Parking needs its 23 plus a 2 margin behind the building.
        var hasParking = s.Hy - y1 >= parkingDepth + 2f;
        // About one shop per 14 of width, clamped to 1..6.
        var shops = Math.Clamp((int)(width / 14f), 1, 6);
        var shopWidth = width / shops;

        for (var i = 0; i < shops; i++)
        {
            var left = x0 + i * shopWidth;
            var right = left + shopWidth;
            // Every third shop, offset by variant, is brick and the rest are ashlar. The colour
            // index uses i so that neighbours differ.
            var brick = (i + s.Variant) % 3 == 2;
            var color = brick ? PickAt(s, FineBricks, i) : PickAt(s, FineStones, i);
            var wall = brick ? Materials.Brick(color) : Ashlar(color);
            var front = Materials.Patch(
                Materials.Windows(wall, 30f, DarkFrame, s.Vacant, 8.5f, 2.2f, 5f, shopWidth / 2f, Math.Min(3.4f, shopWidth / 2f - 2f), 13f),
                0f, shopWidth, 11.6f, 13f, Materials.Flat(StoneTrim));
            // The arch is centred in the shop. Its half-width is capped at 5 and kept 1.8 inside
            // the shop edges.
            front = Materials.Arch(front, shopWidth / 2f, 0f, Math.Min(shopWidth / 2f - 1.8f, 5f), 10.6f, Materials.Shopfront(10.6f, s.Vacant));
            var side = Materials.Windows(wall, 30f, DarkFrame, s.Vacant, 8.5f, 2.2f, 5f, 7f, 3f, 13f);
            m.Box(left, y0, right, y1, 0f, 30f, new[] { front, side, ShopBack(color, shopWidth, s.Vacant), side }, null, true);
            var cloth = PickAt(s, FineCloths, i + 1);
            // Signs hang at each shop's left party line. The first is moved 0.9 inward, and the
            // reach is kept 1 short of the front yard depth.
            BladeSign(m, s, i == 0 ? left + 0.9f : left, y0, 6.5f, cloth, s.Variant * 7 + i, Math.Min(3.2f, frontDepth - 1f), 4f);
        }

        m.Box(x0, y0 - 1f, x1, y0 + 0.3f, 29f, 30.6f, Materials.Flat(StoneTrim), Materials.Flat(StoneTrim.Tone(1.05f)), false);
        var roof = Materials.Shingles(Slate);
        m.Mansard(x0, y0, x1, y1, 30.6f, 6f, 2.6f, roof, LeadRoof, 0.4f);
        for (var i = 0; i < shops; i++)
            Dormer(m, x0 + (i + 0.5f) * shopWidth, y0 + 0.7f, 31.4f, roof, s.Vacant);
        // Street trees stand in front of the inner party walls only.
        for (var i = 1; i < shops; i++)
            StreetTree(m, x0 + i * shopWidth, -s.Hy + 2.2f, s.Variant + i, 3f);

        Lamp(m, x0 + 1.2f, -s.Hy + 1f, !s.Vacant, 9f);
        // A second lamp at the right corner is added only for two or more shops.
        if (shops >= 2)
            Lamp(m, x1 - 1.2f, -s.Hy + 1f, !s.Vacant, 9f);
        if (hasParking)
        {
            // The car park fills the last 23 of the lot and gets one fewer unit than the number of
            // shops, at least 1. The early return leaves out the back garden.
            Parking(m, s, s.Hy - parkingDepth, s.Hy, Math.Max(1, shops - 1), null);
            return;
        }

        BackGarden(m, s, x0, x1, y1);
    }
}
