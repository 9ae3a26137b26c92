/*
 * Builds the 3D geometry for residential and tower lots by adding boxes, roofs, ground patches,
 * fences and trees to a Model, with every size taken from the Site's s.Hx and s.Hy. Rows, WalkUp
 * and Tower each start by laying the yard and then place buildings inside setbacks worked out from
 * those values. s.Variant picks the form, the palette and the noise seeds, so a given site always
 * rebuilds the same way, and s.Vacant removes trees and shrubs and swaps doors and decks for
 * plainer materials. Wall materials are built up in layers: Windows is wrapped by Plinth for the
 * base and by one Patch per door.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// Site geometry for lots: row houses, walk-ups and towers with their yards.
/// </summary>
public static partial class LotModels
{
    // ----------------------------------------------------------------- rows

    /// <summary>A row of attached units across the lot, with fenced rear
    /// yards and, on deep lots, a parking slab with garages at the back.</summary>
    private static void Rows(Model m, Site s)
    {
        // Row units are laid between stoopX0 and stoopX1, which are inset from each side by
        // parkDeep.
        Yard(m, s, Lawn(s));
        // At least two units are always built, whatever the frontage gives.
        var units = Math.Max(2, s.Frontage * Bays);
        // The cast plus the default switch arm send any unlisted remainder to the bay-window form
        // and its palette.
        var rowForm = (RowForm)(s.Variant % 4);
        var palette = rowForm switch {
            RowForm.Brownstone => RowBrownstones,
            RowForm.Terrace => RowTerraces,
            RowForm.Painted => RowPainted,
            _ => RowBays,
        };
        var hw = s.Hx;
        // Worked example: with s.Hx = 20 and parkDeep = 1.5, the units span -18.5 to 18.5; with 4
        // units, unitW is 37 / 4 = 9.25.
        var parkDeep = Math.Min(1.5f, ParkPatches * hw);
        var stoopX0 = -hw + parkDeep;
        var stoopX1 = hw - parkDeep;
        var unitW = (stoopX1 - stoopX0) / units;
        var pad = Math.Min(6f, SkatePadZ * s.Hy);
        // The row depth is capped at 24 and also leaves pad plus 2 free, so the back wall stays
        // inside the lot.
        var rowDepth = Math.Min(2 * s.Hy - pad - 2f, 24f);
        var front = -s.Hy + pad;
        var back = front + rowDepth;
        var mid = (front + back) / 2f;
        // The strip in front of the row, from the lot edge to the front wall, is paved.
        m.Ground(-hw, -s.Hy, hw, front, Materials.Paving(Palette.Stone, 5), BowlFloor);
        var cornice = Materials.Shingles(Rgb.Hex(rowForm == RowForm.Terrace ? 0x565C63 : 0x6A4F40));
        var door = HomeDoor(s);
        for (var u = 0; u < units; u++)
        {
            var x0 = stoopX0 + u * unitW;
            var x1 = x0 + unitW;
            // The modulo keeps the palette index in range even if the noise product reaches
            // palette.Length. The second noise seed shifts each unit's tone by up to 6 percent so
            // that units sharing a colour still differ.
            var bodyTone = Rgb.Hex(palette[(int)(Materials.Noise(u, s.Variant, 31) * palette.Length) % palette.Length])
                .Tone(0.97f + 0.06f * Materials.Noise(u, s.Variant, 37));
            // For bay rows, height alternates in runs of three units: units 0 to 2 are 26 high, 3
            // to 5 are 29, 6 to 8 are 26 again.
            var storiesHere = rowForm == RowForm.Bays ? 26f + (u / 3 % 2) * 3 : 26f;
            Material body0 = rowForm == RowForm.Painted ? Materials.Stucco(bodyTone) : Materials.Brick(bodyTone);
            // The window columns are laid against the unit's own width, so every unit gets the
            // same facade rhythm however many units there are.
            var body = Plinth(Materials.Windows(body0, storiesHere, Trim, s.Vacant, 11.5f, 3f, 5.5f,
                                                unitW / 2f, Math.Min(DeckRailing, unitW / 2f - 1.5f)));
            var doorW = 1f;
            // The two door patches sit at mirrored offsets, one measured from the left and one
            // from the right of the unit, and are used on the first and third faces of the box
            // below.
            var sideL = Materials.Patch(body, doorW, doorW + 6, 2, 10.5f, door);
            var sideR = Materials.Patch(body, unitW - doorW - 6, unitW - doorW, 0, 8.5f, door);
            m.Box(x0, front, x1, back, 0, storiesHere, [sideL, body, sideR, body]);
            // Terrace units get no roof of their own, because one gable over the whole row is
            // added after the loop.
            if (rowForm != RowForm.Terrace)
                if (rowForm == RowForm.Painted)
                    m.Gable(x0 + 0.2f, front, x1 - 0.2f, back, storiesHere, Math.Max(5, unitW * 0.55f), cornice, body0,
                            false, 0.4f);
                else
                {
                    m.Parapet(x0, front, x1, back, storiesHere, bodyTone.Tone(0.86f), Materials.Gravel(Roof), 1.5f, 1f);
                    // This slab over the front wall, 2 above the roof line, gives a projecting
                    // cornice on flat-roofed forms.
                    m.Box(x0, front - 0.8f, x1, front + 0.2f, storiesHere, storiesHere + 2, Materials.Flat(Trim));
                }
            if (rowForm is RowForm.Bays or RowForm.Brownstone)
            {
                // The bay is 4.4 wide and centred at 62 percent of the unit width. It is skipped
                // when it would reach past the unit's right edge, which happens on narrow units.
                var bayX0 = x0 + unitW * 0.62f - 2.2f;
                var bayX1 = bayX0 + 4.4f;
                if (bayX1 < x1 - 0.2f)
                {
                    var bay = Materials.Windows(body0, storiesHere - 2, Trim, s.Vacant, 11.5f, 3f, 5.5f,
                                                4.4f, 2.4f);
                    m.Box(bayX0, front - 1.4f, bayX1, front, 1.5f, storiesHere - 2, bay,
                          Materials.Flat(bodyTone.Tone(0.86f)));
                }
            }
            // The stoop runs from doorW - 0.5 to doorW + 6.5, so it covers the left door patch and
            // overhangs it by 0.5 on each side.
            m.Box(x0 + doorW - 0.5f, front - 3, x0 + doorW + 6.5f, front, 0, 2,
                    Materials.Concrete(Rgb.Hex(0xA5A39B), 16),
                    Materials.Concrete(Rgb.Hex(0xBDB9AD), 16));
            // Chimney on every second party wall.
            if (u > 0 && u % 2 == 0)
            {
                // The chimney straddles the party wall at x0 and sits at mid-depth. It rises backW
                // above the unit's own roof height, so it clears the taller roofs of painted and
                // terrace units.
                var tx0 = x0 - 1.2f; var tx1 = x0 + 1.2f;
                var backW = rowForm switch { RowForm.Painted => 8f, RowForm.Terrace => 12f, _ => 5f };
                var masonry = Materials.Brick(Rgb.Hex(0x7D4C3F));
                var accent = Materials.Flat(Palette.Soot);
                m.Box(tx0, mid - 2, tx1, mid + 2, storiesHere, storiesHere + backW, masonry, accent);
            }
        }

        // The terrace roof is fixed at height 26, which is the same as every terrace unit's
        // storiesHere.
        if (rowForm == RowForm.Terrace)
            m.Gable(stoopX0, front, stoopX1, back, 26f, 9f, cornice, Materials.Brick(Rgb.Hex(palette[0])),
                    true, 0.6f);

        // The parking slab appears only when at least 30 of depth remain behind the row. It then
        // takes the last 20 and leaves lotEnd as the end of the yards.
        var slabPad = s.Hy - back >= 30f;
        var lotEnd = slabPad ? s.Hy - 20f : s.Hy - 0.6f;
        // Yard fences need at least 5 of depth. There are units + 1 dividers, one on each party
        // line plus the two outer ends, and a rear rail closes them off.
        if (lotEnd - back >= 5f)
        {
            for (var u = 0; u <= units; u++)
            {
                var bx = stoopX0 + u * unitW;
                Fence(m, bx - 0.3f, back, bx + 0.3f, lotEnd);
            }
            Fence(m, stoopX0, lotEnd - 0.3f, stoopX1, lotEnd + 0.3f);
        }

        if (slabPad)
        {
            // The asphalt covers the last 11 of the lot, and the garages stand in the 8 before it,
            // from s.Hy - 19 to s.Hy - 11.
            m.Ground(-hw, s.Hy - 11f, hw, s.Hy, Materials.Asphalt(Palette.Yard, 0f, ParkingAisle), BowlFloor);
            var stripe = Materials.Siding(Rgb.Hex(0xB9B2A0));
            var bar = Materials.Patch(stripe, 1f, unitW * 2 - 3f, 0, 5.5f,
                                      Materials.Corrugated(Rgb.Hex(0xD7D3C6)));
            // Each garage spans two units, and u + 1 < units allows only complete pairs. For
            // example, 5 units give garages at u = 0 and u = 2, and the fifth unit has none.
            for (var u = 0; u + 1 < units; u += 2)
            {
                var sx0 = stoopX0 + u * unitW + 0.5f;
                var sx1 = sx0 + unitW * 2 - 1f;
                // The using block scopes m.Piece() around each garage, so each one is put together
                // inside its own piece.
                using (m.Piece())
                {
                    m.Box(sx0, s.Hy - 19f, sx1, s.Hy - 11f, 0, 7, [stripe, stripe, bar, stripe],
                          Materials.Gravel(Rgb.Hex(0x7C7A74)), true);
                }
            }
        }

        // Trees need an occupied lot and at least 12 of yard. Each unit gets a tree only when its
        // noise is below 0.4, and it is placed at 0.4 plus 0.3 times a second noise value along
        // the yard depth.
        if (!s.Vacant && lotEnd - back >= 12f)
            for (var u = 0; u < units; u++)
                if (Materials.Noise(u, s.Variant, 41) < 0.4f)
                    m.Tree(stoopX0 + (u + 0.5f) * unitW, back + (lotEnd - back) * (0.4f + 0.3f * Materials.Noise(u, s.Variant, 43)), 4.5f, 6.5f, u + s.Variant);
    }

    /// <summary>Vacant homes keep their unpainted planks.</summary>
    private static Material HomeDoor(Site s) => s.Vacant ? Materials.Flat(Palette.Boards) : Materials.Door(s.Pick(HouseDoors));

    /// <summary>
    /// Wraps any wall material so that everything below v = 1.5 shows Foundation and the rest is
    /// passed through to the wrapped material.
    /// </summary>
    private static Material Plinth(Material wall) => (u, v) =>
        v < 1.5f ? Foundation : wall(u, v);

    private static void Porch(Model m, float x0, float x1, float y, float depth, float h, Material roof)
    {
        // Porches shallower than 1.5 are left out entirely.
        if (depth < 1.5f) return;
        var outer = y - depth;
        // The deck is a 1.2 high slab reaching depth in front of y, with two posts inset 0.6 from
        // its ends.
        m.Box(x0, outer, x1, y, 0, 1.2f, Materials.Flat(Foundation), Materials.Flat(Rgb.Hex(0xB9A98C)));
        foreach (var px in new[] { x0 + 0.6f, x1 - 0.6f })
            m.Box(px - 0.5f, outer + 0.2f, px + 0.5f, outer + 1.2f, 1.2f, h, Materials.Flat(Trim));
        // The roof quad is h at the outer edge, with a 0.5 side and 0.8 front overhang, and h +
        // 2.5 at the wall, so it slopes down away from the building.
        m.Poly(roof,
               new Vector3(x0 - 0.5f, outer - 0.8f, h), new Vector3(x1 + 0.5f, outer - 0.8f, h),
               new Vector3(x1 + 0.5f, y, h + 2.5f), new Vector3(x0 - 0.5f, y, h + 2.5f));
    }

    private static void Fence(Model m, float x0, float y0, float x1, float y1)
    {
        // Every fence is 2.5 high, and the top is toned 8 percent lighter than the sides.
        m.Box(x0, y0, x1, y1, 0, 2.5f, Materials.Flat(FenceColor), Materials.Flat(FenceColor.Tone(1.08f)));
    }

    /// <summary>Fenced rear yard with a shed, a garden bed and trees as the depth allows.</summary>
    private static void BackYard(Model m, Site s, float y)
    {
        // y is where the yard starts, and the yard depth runs from there to s.Hy. Below 6 the yard
        // gets nothing.
        var depth = s.Hy - y;
        if (depth < 6f) return;
        var w = s.Hx;
        var l = -w + 0.6f;
        var r = w - 0.6f;
        var rear = s.Hy - 0.6f;
        // The Variant parity sets side, which mirrors the deck to one side and the garden bed and
        // main tree to the other.
        var side = s.Variant % 2 == 0 ? 1 : -1;
        if (depth >= 12f)
        {
            // Fencing starts at a depth of 12 and consists of a rear rail plus two side rails
            // inset 0.6 from the lot edges.
            Fence(m, l, rear - 0.6f, r, rear);
            Fence(m, l, y, l + 0.6f, rear);
            Fence(m, r - 0.6f, y, r, rear);
        }

        if (depth >= 16 && w >= 14f)
        {
            // The deck sits 6.5 in from the side and rear edges under its own small gable, and it
            // is placed even on vacant lots.
            var deckX = side * (w - 6.5f);
            var deckY = s.Hy - 6.5f;
            var deckWood = Materials.Siding(Rgb.Hex(s.Vacant ? 0x8F8672 : 0xB59A72));
            using (m.Piece())
            {
                m.Box(deckX - 4, deckY - DeckRailing, deckX + 4, deckY + DeckRailing, 0, 5, deckWood, null, true);
                m.Gable(deckX - 4, deckY - DeckRailing, deckX + 4, deckY + DeckRailing, 5, 3, Materials.Shingles(Rgb.Hex(0x6B5F55)), deckWood,
                        true, PipeFlat);
            }
        }

        // The garden bed and trees below are left off vacant lots.
        if (s.Vacant) return;
        if (depth >= 22f && w >= 20f)
        {
            // volW carries the sign of side, so Min and Max put the bed's corners in order
            // whichever way the lot is mirrored.
            var volX = -side * w * 0.82f;
            var volW = side * Math.Min(26f, w * 0.7f);
            m.Ground(Math.Min(volX, volX + volW), y + 4, Math.Max(volX, volX + volW), y + 4 + Math.Min(14f, depth * 0.4f),
                     Materials.Furrows(Rgb.Hex(0x6B4F33), Rgb.Hex(0x3F7A34)), BowlFloor);
        }

        if (depth >= 9f)
        {
            // The first tree needs a depth of 9. A second tree needs a width of at least 30, and a
            // third needs both depth and width of 40 or more.
            m.Tree(-side * w * 0.45f, s.Hy - Math.Min(7, depth * 0.45f), 5.5f, 8f, 3 + s.Variant);
            if (w >= 30f)
                m.Tree(side * w * 0.1f, y + depth * 0.55f, 6, 9, 5 + s.Variant);
            if (depth >= 40f && w >= 40f)
                m.Tree(-side * w * 0.75f, y + depth * 0.75f, 6.5f, 10, 9 + s.Variant);
        }
    }

    // ------------------------------------------------------------ walk-ups

    private static void WalkUp(Model m, Site s)
    {
        Yard(m, s, Lawn(s));
        // The front paving strip is walk deep, and each walk-up form below places its building
        // behind it.
        var walk = Math.Min(PipeWall, s.Hy * SkatePadZ);
        m.Ground(-s.Hx, -s.Hy, s.Hx, -s.Hy + walk, Materials.Paving(Palette.Stone, 6), SkatePadZ);
        var form = (WalkUpForm)(s.Variant % 4);
        // The floor count comes from the form's row of WalkUpFloors, with Variant / 4 % 3 choosing
        // one of three entries.
        var floors = WalkUpFloors[(int)form][s.Variant / 4 % 3];
        switch (form)
        {
            case WalkUpForm.Garden:
                GardenApartments(m, s, floors, walk);
                break;
            // Court apartments need s.Hx and s.Hy of at least 24. On smaller lots, Court falls
            // through to default and becomes a mansard brick walk-up.
            case WalkUpForm.Court when s.Hx >= 24f && s.Hy >= 24f:
                CourtApartments(m, s, floors, walk);
                break;
            case WalkUpForm.Stucco:
                StuccoApartments(m, s, floors, walk);
                break;
            default:
                // Forms not handled above take the flat-roofed brick building, and only the Court
                // fallback gets the mansard.
                BrickWalkUp(m, s, floors, walk, form == WalkUpForm.Court);
                break;
        }
    }

    private static Rgb WalkUpColor(Site s, int[] colors, int salt = 0) =>
        Rgb.Hex(colors[(s.Variant / 4 + (s.Variant % 4) * 3 + salt) % colors.Length]);

    private static void Stoop(Model m, Site s, float x, float walk, float y0)
    {
        // The path runs from the inner edge of the front paving to the building face at y0, and
        // 8-wide steps fill the last 3 in front of the door.
        m.Ground(x - DeckRailing, -s.Hy + walk, x + DeckRailing, y0, Materials.Paving(Palette.Walk, 5), 0.4f);
        m.Box(x - 4, y0 - 3, x + 4, y0, 0, 2, Materials.Concrete(Rgb.Hex(0xA5A39B), 16),
              Materials.Concrete(Rgb.Hex(0xBDB9AD), 16));
    }

    /// <summary>One to three entrances, spaced evenly along the street wall.</summary>
    private static float[] DoorsAlong(float x0, float x1)
    {
        var width = x1 - x0;
        // Worked example: a width of 50 gives 2 doors at x0 + 12.5 and x0 + 37.5, and a width of
        // 100 gives 3 doors at about 16.7, 50 and 83.3 from x0.
        var doors = width >= 90f ? 3 : width >= 40f ? 2 : 1;
        return Enumerable.Range(0, doors).Select(k => x0 + width * (k + 0.5f) / doors).ToArray();
    }

    private static void WalkUpTrees(Model m, Site s, float halfX, float y0, float y1)
    {
        // side is the gap between the building and the lot edge. Trees go there only when it is at
        // least 5, and a third tree needs a building deeper than 30.
        var side = s.Hx - halfX;
        if (!s.Vacant && side >= 5f)
        {
            m.Tree(-s.Hx + side / 2, y0 + 3, 4.5f, 7, 9 + s.Variant);
            m.Tree(s.Hx - side / 2, y0 + 3, 4.5f, 7, 10 + s.Variant);
            if (y1 - y0 > 30f) m.Tree(s.Hx - side / 2, y1 - 8, 5, 7, 11 + s.Variant);
        }
        // The strip behind the building, from y1 + 2 to s.Hy, is handed to Trees.
        Trees(m, s, -s.Hx, y1 + 2f, s.Hx, s.Hy, 15f, 5f);
    }

    private static void BrickWalkUp(Model m, Site s, int floors, float walk, bool mansard)
    {
        var body = WalkUpColor(s, Bricks, 0);
        var trim = WalkUpColor(s, WalkUpTrims, 1);
        // With a mansard, the walls stop one floor lower, and that storey goes into the 11-high
        // mansard face. For example, 4 floors give walls to 33 and a mansard reaching 44.
        var kneeAt = mansard ? floors * 11f - 11f : floors * 11f;
        var hx = s.Hx - Math.Min(PipeWall, s.Hx * 0.28f);
        var y0 = -s.Hy + s.Hy * 0.5f;
        var y1 = s.Hy - Math.Min(PipeWall, s.Hy * 0.2f);
        var sides = Materials.Windows(Materials.Brick(body), kneeAt, trim, s.Vacant, 11, 3.5f, 6f, 9f, 5);
        var faced = Plinth(sides);
        var entry = s.Vacant ? Materials.Flat(Rgb.Hex(0x6E5A3E)) : Materials.Door(WalkUpColor(s, WalkUpDoors, 2));
        var doors = DoorsAlong(-hx, hx);
        Material front = faced;
        foreach (var door in doors)
            front = Materials.Patch(front, door + hx - 3, door + hx + 3, 0, 9, entry);
        m.Box(-hx, y0, hx, y1, 0, kneeAt, [front, faced, faced, faced]);
        foreach (var door in doors)
        {
            Stoop(m, s, door, walk, y0);
            // The lintel over each entrance sits from 9 to 10.5, above the 9-high door patch.
            m.Box(door - 4, y0 - 1, door + 4, y0, 9, 10.5f, Materials.Flat(trim), Materials.Flat(trim));
        }

        var curb = (y0 + y1) / 2;
        var slope = (y1 - y0) / 2;
        if (mansard)
        {
            // One full mansard storey with dormers along the front.
            var face = 11f;
            var pitch = 3f;
            m.Box(-hx - 0.8f, y0 - 0.8f, hx + 0.8f, y1 + 0.8f, kneeAt - 1.5f, kneeAt,
                  Materials.Flat(trim));
            // The trim slab just below kneeAt forms a ledge 0.8 wider than the walls, and the
            // mansard rises from it.
            m.Mansard(-hx, y0, hx, y1, kneeAt, face, pitch,
                      Materials.Shingles(WalkUpColor(s, WalkUpSlates, 3)), Materials.Gravel(Roof), 0.8f);
            var dorm = Materials.Windows(Materials.Flat(trim), 8f, trim.Tone(0.8f), s.Vacant, 8f, 1.5f, 5f, 8f, 4f);
            // Dormers are spaced 10 apart starting 6 in from the left, while x + 3 stays within hx
            // - 4. The return that follows means a mansard building gets no tank, bulkhead, floor
            // bands or trees.
            for (var x = -hx + 6; x + 3 <= hx - 4; x += 10f)
                m.Box(x - 2.5f, y0 + 0.4f, x + 2.5f, y0 + 2.4f, kneeAt + 1, kneeAt + 8,
                      dorm, Materials.Flat(trim.Tone(0.9f)));
            return;
        }
        m.Box(-hx - 1, y0 - 1, hx + 1, y1 + 1, kneeAt - 2, kneeAt, Materials.Flat(trim));
        m.Parapet(-hx, y0, hx, y1, kneeAt, trim.Tone(0.95f), Materials.Gravel(Roof), 1.5f, 1.5f);
        // The tank and the bulkhead share the same y at coolCy, so they are kept apart in x: the
        // tank is at -0.42 hx, and the bulkhead is at +0.42 hx when hx is at least 16, otherwise
        // at 0.
        var towerX = hx >= 16f ? hx * 0.42f : 0f;
        var coolX = -hx * 0.42f;
        var coolCy = curb + slope * 0.2f;
        if (floors >= 4)
        {
            // Water tank on four legs.
            var fanDark = Materials.Flat(Rgb.Hex(0x3A3633));
            foreach (var (ox, oy) in new[] { (-4, -4), (4, -4), (-4, 4), (4, 4) })
                m.Box(coolX + ox - 0.6f, coolCy + oy - 0.6f,
                      coolX + ox + 0.6f, coolCy + oy + 0.6f, kneeAt, kneeAt + 7, fanDark);
            m.Cylinder(coolX, coolCy, 5, kneeAt + 7, kneeAt + 14,
                       Materials.Siding(Palette.Tank), Materials.Flat(Rgb.Hex(0x5A4A3A)), 10, true);
        }
        // With 4 or more floors and hx below 16, the tank is built and the bulkhead is not, so the
        // bulkhead at x = 0 is never added next to a tank.
        if (hx >= 16f || floors < 4)
        {
            // Stair bulkhead on the roof.
            m.Box(towerX - 4, coolCy - 4, towerX + 4, coolCy + 4, kneeAt, kneeAt + 8,
                  Materials.Brick(body.Tone(0.85f)), Materials.Gravel(Rgb.Hex(0x6C6A65)), true);
        }
        // Floor bands on both side faces of deep buildings.
        if (y1 - y0 >= 30f)
            foreach (var side in new float[] { -hx, hx })
                for (var f = 1; f < floors; f++)
                {
                    // Bands sit at every floor line f * 11 below the roof. Each is 0.5 thick, 12
                    // long around curb, and sticks 2.5 out from the face, and Min and Max order
                    // the x bounds on both sides.
                    var bandTop = f * 11;
                    var dir = Math.Sign(side);
                    m.Box(Math.Min(side, side + dir * 2.5f), curb - 6,
                          Math.Max(side, side + dir * 2.5f), curb + 6,
                          bandTop - 0.5f, bandTop, Materials.Flat(Palette.Dark), Materials.Flat(Rgb.Hex(0x3A3633)));
                }
        WalkUpTrees(m, s, hx, y0, y1);
    }

    /// <summary>Garden apartments: one long gabled sided block with brick
    /// entry surrounds and canopies, shrubs along the front, and on large
    /// lots a parking drive beside it and a lot behind.</summary>
    private static void GardenApartments(Model m, Site s, int floors, float walk)
    {
        var siding = WalkUpColor(s, WalkUpSidings, 0);
        var kneeAt = floors * 11f;
        // hx is the side setback here, at most 6, and not a building extent.
        var hx = Math.Min(6, s.Hx * 0.2f);
        var x0 = -s.Hx + hx;
        var x1 = s.Hx - hx;
        // Lots of at least 28 by 24 get a drive on one side. The block then stops 6 short of the
        // drive's centre deckX, leaving room for the 8-wide drive strip.
        var crest = s.Hy >= 28f && s.Hx >= 24f;
        var parkSide = s.Variant / 4 % 2 == 0 ? 1f : -1f;
        var deckX = parkSide * (s.Hx - 6f);
        if (crest) { if (parkSide > 0) x1 = deckX - 6; else x0 = deckX + 6; }
        var depth = Math.Min(26f, s.Hy * 0.8f);
        var y0 = -s.Hy + walk + Math.Min(ParkingAisle, s.Hy * SkatePadZ);
        var y1 = y0 + depth;
        // On those lots, y1 is also capped so the block stops before the parking area behind it.
        if (crest) y1 = Math.Min(y1, s.Hy - 11f - ParkingAisle - 2f);
        var sides = Plinth(Materials.Windows(Materials.Siding(siding), kneeAt, Trim, s.Vacant, 11,
                                             3.5f, 6f, 8f, 4.5f));
        var entry = Materials.Flat(Rgb.Hex(0x4A4640));
        var surround = Materials.Brick(WalkUpColor(s, Bricks, 1));
        var doors = DoorsAlong(x0, x1);
        Material front = sides;
        foreach (var d in doors)
        {
            var local = d - x0;
            // Each door gets an 8-wide brick surround running the full wall height, and a 5-wide
            // dark entry is laid over it up to kneeAt - 2. local measures the door from the
            // block's x0 edge.
            front = Materials.Patch(Materials.Patch(front, local - 4, local + 4, 0, kneeAt, surround),
                                    local - 2.5f, local + 2.5f, 0, kneeAt - 2, entry);
        }
        m.Box(x0, y0, x1, y1, 0, kneeAt, [front, sides, sides, sides]);
        var roof = WalkUpColor(s, HouseRoofs, 2);
        // The roof height is the block depth times BowlFloor, capped at PipeWall.
        m.Gable(x0, y0, x1, y1, kneeAt, Math.Min(PipeWall, (y1 - y0) * BowlFloor),
                Materials.Shingles(roof), Materials.Siding(siding), true, 1.2f);
        foreach (var d in doors)
        {
            m.Ground(d - 2.5f, -s.Hy + walk, d + 2.5f, y0, Materials.Paving(Palette.Walk, 5), 0.4f);
            // Each entrance gets a path from the front paving to the wall and a canopy 9 wide and
            // 3 deep.
            m.Box(d - 4.5f, y0 - 3, d + 4.5f, y0, PipeWall, 11f, Materials.Flat(roof), Materials.Flat(roof.Tone(1.08f)));
        }
        if (!s.Vacant)
        {
            // Shrubs along the front, keeping the entrances clear.
            for (var cx = x0 + 3f; cx <= x1 - 3f; cx += 5f)
            {
                var blocked = false;
                foreach (var d in doors)
                    blocked |= Math.Abs(cx - d) <= 5f;
                if (!blocked) m.Shrub(cx, y0 - 2f, 2f, (int)cx + s.Variant);
            }
        }
        if (crest)
        {
            // The drive strip runs from the street edge to 2 past the block, and Parking fills
            // from there to the rear.
            m.Ground(deckX - 4f, -s.Hy, deckX + 4f, y1 + 2f,
                     Materials.Asphalt(Palette.Tarmac, 0, ParkingAisle), 0.36f);
            Parking(m, s, y1 + 2f, s.Hy);
        }
        else
            WalkUpTrees(m, s, x1, y0, y1);
    }

    /// <summary>Court apartments: three brick bars around a courtyard open
    /// toward the street, with a walk, low walls and trees in the court.</summary>
    private static void CourtApartments(Model m, Site s, int floors, float walk)
    {
        var brick = WalkUpColor(s, Bricks, 2);
        var trim = WalkUpColor(s, WalkUpTrims, 1);
        var kneeAt = floors * 11f;
        // The complex keeps a side margin of 20 percent of s.Hx, at most 8.
        var hx = s.Hx - Math.Min(8f, s.Hx * 0.2f);
        var y0 = -s.Hy + walk + 4f;
        var y1 = s.Hy - Math.Min(PipeWall, s.Hy * 0.2f);
        var bar = Math.Min(PierAcross, hx * 0.4f);
        // bridgeY splits the depth: the rear bar takes the last 45 percent, and the two side wings
        // take the front 55 percent.
        var bridgeY = y0 + (y1 - y0) * 0.55f;
        var sides = Materials.Windows(Materials.Brick(brick), kneeAt, trim, s.Vacant, 11, 3.5f, 6f, 9f, 5);
        var wing = Plinth(sides);
        var sideDoor = s.Vacant ? Materials.Flat(Rgb.Hex(0x6E5A3E)) : Materials.Door(WalkUpColor(s, WalkUpDoors, 1));
        // The rear bar's entrance sits at the centre of its first face, because hx measured from
        // the -hx edge is x = 0.
        Material entry = Materials.Patch(wing, hx - 3, hx + 3, 0, 9, sideDoor);
        m.Box(-hx, bridgeY, hx, y1, 0, kneeAt, [entry, wing, wing, wing]);
        var wingMid = (bridgeY - y0) / 2;
        // wingMid is half the wing length, so the door patch is centred along each wing. The left
        // wing uses it on its second face and the right wing on its fourth.
        Material wingBand = Materials.Patch(wing, wingMid - 3f, wingMid + 3f, 0, 9, sideDoor);
        m.Box(-hx, y0, -hx + bar, bridgeY, 0, kneeAt, [wing, wingBand, wing, wing]);
        m.Box(hx - bar, y0, hx, bridgeY, 0, kneeAt, [wing, wing, wing, wingBand]);
        // All three bars get the same trim ledge and parapet, driven by their footprints.
        foreach (var (x0, wy0, x1, wy1) in new (float, float, float, float)[] { (-hx, bridgeY, hx, y1),
                 (-hx, y0, -hx + bar, bridgeY), (hx - bar, y0, hx, bridgeY) })
        {
            m.Box(x0 - 0.8f, wy0 - 0.8f, x1 + 0.8f, wy1 + 0.8f, kneeAt - 2f, kneeAt,
                  Materials.Flat(trim));
            m.Parapet(x0, wy0, x1, wy1, kneeAt, trim.Tone(0.95f), Materials.Gravel(Roof), 1.5f, 1.5f);
        }
        // court is the half-width of the open courtyard between the wings' inner faces.
        var court = hx - bar;
        m.Ground(-3f, -s.Hy + walk, 3f, bridgeY, Materials.Paving(Palette.Walk, 5), 0.4f);
        // The low walls along the street edge stop 3.5 from the centre, leaving a gap for the
        // 6-wide entry walk.
        m.Box(-court, y0 - 0.4f, -3.5f, y0 + 0.4f, 0, 3,
                Materials.Flat(Palette.Dark));
        m.Box(3.5f, y0 - 0.4f, court, y0 + 0.4f, 0, 3,
                Materials.Flat(Palette.Dark));
        m.Box(-4, bridgeY - 3, 4, bridgeY, 0, 2, Materials.Concrete(Rgb.Hex(0xA5A39B), 16),
              Materials.Concrete(Rgb.Hex(0xBDB9AD), 16));
        var bridgeMid = (y0 + bridgeY) / 2;
        // A cross walk at the middle of the wings' depth joins the two wing doors.
        m.Ground(-court, bridgeMid - 2f, court, bridgeMid + 2f, Materials.Paving(Palette.Walk, 5), 0.4f);
        if (!s.Vacant)
        {
            // The two court trees sit on opposite sides of the cross walk, in diagonally opposite
            // quarters.
            m.Tree(-court / 2, (bridgeMid + bridgeY) / 2 + 1, 4, 6.5f, 12 + s.Variant);
            m.Tree(court / 2, (y0 + bridgeMid) / 2 - 1, 4, 6.5f, 13 + s.Variant);
        }
        Trees(m, s, -s.Hx, y1 + 2f, s.Hx, s.Hy, 15, 5);
    }

    /// <summary>One stucco block with an accent base band, a tiled hip roof
    /// and small gabled canopies over the entrances.</summary>
    private static void StuccoApartments(Model m, Site s, int floors, float walk)
    {
        var articulation = WalkUpColor(s, WalkUpStuccos, 0);
        var accent = WalkUpColor(s, WalkUpAccents, 1);
        var tile = WalkUpColor(s, WalkUpTiles, 2);
        var kneeAt = floors * 11f;
        var hx = s.Hx - Math.Min(9f, s.Hx * 0.25f);
        // The front setback is s.Hy times VacantFade, at most 24, and the block is at most 28
        // deep.
        var y0 = -s.Hy + Math.Min(24f, s.Hy * VacantFade);
        var y1 = Math.Min(y0 + 28f, s.Hy - Math.Min(PipeWall, s.Hy * 0.2f));
        var windows = Materials.Windows(Materials.Stucco(articulation), kneeAt, accent, s.Vacant, 11f, 3.5f, 6f, 10f, 5f);
        // The lowest 2 of the walls show the darkened accent colour as a base band, and the window
        // material starts above it.
        Material articulated = (u, v) =>
            v < 2 ? accent.Tone(0.85f) : windows(u, v);
        var entry = s.Vacant ? Materials.Flat(Rgb.Hex(0x6E5A3E)) : Materials.Door(accent);
        var doors = DoorsAlong(-hx, hx);
        Material front = articulated;
        foreach (var door in doors)
            front = Materials.Patch(front, door + hx - 3, door + hx + 3, 0, 9, entry);
        m.Box(-hx, y0, hx, y1, 0, kneeAt, [front, articulated, articulated, articulated]);
        // The hip rises a quarter of the block depth, at most 6.
        m.Hip(-hx, y0, hx, y1, kneeAt, Math.Min(6, (y1 - y0) * 0.25f),
              Materials.Shingles(tile), 1.5f);
        foreach (var door in doors)
        {
            Stoop(m, s, door, walk, y0);
            // Each entrance canopy is a small gable 8 wide, set at 10, just above the 9-high door
            // patch.
            m.Gable(door - 4f, y0 - 3f, door + 4f, y0, 10f, 2.5f, Materials.Shingles(tile),
                    Materials.Stucco(articulation), true, 0.5f);
        }
        WalkUpTrees(m, s, hx, y0, y1);
    }

    // ------------------------------------------------------------- towers

    private static void Tower(Model m, Site s)
    {
        Yard(m, s, Materials.Paving(Palette.Stone, 8));
        var wall = s.Pick(TowerWalls);
        // The setbacks sx and sy are 37.5 percent of s.Hx and s.Hy, capped at PierAcross. The same
        // values later size the canopy, the corner trees and their spacing.
        var sx = Math.Min(PierAcross, s.Hx * 0.375f);
        var sy = Math.Min(PierAcross, s.Hy * 0.375f);
        var hx = s.Hx - sx;
        var y0 = -s.Hy + sy;
        var y1 = s.Hy - sy;
        var kneeAt = Height(100, s);
        // Lawn patches flank the rear of the tower only when both s.Hx and s.Hy are at least
        // ParkTile.
        if (s.Hy >= ParkTile && s.Hx >= ParkTile)
        {
            m.Ground(-s.Hx + 4, y1 - 12, -hx - 2, s.Hy - 4, Lawn(s), 0.4f);
            m.Ground(hx + 2, y1 - 12, s.Hx - 4, s.Hy - 4, Lawn(s), 0.4f);
        }

        var upper = Materials.Windows(Materials.Concrete(wall, 24), kneeAt,
                                      wall.Tone(0.72f), s.Vacant, 11f, 3f, 6f, 8f, 5, 12f);
        // Shopfronts under a sign band on the ground floor, floor bands above.
        var facade = new Material((u, v) =>
        {
            // The ground floor, up to 12, is a shopfront with a darker sign band from 10.5 to 12.
            if (v < 12)
                return v >= 10.5f
                    ? wall.Tone(0.7f)
                    : Materials.Shopfront(12, s.Vacant)(u, v);
            // Above 12, each 11-high storey starts with a 2-high dark band, drawn only on every
            // other 16-wide stretch of u. For example, v = 23 gives (23 - 12) % 11 = 0, which
            // falls in a band, while v = 25 gives 2 and shows windows.
            return (v - 12) % 11f < 2f && MathF.Floor(u / 16) % 2 == 0
                ? wall.Tone(0.62f) : upper(u, v);
        });
        var shop = s.Vacant ? Materials.Flat(Rgb.Hex(0x6E5A3E)) : Materials.Door(Rgb.Hex(0x394C55));
        // The 12-wide entrance is centred at u = hx, which is x = 0 on the front face.
        Material front = Materials.Patch(facade, hx - 6f, hx + 6f, 0, 10, shop);
        m.Box(-hx, y0, hx, y1, 0, kneeAt, [front, facade, facade, facade]);
        m.Parapet(-hx, y0, hx, y1, kneeAt, wall.Tone(0.86f), Materials.Gravel(Roof), 2.5f, 1.5f);

        // Penthouse on the roof.
        var midY = (y0 + y1) / 2;
        var halfY = (y1 - y0) / 2;
        // The penthouse is set off-centre, from -0.4 hx to 0.33 hx and from -0.3 to 0.4 of the
        // half-depth, so it leaves room for the rooftop items placed below.
        m.Box(-hx * 0.4f, midY - halfY * 0.3f, hx * 0.33f, midY + halfY * 0.4f, kneeAt,
              kneeAt + 10, Materials.Concrete(wall.Tone(0.82f), 10), Materials.Gravel(Rgb.Hex(0x8F8B80)), true);
        if (hx >= 20f && halfY >= 20f)
        {
            // Rooftop units, a roof garden and a water tank.
            foreach (var (px, py) in new (float, float)[] { (-0.8f, -0.8f), (-0.8f, -0.47f), (0.53f, -0.8f), (0.53f, -0.47f), (0.53f, 0.6f) })
            {
                var rx = hx * px;
                var ry = midY + halfY * py;
                m.Box(rx, ry, rx + 7, ry + 6, kneeAt + 0.5f, kneeAt + 4,
                      Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(0x8B8D8F)));
            }
            m.Ground(-hx * 0.83f, midY + halfY * 0.53f, -hx * 0.47f, midY + halfY * 0.87f,
                     Materials.Flat(s.Vacant ? Rgb.Hex(0x6F7A6A) : Rgb.Hex(0x6FA8B8)), kneeAt + 1);
            m.Cylinder(hx * 0.13f, midY + halfY * 0.73f, DeckRailing, kneeAt + 0.5f, kneeAt + 8,
                       Materials.Siding(Palette.Tank), Materials.Flat(Rgb.Hex(0x5A4A3A)), 10, true);
        }
        // Entrance canopy.
        if (sx >= 8f)
            m.Box(-3, y0 - sx * 0.55f, 3f, y0, 8f, 9.5f, Materials.Flat(Rgb.Hex(0x5A5A5E)),
                  Materials.Flat(Rgb.Hex(0x6C7A82)));

        // Four corner trees go in the setbacks, 60 percent of the setback in from each edge. Their
        // size is capped by sx, and each corner gets its own seed.
        if (!s.Vacant && sx >= 6f && sy >= 6f)
        {
            foreach (var (cx, cy) in new (int, int)[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                m.Tree(cx * (s.Hx - sx * 0.6f), cy * (s.Hy - sy * 0.6f), Math.Min(5.5f, sx * 0.4f), 8f, cx * 5 + cy * 3 + s.Variant);
        }
    }
}
