/*
 * Builds the 3D models for office, glass tower, workshop, factory and works lots, plus a
 * standalone coal power plant. Each lot method takes the Model to fill and the Site, paints the
 * ground with Yard first, then adds boxes, parapets, gables, cylinders and raw faces. Sizes come
 * from the site's half-extents Hx and Hy, so the lot spans -Hx..Hx and -Hy..Hy, with the front at
 * -Hy. Vacant darkens or drops details, and Variant picks colours and tree seeds. Chimney tops are
 * also recorded in the model's Vents list. CoalPlant instead creates its own Model from hx and hy
 * and returns it.
 */
using System;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

public static partial class LotModels
{
    /// <summary>
    /// Lays out one office block inside a setback from the lot edges. The streetShops flag switches
    /// between a 36-high block with an 11-high shopfront band and a 30-high block with only a 1.5
    /// plinth.
    /// </summary>
    private static void Office(Model m, Site s, bool streetShops = true)
    {
        // --- Offices: shopfronts along the street unless the block is sealed;
        //     parking behind when the lot is deep enough.
        Yard(m, s, Materials.Paving(Palette.Stone, 8f));
        Rgb wall = s.Pick(OfficeWalls);
        float storey = streetShops ? 36f : 30f;
        float shopsTop = streetShops ? 11f : 1.5f;  // a sealed block keeps only a low plinth
        // The aisle needs a half-depth of at least 28, a lot 56 deep. The block's rear then stops
        // 21 short of the back edge to leave a parking strip.
        bool aisle = s.Hy >= 28f;
        // The side setback is min(8, 28% of Hx). Hx=20 gives innerX = 20-5.6 = 14.4, and Hx=40
        // gives 40-8 = 32.
        float innerX = s.Hx - Math.Min(8f, s.Hx * 0.28f);
        float innerY0 = -s.Hy + Math.Min(PipeWall, s.Hy * 0.32f);
        // With the aisle and Hy=30, the rear wall sits at y=9 and the parking ground runs from
        // y=10 to 30.
        float innerY1 = aisle ? s.Hy - 21f : s.Hy - Math.Min(8f, s.Hy * 0.25f);
        Material upper = Materials.Ribbons(Materials.Concrete(wall, 20f), storey, shopsTop, s.Vacant);
        Material street = Materials.Shopfront(shopsTop, s.Vacant);
        // The wall material is chosen by height v. At or above shopsTop it uses the upper ribbons,
        // below 9.5 the shopfront, and in the gap between them a flat band colour.
        Material west = streetShops ? new Material((_, v) =>
            v >= shopsTop ? upper(_, v) : v < 9.5f ? street(_, v) : Rgb.Hex(13218426))
            : upper;
        Material parked = s.Vacant ? Materials.Flat(Rgb.Hex(7232062)) : Materials.Door(Rgb.Hex(3557466));
        // An 8-wide, 9.5-high patch at u from innerX-4 to innerX+4 overlays the parking entrance,
        // flat when vacant and a door otherwise. Only the first face in the array receives it.
        Material w = Materials.Patch(west, innerX - 4f, innerX + 4f, 0f, 9.5f, parked);
        m.Box(-innerX, innerY0, innerX, innerY1, 0f, storey, [w, west, west, west], casts: true);
        m.Parapet(-innerX, innerY0, innerX, innerY1, storey, wall.Tone(0.86f), Materials.Gravel(Rgb.Hex(9407359)), 2.5f);
        // The centre and half-depth of the block place the roof plant relative to its footprint.
        float innerYM = (innerY0 + innerY1) / 2f;
        float innerYR = (innerY1 - innerY0) / 2f;
        // Roof plant.
        m.Box(-innerX * 0.4f, innerYM - innerYR * 0.5f, innerX * 0.1f, innerYM + innerYR * 0.1f,
              storey + 0.5f, storey + 6f, Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(9014157)), casts: true);
        // A second plant unit is added only when the block's half-width reaches PierAcross.
        if (innerX >= PierAcross)
            m.Box(innerX * BowlFloor, innerYM - innerYR * 0.5f, innerX * 0.65f, innerYM - innerYR * 0.1f,
                  storey + 0.5f, storey + 4f, Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(9014157)), casts: true);
        if (aisle)
        {
            m.Ground(-s.Hx, innerY1 + 1f, s.Hx, s.Hy, Materials.Asphalt(Palette.Tarmac, 7f, 19f), BowlFloor);
            if (!s.Vacant)
            {
                // Car colours are indexed by Variant modulo the palette length. The second car
                // takes the next index, and only lots with Hx >= 24 get it.
                Car(m, -s.Hx + 10.5f, innerY1 + 9f, Rgb.Hex(CarColors[s.Variant % CarColors.Length]));
                if (s.Hx >= 24f) Car(m, s.Hx - 11.5f, innerY1 + 9f, Rgb.Hex(CarColors[(s.Variant + 1) % CarColors.Length]));
            }
        }
        // Street trees on the front corners.
        if (!s.Vacant && s.Hx - innerX >= 5f)
        {
            // Trees need at least 5 units between the block and the lot side. Their seeds
            // 4+Variant and 5+Variant differ, so the two trees are not identical.
            m.Tree(-s.Hx + 5f, -s.Hy + 5f, 3.8f, 7f, 4 + s.Variant);
            m.Tree(s.Hx - 5f, -s.Hy + 5f, 3.8f, 7f, 5 + s.Variant);
        }
    }

    private static void GlassTower(Model m, Site s)
    {
        // --- Glass tower: a curtain-wall shaft, on a panelled podium on large lots.
        Yard(m, s, Materials.Paving(Rgb.Hex(12762286), PipeWall));
        Rgb glassLow = s.Pick(GlassLows);
        Rgb glassHigh = s.Pick(GlassHighs);
        Rgb frame = s.Pick(GlassFrames);
        // A vacant tower has both glass tones darkened to 55%.
        if (s.Vacant) { glassLow = glassLow.Tone(0.55f); glassHigh = glassHigh.Tone(0.55f); }
        const float storey = 5f;
        float tower = Height(70f, s);
        // The podium is used only when the smaller half-extent reaches ParkTile.
        bool terrace = Math.Min(s.Hx, s.Hy) >= ParkTile;
        float setX = s.Hx - Math.Min(PipeWall, s.Hx * 0.2f);
        float skY0 = -s.Hy + Math.Min(ParkingAisle, s.Hy * 0.25f);
        float skY1 = s.Hy - Math.Min(10f, s.Hy * 0.2f);
        float skM = (skY0 + skY1) / 2f, skR = (skY1 - skY0) / 2f;
        // Without a podium the shaft stands on the ground over the whole setback footprint. With
        // one, the shaft starts at 17 and shrinks to 68% in both directions.
        float baseH = 0f, halfX = setX, halfY = skR;
        if (terrace)
        {                                                       // podium over the whole footprint
            baseH = 17f;
            halfX = setX * 0.68f;
            halfY = skR * 0.68f;
            Rgb panelWall = Rgb.Hex(11906459);
            Material glazed = Materials.Shopfront(storey * 2.6f, s.Vacant);
            Material panels = Materials.Concrete(panelWall, 14f);
            // The podium skirt is glazed below height ParkingAisle and panelled above it.
            Material skirt = new Material((u, v) => v < ParkingAisle ? glazed(u, v) : panels(u, v));
            Material fill = s.Vacant ? Materials.Flat(Rgb.Hex(7232062)) : Materials.Door(Rgb.Hex(2899273));
            // The entrance patch is 2.4*storey = 12 wide, spanning u = setX±6, and 11 high. It
            // goes on the first face only.
            Material sw = Materials.Patch(skirt, setX - storey * 1.2f, setX + storey * 1.2f, 0f, 11f, fill);
            m.Box(-setX, skY0, setX, skY1, 0f, baseH, [sw, skirt, skirt, skirt], casts: true);
            m.Parapet(-setX, skY0, setX, skY1, baseH, panelWall.Tone(0.9f), Materials.Gravel(Rgb.Hex(9999498)), 2f);
        }
        // The curtain's first argument is tower+40 here and tower+60 for the setback block.
        Material fullGlass = Materials.Curtain(tower + storey * 8f, frame, glassLow, glassHigh, 8f, 8f);
        m.Box(-halfX, skM - halfY, halfX, skM + halfY, baseH, baseH + tower, fullGlass, casts: true);
        m.Parapet(-halfX, skM - halfY, halfX, skM + halfY, baseH + tower, frame.Tone(1.15f), Materials.Gravel(Rgb.Hex(8354933)));
        // Setback above: a narrower glazed block.
        float topY = baseH + tower;
        // The setback is added only when both shaft half-extents are at least 14. It takes 58% of
        // the shaft and adds 15 in height. topY is raised afterwards so the mast stands on
        // whichever roof is highest.
        if (halfX >= 14f && halfY >= 14f)
        {
            float setC = halfX * 0.58f, setD = halfY * 0.58f;
            m.Box(-setC, skM - setD, setC, skM + setD, topY, topY + storey * 3, Materials.Curtain(tower + storey * 12f, frame, glassLow, glassHigh, 8f, 8f), casts: true);
            m.Parapet(-setC, skM - setD, setC, skM + setD, topY + storey * 3, frame.Tone(1.15f), Materials.Gravel(Rgb.Hex(8354933)), 1.5f);
            topY += storey * 3;
        }
        // The aerial: a dark mast on the roof.
        m.Box(-0.8f, skM - 0.8f, 0.8f, skM + 0.8f, topY, topY + storey * 3.8f, Materials.Flat(Rgb.Hex(4935509)), casts: false);
        if (terrace)
        {                                                       // a low planter behind the kerb
            m.Box(-8f, -s.Hy + 3f, 8f, -s.Hy + 6f, 0f, 3f,
                  Materials.Concrete(Rgb.Hex(10855323), 16f), Materials.Grass(Rgb.Hex(5210176), 6), casts: false);
            if (!s.Vacant)
            {   // a tree at each corner of the lot
                // Corner trees sit 5 in from each edge. The seed 21+3sx+sy+Variant gives 17, 23,
                // 19 and 25 (plus Variant) for the four corners, so each differs.
                foreach ((int sx, int sy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                    m.Tree(sx * (s.Hx - 5f), sy * (s.Hy - 5f), 4f, 7f, 21 + sx * 3 + sy + s.Variant);
            }
        }
    }

    private static void Workshop(Model m, Site s)
    {
        // --- Workshop: a corrugated shed with doors in the front wall and a
        //     glazed sawtooth roof.
        Yard(m, s, Materials.Asphalt(Palette.Yard, 0f, ParkingAisle));
        Rgb wall = s.Pick(ShedWalls);
        const float wrib = 30f;
        const float bayTop = 15f;
        // The shed is 7 in from each side, and its rear wall is 7 from the back.
        float px = s.Hx - 7f;                 // plan half
        // The front wall sits min(26, 0.8*Hy) behind the lot front. Hy=20 gives ey0=-4, and Hy=40
        // gives -14.
        float ey0 = -s.Hy + Math.Min(26f, s.Hy * 0.8f);
        float ey1 = s.Hy - 7f;
        Material eave = Materials.Corrugated(wall);
        Material northSouth = eave;
        // Each pass wraps the previous material in another 14-wide, 11-high door patch every 30
        // units from u=9, while the door still ends by 2px-6. With px=33 the limit is 60, so doors
        // land at 9 and 39. A dark 5-wide, 8-high door then fills u from 2px-6 to 2px-1.
        for (float x = 9f; x + 14f <= 2 * px - 6f; x += wrib)   // doors along the front wall
            northSouth = Materials.Patch(northSouth, x, x + 14f, 0f, 11f,
                Materials.Corrugated(s.Vacant ? Rgb.Hex(8021320) : Rgb.Hex(13218407)));
        northSouth = Materials.Patch(northSouth, 2 * px - 6f, 2 * px - 1f, 0f, 8f, Materials.Flat(Rgb.Hex(4079427)));
        // Only the first face gets the doors; the other three are plain corrugated.
        m.Box(-px, ey0, px, ey1, 0f, bayTop, [northSouth, eave, eave, eave], casts: true);
        // Sawtooth roof: a sloped corrugated face and a glazed upright per bay.
        int bays = Math.Max(2, (int)MathF.Round(2f * px / BayTop));
        float bayW = 2f * px / bays;
        Material corrugated = Materials.Corrugated(Rgb.Hex(11054509));
        // Vacant sheds pass explicit darker glass colours; occupied ones pass null for both.
        Material glazing = Materials.Curtain(ParkingAisle, Rgb.Hex(3951184),
            s.Vacant ? Rgb.Hex(3817540) : null, s.Vacant ? Rgb.Hex(5923430) : null, 5f, 4f);
        for (int bay = 0; bay < bays; bay++)
        {
            float x0 = -px + bay * bayW, x1 = x0 + bayW;
            // Each bay is a corrugated slope rising 7 from x0 to x1 across the full depth. A
            // glazed upright at x1 fills the rise, and two triangles close the ends at ey0 and
            // ey1.
            m.Poly(corrugated, new Vector3(x0, ey1, bayTop), new Vector3(x0, ey0, bayTop),
                   new Vector3(x1, ey0, bayTop + 7f), new Vector3(x1, ey1, bayTop + 7f));
            m.Faces.Add(new Model.Face([new(x1, ey0, bayTop), new(x1, ey1, bayTop),
                new(x1, ey1, bayTop + 7f), new(x1, ey0, bayTop + 7f)], glazing, TwoSided: true));
            m.Faces.Add(new Model.Face([new(x0, ey0, bayTop), new(x1, ey0, bayTop),
                new(x1, ey0, bayTop + 7f)], eave, TwoSided: true));      // gable ends
            m.Faces.Add(new Model.Face([new(x1, ey1, bayTop), new(x0, ey1, bayTop),
                new(x1, ey1, bayTop + 7f)], eave, TwoSided: true));
        }
        // A Solid spanning the plan from bayTop to bayTop+4 is registered; this is lower than the
        // 7-high sawtooth peaks.
        m.Solids.Add(new Model.Solid(-px, px, ey0, ey1, bayTop, bayTop + 4f));
        // The apron depth ey0+Hy equals min(26, 0.8*Hy), so lots with Hy < 20 get no pallets,
        // bollards or pad. Vacant lots get none either.
        if (s.Vacant || ey0 + s.Hy < 16f) return;
        // Pallets out front.
        Crates(m, -s.Hx + 7f, -s.Hy + 3f);
        // The bollard x values are absolute (-3, 1, 0), so they cluster near the lot's centre
        // line.
        if (s.Hx >= 28f)
        {
            // A few bollards on the apron.
            foreach ((int vx, int vy) in new[] { (-3, 6), (1, 4), (0, 9) })
                m.Cylinder(vx, -s.Hy + vy, 1.8f, 0f, 5f, Materials.Flat(Rgb.Hex(3760266)), Materials.Flat(Rgb.Hex(2903152)), 8, casts: false);
            // A raised pad in the apron corner.
            m.Box(s.Hx - PierAcross, -s.Hy + 6f, s.Hx - PipeWall, ey0 - 3f, SkatePadZ, 6f,
                  Materials.Flat(Rgb.Hex(14077366)), Materials.Flat(Rgb.Hex(14866884)), casts: false);
        }
    }

    private static void Factory(Model m, Site s)
    {
        // --- Factory: a brick hall with high windows, gabled roof bays and
        //     brick chimneys.
        Yard(m, s, Materials.Asphalt(Rgb.Hex(6842207), 0f, ParkingAisle));
        Rgb wall = s.Pick(Bricks);
        float px = s.Hx - Math.Min(ParkingAisle, s.Hx * 0.25f);
        // ey0 is -0.35*Hy, leaving a front yard 0.65*Hy deep. Hy=40 gives ey0=-14 and a 26-deep
        // front.
        float ey0 = -s.Hy + s.Hy * 0.65f;
        float ey1 = s.Hy - Math.Min(PipeWall, s.Hy * 0.2f);
        Material northSouth = Materials.Brick(wall);
        Material flank = Materials.HighWindows(northSouth, 26f, s.Vacant, 7f, ParkingAisle, 8f);
        Material loose = flank;
        // Loading doors are PipeWall wide and repeat every 20 from u=PipeWall. They go on the
        // first face only, through the material array below.
        for (float x = PipeWall; x + PipeWall <= 2 * px - 4f; x += 20f)        // loading doors along the front
            loose = Materials.Patch(loose, x, x + PipeWall, 0f, ParkingAisle,
                Materials.Corrugated(s.Vacant ? Rgb.Hex(8021320) : Rgb.Hex(12105387)));
        m.Box(-px, ey0, px, ey1, 0f, 26f, [loose, flank, flank, flank], casts: true);
        // The roof is split into gables about 38 deep, at least one. A 76-deep hall gives two bays
        // of 38. Roof colour alternates by bay parity.
        int factoryBays = Math.Max(1, (int)MathF.Round((ey1 - ey0) / 38f));
        float bay = (ey1 - ey0) / factoryBays;
        for (int i = 0; i < factoryBays; i++)
            m.Gable(-px, ey0 + i * bay, px, ey0 + (i + 1) * bay, 26f, 9f,
                    Materials.Corrugated(Rgb.Hex(i % 2 == 0 ? 7238776 : 7830912)), northSouth, alongX: true);
        // Variant parity puts the chimneys on the west (-1) or east (+1) half.
        int stack = s.Variant % 2 == 0 ? -1 : 1;
        // The chimneys sit near the rear wall, min(14, 30% of the depth) in from it.
        float va = ey1 - Math.Min(14f, (ey1 - ey0) * 0.3f);
        m.Cylinder(stack * px * 0.55f, va, 4f, 26f, 68f, Materials.Brick(wall.Tone(0.82f)), Materials.Flat(Palette.Soot), 12, casts: true);
        // Each vent entry repeats the chimney's top centre and radius, so it must change together
        // with the cylinder call above it.
        m.Vents.Add((new Vector3(stack * px * 0.55f, va, 68f), 4f));
        // A shorter second chimney appears only when the half-width reaches 24.
        if (px >= 24f)
        {
            m.Cylinder(stack * px * 0.2f, va, 3.2f, 26f, 56f, Materials.Brick(wall.Tone(0.82f)), Materials.Flat(Palette.Soot), 12, casts: true);
            m.Vents.Add((new Vector3(stack * px * 0.2f, va, 56f), 3.2f));
        }
        if (!s.Vacant)
        {
            // front = 0.65*Hy, so trucks need Hy of about 40 or more. They park 11 in front of the
            // wall.
            float front = ey0 + s.Hy;
            if (front >= 26f)
            {   // trucks out front
                Truck(m, -px + 15f, ey0 - 11f, Rgb.Hex(CabColors[s.Variant % CabColors.Length]));
                // The second truck needs px >= 30 and uses the next cab colour.
                if (px >= 30f)
                    Truck(m, -px + PipeWall * 5.5f, ey0 - 11f, Rgb.Hex(CabColors[(s.Variant + 1) % CabColors.Length]));
            }
            else if (front >= 16f && s.Hx >= 28f)
            {   // a shallower front: pallets instead
                // Pallets are the fallback for fronts from 16 up to 26 deep on lots with Hx >= 28.
                Crates(m, s.Hx - PierAcross + 2f, -s.Hy + 2f);
            }
        }
    }

    // The works: a tall corrugated shed with high windows over a concrete
    // plinth, a gabled roof monitor, a ventilator and banded stacks.
    private static void Works(Model m, Site s)
    {
        Yard(m, s, Materials.Asphalt(Rgb.Hex(6446936), 0f, ParkingAisle));
        // A deep lot gets a storage yard behind the shed; a wide one gets
        // its stacks at the side.
        bool bunched = s.Hy >= 72f;
        // On a wide lot the shed is pulled in from the east by ParkingAisle*3, and the two stacks
        // go there instead of on the roof.
        bool barbed = s.Hx >= ParkTile * 1.75f;
        float inner = Math.Min(ParkingAisle * 3f, s.Hy * 0.37f);   // depth of the front apron
        float x0p = -s.Hx + (barbed ? 12f : 8f);
        float x1p = barbed ? s.Hx - ParkingAisle * 3f : s.Hx - 8f;
        float y0p = -s.Hy + inner;
        float y1p = bunched ? s.Hy - 62f : s.Hy - 8f;
        // The apron gets a tarmac strip running to 6 short of the shed. This uses the same 26
        // threshold that allows trucks below.
        if (inner >= 26f)
            m.Ground(-s.Hx, -s.Hy, s.Hx, y0p - 6f, Materials.Asphalt(Palette.Tarmac, ParkingAisle, PierAcross), SkatePadZ);
        Material corrugated = Materials.Corrugated(s.Pick(ShedWalls));
        Material plinthD = Materials.Concrete(Rgb.Hex(9078912), 16f);
        Material shedD = Materials.HighWindows(corrugated, 36f, s.Vacant, 6f, 5f, 4f);
        // The shed wall is a concrete plinth below height 4 and windowed corrugation above it.
        Material work = new Material((u, v) => v < 4f ? plinthD(u, v) : shedD(u, v));
        m.Box(x0p, y0p, x1p, y1p, 0f, 36f, work, casts: true);
        m.Parapet(x0p, y0p, x1p, y1p, 36f, Rgb.Hex(7173756), Materials.Gravel(Rgb.Hex(9999498)));
        // The roof monitor, only on a big enough shed.
        float ridgeX0 = x0p + (x1p - x0p) * 0.1f, imonX1 = x0p + (x1p - x0p) * 0.6f;
        float ridgeY0 = y0p + (y1p - y0p) * 0.32f, ridgeY1 = y0p + (y1p - y0p) * 0.88f;
        // The monitor is added only when the shed is at least 50 wide and 44 deep.
        if (x1p - x0p >= 50f && y1p - y0p >= 44f)
        {
            m.Box(ridgeX0, ridgeY0, imonX1, ridgeY1, 36f, 54f,
                  Materials.Corrugated(Rgb.Hex(9279389)), casts: true);
            m.Gable(ridgeX0, ridgeY0, imonX1, ridgeY1, 54f, 7f,
                    Materials.Corrugated(Rgb.Hex(7830912)), Materials.Corrugated(Rgb.Hex(9279389)), false, 1f);
        }
        // The ventilator starts at 72% of the width and is min(14, 20% of the width) wide. It
        // covers 15–32% of the depth and stands from 36 to 42.
        float imonW = x0p + (x1p - x0p) * 0.72f;
        m.Box(imonW, y0p + (y1p - y0p) * 0.15f, imonW + Math.Min(14f, (x1p - x0p) * 0.2f),
              y0p + (y1p - y0p) * 0.32f, 36f, 42f,
              Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(9014157)), casts: true);   // the ventilator
        Rgb smokeRed = Rgb.Hex(11117978);
        // The local material paints a band colour where v lies in 40–46 or 52–60, and the given
        // colour elsewhere.
        Material banded(Rgb at) => new Material((_, v) => v > 40f && v < 46f || v > 52f && v < 60f ? Rgb.Hex(11878458) : at);
        if (barbed)
        {
            // The two stacks stand either side of y=0 at 15% of Hy, both at Hx-18. Each adds a
            // vent at its top.
            m.Cylinder(s.Hx - 18f, s.Hy * 0.15f, 5.5f, 0f, 90f, banded(smokeRed), Materials.Flat(Palette.Soot), 14, casts: true);
            m.Cylinder(s.Hx - 18f, -s.Hy * 0.15f, 4.5f, 0f, 74f, banded(smokeRed), Materials.Flat(Palette.Soot), 14, casts: true);
            m.Vents.Add((new Vector3(s.Hx - 18f, s.Hy * 0.15f, 90f), 5.5f));
            m.Vents.Add((new Vector3(s.Hx - 18f, -s.Hy * 0.15f, 74f), 4.5f));
        }
        else
        {
            // The single stack stands at 86% of the width and 82% of the depth, rising from the
            // roof at 36 to 76.
            float stackX = x1p - (x1p - x0p) * 0.14f;
            m.Cylinder(stackX, y1p - (y1p - y0p) * 0.18f, 4f, 36f, 76f, banded(smokeRed), Materials.Flat(Palette.Soot), 14, casts: true);
            m.Vents.Add((new Vector3(stackX, y1p - (y1p - y0p) * 0.18f, 76f), 4f));
        }
        if (bunched)
        {
            // The storage yard behind the shed: a row of tanks, two raised
            // pipe runs and a line of posts.
            for (float rx = x0p + PierAcross; rx <= s.Hx - PipeWall; rx += 20f)
                m.Cylinder(rx, s.Hy - 34f, 9.5f, 0f, 46f,
                           Materials.Corrugated(Rgb.Hex(12960955)), Materials.Flat(Rgb.Hex(10987166)), 14, casts: true);
            // Two pipe runs, each 2 deep and 8 apart, are raised between heights 16 and
            // PierAcross.
            for (int lane = 0; lane < 2; lane++)
                m.Box(x0p + 6f, y1p + 2f + 8f * lane, s.Hx - 16f, y1p + 4f + 8f * lane, 16f, PierAcross,
                      Materials.Flat(Rgb.Hex(8541770)), Materials.Flat(Rgb.Hex(10119770)), casts: false);
            // Posts stand every 26 units along the shed's rear edge.
            for (float rx = x0p + ParkingAisle; rx <= s.Hx - 20f; rx += 26f)
                m.Box(rx, y1p, rx + 1.5f, y1p + ParkingAisle, 0f, PierAcross, Materials.Flat(Rgb.Hex(4869200)), casts: false);
        }
        if (!s.Vacant && inner >= 26f)
        {
            // trucks parked on the front apron
            for (int t = 0; t < Math.Min(3, (int)(s.Hx / 20f)); t++)
                Truck(m, -s.Hx + PierAcross + 16f + t * 30f, y0p - 12f, Rgb.Hex(CabColors[(s.Variant + t) % CabColors.Length]));
        }
    }

    /// <summary>
    /// Builds and returns a fresh model. All plan positions are fractions of hx and hy via X and Y,
    /// while heights are absolute, so the layout scales with the footprint.
    /// </summary>
    public static Model CoalPlant(float hx, float hy)
    {
        // --- Coal power plant: coal heaps, a conveyor up to the boiler house,
        //     a concrete hall with two banded stacks, silos and a bunker.
        float X(float k) => k * hx;
        float Y(float k) => k * hy;
        // For a stack of the given height, the band colour covers the top 8 units and a band from
        // height-20 to height-14. For 104 that is v > 96 or 84 < v < 90.
        Material Banded(float height) => new Material((_, v) =>
            v > height - 8f || v > height - 20f && v < height - 14f ? Rgb.Hex(11878458) : Rgb.Hex(11117978));

        Model m = new Model();
        // The base ground extends 0.4 beyond the half-extents on every side.
        m.Ground(-hx - 0.4f, -hy - 0.4f, hx + 0.4f, hy + 0.4f, Materials.Asphalt(Rgb.Hex(6973279), 0f, ParkingAisle), 0f);
        // The first coal heap.
        m.Ground(X(-0.92f), Y(-0.92f), X(-0.28f), Y(-0.22f), Materials.Grass(Rgb.Hex(4868165), 0), SkatePadZ);
        // The heap is inset inside its dark ground patch, and its height is 16% of hx.
        m.Hip(X(-0.86f), Y(-0.86f), X(-0.36f), Y(-0.3f), 0.5f, hx * 0.16f, Materials.Grass(Palette.Coal, 0), 0f);
        // The conveyor, on trestles.
        float beltX0 = X(-0.42f);
        // The belt is 5 wide and rises from height 8 at beltY0 to 44 at beltY1.
        float beltX1 = beltX0 + 5f;
        float beltY0 = Y(-0.42f);
        float beltY1 = Y(-0.1f);
        Material belt = Materials.Flat(Rgb.Hex(6053731));
        m.Faces.Add(new Model.Face([new(beltX0, beltY0, 8f), new(beltX1, beltY0, 8f),
            new(beltX1, beltY1, 44f), new(beltX0, beltY1, 44f)], belt, TwoSided: true));
        // Trestles stand at t = 0.25, 0.5 and 0.75, each 8+36t tall (17, 26 and 35). That matches
        // the belt's height at the same point, so each meets the belt.
        for (float t = 0.25f; t < 1f; t += 0.25f)
        {
            float y = beltY0 + (beltY1 - beltY0) * t;
            m.Box(beltX0 + 1.8f, y - 0.7f, beltX0 + 3.2f, y + 0.7f, 0f, 8f + 36f * t, Materials.Flat(Rgb.Hex(4079684)), casts: false);
        }
        // The boiler house.
        Material shed = Materials.Corrugated(Rgb.Hex(9279392));
        Material shedWindows = Materials.HighWindows(shed, 24f, false, 7f, ParkingAisle, 8f);
        float shedX0 = X(-0.26f);
        float shedX1 = X(0.38f);
        float shedY0 = Y(-0.62f);
        float shedY1 = Y(-0.1f);
        // The door patch covers u from 4 to PierAcross up to height 13, on the first face only.
        Material shedFront = Materials.Patch(shedWindows, 4f, PierAcross, 0f, 13f, Materials.Corrugated(Rgb.Hex(12105387)));
        m.Box(shedX0, shedY0, shedX1, shedY1, 0f, 24f, [shedFront, shedWindows, shedWindows, shedWindows], casts: true);
        m.Gable(shedX0, shedY0, shedX1, shedY1, 24f, 7f, Materials.Corrugated(Rgb.Hex(7238776)), shed, true, 1f);
        // The concrete hall with its roof plant.
        Rgb hallWall = Rgb.Hex(7301732);
        Material hall = Materials.Ribbons(Materials.Concrete(hallWall, 20f), BuildingHeight, 8f, false);
        float hallX0 = X(-0.46f);
        float hallX1 = X(0.2f);
        float hallY0 = Y(-0.1f);
        float hallY1 = Y(0.5f);
        m.Box(hallX0, hallY0, hallX1, hallY1, 0f, BuildingHeight, hall, casts: true);
        m.Parapet(hallX0, hallY0, hallX1, hallY1, BuildingHeight, hallWall.Tone(0.86f), Materials.Gravel(Rgb.Hex(8354933)));
        // The roof plant runs from the hall roof at BuildingHeight up to an absolute 67.
        m.Box(X(-0.3f), Y(0.05f), X(-0.05f), Y(0.3f), BuildingHeight, 67f,
              Materials.Corrugated(Palette.Metal), Materials.Flat(Rgb.Hex(9014157)), casts: true);
        // The two stacks.
        m.Cylinder(X(-0.68f), Y(0.62f), 5.5f, 0f, 104f, Banded(104f), Materials.Flat(Palette.Soot), 14, casts: true);
        m.Cylinder(X(-0.36f), Y(0.76f), 5f, 0f, 92f, Banded(92f), Materials.Flat(Palette.Soot), 14, casts: true);
        // These vent entries repeat the stack positions, radii and heights above, and must change
        // with them.
        m.Vents.Add((new Vector3(X(-0.68f), Y(0.62f), 104f), 5.5f));
        m.Vents.Add((new Vector3(X(-0.36f), Y(0.76f), 92f), 5f));
        // The second coal heap.
        m.Ground(X(0.42f), Y(-0.5f), X(0.94f), Y(-0.04f), Materials.Grass(Rgb.Hex(4868165), 0), SkatePadZ);
        m.Hip(X(0.48f), Y(-0.44f), X(0.88f), Y(-0.1f), 0.5f, hx * 0.13f, Materials.Grass(Palette.Coal, 0), 0f);
        // Silos.
        Material silo = Materials.Corrugated(Rgb.Hex(7172726));
        // Three silos stand in a line at 0.76*hx, each with radius 13% of the smaller half-extent.
        foreach (float fy in new[] { 0.84f, 0.56f, 0.28f })
            m.Cylinder(X(0.76f), Y(fy), Math.Min(hx, hy) * 0.13f, 0f, 40f, silo, Materials.Flat(Rgb.Hex(5461851)), 14, casts: true);
        // The bunker on its legs.
        Material bunker = Materials.Corrugated(Rgb.Hex(8157812));
        m.Box(X(0.26f), Y(0.06f), X(0.54f), Y(0.56f), 8f, 34f, bunker, Materials.Flat(Rgb.Hex(6973538)), casts: true);
        // The legs are placed at fy = 0.14, 0.30 and 0.46, each 0.1*hy deep, under the bunker,
        // which starts at height 8.
        for (float fy = 0.14f; fy < 0.5f; fy += 0.16f)
            m.Box(X(0.3f), Y(fy), X(0.5f), Y(fy + 0.1f), 0f, 8f, Materials.Flat(Rgb.Hex(5591886)), casts: false);
        // A raised bridge between the stacks and the bunker.
        m.Box(X(-0.68f), Y(0.56f), X(0.4f), Y(0.68f), 26f, 32f,
              Materials.Flat(Rgb.Hex(6053731)), Materials.Flat(Rgb.Hex(7106419)), casts: false);
        // A paved yard with four small units, each with a post.
        m.Ground(X(0.46f), Y(-0.92f), X(0.92f), Y(-0.56f), Materials.Paving(Rgb.Hex(9999498), 7f), SkatePadZ);
        // Each of the four units is 7 by 5, with a 1-wide post rising from 6 to 15 near its
        // middle.
        foreach ((float fx, float fy) in new[] { (0.52f, -0.84f), (0.72f, -0.84f), (0.52f, -0.68f), (0.72f, -0.68f) })
        {
            m.Box(X(fx), Y(fy), X(fx) + 7f, Y(fy) + 5f, SkatePadZ, 6f,
                  Materials.Corrugated(Rgb.Hex(8161932)), Materials.Flat(Rgb.Hex(9674914)), casts: false);
            m.Box(X(fx) + 3f, Y(fy) + 2f, X(fx) + 4f, Y(fy) + 3f, 6f, 15f, Materials.Flat(Rgb.Hex(4079684)), casts: false);
        }
        return m;
    }
}
