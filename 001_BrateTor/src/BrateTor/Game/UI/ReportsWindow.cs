using BrateTor.Game.Host;
using BrateTor.Sim;
using Godot;

namespace BrateTor.Game.UI;

/// <summary>A window of monthly reports: the town's budget statement and its census.</summary>
public partial class ReportsWindow : FloatingPanel
{
    /// <summary>
    /// Statement groups in build order; ShowGroups walks them in the order their rows stand.
    /// </summary>
    private readonly List<GroupRows<MonthlyBudget>> _groups = [];
    private readonly List<GroupRows<Census>> _censusGroups = [];
    /// <summary>
    /// _grid is the grid that new rows go into. NewGrid repoints it, so each page's build must run
    /// right after the NewGrid for that page.
    /// </summary>
    private Ledger _grid = null!, _statement = null!, _census = null!;
    private Label _empty = null!;
    private ScrollContainer _scroll = null!;
    private string _view = "budget";
    /// <summary>
    /// The view, last recorded tick, record count and current figures last drawn. Refresh redraws
    /// only when this changes or _dirty is set, and the -1s keep it from matching any real state
    /// before the first draw.
    /// </summary>
    private (string, int, int, object) _shown = ("", -1, -1, null!);
    /// <summary>
    /// Starts set, so the first Refresh while shown always draws.
    /// </summary>
    private bool _dirty = true;

    /// <summary>Income, top to bottom; a group holding one line draws no rows beneath its head.</summary>
    private static readonly Group<MonthlyBudget>[] Income =
    [
        new("income.housing", "panels.budget.housing_tax", Good.Up, false,
        [
            new Line<MonthlyBudget>("panels.budget.housing_tax_low", b => b.HousingTaxLow),
            new Line<MonthlyBudget>("panels.budget.housing_tax_mid", b => b.HousingTaxMid),
        ]),
        new("income.retail", "panels.budget.retail_tax", Good.Up, false,
        [
            new Line<MonthlyBudget>("panels.budget.retail_tax", b => b.RetailTax),
        ]),
        new("income.office", "panels.budget.office_tax", Good.Up, false,
        [
            new Line<MonthlyBudget>("panels.budget.office_tax", b => b.OfficeTax),
        ]),
        new("income.production", "panels.budget.production_tax", Good.Up, false,
        [
            new Line<MonthlyBudget>("panels.budget.line.manufacturing", b => b.ManufacturingTax),
            new Line<MonthlyBudget>("panels.budget.line.farming", b => b.FarmingTax),
            new Line<MonthlyBudget>("panels.budget.line.mining", b => b.MiningTax),
            new Line<MonthlyBudget>("panels.budget.line.forestry", b => b.ForestryTax),
            new Line<MonthlyBudget>("panels.budget.line.extraction", b =>
                b.ExtractionTax - b.MiningTax - b.FarmingTax - b.ForestryTax, Old: true),
        ]),
    ];

    /// <summary>Upkeep held from income that month, by kind of building.</summary>
    private static readonly Group<MonthlyBudget>[] Expenses =
    [
        new("expense.transportation", "panels.budget.group.transportation", Good.Down, false,
        [
            Upkeep("panels.budget.line.roads", BudgetLine.Roads),
            Upkeep("panels.budget.line.rail", BudgetLine.Rail),
            Upkeep("panels.budget.line.paths", BudgetLine.Paths),
            Upkeep("panels.budget.line.stations", BudgetLine.Stations),
        ]),
        new("expense.utilities", "panels.budget.group.utilities", Good.Down, false,
        [
            Upkeep("panels.budget.line.power_lines", BudgetLine.PowerLines),
            Upkeep("panels.budget.line.power_plants", BudgetLine.PowerPlants),
            Upkeep("panels.budget.line.water_towers", BudgetLine.WaterTowers),
        ]),
        new("expense.services", "panels.budget.group.services", Good.Down, false,
        [
            Upkeep("panels.budget.line.schools", BudgetLine.Schools),
            Upkeep("panels.budget.line.clinics", BudgetLine.Clinics),
            Upkeep("panels.budget.line.police", BudgetLine.PoliceStations),
            Upkeep("panels.budget.line.fire", BudgetLine.FireStations),
        ]),
        new("expense.recreation", "panels.budget.group.recreation", Good.Down, false,
        [
            Upkeep("panels.budget.line.parks", BudgetLine.Parks),
            Upkeep("panels.budget.line.places_to_play", BudgetLine.PlacesToPlay),
            Upkeep("panels.budget.line.trail_heads", BudgetLine.TrailHeads),
        ]),
        new("expense.civic", "panels.budget.group.civic", Good.Down, false,
        [
            Upkeep("panels.budget.line.bratetor", BudgetLine.BrateTor),
            Upkeep("panels.budget.line.mayors_house", BudgetLine.MayorsHouse),
        ]),
        new("expense.other", "panels.budget.other_buildings", Good.Down, false,
        [
            new Line<MonthlyBudget>("panels.budget.other_buildings",
                b => b.BuildingUpkeep - (b.Upkeep is { } o ? o.Sum() : 0), Old: true),
        ]),
    ];

    /// <summary>Capital work costed that month, by kind of work.</summary>
    private static readonly Group<MonthlyBudget>[] Capital =
    [
        new("capital.transportation", "panels.budget.group.transportation", Good.Neither, true,
        [
            Outlay("panels.budget.line.roads", BudgetLine.Roads),
            Outlay("panels.budget.line.rail", BudgetLine.Rail),
            Outlay("panels.budget.line.paths", BudgetLine.Paths),
            Outlay("panels.budget.line.stations", BudgetLine.Stations),
        ]),
        new("capital.utilities", "panels.budget.group.utilities", Good.Neither, true,
        [
            Outlay("panels.budget.line.power_lines", BudgetLine.PowerLines),
            Outlay("panels.budget.line.power_plants", BudgetLine.PowerPlants),
            Outlay("panels.budget.line.water_towers", BudgetLine.WaterTowers),
        ]),
        new("capital.services", "panels.budget.group.services", Good.Neither, true,
        [
            Outlay("panels.budget.line.schools", BudgetLine.Schools),
            Outlay("panels.budget.line.clinics", BudgetLine.Clinics),
            Outlay("panels.budget.line.police", BudgetLine.PoliceStations),
            Outlay("panels.budget.line.fire", BudgetLine.FireStations),
        ]),
        new("capital.recreation", "panels.budget.group.recreation", Good.Neither, true,
        [
            Outlay("panels.budget.line.parks", BudgetLine.Parks),
            Outlay("panels.budget.line.places_to_play", BudgetLine.PlacesToPlay),
            Outlay("panels.budget.line.trail_heads", BudgetLine.TrailHeads),
        ]),
        new("capital.civic", "panels.budget.group.civic", Good.Neither, true,
        [
            Outlay("panels.budget.line.bratetor", BudgetLine.BrateTor),
            Outlay("panels.budget.line.mayors_house", BudgetLine.MayorsHouse),
        ]),
        new("capital.land", "panels.budget.group.land", Good.Neither, true,
        [
            Outlay("panels.budget.line.zoning", BudgetLine.Zoning),
            Outlay("panels.budget.line.sites", BudgetLine.Sites),
            Outlay("panels.budget.line.grading", BudgetLine.Grading),
            Outlay("panels.budget.line.trees", BudgetLine.Trees),
        ]),
    ];

    /// <summary>How the change is judged; what needs no judging, shows none.</summary>
    private enum Good { Up, Down, Neither }

    /// <summary>How deep in the column a cell indents, and whether the weight is heavier there.</summary>
    private enum Level { Detail, Group, Total }

    /// <summary>
    /// The change cell is this plus 14: 10 for the glyph and 4 for the separation, so its number
    /// lines up with the other figures.
    /// </summary>
    private const int AmountWidth = 84;

    private const int GlyphSide = 10;

    /// <summary>How far the statement's right end stands off the scrollbar's track,
    /// so each rule still runs to its own edge.</summary>
    private const int ScrollRoom = 14;

    private const int Indent = 18;

    /// <summary>How far a row's highlight stands past the outer edge of the cells it spans.</summary>
    private const int BandPad = 3;

    private Row _months = null!, _censusMonths = null!,
        _totalIncome = null!, _totalExpenses = null!,
        _totalCapital = null!, _capitalHeading = null!, _capitalRule = null!, _capitalGap = null!,
        _fundsStart = null!, _surplus = null!, _outlay = null!, _fundsEnd = null!;

    /// <summary>The views that can be chosen, with their labels' keys.</summary>
    private static readonly (string Id, string Key)[] Views =
    [
        ("budget", "panels.reports.view.budget"),
        ("census", "panels.reports.view.census"),
        ("trade", "panels.reports.view.trade"),
    ];

    /// <summary>Those a page is built for, and may be shown.</summary>
    private static readonly string[] Built = ["budget", "census"];

    /// <summary>One specific amount read off a month's record; every group has
    /// at least one, and a group with one draws a single row.</summary>
    private sealed record Line<T>(
        string Key,
        Func<T, long> Amount,
        bool Old = false,
        Good? Good = null);

    /// <summary>A nameable collection of <see cref="Line{T}"/>s, added together,
    /// and whether its change is judged good.</summary>
    private sealed record Group<T>(
        string Id,
        string Key,
        Good Good,
        bool Capital,
        Line<T>[] Lines,
        Level Level = Level.Group);

    /// <summary>One nameable collection of items and its column of amounts.</summary>
    private sealed record GroupRows<T>(Group<T> Group, Row Head, Row[] Lines);

    /// <summary>
    /// One line of the statement or the census: a name and three figures, so that
    /// amounts stay aligned down the column whatever the width of the words between.
    /// A group with more than one member puts its parts beneath a total line that
    /// toggles between collapsed and open, with an arrow beside the name to say so.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Always four cells, in column order: name, now, before, change. The grid has four columns
        /// and fills them in sequence, so a row of any other length shifts every row after it.
        /// </summary>
        public required Control[] Cells;
        public Label Name;
        public Label Now, Before, Change;
        public Glyph Arrow, Toggle;

        /// <summary>Detail rows are muted; all others take the text colour.</summary>
        public Color Ink => Level == Level.Detail ? Palette.Muted : Palette.Text;

        /// <summary>
        /// Only settable; it shows or hides every cell of the row together.
        /// </summary>
        public bool Visible
        {
            set
            {
                foreach (var cell in Cells)
                    cell.Visible = value;
            }
        }

        /// <summary>How deep in the column it indents, and whether the weight is heavier there.</summary>
        public Level Level = Level.Group;
    }

    public override void _Ready()
    {
        base._Ready();
        // Starts hidden; Refresh draws nothing until the window is shown.
        Visible = false;

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        AddChild(box);

        var bar = new HBoxContainer();
        var title = new Label
        {
            Text = Strings.Get("panels.reports.title"),
            ThemeTypeVariation = "StrongLabel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        Handle(title);
        bar.AddChild(title);
        var close = new Button { Text = "x", FocusMode = FocusModeEnum.None };
        close.Pressed += () => Visible = false;
        bar.AddChild(close);
        box.AddChild(bar);

        // Which view is shown; a view without a page of its own is listed but
        // cannot be chosen.
        var chosen = new HBoxContainer();
        chosen.AddThemeConstantOverride("separation", 16);
        var views = new ButtonGroup();
        // A stored view with no page of its own falls back to the budget.
        _view = Built.Contains(Settings.ReportsView) ? Settings.ReportsView : "budget";
        foreach (var (view, key) in Views)
        {
            var choice = new CheckBox
            {
                Text = Strings.Get(key),
                ButtonGroup = views,
                ButtonPressed = view == _view,
                Disabled = !Built.Contains(view),
                FocusMode = FocusModeEnum.None,
            };
            choice.Toggled += on =>
            {
                // Changing the pressed box in a button group also fires this for the box let go;
                // only the one newly pressed acts.
                if (!on)
                    return;
                Settings.ReportsView = view;
                _view = view;
                // Set along with the view, so the next Refresh redraws even if no month has
                // passed.
                _dirty = true;
            };
            chosen.AddChild(choice);
        }
        box.AddChild(chosen);
        box.AddChild(new HSeparator());

        _empty = new Label();
        box.AddChild(_empty);

        // Without horizontal scrolling the page is held to the window's width.
        _scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        box.AddChild(_scroll);

        // Away from the scrollbar when there is one, so the figures' right
        // edge reads true instead of falling under the track.
        var scroll = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.AddThemeConstantOverride("margin_right", ScrollRoom);
        _scroll.AddChild(scroll);

        // The two pages share the one column, so a view can be changed without rebuilding it.
        var pages = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.AddChild(pages);
        // Each build must follow its own NewGrid; swapped, the statement rows would land in the
        // census grid.
        _statement = NewGrid(pages);
        BuildStatement();
        _census = NewGrid(pages);
        BuildCensus();

        // Refresh does nothing while hidden, so the next run after the window appears always
        // redraws.
        VisibilityChanged += () => _dirty = true;
    }

    /// <summary>A four-column grid for one page; rows added from here on go into it.</summary>
    private Ledger NewGrid(Container parent)
    {
        _grid = new Ledger
        {
            Columns = 4,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _grid.AddThemeConstantOverride("h_separation", 16);
        _grid.AddThemeConstantOverride("v_separation", 2);
        parent.AddChild(_grid);
        return _grid;
    }

    /// <summary>The column of months a statement's figures stand beneath.</summary>
    private Row MonthsRow()
    {
        // The name cell is left empty; the change column's heading is the only text set here.
        var months = AmountRow("", Level.Group);
        months.Change.Text = Strings.Get("panels.budget.col.change");
        return months;
    }

    /// <summary>The monthly budget, with the month and the one before it.</summary>
    private void BuildStatement()
    {
        _months = MonthsRow();

        Heading("panels.budget.section.income");
        AddGroups(Income, _groups);
        RuleRow(1);
        _totalIncome = AmountRow(Strings.Get("panels.budget.total_income"), Level.Total);

        Gap();
        Heading("panels.budget.section.expenses");
        AddGroups(Expenses, _groups);
        RuleRow(1);
        _totalExpenses = AmountRow(Strings.Get("panels.budget.total_expenses"), Level.Total);

        Gap();
        // Kept, along with the rule, total and gap, so the whole capital section can be hidden
        // together.
        _capitalHeading = Heading("panels.budget.section.capital");
        AddGroups(Capital, _groups);
        _capitalRule = RuleRow(1);
        _totalCapital = AmountRow(Strings.Get("panels.budget.total_capital"), Level.Total);
        _capitalGap = Gap();
        _fundsStart = AmountRow(Strings.Get("panels.budget.funds_start"), Level.Group);
        _surplus = AmountRow(Strings.Get("panels.budget.surplus"), Level.Group);
        _outlay = AmountRow(Strings.Get("panels.budget.less_capital"), Level.Group);
        // The funds rows show no change, so this rule leaves that column bare.
        RuleRow(1, change: false);
        _fundsEnd = AmountRow(Strings.Get("panels.budget.funds_end"), Level.Total);
    }

    /// <summary>The census as it is: every number there is.</summary>
    private void BuildCensus()
    {
        _censusMonths = MonthsRow();

        Heading("panels.census.section.people");
        AddGroups(People, _censusGroups);
        Gap();

        Heading("panels.census.section.homes");
        AddGroups(Homes, _censusGroups);
        Gap();

        Heading("panels.census.section.jobs");
        AddGroups(Jobs, _censusGroups);
    }

    /// <summary>Draws the rows beneath a category. With more than one line a
    /// total row comes first, and clicking it opens or closes them; a total
    /// with one line beneath simply says so, with nothing to open.</summary>
    private void AddGroups<T>(Group<T>[] groups, List<GroupRows<T>> into)
    {
        foreach (var group in groups)
        {
            var multiple = group.Lines.Length > 1;
            var head = AmountRow(Strings.Get(group.Key), group.Level, toggle: multiple);
            if (multiple)
                head.Cells[0].GuiInput += @event =>
                {
                    // Only a left press toggles, and accepting it keeps the click from passing on
                    // to the head's parents.
                    if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
                    {
                        // Adds the id when the group was closed, and removes it when it was open.
                        Settings.SetBudgetOpen(group.Id, !Settings.BudgetOpen.Contains(group.Id));
                        _dirty = true;
                        head.Cells[0].AcceptEvent();
                    }
                };
            // A group of one line gets no detail rows; its head stands for that line.
            var lines = multiple
                ? group.Lines.Select(l => AmountRow(Strings.Get(l.Key), Level.Detail)).ToArray()
                : [];
            into.Add(new(group, head, lines));
        }
    }

    /// <summary>A line of four cells: a name, then this month's figure, last month's,
    /// and the change between them. A row that toggles carries an arrow before its name.</summary>
    private Row AmountRow(string name, Level level, bool toggle = false)
    {
        // Only totals take the heavier weight; group and detail rows keep the plain one.
        var weight = level >= Level.Total ? "StrongLabel" : "";

        var head = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        head.AddThemeConstantOverride("separation", 0);
        // Details indent once beneath their group.
        var indent = level == Level.Detail ? 2 : 1;
        head.AddChild(new Control { CustomMinimumSize = new(Indent * (indent - 1), 0) });
        // Every row reserves the arrow's 18 pixels, toggling or not, so names start at the same
        // place; only a toggling row keeps it as Toggle.
        var arrow = new Glyph { CustomMinimumSize = new(18, GlyphSide), Left = true };
        head.AddChild(arrow);
        var label = new Label { Text = name, ThemeTypeVariation = weight };
        if (level == Level.Detail)
            label.Paint(Palette.Muted);
        head.AddChild(label);
        if (toggle)
        {
            // The head must stop the mouse for its GuiInput to receive the click that toggles the
            // group.
            head.MouseFilter = MouseFilterEnum.Stop;
            head.MouseDefaultCursorShape = CursorShape.PointingHand;
        }
        var before = Amount(weight);

        var now = Amount(weight);

        // Arrow and figure sit apart, at either end of their own width.
        var change = new HBoxContainer { CustomMinimumSize = new(AmountWidth + 14, 0) };
        change.AddThemeConstantOverride("separation", 4);
        var value = Amount(weight);
        value.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        change.AddChild(value);
        var glyph = new Glyph { CustomMinimumSize = new(GlyphSide, GlyphSide) };
        change.AddChild(glyph);

        // Cell order, not creation order, decides the columns: now goes ahead of before although
        // it was made second.
        var row = new Row
        {
            Cells = [head, now, before, change],
            Name = label,
            Now = now,
            Before = before,
            Change = value,
            Arrow = glyph,
            Toggle = toggle ? arrow : null,
            Level = level,
        };
        AddRow(row);
        // A total is the figure a reader comes to, so its row is lit as a whole.
        if (level == Level.Total)
            _grid.Bands.Add(head);
        return row;
    }

    private static Label Amount(string weight)
    {
        var label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            CustomMinimumSize = new(AmountWidth, 0),
            ThemeTypeVariation = weight,
        };
        // Figures use a tabular face, so numbers of equal length take equal width down the column.
        label.AddThemeFontOverride("font", Palette.TabularFont(weight == "StrongLabel" ? "SemiBold" : "Medium"));
        return label;
    }

    /// <summary>An uppercase heading standing over one group of nameable amounts.</summary>
    private Row Heading(string key)
    {
        // Three empty controls fill out the four columns, so the next row starts in the first.
        var row = new Row
        {
            Cells =
            [
                new Label { Text = Strings.Get(key), Uppercase = true },
                new Control(),
                new Control(),
                new Control(),
            ],
        };
        ((Label)row.Cells[0]).Paint(Palette.Muted);
        AddRow(row);
        return row;
    }

    /// <summary>A horizontal rule beneath each figure column; the change column
    /// may be left bare.</summary>
    private Row RuleRow(int lines, bool change = true)
    {
        var row = new Row
        {
            Cells =
            [
                new Control(),
                new Ruling { Lines = lines },
                new Ruling { Lines = lines },
                change ? new Ruling { Lines = lines } : new Control(),
            ],
        };
        AddRow(row);
        return row;
    }

    /// <summary>An empty row to space groups apart, matching the height of the others.</summary>
    private Row Gap()
    {
        var row = new Row
        {
            Cells =
            [
                new Control { CustomMinimumSize = new(0, 8) },
                new Control(),
                new Control(),
                new Control(),
            ],
        };
        AddRow(row);
        return row;
    }

    private void AddRow(Row row)
    {
        foreach (var cell in row.Cells)
            _grid.AddChild(cell);
    }

    public void Toggle()
    {
        Visible = !Visible;
    }

    public void Refresh(Mirror m)
    {
        // While hidden nothing is drawn, and _shown is left as it was.
        if (!Visible)
            return;

        var census = _view == "census";
        var count = census ? m.CensusHistory.Count : m.BudgetHistory.Count;
        // Another month having ended, or the current figures having been
        // replaced, changes what the page says.
        var last = count > 0 ? (census ? m.CensusHistory[^1].Tick : m.BudgetHistory[^1].Tick) : 0;
        // The fourth element is boxed, so the comparison below goes through that type's own
        // Equals.
        var shown = (_view, last, count, census ? (object)m.Census : m.LastCycle);
        if (!_dirty && shown.Equals(_shown))
            return;
        _dirty = false;
        _shown = shown;

        var any = count > 0;
        _empty.Text = Strings.Get(census ? "panels.census.none_yet" : "panels.budget.none_yet");
        _empty.Visible = !any;
        _scroll.Visible = any;
        _statement.Visible = !census;
        _census.Visible = census;
        // With no months yet only the empty notice shows; the rows keep whatever they held before.
        if (!any)
            return;

        if (census)
        {
            var now = m.CensusHistory[^1];
            // With a single month there is no month before, so every change shows as none.
            MonthlyCensus? before = count > 1 ? m.CensusHistory[^2] : null;
            ShowCensus(now, before, m.Census);
            return;
        }

        var mine = m.BudgetHistory[^1];
        var last2 = count > 1 ? (MonthlyBudget?)m.BudgetHistory[^2] : null;
        ShowStatement(mine, last2, m.LastCycle);
    }

    /// <summary>Sets each group's head and line rows from a month's figures against
    /// the month before, and shows or hides them. A line stands while it, the month
    /// before, or the current <paramref name="cycle"/> holds anything. Returns whether
    /// any capital group shows.</summary>
    private static bool ShowGroups<T>(List<GroupRows<T>> groups, T now, T[] before, T[] cycle)
    {
        // The open set is read once for the whole pass.
        var open = Settings.BudgetOpen;
        var capital = false;
        foreach (var (group, head, lines) in groups)
        {
            // A row stands while anything is to be shown of it: its own time,
            // the time before, or the current cycle's.
            var showing = group.Lines.Select(l =>
                l.Amount(now) != 0 || before.Any(b => l.Amount(b) != 0)
                || (!group.Capital && !l.Old && cycle.Any(c => l.Amount(c) != 0))).ToArray();
            // A Total-level group keeps its head even when every line is zero, so population and
            // jobs always stand.
            var any = group.Level == Level.Total || showing.Any(s => s);

            // A group with one line shows that line against its total, so the
            // heading stands for it alone; one with more carries every line.
            head.Visible = any;
            var current = group.Lines.Sum(l => l.Amount(now));
            // Only the first entry of before is compared against; with none, the past figure is
            // null and the head shows no change.
            long? past = before is [var first, ..] ? group.Lines.Sum(l => l.Amount(first)) : null;
            if (group.Capital)
                capital |= any;
            Amounts(head, current, past, group.Good);

            // Groups are closed by default; only the open ones are remembered.
            var expanded = open.Contains(group.Id);
            if (head.Toggle is { } glyph)
                glyph.Shape = expanded ? Glyph.Shapes.Open : Glyph.Shapes.Closed;
            for (var i = 0; i < lines.Length; i++)
            {
                // A line idle this month, the month before and in the current
                // cycle says nothing, and stays hidden.
                lines[i].Visible = any && expanded && showing[i];
                var line = group.Lines[i];
                var row = lines[i];
                var figure = line.Amount(now);
                long? last = before is [var previous, ..] ? line.Amount(previous) : null;
                // A line's own judgement overrides the group's, so out-of-work is judged downward
                // within a group that judges nothing.
                Amounts(row, figure, last, line.Good ?? group.Good);
            }
        }
        return capital;
    }

    /// <summary>Each account as it stands and as it stood last month, so the two
    /// can be compared without searching the record for the right entry.</summary>
    private void ShowCensus(MonthlyCensus now, MonthlyCensus? before, Census current)
    {
        _censusMonths.Now.Text = Month(now.Tick);
        _censusMonths.Before.Text = before is { } b
            ? Month(b.Tick)
            : Strings.Get("panels.budget.none");

        // The current census stands in as the cycle, so a line idle in both months still shows
        // while the town has some of it now.
        ShowGroups(_censusGroups,
            now.Census,
            before is { } a ? [a.Census] : [],
            [current]);
    }

    /// <summary>Fills the statement both in terms of the amounts for this period and
    /// those for the last, with the change between.</summary>
    private void ShowStatement(MonthlyBudget now, MonthlyBudget? before, MonthlyBudget cycle)
    {
        _months.Now.Text = Month(now.Tick);
        _months.Before.Text = before is null
            ? Strings.Get("panels.budget.none")
            : Month(before.Tick);

        // A null cycle adds nothing to what keeps a line standing.
        var capital = ShowGroups(_groups, now,
            before is null ? [] : [before],
            cycle is null ? [] : [cycle]);
        Amounts(_totalIncome, now.Income, before?.Income, Good.Up);
        Amounts(_totalExpenses, now.Expense, before?.Expense, Good.Down);

        // The capital section stands only while one of its groups shows.
        foreach (var mark in new[] { _capitalHeading, _capitalRule, _totalCapital, _capitalGap })
            mark.Visible = capital;
        // The capital total is filled even while its section is hidden.
        Amounts(_totalCapital, now.CapitalOutlay, before?.CapitalOutlay, Good.Neither);
        Funds(_fundsStart, now.StartFunds, before?.StartFunds);

        // The surplus is the month's net, and a rise is judged good.
        Amounts(_surplus, now.Net, before?.Net, Good.Up);
        Amounts(_outlay, now.CapitalOutlay, before?.CapitalOutlay, Good.Neither);
        // What stood at the end of the month, which is what opens the next.
        Funds(_fundsEnd, now.StartFunds + now.FundsChange,
            before?.StartFunds + before?.FundsChange);
    }

    /// <summary>Shows an amount against what it came to last month, with the change
    /// between and whether that is good. Without a month before there is nothing to
    /// compare with, and no change is shown.</summary>
    private static void Amounts(Row row, long now, long? before, Good good)
    {
        Show(row.Now, now, row.Ink);
        if (before is not { } last)
        {
            row.Before.Text = Strings.Get("panels.budget.none");
            row.Before.Paint(row.Ink);
            NoChange(row);
            return;
        }
        Show(row.Before, last, row.Ink);

        // For example, an expense of 1,200 against 1,500 last month is a change of -300. It shows
        // as 300 with a down arrow, painted as a gain because expenses are judged Good.Down.
        var change = now - last;
        if (change == 0)
        {
            NoChange(row);
            return;
        }
        row.Change.Text = Number(Math.Abs(change)); // the arrow carries the sign
        var ink = good switch
        {
            Good.Up => change > 0 ? Palette.Gain : Palette.Alarm,
            Good.Down => change < 0 ? Palette.Gain : Palette.Alarm,
            _ => row.Ink,
        };
        row.Change.Paint(ink);
        row.Arrow.Shape = change > 0 ? Glyph.Shapes.Up : Glyph.Shapes.Down;
        row.Arrow.Color = ink;
    }

    private static void NoChange(Row row)
    {
        row.Change.Text = Strings.Get("panels.budget.none");
        row.Change.Paint(row.Ink);
        row.Arrow.Shape = Glyph.Shapes.None;
    }

    /// <summary>A balance for this month and the last, with no change shown between them.</summary>
    private static void Funds(Row row, long? now, long? before)
    {
        // A missing balance shows the none text, as when there is no month before and the lifted
        // sum comes to null.
        ShowOrNone(row.Now, now, row.Ink);
        ShowOrNone(row.Before, before, row.Ink);
        // A balance leaves this cell blank rather than showing the none text, since no change is
        // shown for it.
        row.Change.Text = "";
        row.Arrow.Shape = Glyph.Shapes.None;
    }

    private static void ShowOrNone(Label label, long? amount, Color ink)
    {
        if (amount is { } value)
            Show(label, value, ink);
        else
        {
            label.Text = Strings.Get("panels.budget.none");
            label.Paint(ink);
        }
    }

    /// <summary>
    /// A negative amount is written through the negative template with its magnitude, and is always
    /// painted in the alarm colour, whatever ink is passed.
    /// </summary>
    private static void Show(Label label, long amount, Color ink)
    {
        // A balance the city cannot meet sets out its sign like any other, so a
        // shortfall reads as what it is rather than as the surplus its digits show.
        label.Text = amount < 0
            ? Strings.Get("panels.budget.negative", ("amount", Number(-amount)))
            : Number(amount);
        label.Paint(amount < 0 ? Palette.Alarm : ink);
    }

    /// <summary>
    /// The month named is that of the tick just before the record's own Tick.
    /// </summary>
    private static string Month(int tick) =>
        Names.MonthAndYear(GameDate.FromTick(tick - 1));

    private static string Number(long n) => TextFormat.Show(n, Strings.Culture);

    /// <summary>What is held from a month's income for the building it keeps,
    /// under its heading's own key.</summary>
    private static Line<MonthlyBudget> Upkeep(string key, BudgetLine line) => new(key, b => b.ExpenseOf(line));

    /// <summary>What a month cost to carry a piece of work through, under its own heading.</summary>
    private static Line<MonthlyBudget> Outlay(string key, BudgetLine line) => new(key, b => b.CapitalOf(line));

    /// <summary>What one account held, as a group holding a single row.</summary>
    private static Group<Census> Single(string id, string key,
        Func<Census, long> amount, Good good = Good.Neither, Level level = Level.Group)
        => new(id, key, good, false, [new Line<Census>(key, amount)], level);

    /// <summary>The census, from the settlements themselves.</summary>
    private static readonly Group<Census>[] People =
    [
        Single("census.population", "panels.census.population", c => c.Population, level: Level.Total),
        new("census.households", "panels.census.households", Good.Neither, false,
        [
            new Line<Census>("panels.census.households_low", c => c.Households - c.MidHouseholds),
            new Line<Census>("panels.census.households_mid", c => c.MidHouseholds),
        ]),
        new("census.workers", "panels.census.workers", Good.Neither, false,
        [
            new Line<Census>("panels.census.employed", c => c.Employed),
            new Line<Census>("panels.census.out_of_work", c => c.Workers - c.Employed, Good: Good.Down),
        ]),
        Single("census.educated", "panels.census.educated", c => c.Educated),
        Single("census.skilled", "panels.census.skilled", c => c.Skilled),
    ];

    /// <summary>
    /// Home room is rounded half away from zero: 2.5 shows as 3, and -2.5 as -3.
    /// </summary>
    private static readonly Group<Census>[] Homes =
    [
        Single("census.empty_homes", "panels.census.empty_homes", c => c.VacantHomes, Good.Down),
        Single("census.home_room", "panels.census.home_room", c => (long)Math.Round(c.HomeRoom, MidpointRounding.AwayFromZero)),
    ];

    /// <summary>
    /// Low counts are what is left after the mid ones: 120 retail jobs with 45 mid gives 75 low.
    /// </summary>
    private static readonly Group<Census>[] Jobs =
    [
        Single("census.jobs", "panels.census.jobs", c => c.Jobs, level: Level.Total),
        new("census.retail", "panels.census.retail", Good.Neither, false,
        [
            new Line<Census>("panels.census.retail_low", c => c.RetailJobs - c.RetailMidJobs),
            new Line<Census>("panels.census.retail_mid", c => c.RetailMidJobs),
        ]),
        new("census.office", "panels.census.office", Good.Neither, false,
        [
            new Line<Census>("panels.census.office_low", c => c.OfficeJobs - c.OfficeMidJobs),
            new Line<Census>("panels.census.office_mid", c => c.OfficeMidJobs),
        ]),
        new("census.production", "panels.census.production", Good.Neither, false,
        [
            new Line<Census>("panels.census.manufacturing", c => c.ManufacturingJobs),
            new Line<Census>("panels.census.sites", c => c.SiteJobs),
        ]),
        Single("census.public", "panels.census.public", c => c.PlantJobs),
        new("census.empty_jobs", "panels.census.empty_jobs", Good.Down, false,
        [
            new Line<Census>("panels.census.empty_retail", c => c.VacantRetailJobs),
            new Line<Census>("panels.census.empty_manufacturing", c => c.VacantManufacturingJobs),
            new Line<Census>("panels.census.empty_office", c => c.VacantOfficeJobs),
        ]),
    ];

    /// <summary>A <see cref="GridContainer"/> that lights the rows of its totals with a
    /// band across its full width, standing <see cref="BandPad"/> past each row.</summary>
    private sealed partial class Ledger : GridContainer
    {
        public readonly List<Control> Bands = [];

        /// <summary>
        /// Bands follow their rows' positions, so the grid redraws each time it lays out its
        /// children, as when groups open, close or hide.
        /// </summary>
        public Ledger() => SortChildren += QueueRedraw;

        public override void _Draw()
        {
            // A hidden total leaves no band behind.
            foreach (var cell in Bands)
                if (cell.Visible)
                {
                    // The band spans the grid's whole width, whatever the cell's own width; a head
                    // at y 100 and 20 high gets a band from 97 to 123.
                    var band = new Rect2(0, cell.Position.Y - BandPad,
                        Size.X, cell.Size.Y + 2 * BandPad);
                    DrawStyleBox(Palette.Box(Palette.Raised, null, 3), band);
                }
        }
    }

    /// <summary>Keeps a rule's height in its rows, where margins would scroll away with them.</summary>
    private sealed partial class Ruling : Control
    {
        /// <summary>How many rules, set close enough to read together.</summary>
        public int Lines { get; init; } = 1;

        /// <summary>
        /// Each rule gets a row 8 pixels high of its own.
        /// </summary>
        public Ruling() => CustomMinimumSize = new(0, 8);

        public override void _Draw()
        {
            // Pixel coordinates, so a rule lands on one pixel rather than around it.
            for (var i = 0; i < Lines; i++)
            {
                // Centre on the half-pixel middle, then spread the rules three pixels apart around
                // it. With the 8-pixel height and one rule that gives y = 4 + 0.5 = 4.5; with two
                // rules, 2.5 and 5.5.
                var rule = Mathf.Floor(Size.Y / 2) + .5f - (Lines - 1) * 2 + i * 3;
                DrawLine(new(0, rule), new(Size.X, rule), Palette.Muted, 1);
            }
        }
    }
}
