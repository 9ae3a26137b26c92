using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>What a tooltip describes: the tool and its setting, the tuning its numbers come from, and a one-line hint.
/// <see cref="Group"/> marks a choosable group, whose tip reads from the group rather than from the tool alone.</summary>
public readonly record struct ToolTipOf(Tool Tool, int Setting, Tuning Tuning, string Hint, bool Group = false);

/// <summary>
/// Builds a tool's tooltip: its name, its stats for the current tuning, a one-line hint, and its picture.
/// </summary>
public static class ToolTip
{
    /// <summary>The picture's square side in pixels.</summary>
    public const int PictureSide = 256;

    /// <summary>Each kind of strip's speed in miles an hour, as the tooltip states it.</summary>
    public const int RoadSpeed = 45;
    public const int StreetSpeed = 35;
    public const int DirtSpeed = 25;

    /// <summary>The three tooltip sizes: the name largest, the stat line a step down, the hint smallest of all.</summary>
    private const int TitleSize = 18, StatSize = 14, HintSize = 12, HintWidth = 220;

    // The UI fonts, loaded once: the name and the stat's value in SemiBold, the rest in Medium.
    private static Font _strong, _regular;
    /// <summary>
    /// Fonts load on first use and are then shared by every tooltip.
    /// </summary>
    internal static Font Strong => _strong ??= Palette.LoadFont("SemiBold");
    internal static Font Regular => _regular ??= Palette.LoadFont("Medium");

    /// <summary>The tooltip as a Control: a text column beside the tool's picture in a framed panel.</summary>
    public static Control Build(ToolTipOf of)
    {
        // The row itself takes no mouse input.
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // HintSize doubles as the pixel gap between the text column and the picture.
        row.AddThemeConstantOverride("separation", HintSize);
        var text = new VBoxContainer();
        text.AddThemeConstantOverride("separation", 1);
        text.CustomMinimumSize = new Vector2(170f, 0f);
        row.AddChild(text);
        // Only a choosable group is looked up; otherwise everything below reads from the tool
        // itself.
        var group = of.Group ? Tools.GroupOf(of.Tool) : null;
        text.AddChild(Line(TitleCase(group?.Name ?? Name(of.Tool, of.Tuning, of.Setting)), Strong, TitleSize, Palette.Text));
        // The active variant, under the name; a group names no variant here.
        var variant = group == null ? Tools.SettingName(of.Tool, of.Setting) : null;
        if (variant != null) text.AddChild(Line(TitleCase(variant), Regular, StatSize, Palette.Muted));
        var stats = group == null ? Stats(of.Tool, of.Setting, of.Tuning) : GroupStats(group, of.Tuning);
        // With no stats, the divider is left out, so a bare hairline never hangs under the name.
        if (stats.Count > 0)
        {
            // A hairline divides the name (what it is) from its numbers (what it does).
            var rule = new ColorRect { Color = Palette.Line, CustomMinimumSize = new Vector2(0f, 1f) };
            var gap = new MarginContainer();
            gap.AddThemeConstantOverride("margin_top", 5);
            gap.AddThemeConstantOverride("margin_bottom", 5);
            gap.AddChild(rule);
            text.AddChild(gap);
            foreach (var stat in stats) text.AddChild(StatLine(stat));
        }
        // The hint wraps onto a second line rather than elbowing the column wide, and it waits at the column's foot
        // while the name and the numbers hold the top.
        if (of.Hint != "")
        {
            var hint = Line(of.Hint, Regular, HintSize, Palette.Muted);
            hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            hint.CustomMinimumSize = new Vector2(HintWidth, 0f);
            var hintBox = new MarginContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            hintBox.AddThemeConstantOverride("margin_top", 8);
            hint.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
            hintBox.AddChild(hint);
            text.AddChild(hintBox);
        }
        // The picture: a group's badge, or the tool's own picture.
        var picture = group != null ? ToolIcons.Badge(of.Tool, 64) : Picture(of.Tool, of.Setting);
        // A null picture means no frame, and the tip is just the text column.
        if (picture != null)
        {
            var frame = new PanelContainer
            {
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            var box = Palette.Box(Palette.Panel, Palette.Line, 4);
            // Six pixels of padding on every side inside the frame.
            box.ContentMarginTop = box.ContentMarginBottom = box.ContentMarginRight = box.ContentMarginLeft = 6f;
            frame.AddThemeStyleboxOverride("panel", box);
            frame.AddChild(new TextureRect
            {
                Texture = picture,
                StretchMode = TextureRect.StretchModeEnum.KeepCentered,
            });
            row.AddChild(frame);
        }
        return row;
    }

    /// <summary>The tip's picture at the setting: a zone's by its density, any other tool's from its icons, a tile's
    /// at a smaller side.</summary>
    private static ImageTexture Picture(Tool tool, int setting)
    {
        // Tiles draw at 96 pixels, and every other non-zone tool at the full PictureSide.
        if (!Tools.IsZoneTool(tool))
            return ToolIcons.PictureAt(tool, setting, ToolIcons.IsTile(tool) ? 96 : PictureSide);
        // Zone tools take their picture by density, not by setting.
        return ToolIcons.DensityPicture(Tools.ZoneOf(tool), (Density)(byte)Math.Max(1, setting), PictureSide);
    }

    /// <summary>A tool's display name: a building's own name, otherwise the tool's full label.</summary>
    private static string Name(Tool tool, Tuning t, int setting)
    {
        return Tools.IsPlaceTool(tool) ? Tools.BuildingName(Tools.PlaceKind(tool)) : Tools.FullLabel(tool);
    }

    /// <summary>Uppercase the first letter of each word but the small joining words after the first; other languages
    /// are left as they are.</summary>
    public static string TitleCase(string name)
    {
        // Other languages are returned untouched, since the small-word list is English.
        if (!Strings.English) return name;
        var words = name.Split(' ');
        // The length check skips the empty words that doubled spaces leave, and i == 0 capitalizes
        // the first word even when it is a small word, as in "The Park of the Hills".
        for (var i = 0; i < words.Length; i++)
            if (words[i].Length > 0 && (i == 0 || words[i] is not ("a" or "an" or "and" or "the" or "of" or "to" or "for")))
                words[i] = char.ToUpperInvariant(words[i][0]) + words[i][1..];
        return string.Join(' ', words);
    }

    /// <summary>A dollar amount for the stats.</summary>
    public static string Money(double dollars) => Names.Money(dollars);

    /// <summary>A per-cycle upkeep as the monthly figure the tip shows.</summary>
    private static double Monthly(double perCycle) => perCycle * 8;

    /// <summary>One stat: a name with its value, or a standalone sentence. <see cref="Note"/> sets a sentence in
    /// Regular as muted prose rather than as a strong value.</summary>
    private readonly record struct Stat(string Text, string Value = null, bool Note = false);

    private static List<Stat> Stats(Tool tool, int setting, Tuning t)
    {
        var stats = new List<Stat>();
        switch (tool)
        {
            case Tool.Road: StripStats(t.RoadCost, t.RoadUpkeep, Mph(RoadSpeed), Commuters(t.RoadCapacity)); break;
            case Tool.Street: StripStats(t.StreetCost, t.StreetUpkeep, Mph(StreetSpeed), Commuters(t.StreetCapacity)); break;
            case Tool.DirtRoad: StripStats(t.DirtCost, t.DirtUpkeep, Mph(DirtSpeed), Commuters(t.DirtCapacity)); break;
            // Footpaths have no speed or capacity; a "for walkers" line takes their place.
            case Tool.Trail: StripStats(t.TrailCost, t.TrailUpkeep); stats.Add(Walkers()); break;
            case Tool.Walkway: StripStats(t.WalkwayCost, t.WalkwayUpkeep); stats.Add(Walkers()); break;
            // The named argument skips speed, so rail shows capacity in riders but no mph.
            case Tool.Rail: StripStats(t.RailCost, t.RailUpkeep, capacity: Riders(t.TrackCapacity)); break;
            case Tool.Housing: case Tool.Retail: case Tool.Production:
            case Tool.Office:
                stats.Add(new Stat(Tools.CostLabel(tool, t, setting)));
                var zone = Tools.ZoneOf(tool);
                // A setting of zero or below reads as the lowest density, 1, the same clamp
                // Picture uses, so the label and the picture agree.
                var density = (Density)(byte)Math.Max(1, setting);
                var chosen = Tools.DensitiesOf(zone).FirstOrDefault(d => d.Density == density).Name;
                // A null label adds no builds note, leaving only the cost line.
                if (chosen != null)
                    stats.Add(new(Strings.Get("tools.tip.builds", ("builds", chosen)), null, true));
                break;
            case Tool.Farmhouse: case Tool.LumberCamp: case Tool.MineHead:
                stats.Add(new(Money(t.SiteCost)));
                // A site is square, SiteSize on each side.
                stats.Add(Size(t.SiteSize, t.SiteSize));
                break;
            case var _
                when Tools.IsPlaceTool(tool):
                // A park's kind comes from the plan its setting picks; a building's from the tool.
                var kind = tool == Tool.Park ? Tools.ParkKind(Tools.ParkOf(setting)?.Item1 ?? default) : Tools.PlaceKind(tool);
                // A place tool without a spec in the tuning gets no stats, and so no divider
                // either.
                if (t.SpecFor(kind) is { } spec)
                {
                    stats.Add(new Stat(Money(spec.Cost)));
                    // Upkeep is per cycle and shown monthly at eight cycles a month, so a
                    // per-cycle 12.5 shows as 100.
                    stats.Add(new Stat(Strings.Get("tools.tip.upkeep", ("cost", Money(Monthly(spec.Upkeep))))));
                    // Only schools, clinics, police and fire stations have a staffing curve; every
                    // other kind adds no staff line.
                    if (JobUpkeep(kind, t) is ({ } start, { } most, { } extra))
                        stats.Add(new Stat(Strings.Get("tools.tip.staff"), Strings.Get("tools.tip.staff_value", ("start", start), ("most", most), ("cost", Money(Monthly(extra))))));
                    stats.Add(Size(spec.W, spec.H));
                    if (spec.PowerKw > 0)
                        stats.Add(new Stat(Strings.Get("tools.tip.power"), Strings.Get("tools.tip.megawatts", ("mw", Math.Round(spec.PowerKw / 1000.0, 1)))));
                    if (kind == BuildingKind.WaterTower)
                        stats.Add(new Stat(Strings.Get("tools.tip.water"), Strings.Get("tools.tip.gallons", ("count", t.WaterTowerCapacity))));
                    if (kind == BuildingKind.TrailHead)
                        stats.Add(new Stat(Strings.Get("tools.tip.hikers"), Strings.Get("tools.tip.hikers_value", ("count", (int)Math.Round(t.TrailheadHikers)))));
                    if (kind == BuildingKind.Station)
                        stats.Add(new Stat(Strings.Get("tools.tip.capacity"), Riders(t.StationCapacity)));
                    if (spec.Range > 0)
                        stats.Add(new Stat(Strings.Get("tools.tip.reach"), Strings.Plural("tools.tip.tiles", spec.Range, ("count", spec.Range))));
                    if (spec.Pollution > 0)
                        stats.Add(new Stat(Strings.Get("tools.tip.pollution"), Strings.Get(spec.Pollution > 255 ? "tools.tip.heavy" : "tools.tip.some")));
                }
                break;
            default:
                // The pattern passes neither null nor empty, so a tool without a cost label shows
                // no stats.
                if (Tools.CostLabel(tool, t, setting) is { Length: > 0 } spent)
                    stats.Add(new Stat(spent));
                break;
        }
        return stats;

        // A strip's cost per tile and its monthly upkeep, with its speed and capacity when it has them.
        void StripStats(long cost, double upkeep, string speed = null, string capacity = null)
        {
            stats.Add(new Stat(Strings.Get("tools.cost.per_tile", ("cost", Money(cost)))));
            stats.Add(new Stat(Strings.Get("tools.tip.upkeep_tile", ("cost", Money(Monthly(upkeep))))));
            if (speed != null) stats.Add(new Stat(Strings.Get("tools.tip.speed"), speed));
            if (capacity != null) stats.Add(new Stat(Strings.Get("tools.tip.capacity"), capacity));
        }
    }

    private static string Mph(int speed) => Strings.Get("tools.tip.mph", ("speed", speed));
    private static string Commuters(long n) => Strings.Plural("tools.tip.commuters", n, ("count", n));
    private static string Riders(long n) => Strings.Plural("tools.tip.riders", n, ("count", n));

    private static Stat Walkers() => new(Strings.Get("tools.tip.for"), Strings.Get("tools.tip.walkers"));

    private static Stat Size(int w, int h) => new(Strings.Get("tools.tip.size"), Strings.Get("tools.tip.tiles_by", ("w", w), ("h", h)));

    /// <summary>A building's opening staff, its full staff and its per-job upkeep, or null if it has no staffing
    /// curve.</summary>
    private static (int start, int most, long extra)? JobUpkeep(BuildingKind kind, Tuning t) => kind switch
    {
        BuildingKind.School => (t.SchoolStartJobs, t.SchoolJobs, t.SchoolJobUpkeep),
        BuildingKind.Clinic => (t.ClinicStartJobs, t.ClinicJobs, t.ClinicJobUpkeep),
        BuildingKind.Police => (t.PoliceStartJobs, t.PoliceJobs, t.PoliceJobUpkeep),
        BuildingKind.Fire => (t.FireStartJobs, t.FireJobs, t.FireJobUpkeep),
        _ => null,
    };

    private static List<Stat> GroupStats(BadgeGroup group, Tuning t)
    {
        // A group with no choice reads exactly like its lead tool at setting 0.
        if (!group.HasChoice) return Stats(group.Lead, 0, t);
        // A group's tip: the common cost once, then, for a set group, each member's name as a note.
        var stats = new List<Stat>();
        // A group with no common cost still lists its members when it is a set.
        if (Tools.GroupCost(group, t) is { Length: > 0 } common) stats.Add(new Stat(common));
        // Members are named at setting 0, whatever setting is active.
        if (group.IsSet) foreach (var m in group.Members) stats.Add(new Stat(TitleCase(Name(m, t, 0)), null, true));
        return stats;
    }

    /// <summary>One stat line: a standalone sentence is wrapped prose; otherwise the name is the Regular tier and its
    /// value the Strong one, so the weight tells which is which without a position.</summary>
    private static Control StatLine(Stat stat)
    {
        // A stat without a value is a sentence, wrapped at the hint's width so long sentences
        // don't widen the column.
        if (stat.Value == null)
        {
            var prose = stat.Note ? Line(stat.Text, Regular, StatSize, Palette.Muted) : Line(stat.Text, Strong, StatSize, Palette.Text);
            prose.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            prose.CustomMinimumSize = new Vector2(HintWidth, 0f);
            return prose;
        }
        var row = new HBoxContainer();
        // TitleSize is used here as the minimum pixel gap between name and value.
        row.AddThemeConstantOverride("separation", TitleSize);
        var name = Line(stat.Text, Regular, StatSize, Palette.Muted);
        // The name takes the spare width, which pushes the value to the row's right edge.
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(name);
        row.AddChild(Line(stat.Value, Strong, StatSize, Palette.Text));
        return row;
    }

    internal static Label Line(string text, Font font, int size, Color color)
    {
        var label = new Label { Text = text };
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }
}
