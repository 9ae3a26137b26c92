using System;
using System.Collections.Generic;
using System.Linq;
using BrateTor.Game.Host;
using BrateTor.Sim;
using Godot;

namespace BrateTor.Game.UI;

/// <summary>
/// Demand for the four zones as small bars, one per building level, drawn up from a shared zero line for
/// demand and down from it for surplus, with the zone's letter under each group and a tooltip per group.
/// </summary>
public partial class DemandChart : Control
{
    // ===== Layout =====
    // A group's bars stand side by side, BarGap apart; groups stand GroupGap apart.
    private const int BarWidth = 6;
    private const int BarGap = 2;
    private const int GroupGap = 8;
    private const int ChartHeight = 66;
    private const int FontSize = 12;
    // The band at the bottom kept for the zone letters; the bars never reach into it.
    private const float LetterHeight = 14f;

    // The share of the scale that fills a bar. Bars show the square root of their share, so small values
    // still stay visible while large ones are capped at a full bar.
    private const double DemandBarFull = 0.25;

    // A surplus bar is at least this tall, so a small negative value still shows.
    private const float MinOver = 2f;

    // ===== State =====
    // Filled by SetDemand, in slot order housing, retail, office, production.
    private static readonly Zone[] SlotZones = [Zone.Housing, Zone.Retail, Zone.Office, Zone.Manufacturing];
    /// <summary>
    /// Bars per group, in slot order. Each entry must match how many levels Levels returns for that
    /// zone, and must not exceed the three entries in LevelShade.
    /// </summary>
    private static readonly int[] LevelCounts = [3, 3, 2, 2];
    // How much darker each level draws than its zone's own colour.
    private static readonly float[] LevelShade = [0.00f, 0.22f, 0.40f];

    /// <summary>
    /// Indexed by slot, like NameKeys, _letters and SlotZones, so all four must stay in the same
    /// order.
    /// </summary>
    private static readonly string[] LetterKeys =
        ["panels.demand.letter.housing", "panels.demand.letter.retail",
         "panels.demand.letter.office", "panels.demand.letter.production"];
    private static readonly string[] NameKeys =
        ["common.zone.housing", "common.zone.retail", "common.zone.office", "common.zone.production"];

    private readonly string[] _letters = new string[LetterKeys.Length];
    /// <summary>
    /// Starts with one empty list per slot, so a draw before SetDemand shows only the tracks.
    /// </summary>
    private List<DemandLevel>[] _levels = [.. SlotZones.Select(_ => new List<DemandLevel>())];
    private bool _offices;
    private Mirror? _mirror;

    // ===== Drawing, and what they are made of =====
    // The bar background, stronger on dark panels than on light ones.
    internal static Color Track => new(0, 0, 0, Palette.Panel.Luminance > 0.5f ? 0.12f : 0.25f);

    // ===== Godot overrides =====
    public override void _Ready()
    {
        // The letters are looked up once here, and _Draw only reads the cached text.
        for (var column = 0; column < LetterKeys.Length; column++)
            _letters[column] = Strings.Get(LetterKeys[column]);
        // The width of all groups plus a small margin, and the chart's height.
        CustomMinimumSize = new Vector2(GroupX(SlotZones.Length) - GroupGap + 2, ChartHeight);
        // The chart shows tooltips but lets the hover pass on to its parents.
        MouseFilter = MouseFilterEnum.Pass;
    }

    /// <summary>
    /// Takes the latest mirror, rebuilds every zone's bars from it and redraws.
    /// </summary>
    public void SetDemand(Mirror m)
    {
        _mirror = m;
        // Levels reads _offices for the office zone, so the flag has to be set before the bars are
        // rebuilt on the next line.
        _offices = Tools.Settings(Tool.Office, m).Length != 0;
        _levels = [.. SlotZones.Select(zone => Levels(zone, m).Levels)];
        QueueRedraw();
    }

    /// <summary>
    /// The slot under the pointer as text, which <see cref="_MakeCustomTooltip"/> turns into the tip; the
    /// boundary between two groups lies in the middle of their gap. Empty until there is demand to show.
    /// </summary>
    public override string _GetTooltip(Vector2 atPosition)
    {
        if (_mirror is null) return "";
        // Slot 1 starts at 32 - 4 = 28, so a pointer at x = 27 still reads slot 0.
        var slot = 0;
        while (slot < SlotZones.Length - 1 && atPosition.X >= GroupX(slot + 1) - GroupGap / 2f) slot++;
        return slot.ToString(Strings.Culture);
    }

    /// <summary>
    /// A column's width: the bars with the gaps between them.
    /// </summary>
    private static int GroupWidth(int slot) => LevelCounts[slot] * (BarWidth + BarGap) - BarGap;

    /// <summary>
    /// A column's left edge: the width of the columns before it and the gap between them.
    /// </summary>
    private static int GroupX(int slot)
    {
        // Starts two pixels in. With groups 22, 22, 14 and 14 wide, the slots start at 2, 32, 62
        // and 84, and the minimum width comes to 106 - 8 + 2 = 100.
        var x = 2;
        for (var i = 0; i < slot; i++) x += GroupWidth(i) + GroupGap;
        return x;
    }

    /// <summary>
    /// The shade a level adds to its zone's own colour.
    /// </summary>
    internal static Color LevelColor(int zone, int level) => Palette.Zone(zone).Darkened(LevelShade[level]);

    /// <summary>
    /// The zone's name and the levels with what each one reads, for the group under the pointer.
    /// </summary>
    public override GodotObject? _MakeCustomTooltip(string forText)
    {
        // The text only comes from _GetTooltip as 0 to 3. Returning null leaves Godot's plain
        // tooltip in place.
        if (_mirror is not { } m || !int.TryParse(forText, out var slot)) return null;
        var zone = SlotZones[slot];
        // The levels are rebuilt from the stored mirror because the tip also needs the lines,
        // which _levels does not keep.
        var (levels, lines) = Levels(zone, m);
        return DemandTip.Build(Strings.Get(NameKeys[slot]), zone.Index(), levels, lines);
    }

    /// <summary>
    /// A zone's levels with what each one reads, and the facts that have no level of their own.
    /// </summary>
    private (List<DemandLevel> Levels, List<string> Lines) Levels(Zone zone, Mirror m)
    {
        var c = m.Census;
        var t = m.Tuning;
        // Every level's share is measured against the city's workers, but never against less than the
        // tuning's floor.
        double scale = Math.Max(c.Workers, t.DemandFloor);
        DemandLevel Workers(string tag, double count) =>
            new(tag, count / scale, Strings.Get("panels.demand.workers", ("count", Count(count))));
        DemandLevel Jobs(string tag, double count) =>
            new(tag, count / scale, Strings.Get("panels.demand.jobs", ("count", Count(count))));
        var lines = new List<string>();
        var z = zone.Index();
        switch (zone)
        {
            case Zone.Housing:
            {
                var mid = DemandBars.HousingMid(c);
                // The shortfall reason is shown only while there is positive mid demand to
                // explain.
                if (mid > 0 && c.MidShort != MidShort.None)
                    lines.Add(Strings.Get(c.MidShort == MidShort.NoClinic
                        ? "panels.demand.mid_no_clinic" : "panels.demand.mid_low"));
                // Homes whose land has no work within commuting reach are reported beside the bars.
                if (m.Facts.HomeLand.FarTiles > 0)
                    lines.Add(m.Facts.HomeLand.FarCommute is { } far
                        ? Strings.Plural("panels.demand.too_far", far, ("count", far))
                        : Strings.Get("panels.demand.no_work_in_reach"));
                lines.Add(Value(m, z));
                return (
                [
                    Workers(Strings.Get("panels.demand.level.h_low"), DemandBars.HousingLow(c, t)),
                    Workers(Strings.Get("panels.demand.level.h_mid"), mid),
                    new(Strings.Get("panels.demand.level.h_high"), null),
                ], lines);
            }
            case Zone.Retail:
            {
                var mid = DemandBars.RetailMid(c, t);
                if (mid > 0) lines.Add(Strings.Get("panels.demand.retail_mid"));
                lines.Add(Strings.Get("panels.demand.retail_value",
                    ("low", Signed(m.Demand[z])), ("mid", Signed(m.Demand[4]))));
                return (
                [
                    Jobs(Strings.Get("panels.demand.level.r_low"), DemandBars.RetailLow(c, t)),
                    Jobs(Strings.Get("panels.demand.level.r_mid"), mid),
                    new(Strings.Get("panels.demand.level.r_high"), null),
                ], lines);
            }
            case Zone.Office:
                // Without an office tool on offer, the zone reads closed and its mid bar stays empty.
                lines.Add(_offices ? Value(m, z) : Strings.Get("panels.demand.offices_closed"));
                return (
                [
                    _offices ? Jobs(Strings.Get("panels.demand.level.o_mid"), DemandBars.Office(c, t))
                        : new DemandLevel(Strings.Get("panels.demand.level.o_mid"), null),
                    new(Strings.Get("panels.demand.level.o_high"), null),
                ], lines);
            default:
            {
                var waiting = m.SectorDemand.Room.Sum();
                // Rounds like Signed, so 12.6 reads "+13", and -0.4 rounds to zero and falls to
                // the third section, reading "0".
                var findSites = m.SectorDemand.Value[0];
                lines.Add(waiting > 0
                    ? Strings.Get("panels.demand.sites_room",
                        ("demand", Signed(findSites)), ("room", waiting))
                    : Strings.Get("panels.demand.sites", ("demand", Signed(findSites))));
                lines.Add(Strings.Get("panels.demand.factories",
                    ("demand", Signed(m.SectorDemand.Goods))));
                return (
                [
                    Jobs(Strings.Get("panels.demand.level.p"),
                        DemandBars.Production(m.SectorDemand, c, t)),
                    new(Strings.Get("panels.demand.level.p_high"), null),
                ], lines);
            }
        }
    }

    /// <summary>
    /// A zone's demand number as its tooltip line.
    /// </summary>
    private static string Value(Mirror m, int z) => Strings.Get("panels.demand.value", ("demand", Signed(m.Demand[z])));

    /// <summary>
    /// A count of workers or jobs, signed and without decimals.
    /// </summary>
    private static string Count(double count) => count.ToString("+0;-0;0", Strings.Culture);

    public override void _Draw()
    {
        var font = ThemeDB.FallbackFont;
        // The bars share one zero line half way down the room above the letter band.
        var half = (Size.Y - LetterHeight) / 2;
        float zeroY = half;
        var track = Track;
        for (var slot = 0; slot < SlotZones.Length; slot++)
        {
            var x = GroupX(slot);
            var z = SlotZones[slot].Index();
            var levels = _levels[slot];
            // Loops over the fixed level count, not levels.Count, so every slot keeps all its
            // tracks even when fewer levels come back.
            for (var i = 0; i < LevelCounts[slot]; i++)
            {
                float lx = x + (BarWidth + BarGap) * i;
                // Every bar's track spans the whole room above and below the zero line.
                DrawRect(new Rect2(lx, 0, BarWidth, 2 * half), track);
                // A level without a share shows its track alone.
                var bar = i < levels.Count ? levels[i] : (DemandLevel?)null;
                if (!bar.HasValue) continue;
                if (bar.Value.Share is not { } barShare) continue;
                // With half at 26, a share of 0.0625 gives 0.5, so 13 px, and a share of 0.01
                // gives 0.2, so 5.2 px.
                double shown = Shown(barShare);
                float height = (float)shown * half;
                // Math.Min against a negative floor makes a surplus bar at least 2 px tall. A
                // share of -0.0001 would give -0.52 px and draws at -2. Small positive shares get
                // no floor.
                if (barShare < 0) height = Math.Min(height, -MinOver);
                // A surplus bar is built downward from the zero line, so the rectangle's height
                // stays positive.
                var rect = height >= 0 ? new Rect2(lx, zeroY - height, BarWidth, height)
                    : new Rect2(lx, zeroY, BarWidth, -height);
                DrawRect(rect, LevelColor(z, i));
            }

            // The zone's letter under its group, muted while offices are closed.
            var closed = SlotZones[slot] == Zone.Office && !_offices;
            Letter(font, x, GroupWidth(slot), _letters[slot], closed ? Palette.Muted : Palette.Text);
        }

        // The zero line, faint, across the whole control.
        var zero = new Vector2(0, zeroY);
        var rightEdge = new Vector2(Size.X, zeroY);
        // Drawn after the bars so the line stays visible over them.
        DrawLine(zero, rightEdge, new Color(Palette.Muted, 0.6f));
    }

    /// <summary>
    /// One zone letter, centred under its group at the bottom of the control.
    /// </summary>
    private void Letter(Font font, float x, float groupWidth, string letter, Color color)
    {
        var width = font.GetStringSize(letter, HorizontalAlignment.Left, -1, FontSize).X;
        // The position is the text baseline, so the letters sit one pixel above the bottom, inside
        // the letter band.
        DrawString(font, new Vector2(x + (groupWidth - width) / 2, Size.Y - 1), letter,
            HorizontalAlignment.Left, -1, FontSize, color);
    }

    /// <summary>
    /// A demand figure, signed, with two decimals.
    /// </summary>
    private static string Signed(double demand) => demand.ToString("+0.00;-0.00;0.00", Strings.Culture);
    /// <summary>
    /// A share's bar position: the sign kept, the magnitude the square root of the share against the full
    /// level, capped at a full bar.
    /// </summary>
    public static double Shown(double share) =>
        Math.Sign(share) * Math.Sqrt(Math.Min(1, Math.Abs(share) / DemandBarFull));

    /// <summary>
    /// A share as a bar height in pixels, scaled by the half's height; a negative bar is at least MinOver
    /// tall.
    /// </summary>
    internal static float Height(double share, float half)
    {
        // This applies the same rule as the bar drawing in _Draw.
        float height = (float)Shown(share) * half;
        return share < 0 ? Math.Min(height, -MinOver) : height;
    }
}

/// <summary>
/// One of a zone's bars: its label, the share that fills it (null for none) and a line of its own.
/// </summary>
public readonly record struct DemandLevel(string Tag, double? Share, string Line = "");
