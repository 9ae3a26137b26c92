#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

using Godot;

using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>The card shown when the player inspects a tile.
///
/// One card serves every tile. It leads with a picture and what the tile is, then the facts the tile reports
/// about itself, each group under its own heading. With the debug card on, the growth score, the happiness
/// terms and a verdict sit beside them.</summary>
public partial class InspectPanel : PanelContainer
{
    /// <summary>Show the per-tile debug card. Read once from the command line.</summary>
    public static readonly bool Debug =
        OS.GetCmdlineUserArgs().Contains("--debug");

    VBoxContainer _heading = null!;
    VBoxContainer _groups = null!;

    // The facts card leads with a picture of its facing, then keeps each heading beside it.
    TextureRect _picture = null!;
    Control _pictureFrame = null!;

    Label _scoreTitle = null!;
    InfoGrid _score = null!;
    Label _moodTitle = null!;
    InfoGrid _mood = null!;
    Label _verdict = null!;

    Tile? _tile;

    // The signature of what the card last shows: a refresh that changes none of it costs nothing.
    string _shown = "";

    /// <summary>The tile the card is open on, or null when closed.</summary>
    public Tile? Tile => Visible ? _tile : null;

    public override void _Ready()
    {
        // --- Shell ---------------------------------------------------------------------------------------
        var shell = new VBoxContainer();
        shell.AddThemeConstantOverride("separation", 2);
        AddChild(shell);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 10);
        shell.AddChild(header);

        // ShrinkBegin keeps the framed picture at the top instead of stretching it to the header's
        // height.
        var frame = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        var tile = Palette.Box(Palette.Panel, Palette.Line, 4);
        tile.ContentMarginLeft = tile.ContentMarginRight = 3f;
        tile.ContentMarginTop = tile.ContentMarginBottom = 3f;
        frame.AddThemeStyleboxOverride("panel", tile);
        _picture = new TextureRect { StretchMode = TextureRect.StretchModeEnum.KeepCentered };
        frame.AddChild(_picture);
        _pictureFrame = frame;
        header.AddChild(frame);

        _heading = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _heading.AddThemeConstantOverride("separation", 1);
        header.AddChild(_heading);

        // FocusMode None keeps a click on the close button from taking keyboard focus.
        var x = new Button { Text = "x", FocusMode = Control.FocusModeEnum.None,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        x.Pressed += Close;
        header.AddChild(x);

        // --- The render: the fact groups, with the debug score beside them -----------------------------------
        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 16);
        shell.AddChild(columns);

        // The same 280 minimum as the verdict below, so the two line up.
        _groups = new VBoxContainer { CustomMinimumSize = new Vector2(280, 0) };
        _groups.AddThemeConstantOverride("separation", 1);
        columns.AddChild(_groups);

        // Debug is read once, so this column is fixed for the whole run.
        var score = new VBoxContainer { Visible = Debug };
        columns.AddChild(score);

        _scoreTitle = new Label { Text = "Growth score" };
        score.AddChild(_scoreTitle);
        _score = new InfoGrid();
        score.AddChild(_score);

        _moodTitle = new Label { Text = "Happiness" };
        score.AddChild(_moodTitle);
        _mood = new InfoGrid();
        score.AddChild(_mood);

        // The verdict starts hidden, and RefreshDebug decides when it shows.
        _verdict = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false,
            CustomMinimumSize = new Vector2(280, 0) };
        shell.AddChild(_verdict);

        // The card starts hidden until Open, and Tile reads null while hidden.
        Visible = false;
    }

    /// <summary>Inspect what is at <paramref name="tile"/>.</summary>
    public void Open(Tile tile)
    {
        _tile = tile;
        // Forget the last signature so the first refresh on the new tile always rebuilds.
        // Otherwise a tile whose facts match the previous one would keep the old tile's widgets.
        _shown = "";
        Visible = true;
    }

    public void Close()
    {
        _tile = null;
        Visible = false;
    }

    /// <summary>Keep the card true to the world each time the mirror applies.</summary>
    public void Refresh(Mirror m)
    {
        // A tile that has fallen outside the map closes the card rather than reading past its
        // bounds.
        if (this._tile is not { } tile || !m.InBounds(tile.X, tile.Y)) { Close(); return; }

        // The card is rebuilt only when the facts it shows have changed.
        var facts = InspectFacts.Of(m, tile, Debug);
        var signature = InspectCard.Signature(facts);
        // Only the facts block is covered by the signature. RefreshDebug below runs on every
        // refresh, so the score panels stay current even when the card itself is not rebuilt.
        if (signature != this._shown) { this._shown = signature; Show(m, facts); }

        if (Debug) RefreshDebug(m, tile);
    }

    void Show(Mirror m, InspectView v)
    {
        // The mockup's two rows inside the shell: the picture and the bold first line against its district,
        // and the rule below it before the figures.
        var picture = InspectCard.Picture(m, v, 84);
        _picture.Texture = picture;
        // Hide the frame when there is no picture, so no empty bordered box takes up header space.
        _pictureFrame.Visible = picture != null;

        Clear(_heading);
        _heading.AddChild(InspectCard.Line(v.Title, InspectCard.Strong, 20, Palette.Text));
        if (v.Setting is { } setting)
            _heading.AddChild(InspectCard.Line(setting, InspectCard.Regular, 14, Palette.Muted));
        // The spacer appears only when status lines follow the title.
        if (v.Status.Count > 0) _heading.AddChild(new Control { CustomMinimumSize = new Vector2(0, 3) });
        foreach (var (text, tone) in v.Status) _heading.AddChild(InspectCard.StatusLine((text, tone)));

        Clear(_groups);
        foreach (var group in v.Groups)
        {
            _groups.AddChild(Heading(group.Heading));
            if (group.Grid)
            {
                var grid = new GridContainer { Columns = 2 };
                grid.AddThemeConstantOverride("h_separation", 18);
                grid.AddThemeConstantOverride("v_separation", 1);
                foreach (var fact in group.Facts)
                {
                    var line = InspectCard.FactLine(fact);
                    // ExpandFill lets both grid columns share the group's width.
                    line.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                    grid.AddChild(line);
                }
                _groups.AddChild(grid);
            }
            else foreach (var fact in group.Facts) _groups.AddChild(InspectCard.FactLine(fact));
        }
    }

    static void Clear(Node box)
    {
        foreach (var child in box.GetChildren())
        {
            // QueueFree frees only at the end of the frame. Removing the child first keeps old
            // rows out of this frame's layout beside the new ones.
            box.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>One heading across the card: a caption bold and gray beside a one
    /// pixel rule carried to the trailing edge. An untitled group is the break between blocks, so it draws
    /// the rule alone.</summary>
    static Control Heading(string text)
    {
        // An empty caption draws the rule alone.
        if (text == "") return InspectCard.Rule(6, 3);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var padded = new MarginContainer();
        padded.AddThemeConstantOverride("margin_top", 7);
        padded.AddChild(row);
        // Upper-cased in the strings' culture rather than the system's.
        row.AddChild(InspectCard.Line(text.ToUpper(Strings.Culture), InspectCard.Strong, 12, Palette.Muted));
        var rule = new ColorRect
        {
            Color = Palette.Line,
            CustomMinimumSize = new Vector2(0, 1),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        row.AddChild(rule);
        return padded;
    }

    // --- State ---------------------------------------------------------------------------------------------

    /// <summary>The debug card's two score panels: the growth score for the land under the player's finger,
    /// and the happiness of the lot itself.</summary>
    void RefreshDebug(Mirror m, Tile t)
    {
        var i = m.Index(t.X, t.Y);
        var zone = (Zone)m.Zone[i];
        // The building's own lot if it is one, else the empty cell's, so either shows the trail that built it.
        var lot = m.LotAt(i) ?? (m.Map.Claim[i] is var id && id != 0 && m.Lots.TryGet(id, out var l) ? l : null);
        // Unzoned cells take no growth score, verdict or happiness, so every debug panel is
        // hidden for them.
        var land = zone != BrateTor.Sim.Zone.None;
        // Unzoned ground shows no score and no verdict; the happiness shows only for a lot that has one.
        _scoreTitle.Visible = _score.Visible = _verdict.Visible = land;
        // The happiness panel is hidden on every pass and only ShowMood turns it back on. A lot
        // that loses its households drops the panel on the next refresh.
        _moodTitle.Visible = _mood.Visible = false;
        if (!land) return;
        var tuning = m.Tuning;

        // Housing is scored by its own outlook rather than the growth score, and returns before
        // the shop and growth rows.
        if (zone == Zone.Housing) { RefreshHome(m, i, lot); return; }

        // The shop's own counters, when the lot is one.
        ShopFacts? shop = InspectFacts.ShopIn(m, lot);
        // The vacancy penalty may be null. ScoreAt takes it as given.
        double[]? fs = GrowthPass.VacancyPenalty(m.Census, tuning);
        var s = GrowthPass.ScoreAt(m.Map, m.Lots, i, m.Demand, tuning, fs, m.SectorDemand);
        // The title says whether the score is the lot's or the bare cell's.
        _scoreTitle.Text = lot == null ? "Growth score" : "Growth score (lot)";
        // Factories show neither row. Zones that hold desirability show it, and the rest show land
        // value.
        var ldvRow = zone == Zone.Manufacturing
            ? Array.Empty<(string, string)>()
            : GrowthPass.HoldsDesirability(zone)
                ? [("Desirability", Signed(s.Desirability))]
                : [("Land value", Signed(s.LandValue))];
        // With no road access the breakdown collapses to the total alone.
        _score.SetRows( s.RoadAccess ? [
            ("Demand", Signed(s.Demand)), ..ldvRow,
            ("Pollution", Signed(s.Pollution)), ("Unpowered", Signed(s.Unpowered)),
            s.ByDemand ? ("Place odds", $"{s.PlaceFactor(tuning):P0}") : ("Total", Signed(s.Total)),
            ("Vacancy", Signed(s.Vacancy)), ("To build", Signed(s.BuildWant)),
        ] : [("No road access", Signed(s.Total))]);
        var vacant = lot != null && LotTable.IsVacant(m.Map, lot);
        // The industry and factory no-buyer texts take precedence over the general verdict
        // whenever demand is at or under the grow threshold. The factory text needs no road out as
        // well.
        _verdict.Text = zone == Zone.Manufacturing && s.Demand <= tuning.GrowThreshold
            ? "No buyer: the town needs no more industry jobs, and factories don't sell outside."
            : zone == Zone.Manufacturing && !m.Development.RoadOut && s.Demand <= tuning.GrowThreshold
                ? "No buyer: the town has no road out, and needs no more industry jobs."
                : Verdict(s, zone, m.Built[i], vacant, tuning);
        // Only shops with unfilled jobs, Short above 0, add the help-wanted note.
        if (shop is { } drawn && drawn.Short > 0)
            _verdict.Text += " Over its room with jobs unfilled for " + drawn.Short
                + " cycles; " + "its zot shows at " + tuning.HelpWantedCycles + ".";
        // Idle cycles ride the card too: short of customers long enough, the shop closes.
        if (shop is { Idle: > 0 } idle)
            _verdict.Text += " Short of customers for " + idle.Idle + " of " + tuning.ShopCloseCycles
                + " cycles, " + "under " + tuning.ShopMinCustomers.ToString("P0")
                + " of its room: it closes at the last.";
    }

    /// <summary>The lot's happiness: each term averaged over its households, then each household with its
    /// first two reasons.</summary>
    void ShowMood(Mirror m, HomeFacts home)
    {
        var tuning = m.Tuning;
        var centred = home.Households.Select(h => h.Mood.Centred(tuning)).ToArray();
        // Each term averaged over the lot's households.
        double Avg(MoodTerm term) => centred.Average(c => c.Terms.First(x => x.Item1 == term).Item2);
        var rows = new List<(string, string)>
        {
            ("Base", Points(centred.Average(c => c.Base))),
            ("Desirability", Points(Avg(MoodTerm.Desirability))),
            ("Commute", Points(Avg(MoodTerm.Commute))),
            ("Shop", Points(Avg(MoodTerm.Shop))),
            ("No job", Points(Avg(MoodTerm.Job))),
            ("No power", Points(Avg(MoodTerm.Power))),
            ("No water", Points(Avg(MoodTerm.Water))),
            ("Short of work", Points(Avg(MoodTerm.SecondJob))),
            ("School", Points(Avg(MoodTerm.School))),
            ("Clinic", Points(Avg(MoodTerm.Clinic))),
            ("Crime", Points(Avg(MoodTerm.Crime))),
        };
        rows.Add(("Heading for", $"{home.MeanMood.Target:0}"));
        foreach (var h in home.Households)
        {
            // At most two reasons per household, and none are listed when it has none.
            var reasons = string.Join(", ", h.Mood.Reasons().Take(2).Select(r => r.Item1));
            // The unhappy count shows only once it has started.
            var gone = h.Unhappy > 0 ? $", unhappy {h.Unhappy} of {m.Tuning.UnhappyCycles}" : "";
            rows.Add(((h.Level == Wealth.Mid ? "H$$" : "H$"),
                $"{h.Happiness} to {h.Mood.Target:0}{gone}{(reasons == "" ? "" : ": " + reasons)}"));
        }
        _mood.SetRows(rows);
        _moodTitle.Visible = _mood.Visible = true;
    }

    /// <summary>
    /// A value that rounds to zero takes the third section, so 2.6 shows "+3" and -0.3 shows "0",
    /// never "-0".
    /// </summary>
    static string Points(double v) => v.ToString("+0;-0;0");

    void RefreshHome(Mirror m, int i, Lot? lot)
    {
        var t = m.Tuning;
        var tax = m.TaxRates[Zone.Housing.Index()];
        // A cell with no lot has no commute of its own.
        var commute = lot is not null ? m.Commutes.GetValueOrDefault(m.Index(lot.X, lot.Y)) : default;
        var outlook = HomeView.Outlook(
            m.Map, m.Lots, i, commute, m.Tick, tax, m.Development, t, m.Facts.HomeLand);
        // Only these outlooks are about a household's choice, so only they get the appeal
        // breakdown.
        var appeal = outlook switch
        {
            HomeOutlook.TooPoor or HomeOutlook.OpenLand
                or HomeOutlook.Vacant or HomeOutlook.HasRoom
                or HomeOutlook.TooFar
                => true,
            _ => false,
        };
        _scoreTitle.Visible = _score.Visible = appeal;
        if (appeal)
        {
            // The appeal the cell holds for a household, less the build cost where there is one.
            var her = HomeView.Appeal(
                m.Map, m.Lots, i, outlook, tax, t, Wealth.Low);
            var rows = new List<(string, string)>
            {
                ("Base", Signed(her.Base)),
                ("Desirability", Signed(her.Desirability)),
                ("Tax", Signed(-her.Tax)),
            };
            if (her.Cost > 0) rows.Add(("Build cost", Signed(-her.Cost)));
            rows.Add(("Total", Signed(her.Total)));
            rows.Add(("Reach", her.Reach(t) is { } reach ? $"{reach} tiles" : "none"));
            // And the reach an H$$ household would have.
            var ritual = HomeView.Appeal(
                m.Map, m.Lots, i, outlook, tax, t, Wealth.Mid);
            rows.Add(("Reach, H$$", ritual.Reach(t) is { } reachR ? $"{reachR} tiles" : "none"));
            _scoreTitle.Text = "Before commute";
            _score.SetRows(rows);
        }
        _verdict.Text = Verdict(outlook, m, lot, commute);
        // The switch gives an empty string for any outlook it does not name, and then no verdict
        // shows.
        _verdict.Visible = _verdict.Text != "";
        // The happiness shows whenever the lot has households on record.
        if (lot is not null && m.Facts.Homes.TryGetValue(m.Index(lot.X, lot.Y), out var home))
            ShowMood(m, home);
    }

    /// <summary>Housing's reason text, one branch per outlook.</summary>
    static string Verdict(HomeOutlook outlook, Mirror m, Lot? lot, LotCommute commute)
    {
        var t = m.Tuning;
        return outlook switch
        {
            HomeOutlook.NoRoad => lot == null
                ? "No road: no lot here could face one."
                : "No road at its front: nobody new comes, and households leave after a wait.",
            HomeOutlook.NoFit => "No lot fits here.",
            HomeOutlook.TooPoorLand =>
                $"Land value too low for its density: nothing plants here until it rises.",
            HomeOutlook.Settling =>
                $"Settling: nothing plants until it has waited {t.ZoneSettleTicks} ticks from zoning "
                + "(simulation.md, Settling).",
            HomeOutlook.TooQuiet =>
                $"Too little town around it for its density: nothing plants here until Activity rises.",
            HomeOutlook.Downzoned =>
                $"Zoned less dense: takes no new households, and comes down when the last one leaves.",
            HomeOutlook.Upzoned => UpzonedText(m, lot, commute),
            HomeOutlook.NoPlant => $"Nobody comes until the town has a power plant.",
            HomeOutlook.NoRoadOut => 
                "Nobody new comes until a plant has a road out to a highway.",
            HomeOutlook.TooPoor => $"Nobody would choose this, even next to their job (needs above" +
                $" {t.GrowThreshold:0.00}).",
            HomeOutlook.OpenLand => $"An open job in reach brings a household to build here.",
            HomeOutlook.Building => "Under construction.",
            HomeOutlook.Vacant => "Vacant: an open job in reach brings a household back."
                + $" It's demolished after {t.VacantDemolishCycles / 8d:0.#}"
                + " months.",
            HomeOutlook.Unpowered => "No power: nobody new comes, and households look elsewhere after a wait.",
            HomeOutlook.Jobless => JoblessText(m, lot, commute),
            HomeOutlook.HasRoom => "Has room: an open job in reach brings a household.",
            HomeOutlook.Full => "Full.",
            HomeOutlook.TooFar =>
                $"Too far from work: past {t.CommuteMax} tiles, or unhappy for the commute alone "
                    + "(homes-near-work.md).",
            _ => "",
        };
    }

    /// <summary>Which rebuild wait holds an upzoned lot. With the debug card on, a lot too young says how
    /// many months it still has to wait.</summary>
    public static string UpzonedText(Mirror m, Lot lot, LotCommute commute)
    {
        var tuning = m.Tuning;
        // Wait asks how many employed households each lot id has. The inspected lot uses the
        // commute passed in, any other lot its own entry in Commutes, and an id with no lot counts
        // as 0.
        var held = RebuildPass.Wait(m.Map, m.Lots, lot,
            id =>
            {
                if (!m.Lots.TryGet(id, out var l)) return 0;
                var c = id == lot.Id ? commute : m.Commutes.GetValueOrDefault(m.Index(l.X, l.Y));
                return ArrivalPass.EmployedCount(m.Lots.HouseholdsOn(id), c.Low, c.Mid);
            },
            m.Tick, m.RebuildsGrowing, m.RebuildsCanStart, tuning);
        // Remaining age is counted at 240 ticks a month (30 then 8) and rounded up, so 480 ticks
        // left reads 2 months and 481 reads 3. The value is used only on the TooYoung branch,
        // where it is positive.
        var months = (int)Math.Ceiling((tuning.RebuildMinAge - (m.Tick - lot.Built))
                                       / 30d / 8d);
        return held switch
        {
            RebuildWait.Settling => Strings.Get("inspect.upzoned.settling"),
            RebuildWait.Narrow => Strings.Get("inspect.upzoned.narrow"),
            RebuildWait.Neighbors => Strings.Get("inspect.upzoned.neighbors"),
            RebuildWait.LandValue => Strings.Get("inspect.upzoned.land_value"),
            RebuildWait.Activity => Strings.Get("inspect.upzoned.activity"),
            RebuildWait.NotFull => Strings.Get("inspect.upzoned.not_full"),
            RebuildWait.TooYoung => Debug
                ? Strings.Plural("inspect.upzoned.too_young_for", months,
                    ("months", months))
                : Strings.Get("inspect.upzoned.too_young"),
            RebuildWait.NoWorker => Strings.Get("inspect.upzoned.no_worker"),
            RebuildWait.Unpowered => Strings.Get("inspect.upzoned.unpowered"),
            RebuildWait.NoWater => Strings.Get("inspect.upzoned.no_water"),
            RebuildWait.NotGrowing => Strings.Get("inspect.upzoned.not_growing"),
            RebuildWait.NoCredit => Strings.Get("inspect.upzoned.no_credit"),
            _ => Strings.Get("inspect.upzoned.soon"),
        };
    }

    static string JoblessText(Mirror m, Lot lot, LotCommute commute)
    {
        var lost = ArrivalPass.WithoutWork(
            m.Lots.HouseholdsOn(lot.Id), commute.Low, commute.Mid).Item2;
        return "Out of work: a household with no job leaves after a wait."
            + (lost > 0 ? " An H$$ household's first worker takes only an H$$ job." : "");
    }

    /// <summary>The verdict, from one scored cell.</summary>
    static string Verdict(GrowthScore s, Zone zone, int built, bool vacant, Tuning t)
    {
        // The order of checks sets the precedence. Vacancy wins over decline, decline over "in
        // use", and "in use" over every growth reason. Want decides growth and decline, while
        // BuildWant, which counts vacant room, decides whether it actually builds.
        double v = s.Want;
        if (vacant)
        {
            if (v <= t.GrowThreshold) return $"Vacant: reclaimed above {t.GrowThreshold:0.00}, "
                + $"demolished after {t.VacantDemolishCycles / 8d:0.#} months.";
            return !s.Wanted ? "Vacant: reopens once the town wants more offices."
                : $"Vacant, being reclaimed (above {t.GrowThreshold:0.00}).";
        }
        bool declines = GrowthPass.Declines(zone);
        if (declines && v < t.DecayThreshold)
            return built <= 0 ? "Too poor to grow."
                : $"Declining, may go vacant (below {t.DecayThreshold:0.00}).";
        if (built > 0)
            return !declines ? "In use." : $"In use: declines below {t.DecayThreshold:0.00}.";
        if (v > t.GrowThreshold && !s.Wanted) return "Would grow, but the town wants no more offices.";
        if (v > t.GrowThreshold && s.BuildWant <= t.GrowThreshold)
            return "Would grow, but held back by vacant room.";
        if (s.BuildWant > t.GrowThreshold) return $"Growing (above {t.GrowThreshold:0.00}).";
        return declines
            ? $"Stable: grows above {t.GrowThreshold:0.00}, declines below {t.DecayThreshold:0.00}."
            : $"Stable: grows above {t.GrowThreshold:0.00}.";
    }
    /// <summary>
    /// Same rule with two decimals: 1.5 shows "+1.50" and -0.004 shows "0.00".
    /// </summary>
    static string Signed(double v) => v.ToString("+0.00;-0.00;0.00");
}
