using System;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Game.UI;
using BrateTor.Sim;
using Z = BrateTor.Sim.Zone;

namespace BrateTor.Game.Render;

// Paints a whole-town picture over the terrain — power, water, road access and the
// rest — in a colour per tile, lifted to the same heights the terrain has.
public partial class OverlayLayer : MeshInstance2D
{
    const float OverlayAlpha = 0.55f;

    // An outline around each patch of one colour, in that colour: thick enough at
    // any zoom to read as a border, slightly translucent so the ground still shows.
    const float OutlinePixels = 3;
    const float OutlineAlpha = 0.9f;

    /// <summary>
    /// Each vertex is lifted by the height at its flat position times step_px, through the inverse
    /// of the model's linear part, so the lift is in world pixels at any scale. With outline on,
    /// only texels with alpha strictly between 0 and 0.99 take part. Their inside goes transparent
    /// and only edges facing a different colour or an empty tile are drawn. Texels at full alpha,
    /// such as export stubs, keep their plain colour.
    /// </summary>
    public const string ShaderCode = """
        shader_type canvas_item;
        uniform sampler2D heights : filter_linear, repeat_disable;
        uniform vec2 corners = vec2(2.0);
        uniform vec2 inv_x = vec2(1.0, 0.0);    // world to flat, by column
        uniform vec2 inv_y = vec2(0.0, 1.0);
        uniform float step_px = 0.0;
        uniform float height_tile = 32.0;

        varying vec2 flat_pos;

        float height_at(vec2 p) {
            return textureLod(heights, (p / height_tile + 0.5) / corners, 0.0).r;
        }
        uniform bool outline = false;
        uniform float outline_px = 3.0;
        uniform float outline_alpha = 0.9;

        void vertex() {
        vec2 world = (MODEL_MATRIX * vec4(VERTEX, 0.0, 1.0)).xy;
        flat_pos = inv_x * world.x + inv_y * world.y;
        VERTEX += inverse(mat2(MODEL_MATRIX[0].xy, MODEL_MATRIX[1].xy)) * vec2(0.0, -height_at(flat_pos) * step_px);
        }

        bool differs(sampler2D tex, vec3 c, ivec2 t, ivec2 size) {
            // Past the map's edge counts as the same, so a patch there stays open.
            if (t.x < 0 || t.y < 0 || t.x >= size.x || t.y >= size.y)
                return false;
            vec4 o = texelFetch(tex, t, 0);
            return o.a == 0.0 || distance(o.rgb, c) > 0.02;
        }

        void fragment() {
            if (outline) {
                ivec2 size = textureSize(TEXTURE, 0);
                vec2 tc = UV * vec2(size);
                ivec2 t = clamp(ivec2(floor(tc)), ivec2(0), size - 1);
                vec4 c = texelFetch(TEXTURE, t, 0);
                if (c.a > 0.0 && c.a < 0.99) {
                    vec2 f = tc - vec2(t);
                    // A width in screen pixels, but never more than a third of the tile.
                    vec2 w = min(outline_px * fwidth(tc), vec2(0.33));
                    bool l = f.x < w.x, r = f.x > 1.0 - w.x, u = f.y < w.y, d = f.y > 1.0 - w.y;
                    bool on = (l && differs(TEXTURE, c.rgb, t + ivec2(-1, 0), size))
                        || (r && differs(TEXTURE, c.rgb, t + ivec2(1, 0), size))
                        || (u && differs(TEXTURE, c.rgb, t + ivec2(0, -1), size))
                        || (d && differs(TEXTURE, c.rgb, t + ivec2(0, 1), size))
                        || (l && u && differs(TEXTURE, c.rgb, t + ivec2(-1, -1), size))
                        || (r && u && differs(TEXTURE, c.rgb, t + ivec2(1, -1), size))
                        || (l && d && differs(TEXTURE, c.rgb, t + ivec2(-1, 1), size))
                        || (r && d && differs(TEXTURE, c.rgb, t + ivec2(1, 1), size));
                    COLOR = on ? vec4(c.rgb, outline_alpha) : vec4(0.0);
                }
            }
        }
        """;

    /// <summary>
    /// This is drawn at a higher alpha than OverlayAlpha; the rough legend swatch blends at the
    /// same value.
    /// </summary>
    const float TopoAlpha = 0.6f;
    const float RoughDarken = 0.35f;

    // The walking count at which the foot Congestion picture is at its top.
    const int FootTop = 200;

    // Noise below this level is ordinary quiet and stays transparent.
    const int NoiseFloor = 24;

    // Open posts at which the Jobs picture is at its top.
    const int JobsTop = 20;

    const int LegendSteps = 48;

    // Which overlay is on, or Overlay.None to hide it.
    Overlay _mode;
    // The level people are deciding between, so the Jobs picture is which jobs each
    // home can reach at that level.
    Wealth _jobsLevel;
    public System.Action<Overlay> ModeChanged;
    public Overlay Mode => _mode;
    public Texture2D Picture => _texture;
    public Wealth JobsLevel => _jobsLevel;

    static bool Outlined(Overlay mode) => mode == Overlay.Resources;

    static Color TopoColor(float t)
    {
        // Five stops make four segments. For t = 0.6, the scaled value 2.4 blends stops 2 and 3 by
        // 0.4. The Min keeps t = 1 on the last segment at weight 1 rather than past the array.
        t = Math.Clamp(t, 0f, 1f) * (TopoStops.Length - 1);
        int a = Math.Min((int)t, TopoStops.Length - 2);
        return TopoStops[a].Lerp(TopoStops[a + 1], t - a);
    }

    /// <summary>
    /// The topography legend's ramp, low ground to high: each height's colour as the map shows
    /// it, laid at TopoAlpha over plain ground, so the ramp matches the rough swatch beside it.
    /// </summary>
    static byte[] TopoLegendLut()
    {
        var lut = new byte[256 * 4];
        for (int v = 0; v < 256; v++)
        {
            Color c = PlainGround.Lerp(TopoColor(v / 255f), TopoAlpha);
            lut[v * 4] = (byte)c.R8;
            lut[v * 4 + 1] = (byte)c.G8;
            lut[v * 4 + 2] = (byte)c.B8;
            lut[v * 4 + 3] = 255;
        }
        return lut;
    }

    public void SetJobsLevel(Wealth level)
    {
        _jobsLevel = level;
        // Fill reads the mirror, so nothing is drawn before the first Refresh. Only the view
        // currently shown is redrawn.
        if (_mirror != null && _mode == Overlay.Jobs) Fill();
    }

    DesirabilityView _desirabilityView;
    public DesirabilityView DesirabilityView => _desirabilityView;

    public void SetDesirabilityView(DesirabilityView view)
    {
        _desirabilityView = view;
        if (_mirror != null && _mode == Overlay.Desirability) Fill();
    }

    TrafficView _trafficView;

    public TrafficView TrafficView => _trafficView;

    public void SetTrafficView(TrafficView view)
    {
        _trafficView = view;
        if (_mirror != null && _mode == Overlay.Traffic) Fill();
    }

    // Which way of getting about the traffic picture is drawn for: cars, walkers
    // or trains.
    TrafficWay _trafficWay;

    public TrafficWay TrafficWay => _trafficWay;

    public void SetTrafficWay(TrafficWay way)
    {
        _trafficWay = way;
        if (_mirror != null && _mode == Overlay.Traffic) Fill();
    }
    Image _image;
    ImageTexture _texture;
    Mirror _mirror;   // the view of the sim the picture is being painted from, for colours that move
    byte[] _pixels = Array.Empty<byte>();

    public override void _Ready()
    {
        TextureFilter = TextureFilterEnum.Nearest;
        Visible = false;
    }

    public void SetMode(Overlay mode)
    {
        _mode = mode;
        ModeChanged?.Invoke(mode);
        Visible = mode != Overlay.None;
        if (Material is ShaderMaterial m)
        {
            m.SetShaderParameter("outline", Outlined(mode));
            m.SetShaderParameter("outline_px", OutlinePixels);
            m.SetShaderParameter("outline_alpha", OutlineAlpha);
        }
        // Shader parameters are set on every switch because outline follows the mode.
        if (_mirror != null) Fill();
    }

    // Only a change in something this overlay is made of can change the picture,
    // so only that refills it.
    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        _mirror = mirror;
        // A full change always refills. Otherwise only changes in the rasters this mode reads do,
        // and an unknown mode never refills.
        bool touched = changes.Full || _mode switch
        {
            Overlay.Power => changes.Powered.Count + changes.Zone.Count
                + changes.Network.Count + changes.Building.Count > 0,
            Overlay.Water => changes.Watered.Count + changes.Lot.Count
                + changes.Built.Count + changes.Building.Count > 0,
            Overlay.RoadAccess => changes.RoadAccess.Count + changes.Zone.Count
                + changes.Lot.Count > 0,
            Overlay.Pollution => changes.Pollution.Count > 0,
            Overlay.Noise => changes.Noise.Count > 0,
            Overlay.Police => changes.PoliceCover.Count > 0,
            Overlay.Crime => changes.Crime.Count > 0,
            Overlay.Fire => changes.FireCover.Count > 0,
            Overlay.LandValue => changes.LandValue.Count > 0,
            Overlay.Traffic => changes.Traffic.Count + changes.Volume.Count + changes.Foot.Count
                + changes.RailLoad.Count + changes.Rail.Count
                + changes.Network.Count + changes.Path.Count > 0,
            Overlay.Resources => changes.Resource.Count + changes.Reserve.Count + changes.TreeKind.Count
                + changes.Trees.Count + changes.Network.Count > 0,
            Overlay.Desirability => changes.Desirability.Count + changes.DesirabilityMid.Count
                + changes.RetailDesirability.Count + changes.RetailDesirabilityMid.Count
                + changes.Zone.Count > 0,
            Overlay.Jobs => changes.JobReach,
            Overlay.Happiness or Overlay.School or Overlay.Healthcare or Overlay.Wealth =>
                changes.Facts || changes.Lot.Count > 0,
            Overlay.Topography => changes.Elevation.Count > 0,
            Overlay.Density => changes.Built.Count + changes.Zone.Count > 0,
            _ => false,
        };
        if (touched) Fill();
    }

    void Fill()
    {
        Mirror m = _mirror;
        // No overlay is on, so there is nothing to draw.
        if (_mode == Overlay.None) return;
        int total = m.TileCount;
        // A car volume of twice the road capacity is the Volume picture's top. With a capacity of
        // 50 the top is 10, so a volume of 16 shades to 102 and 100 or more shades to 255. Max(1,
        // …) keeps the top above zero.
        double carTop = Math.Sqrt(Math.Max(1, 2 * m.Tuning.RoadCapacity));
        ushort[] near = m.JobReach.Near(_jobsLevel), open = m.JobReach.Open(_jobsLevel);
        // The reach arrays may not cover the map yet; until they do, the Jobs picture stays blank.
        bool jobsDrawn = near.Length == total && open.Length == total;
        int commuteMax = Math.Max(1, m.Tuning.CommuteMax);
        // Clamped to at least 1 because NearShade divides by it. For example, commuteMax 40 with a
        // neutral share of 0.5 gives 20.
        int neutral = Math.Clamp(
            (int)Math.Round(commuteMax * m.Tuning.HappinessCommuteNeutral), 1, commuteMax);
        // The buffer is reused between fills and never cleared, so every branch of the switch
        // below must write every tile; a tile left unwritten keeps the previous picture's colour.
        if (_pixels.Length != total * 4) _pixels = new byte[total * 4];
        // These defaults only keep the divisor nonzero; outside Topography they are never read.
        int topoLow = 0, topoHigh = 1;
        if (_mode == Overlay.Topography)
        {
            // The scale is the land's own range, not a fixed one: on flat ground it
            // would otherwise be a band of nearly one colour, which is not a picture
            // of anything.
            topoLow = int.MaxValue;
            topoHigh = 0;
            for (int i = 0; i < total; i++)
            {
                if (m.Terrain[i] != (byte)Terrain.Land) continue;
                // Tiles are row-major: x = i % Width, y = i / Width.
                var (a, b, c, d) = Slopes.CornerLevels(m.Map, i % m.Width, i / m.Width);
                topoLow = Math.Min(topoLow, Math.Min(Math.Min(a, b), Math.Min(c, d)));
                topoHigh = Math.Max(topoHigh, Math.Max(Math.Max(a, b), Math.Max(c, d)));
            }
            // With no land at all, topoLow is still int.MaxValue and becomes topoHigh - 1 = -1. On
            // perfectly flat land the range is widened to one level. Either way the divisor at the
            // corner-average step is never zero, and flat land shows in the top stop's colour.
            if (topoLow >= topoHigh) topoLow = topoHigh - 1;
        }
        for (int i = 0; i < total; i++)
        {
            int p = i * 4;
            switch (_mode)
            {
                case Overlay.Power:
                    bool powerDrawn = m.Zone[i] != 0 || m.Building[i] != 0
                        || Roads.IsRoad(m.Map, i);
                    Put(p, powerDrawn ? (m.Powered[i] != 0 ? PoweredColor : UnpoweredColor) : Clear);
                    break;
                case Overlay.Water:
                    // A tower shows as watered; a lot without water is red, or amber
                    // where it gets by on wells.
                    Put(p, m.Building[i] != 0
                        ? (m.BuildingAt(i) is Building building && WaterPass.IsTower(building) ? WateredColor : Clear)
                        : m.Lot[i] != 0 && m.Zone[i] != (byte)Z.Site
                            ? (m.Watered[i] == 0
                                ? (m.LotAt(i) is Lot lot && !WaterPass.OnWells(m.Map, lot) ? DryColor : WellColor)
                                : WateredColor)
                            : Clear);
                    break;
                case Overlay.RoadAccess:
                    Put(p, m.Zone[i] != 0 || m.Lot[i] != 0 ? (RoadAccess)m.RoadAccess[i] switch
                    {
                        RoadAccess.Reached => AccessColor,
                        RoadAccess.CutOff => CutOffColor,
                        _ => NoAccessColor,
                    } : Clear);
                    break;
                case Overlay.Pollution:
                    // Zero is forced transparent, though the pollution ramp's entry 0 has some
                    // alpha.
                    if (m.Pollution[i] == 0) Put(p, Clear);
                    else Array.Copy(PollutionLut, m.Pollution[i] * 4, _pixels, p, 4);
                    break;
                case Overlay.Noise:
                    // Below the noise floor the ramp is transparent, so ordinary
                    // quiet does not tint the map.
                    if (m.Noise[i] == 0) Put(p, Clear);
                    else Array.Copy(NoiseLut, m.Noise[i] * 4, _pixels, p, 4);
                    break;
                case Overlay.Police:
                    if (m.PoliceCover[i] == 0) Put(p, Clear);
                    else Array.Copy(PoliceLut, m.PoliceCover[i] * 4, _pixels, p, 4);
                    break;
                case Overlay.Crime:
                    if (m.Crime[i] == 0) Put(p, Clear);
                    else Array.Copy(CrimeLut, m.Crime[i] * 4, _pixels, p, 4);
                    break;
                case Overlay.Fire:
                    if (m.FireCover[i] == 0) Put(p, Clear);
                    else Array.Copy(FireLut, m.FireCover[i] * 4, _pixels, p, 4);
                    break;
                case Overlay.LandValue:
                    // Every land tile is drawn, value 0 included; water and other terrain stay
                    // blank.
                    if (m.Terrain[i] != (byte)Terrain.Land) Put(p, Clear);
                    else Array.Copy(LandValueLut, m.LandValue[i] * 4, _pixels, p, 4);
                    break;
                case Overlay.Traffic:
                    int trafficShade = TrafficShade(m, i, carTop);
                    if (trafficShade < 0) Put(p, Clear);
                    else Array.Copy(_trafficView == TrafficView.Congestion ? TrafficLut : VolumeLut,
                        trafficShade * 4, _pixels, p, 4);
                    break;
                case Overlay.Resources:
                    // The resource's integer value indexes ResourceColors, whose entry 0 is Clear.
                    if (Resources.Shown(m.Map, i) == BrateTor.Sim.Resource.None || Resources.Amount(m.Map, i) == 0)
                        Put(p, Clear);
                    else Put(p, ResourceColors[(int)Resources.Shown(m.Map, i)]);
                    break;
                case Overlay.Desirability:
                    // A value where one could be built, nothing elsewhere. The
                    // residential views take the homes' zone; the retail views take
                    // the zone commerce uses.
                    bool retail = _desirabilityView is DesirabilityView.RetailLow
                        or DesirabilityView.RetailMid;
                    // Residential views draw on residential zones and commercial views on
                    // commercial zones; bare tiles are drawn in both.
                    if (m.Zone[i] == (byte)(retail ? Z.Retail : Z.Housing)
                        || DesirabilityPass.IsBare(m.Map, i))
                        Array.Copy(DesirabilityLut, DesirabilityOf(m, i) * 4, _pixels, p, 4);
                    else Put(p, Clear);
                    break;
                case Overlay.Jobs:
                    if (!jobsDrawn) Put(p, Clear);
                    else if (open[i] > 0) Array.Copy(JobsOpenLut, OpenShade(open[i]) * 4, _pixels, p, 4);
                    else if (JobReach.Shows(m.Map, i) && near[i] != ushort.MaxValue && near[i] < commuteMax)
                        Array.Copy(JobsNearLut, NearShade(near[i], neutral, commuteMax) * 4, _pixels, p, 4);
                    else Put(p, Clear);
                    break;
                case Overlay.Happiness:
                case Overlay.School:
                case Overlay.Healthcare:
                case Overlay.Wealth:
                    // These are read off each household and each school or clinic,
                    // laid over the lot or the building's footprint, in the passes below.
                    Put(p, Clear);
                    break;
                case Overlay.Density:
                    // Where something is built, how dense it is; a shop's levels skip
                    // the second colour.
                    Put(p, m.Zone[i] == (byte)Z.Housing && m.Built[i] <= 6
                        ? DensityColors[(int)m.Built[i]]
                        : m.Zone[i] == (byte)Z.Retail && m.Built[i] is > 0 and <= 5
                            ? DensityColors[m.Built[i] == 1 ? 1 : m.Built[i] + 1]
                            : Clear);
                    break;
                case Overlay.Topography:
                    // Land is coloured by its height within the land's own range;
                    // rough ground is darkened.
                    if (m.Terrain[i] != (byte)Terrain.Land) Put(p, Clear);
                    else
                    {
                        int ox = i % m.Width, oy = i / m.Width;
                        var (ca, cb, cc, cd) = Slopes.CornerLevels(m.Map, ox, oy);
                        // The corner average is placed in the land's range. For example, with the
                        // range 2..10 and corners 4, 4, 6, 6, the average 5 gives (5 - 2) / 8 =
                        // 0.375.
                        Color t = TopoColor((((ca + cb + cc + cd) / 4f) - topoLow) / (topoHigh - topoLow));
                        if (Slopes.Of(m.Map, ox, oy) == TileSlope.Rough)
                            t = t.Darkened(RoughDarken);
                        Put(p, t, TopoAlpha);
                    }
                    break;
            }
        }
        // This runs after the sweep so stubs overwrite whatever the tile got. Full alpha keeps
        // them out of the shader's outline rule.
        if (_mode == Overlay.Resources)
        {
            // The way out of the town: each export point's stub is drawn in full,
            // where goods leave.
            foreach (ExportPoint e in m.Map.ExportPoints)
                foreach (Tile t in e.Stub()) Put(m.Index(t.X, t.Y) * 4, ExportColor, 1f);
        }
        // Read off the households: each home lot takes its households' happiness.
        if (_mode == Overlay.Happiness)
        {
            foreach (Lot l in m.Lots.All)
            {
                // Home facts are keyed by the lot's origin tile. Happiness 0 to 100 maps to 0 to
                // 255 (for example 50 gives 127), and the clamp holds out-of-range values to the
                // ends.
                if (l.Zone != Z.Housing || !m.Facts.Homes.TryGetValue(m.Index(l.X, l.Y), out HomeFacts facts))
                    continue;
                foreach (Tile t in l.Tiles())
                    Array.Copy(HappinessLut, Math.Clamp(facts.Happiness * 255 / 100, 0, 255) * 4,
                        _pixels, m.Index(t.X, t.Y) * 4, 4);
            }
        }
        // A home is shaded by the share of its households that are well off, a shop
        // by its own level.
        if (_mode == Overlay.Wealth)
        {
            foreach (Lot l in m.Lots.All)
            {
                if (l.Zone == Z.Housing
                    && m.Facts.Homes.TryGetValue(m.Index(l.X, l.Y), out HomeFacts facts))
                {
                    // Only Poor and WellOff households count. With 3 well off out of 4, the shade
                    // is 191. A home with none of these stays clear, since the shop check below
                    // does not match it.
                    int people = facts.Count(Wealth.Low) + facts.Count(Wealth.Mid);
                    if (people > 0)
                    {
                        int shade = (int)Math.Round(255.0 * facts.Count(Wealth.Mid) / people);
                        foreach (Tile t in l.Tiles()) Array.Copy(WealthLut, shade * 4, _pixels, m.Index(t.X, t.Y) * 4, 4);
                        continue;
                    }
                }
                // A shop's level is its own.
                if (l.Zone == Z.Retail)
                    foreach (Tile t in l.Tiles())
                        Array.Copy(WealthLut, (l.Level == Wealth.Mid ? 255 : 0) * 4, _pixels, m.Index(t.X, t.Y) * 4, 4);
            }
        }
        // Each home is shaded by its trip to school, each school by how full it is.
        // Read off the facts, after the sweep, like happiness above.
        if (_mode == Overlay.School)
        {
            foreach (Lot l in m.Lots.All)
            {
                // Only homes with students are shaded for school, while healthcare shades every
                // home with facts.
                if (l.Zone == Z.Housing
                    && m.Facts.Homes.TryGetValue(m.Index(l.X, l.Y), out HomeFacts facts)
                    && facts.Students > 0)
                    ShadeTrip(m, l, facts.Schooled, facts.SchoolTiles, m.Tuning.SchoolReach);
            }
            // Buildings are painted after lots, so a footprint overrides any lot shading under it.
            foreach (Building b in m.Buildings)
            {
                if (!Schools.IsSchool(b) || !m.Facts.Schools.TryGetValue(m.Index(b.X, b.Y), out SchoolFacts s)) continue;
                ShadeLoad(m, b, LoadColor(s.Students, s.Room, s.Jobs, m.Tuning.SchoolJobs));
            }
        }
        if (_mode == Overlay.Healthcare)
        {
            foreach (Lot l in m.Lots.All)
            {
                if (l.Zone == Z.Housing
                    && m.Facts.Homes.TryGetValue(m.Index(l.X, l.Y), out HomeFacts facts))
                    ShadeTrip(m, l, facts.Treated, facts.ClinicTiles, m.Tuning.ClinicReach);
            }
            foreach (Building b in m.Buildings)
            {
                if (!Clinics.IsClinic(b) || !m.Facts.Clinics.TryGetValue(m.Index(b.X, b.Y), out ClinicFacts c)) continue;
                ShadeLoad(m, b, LoadColor(c.Patients, c.Room, c.Jobs, m.Tuning.ClinicJobs));
            }
        }
        // ImageTexture.Update needs the same size and format, so a new map size rebuilds image,
        // texture and mesh. The 32 matches the tile size the shader's height_tile defaults to.
        if (_image == null || _image.GetWidth() != m.Width || _image.GetHeight() != m.Height)
        {
            _image = Image.CreateFromData(m.Width, m.Height, false, Image.Format.Rgba8, _pixels);
            _texture = ImageTexture.CreateFromImage(_image);
            Texture = _texture;
            Mesh = HeightField.TileMesh(m.Width, m.Height, 32f);
        }
        else
        {
            _image.SetData(m.Width, m.Height, false, Image.Format.Rgba8, _pixels);
            _texture.Update(_image);
        }
    }

    // How strongly to show a tile under the traffic overlay, for the way the player
    // has chosen: cars on roads, walkers on roads and paths, loads on track.
    // Congestion is the plain reading, Volume the square-root scale. -1 leaves the
    // tile blank.
    int TrafficShade(Mirror m, int i, double volumeTop)
    {
        bool road = ((NetworkFlags)m.Network[i]).HasFlag(NetworkFlags.Road);
        switch (_trafficWay)
        {
            case TrafficWay.Car:
                if (road)
                    return _trafficView == TrafficView.Congestion
                        ? m.Traffic[i]
                        : m.Map.Volume[i] > 0 ? VolumeShade(m.Map.Volume[i], volumeTop) : -1;
                break;
            case TrafficWay.Foot:
                // Walkers show on roads and on paths alike.
                if ((road || Paths.IsPath(m.Map, i)) && m.Map.Foot[i] > 0)
                {
                    int foot = m.Map.Foot[i];
                    return _trafficView == TrafficView.Congestion
                        ? Math.Clamp(foot * 255 / FootTop, 1, 255)
                        : VolumeShade(foot, Math.Sqrt(FootTop));
                }
                break;
            case TrafficWay.Rail:
                if (Rails.IsTrack(m.Map, i) && m.Map.RailLoad[i] > 0)
                {
                    int load = m.Map.RailLoad[i];
                    return _trafficView == TrafficView.Congestion
                        ? load
                        // Loads are one byte, so the scale tops out at the largest one.
                        : VolumeShade(load, Math.Sqrt(255.0));
                }
                break;
        }
        return -1;
    }

    // The square-root scale the Volume pictures share: anything that moved at all
    // is at least a 1, and a river of freight does not drown the quiet lanes
    // around it.
    static int VolumeShade(int volume, double top) => volume == 0 ? 0
        : Math.Clamp((int)Math.Round(255.0 * Math.Sqrt(volume) / top), 1, 255);

    // Where a home's nearest job sits on the Jobs scale: up to `neutral` is the
    // prosperity gain, green, fading to amber at the loss point; beyond that the
    // decline toward where work stops being taken, to red at `commuteMax`.
    static int NearShade(ushort tiles, int neutral, int commuteMax)
        => tiles > neutral
            ? 128 + (int)Math.Round(127.0 * (tiles - neutral) / Math.Max(1, commuteMax - neutral))
            : (int)Math.Round(128.0 * tiles / neutral);
    // Space grows to 20 posts by the square-root scale the Volume picture uses, so
    // a few seats already tell and a crowded town's hundreds do not swamp the map.
    static int OpenShade(ushort jobs) => Math.Clamp((int)Math.Round(255.0 * Math.Sqrt(jobs / (double)JobsTop)), 1, 255);

    void ShadeTrip(Mirror m, Lot lot, bool served, double tiles, double reach)
    {
        // A reach below 1 counts as 1. For example, with a reach of 10 a 4-tile trip gives 102,
        // and trips beyond the reach saturate at 255.
        int shade = (int)Math.Round(255.0 * Math.Clamp(tiles / Math.Max(1.0, reach), 0, 1));
        foreach (Tile t in lot.Tiles())
        {
            if (served) Array.Copy(TripLut, shade * 4, _pixels, m.Index(t.X, t.Y) * 4, 4);
            else Put(m.Index(t.X, t.Y) * 4, NoServiceColor);
        }
    }

    void ShadeLoad(Mirror m, Building b, Color color)
    {
        for (int y = b.Y; y < b.Y + b.H; y++)
            for (int x = b.X; x < b.X + b.W; x++) Put(m.Index(x, y) * 4, color);
    }

    // A school's or clinic's pressure: green while there is room, yellow once it is
    // over but can still take on staff, orange once it is full.
    internal static Color LoadColor(int users, int room, int jobs, int maxJobs)
        => users > room
            ? (jobs >= maxJobs ? FullColor : ExpandingColor)
            : RoomColor;

    void Put(int p, Color c, float alpha = OverlayAlpha)
    {
        _pixels[p] = (byte)c.R8;
        _pixels[p + 1] = (byte)c.G8;
        _pixels[p + 2] = (byte)c.B8;
        // The colour's own alpha is used only to tell Clear apart; any visible colour takes
        // `alpha` instead. The default 0.55 becomes 140.
        _pixels[p + 3] = c.A == 0 ? (byte)0 : (byte)(alpha * 255);
    }

    // The view being painted: each raster has its own picture of the same scale.
    byte DesirabilityOf(Mirror m, int i) => _desirabilityView switch
    {
        DesirabilityView.Mid => m.DesirabilityMid[i],
        DesirabilityView.RetailLow => m.RetailDesirability[i],
        DesirabilityView.RetailMid => m.RetailDesirabilityMid[i],
        _ => m.Desirability[i],
    };

    // A ramp through three colours: from `from` to `mid` up to `split`, from `mid`
    // to `to` after it. Below `start` the first colour is kept, fully transparent.
    static byte[] Gradient(Color from, Color mid, Color to, int split, int start = 0)
    {
        // Precondition: start < split < 255, or one half divides by zero. With split 128, v = 128
        // takes `mid`, v = 255 takes `to`, and v = 127 takes entry 253 of the low half.
        byte[] low = Gradient(from, mid), high = Gradient(mid, to);
        var lut = new byte[256 * 4];
        for (int v = start; v < 256; v++)
        {
            if (v >= split)
                Array.Copy(high, (int)(255f * (v - split) / (255 - split) + 0.5f) * 4, lut, v * 4, 4);
            else
                Array.Copy(low, (int)(255f * (v - start) / (split - start) + 0.5f) * 4, lut, v * 4, 4);
        }
        // Entries below `start` copy the first drawn colour but get alpha 0. The map leaves them
        // transparent, while the legend, which forces alpha 255, still shows that colour.
        for (int v = 0; v < start; v++)
        {
            Array.Copy(lut, start * 4, lut, v * 4, 3);
            lut[v * 4 + 3] = 0;
        }
        return lut;
    }

    // Alpha rising from `low` to `high` across the ramp from `start` up.
    static byte[] Opacity(byte[] lut, float low, float high, int start = 0)
    {
        // This overwrites alpha in place and returns the same array. Any LUT shared by reference,
        // as DesirabilityLut is with LandValueLut, would change too. For Pollution, v = 0 gives 89
        // and v = 255 gives 217.
        for (int v = start; v < 256; v++)
            lut[v * 4 + 3] = (byte)(255f * (low + (high - low) * (v - start) / (255f - start)) + 0.5f);
        return lut;
    }

    // A ramp between two colours at the overlay's usual alpha.
    static byte[] Gradient(Color from, Color to)
    {
        var lut = new byte[256 * 4];
        for (int v = 0; v < 256; v++)
        {
            Color c = from.Lerp(to, v / 255f);
            lut[v * 4] = (byte)c.R8;
            lut[v * 4 + 1] = (byte)c.G8;
            lut[v * 4 + 2] = (byte)c.B8;
            // 140 is OverlayAlpha as a byte (0.55 × 255 = 140.25), so ramps match the flat colours
            // Put writes.
            lut[v * 4 + 3] = 140;
        }
        return lut;
    }

    // The key shown beside the map for each overlay.
    public static OverlayLegend LegendOf(Overlay mode, TrafficView traffic = TrafficView.Congestion) => mode switch
    {
        Overlay.Power => Swatches(
            (PoweredColor, "panels.legend.power.powered"),
            (UnpoweredColor, "panels.legend.power.unpowered")),
        Overlay.Water => Swatches(
            (WateredColor, "panels.legend.water.watered"),
            (WellColor, "panels.legend.water.wells"),
            (DryColor, "panels.legend.water.dry")),
        Overlay.RoadAccess => Swatches(
            (AccessColor, "panels.legend.road_access.yes"),
            (CutOffColor, "panels.legend.road_access.cut"),
            (NoAccessColor, "panels.legend.road_access.no")),
        Overlay.Pollution => Ramp(PollutionLut, "panels.legend.pollution.low", "panels.legend.pollution.high"),
        Overlay.Noise => Ramp(NoiseLut, "panels.legend.noise.low", "panels.legend.noise.high"),
        Overlay.LandValue => Ramp(LandValueLut, "panels.legend.land_value.low", "panels.legend.land_value.high"),
        Overlay.Traffic => traffic == TrafficView.Congestion
            ? Ramp(TrafficLut, "panels.legend.congestion.low", "panels.legend.congestion.mid", "panels.legend.congestion.high")
            : Ramp(VolumeLut, "panels.legend.volume.low", "panels.legend.volume.mid", "panels.legend.volume.high"),
        Overlay.Resources => Swatches(
            (ResourceColors[1], "panels.legend.resources.deposits"),
            (ResourceColors[2], "panels.legend.resources.soil"),
            (ResourceColors[3], "panels.legend.resources.forest"),
            (ResourceColors[4], "panels.legend.resources.fish"),
            (ExportColor, "panels.legend.resources.export")),
        Overlay.Desirability => Ramp(DesirabilityLut, "panels.legend.desirability.low", "panels.legend.desirability.high"),
        Overlay.Jobs => new OverlayLegend(new[]
            {
                RampOf(JobsNearLut, new[] { "panels.legend.jobs.short", "panels.legend.jobs.moderate", "panels.legend.jobs.long" },
                    "panels.legend.jobs.commute"),
                RampOf(JobsOpenLut, new[] { "panels.legend.jobs.few", "panels.legend.jobs.many" }, "panels.legend.jobs.open"),
            }, Array.Empty<LegendSwatch>()),
        Overlay.Happiness => Ramp(HappinessLut, "panels.legend.happiness.low", "panels.legend.happiness.high"),
        Overlay.School => new OverlayLegend(new[]
            {
                RampOf(TripLut, new[] { "panels.legend.school.short", "panels.legend.school.long" }, "panels.legend.school.trip"),
            }, new[]
            {
                Swatch(NoServiceColor, "panels.legend.school.none"),
                Swatch(RoomColor, "panels.legend.school.room"),
                Swatch(ExpandingColor, "panels.legend.school.growing"),
                Swatch(FullColor, "panels.legend.school.full"),
            }),
        Overlay.Healthcare => new OverlayLegend(new[]
            {
                RampOf(TripLut, new[] { "panels.legend.healthcare.short", "panels.legend.healthcare.long" }, "panels.legend.healthcare.trip"),
            }, new[]
            {
                Swatch(NoServiceColor, "panels.legend.healthcare.none"),
                Swatch(RoomColor, "panels.legend.healthcare.room"),
                Swatch(ExpandingColor, "panels.legend.healthcare.growing"),
                Swatch(FullColor, "panels.legend.healthcare.full"),
            }),
        Overlay.Police => Ramp(PoliceLut, "panels.legend.police.low", "panels.legend.police.high"),
        Overlay.Crime => Ramp(CrimeLut, "panels.legend.crime.low", "panels.legend.crime.high"),
        Overlay.Fire => Ramp(FireLut, "panels.legend.fire.low", "panels.legend.fire.high"),
        Overlay.Topography => Ramp(TopoLut, new[] { "panels.legend.topography.low", "panels.legend.topography.high" },
            (PlainGround.Lerp(TopoColor(0.5f).Darkened(RoughDarken), TopoAlpha), "panels.legend.topography.rough")),
        Overlay.Density => new OverlayLegend(Array.Empty<LegendRamp>(),
            Enumerable.Range(1, 6)
                .Select(d => new LegendSwatch(DensityColors[d], Names.Density(Z.Housing, (Density)d)))
                .ToArray()),
        Overlay.Wealth => new OverlayLegend(new[]
            {
                RampOf(WealthLut, new[] { "panels.legend.wealth.low", "panels.legend.wealth.mid" }, "panels.legend.wealth.homes"),
            }, new[]
            {
                Swatch(LowWealthColor, "panels.legend.wealth.shop_low"),
                Swatch(MidWealthColor, "panels.legend.wealth.shop_mid"),
            }),
        _ => OverlayLegend.Empty,
    };

    static OverlayLegend Swatches(params (Color Color, string Label)[] items)
        => new OverlayLegend(Array.Empty<LegendRamp>(), items.Select(s => Swatch(s.Color, s.Label)).ToArray());

    static LegendSwatch Swatch(Color color, string label) => new LegendSwatch(color, Strings.Get(label));

    static OverlayLegend Ramp(byte[] lut, params string[] labels)
        => Ramp(lut, labels, Array.Empty<(Color, string)>());

    static OverlayLegend Ramp(byte[] lut, string[] labels, params (Color Color, string Label)[] extra)
        => new OverlayLegend(new[] { RampOf(lut, labels) }, extra.Select(s => Swatch(s.Color, s.Label)).ToArray());

    static LegendRamp RampOf(byte[] lut, string[] labels, string caption = null)
    {
        var steps = new Color[LegendSteps];
        // There are 48 samples from 0 to 255, so step 1 is entry 5 and step 47 is entry 255.
        for (int i = 0; i < LegendSteps; i++) steps[i] = LutColor(lut, i * 255 / (LegendSteps - 1));
        return new LegendRamp(steps, labels.Select(l => Strings.Get(l)).ToArray(),
            caption == null ? null : Strings.Get(caption));
    }

    /// <summary>
    /// Alpha is forced to 255 so ramps that fade to transparent still show in the key.
    /// </summary>
    static Color LutColor(byte[] lut, int v) => Color.Color8(lut[v * 4], lut[v * 4 + 1], lut[v * 4 + 2], 255);

    /// <summary>
    /// Put treats only a zero alpha as blank, so this must keep A at 0.
    /// </summary>
    static readonly Color Clear = new Color(0f, 0f, 0f, 0f);
    static readonly Color PoweredColor = new Color(1f, 0.9f, 0.1f);
    static readonly Color UnpoweredColor = new Color(0.9f, 0.1f, 0.1f);
    static readonly Color WateredColor = new Color(0.2f, 0.55f, 0.95f);
    static readonly Color WellColor = new Color(0.85f, 0.7f, 0.3f);
    static readonly Color DryColor = new Color(0.9f, 0.1f, 0.1f);
    internal static readonly Color AccessColor = new Color(0.2f, 0.85f, 0.3f);
    internal static readonly Color CutOffColor = new Color(1f, 0.68f, 0.1f);
    static readonly Color NoAccessColor = new Color(0.85f, 0.2f, 0.2f);

    // Low green through straw and brown to pale rock at the top.
    static readonly Color[] TopoStops =
    {
        new Color(0.42f, 0.62f, 0.42f),
        new Color(0.7f, 0.72f, 0.48f),
        new Color(0.74f, 0.6f, 0.42f),
        new Color(0.62f, 0.5f, 0.4f),
        new Color(0.9f, 0.88f, 0.84f),
    };
    public static readonly Color PlainGround = new Color(0.86f, 0.84f, 0.78f);
    static readonly byte[] TopoLut = TopoLegendLut();

    /// <summary>
    /// Entry 0 is Clear for tiles with no resource; the legend shows entries 1 to 4.
    /// </summary>
    public static readonly Color[] ResourceColors =
    {
        Clear,
        new Color(0.75f, 0.3f, 0.85f),
        new Color(0.95f, 0.8f, 0.2f),
        new Color(0.05f, 0.45f, 0.1f),
        new Color(0.2f, 0.9f, 0.95f),
    };
    static readonly byte[] PollutionLut = Opacity(Gradient(new Color(1f, 0.9f, 0.45f), new Color(0.95f, 0.5f, 0.1f),
        new Color(0.85f, 0.05f, 0.05f), 64), 0.35f, 0.85f);
    static readonly byte[] LandValueLut = Gradient(new Color(0.85f, 0.15f, 0.15f), new Color(0.15f, 0.85f, 0.25f));
    static readonly byte[] TrafficLut = Gradient(new Color(0.2f, 0.8f, 0.3f), new Color(0.95f, 0.85f, 0.1f),
        new Color(0.9f, 0.1f, 0.1f), 128);
    static readonly byte[] VolumeLut = Gradient(new Color(0.65f, 0.85f, 1f), new Color(0.15f, 0.35f, 0.95f),
        new Color(0.45f, 0.05f, 0.55f), 128);
    /// <summary>
    /// Entry 0 is Clear, so residential level 0 draws nothing.
    /// </summary>
    public static readonly Color[] DensityColors =
    {
        Clear,
        new Color(0.95f, 0.9f, 0.55f),
        new Color(0.95f, 0.65f, 0.2f),
        new Color(0.9f, 0.3f, 0.15f),
        new Color(0.8f, 0.15f, 0.5f),
        new Color(0.5f, 0.15f, 0.7f),
        new Color(0.2f, 0.2f, 0.75f),
    };
    static readonly Color ExportColor = new Color(1f, 1f, 1f);
    /// <summary>
    /// This is the same array as LandValueLut, not a copy.
    /// </summary>
    static readonly byte[] DesirabilityLut = LandValueLut;
    /// <summary>
    /// Values below the noise floor (24) are transparent. Alpha starts at 77 on the floor and
    /// climbs to 217 at 255.
    /// </summary>
    static readonly byte[] NoiseLut = Opacity(Gradient(new Color(0.75f, 1f, 0.95f), new Color(0.1f, 0.65f, 0.7f),
        new Color(0.05f, 0.2f, 0.4f), 64, NoiseFloor), 0.3f, 0.85f, NoiseFloor);
    static readonly byte[] HappinessLut = Gradient(new Color(0.85f, 0.15f, 0.15f), new Color(0.95f, 0.85f, 0.1f),
        new Color(0.15f, 0.85f, 0.25f), 128);
    static readonly Color LowWealthColor = new Color(0.97f, 0.86f, 0.5f);
    static readonly Color MidWealthColor = new Color(0.05f, 0.5f, 0.3f);
    static readonly byte[] WealthLut = Gradient(LowWealthColor, MidWealthColor);
    static readonly byte[] TripLut = Gradient(new Color(0.1f, 0.2f, 0.7f), new Color(0.8f, 0.9f, 1f));
    static readonly Color NoServiceColor = new Color(0.85f, 0.15f, 0.15f);
    static readonly Color RoomColor = new Color(0.15f, 0.85f, 0.25f);
    static readonly Color ExpandingColor = new Color(0.95f, 0.85f, 0.1f);
    static readonly Color FullColor = new Color(0.95f, 0.45f, 0.05f);
    static readonly byte[] PoliceLut = Gradient(new Color(0.75f, 0.88f, 1f), new Color(0.08f, 0.2f, 0.75f));
    static readonly byte[] FireLut = Gradient(new Color(1f, 0.88f, 0.7f), new Color(0.85f, 0.2f, 0.08f));
    static readonly byte[] CrimeLut = Gradient(new Color(0.95f, 0.85f, 1f), new Color(0.8f, 0.25f, 0.65f),
        new Color(0.35f, 0.05f, 0.4f), 96);
    static readonly byte[] JobsNearLut = Gradient(new Color(0.15f, 0.85f, 0.25f), new Color(0.95f, 0.85f, 0.1f),
        new Color(0.85f, 0.15f, 0.15f), 128);
    static readonly byte[] JobsOpenLut = Gradient(new Color(0.65f, 0.85f, 1f), new Color(0.1f, 0.25f, 0.9f));
}
