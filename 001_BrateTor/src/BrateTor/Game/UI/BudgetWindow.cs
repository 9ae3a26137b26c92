using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

// The window for taxes, trade, and two reports. The first is the last finished month: income
// and each spend line of the budget. The second is the history of every recorded month, redrawn
// only when a new month has been added.
public partial class BudgetWindow : PanelContainer
{
    // The taxed zones, in their order on the page and in their index into TaxRates.
    private static readonly Zone[] Zones = { Zone.Housing, Zone.Retail, Zone.Manufacturing };

    // The rows of the trade table, in the order of Trade's per-industry figures.
    private static readonly string[] TradeKeys =
    {
        "panels.budget.trade.mining", "panels.budget.trade.farming",
        "panels.budget.trade.forestry", "panels.budget.trade.factories",
    };

    private readonly HSlider[] _sliders = new HSlider[3];
    private readonly Label[] _rates = new Label[3];
    /// <summary>
    /// The rate last sent for each zone and not yet seen in the mirror, or null when nothing is
    /// pending.
    /// </summary>
    private readonly int?[] _sent = new int?[3];

    private Label _lastTitle = null!;
    private InfoGrid _last = null!;
    private GridContainer _history = null!;
    /// <summary>
    /// Tick of the newest month drawn. It starts at -1, which never matches, so the first Refresh
    /// always draws, even with no months yet.
    /// </summary>
    private int _historyTick = -1;
    private InfoGrid _supply = null!;
    private InfoGrid _turnover = null!;
    /// <summary>
    /// Indexed by industry row, then by column in the order made, to town, sold, unsold.
    /// </summary>
    private readonly Label[,] _trade = new Label[4, 4];

    // Raised with the new rate whenever a tax slider moves.
    public event Action<SetTaxRateCmd>? TaxRateChanged;

    public override void _Ready()
    {
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 8);
        AddChild(column);

        var header = new HBoxContainer();
        header.AddChild(new Label
        {
            Text = Strings.Get("panels.budget.title"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        });
        var close = new Button { Text = "x", FocusMode = FocusModeEnum.None };
        close.Pressed += () => { Visible = false; };
        header.AddChild(close);
        column.AddChild(header);

        // The writing side and the reading side sit in two columns, since the statistics
        // report is a long list and stacking two long lists made the whole thing too tall to
        // read at the game's own size.
        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 16);
        column.AddChild(columns);

        var taxes = new VBoxContainer();
        taxes.AddThemeConstantOverride("separation", 8);
        columns.AddChild(taxes);

        columns.AddChild(new VSeparator());

        var report = new VBoxContainer();
        columns.AddChild(report);

        // From here on the tax controls and last-month report go into the left column.
        column = taxes;
        column.AddChild(new Label { Text = Strings.Get("panels.budget.taxes") });
        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 12);
        foreach (Zone zone in Zones)
        {
            // Zones, TaxRates and the three arrays above all share this index. The lambda captures
            // i and zone per iteration.
            int i = zone.Index();
            // Whole rates from 0 to 20 only.
            var slider = new HSlider
            {
                MinValue = 0,
                MaxValue = 20,
                Step = 1,
                CustomMinimumSize = new Vector2(160, 0),
                FocusMode = FocusModeEnum.None,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            slider.ValueChanged += v =>
            {
                // The rate is recorded as pending before the command goes out, so a Refresh in
                // between never shows the older mirrored rate.
                _sent[i] = (int)v;
                _rates[i].Text = Rate((int)v);
                TaxRateChanged?.Invoke(new SetTaxRateCmd(zone, (int)v));
            };
            _sliders[i] = slider;
            _rates[i] = new Label { CustomMinimumSize = new Vector2(40, 0) };
            grid.AddChild(new Label { Text = ZoneName(zone) });
            grid.AddChild(slider);
            grid.AddChild(_rates[i]);
        }
        column.AddChild(grid);

        column.AddChild(new HSeparator());
        _lastTitle = new Label();
        column.AddChild(_lastTitle);
        _last = new InfoGrid();
        column.AddChild(_last);

        // Everything below goes into the right-hand reading column.
        column = report;
        column.AddChild(new Label { Text = Strings.Get("panels.budget.history") });
        _history = new GridContainer { Columns = 4 };
        _history.AddThemeConstantOverride("h_separation", 16);
        column.AddChild(_history);

        column.AddChild(new HSeparator());
        column.AddChild(new Label { Text = Strings.Get("panels.budget.supply") });
        _supply = new InfoGrid();
        column.AddChild(_supply);

        column.AddChild(new Label { Text = Strings.Get("panels.budget.trade") });
        var block = new GridContainer { Columns = 5 };
        block.AddThemeConstantOverride("h_separation", 16);
        // Blank corner cell, so the four column headers sit over the number columns and not over
        // the industry names.
        block.AddChild(new Label());
        foreach (string key in new[]
        {
            "panels.budget.col.made", "panels.budget.col.to_town",
            "panels.budget.col.sold", "panels.budget.col.unsold",
        })
            block.AddChild(Right(Strings.Get(key)));
        // Four rows, one per entry in TradeKeys. The five grid columns hold the name plus made, to
        // town, sold and unsold.
        for (int n = 0; n < 4; n++)
        {
            block.AddChild(new Label { Text = Strings.Get(TradeKeys[n]) });
            for (int c = 0; c < 4; c++)
                block.AddChild(_trade[n, c] = Right("0"));
        }
        column.AddChild(block);

        column.AddChild(new HSeparator());
        column.AddChild(new Label { Text = Strings.Get("panels.budget.turnover") });
        _turnover = new InfoGrid();
        column.AddChild(_turnover);

        // Starts hidden. Refresh does no work until the window is shown.
        Visible = false;
    }

    // Does nothing while the window is closed. The sliders, supply, trade and turnover figures
    // are updated on every call; the last month and the history only when the newest month
    // differs from the one last drawn.
    public void Refresh(Host.Mirror m)
    {
        if (!Visible)
            return;

        // A rate just sent stays on screen until the mirrored rate agrees with it; after that
        // the mirrored rate is shown.
        foreach (Zone zone in Zones)
        {
            int i = zone.Index();
            int real = m.TaxRates[i];
            if (_sent[i] is { } sent)
            {
                // The mirror still holds the old rate while the command is in flight. Skipping
                // here keeps the slider from jumping back to it under the player's hand.
                if (sent != real)
                    continue;
                _sent[i] = null;
            }
            // SetValueNoSignal keeps ValueChanged from firing. Otherwise every refresh would send
            // a fresh SetTaxRateCmd and mark the rate as pending again.
            _sliders[i].SetValueNoSignal(real);
            _rates[i].Text = Rate(real);
        }

        RefreshSupply(m.Facts);
        IReadOnlyList<MonthlyBudget> history = m.BudgetHistory;
        // With no months n is 0. It differs from -1, so the "none yet" state is still drawn once.
        int n = history.Count > 0 ? history[^1].Tick : 0;
        // Nothing new, so the last month and the history are left as they are. Only the figures
        // above are refreshed each call.
        if (n == _historyTick)
            return;
        _historyTick = n;

        // The newest finished month, income lines first, then each upkeep line as a negative
        // amount, then the net.
        if (history.Count == 0)
        {
            _lastTitle.Text = Strings.Get("panels.budget.none_yet");
            // An empty list clears any rows left from an earlier draw.
            _last.SetRows(Array.Empty<(string, string)>());
        }
        else
        {
            MonthlyBudget last = history[^1];
            _lastTitle.Text = Strings.Get("panels.budget.last_month", ("month", Month(last)));
            _last.SetRows(
            [
                (Strings.Get("panels.budget.housing_tax_low"),
                    Money(last.HousingTaxLow)),
                (Strings.Get("panels.budget.housing_tax_mid"),
                    Money(last.HousingTaxMid)),
                (Strings.Get("panels.budget.retail_tax"), Money(last.RetailTax)),
                (Strings.Get("panels.budget.production_tax"),
                    Money(last.ManufacturingTax)),
                (Strings.Get("panels.budget.extraction_tax"),
                    Money(last.ExtractionTax)),
                (Strings.Get("panels.budget.road_upkeep"), Money(-last.RoadUpkeep)),
                (Strings.Get("panels.budget.line_upkeep"), Money(-last.LineUpkeep)),
                (Strings.Get("panels.budget.rail_upkeep"), Money(-last.RailUpkeep)),
                (Strings.Get("panels.budget.path_upkeep"), Money(-last.PathUpkeep)),
                (Strings.Get("panels.budget.building_upkeep"), Money(-last.BuildingUpkeep)),
                (Strings.Get("panels.budget.net"), Money(last.Net)),
            ]);
        }

        // Every recorded month, newest first, under a header row; empty while there are none.
        foreach (Node child in _history.GetChildren())
            child.QueueFree();
        // Old rows are already queued for freeing, so with no months the grid ends up without even
        // a header.
        if (history.Count == 0)
            return;
        foreach (string key in new[]
        {
            "panels.budget.col.month", "panels.budget.col.income",
            "panels.budget.col.expense", "panels.budget.col.net",
        })
            _history.AddChild(new Label { Text = Strings.Get(key) });
        // History is stored oldest first, so walking it backwards lists the newest month at the
        // top.
        for (int k = history.Count - 1; k >= 0; k--)
        {
            MonthlyBudget b = history[k];
            _history.AddChild(new Label { Text = Month(b) });
            _history.AddChild(Right(Money(b.Income)));
            // Expense is shown negated, as a spend, matching the upkeep lines of the last month.
            _history.AddChild(Right(Money(-b.Expense)));
            Label net = Right(Money(b.Net));
            // A net of exactly zero counts as a gain.
            net.AddThemeColorOverride("font_color", b.Net >= 0 ? Palette.Gain : Palette.Alarm);
            _history.AddChild(net);
        }
    }

    // The supply, trade and turnover readings from the current town facts.
    private void RefreshSupply(TownFacts facts)
    {
        Trade t = facts.Trade;
        // Industry's need, outside sales against the market, and filled mid-level jobs.
        _supply.SetRows(
        [
            (Strings.Get("panels.budget.industry_need"),
                Strings.Plural("panels.budget.need_jobs", Whole(t.Need),
                    ("count", Whole(t.Need)))),
            (Strings.Get("panels.budget.external_sales"),
                Strings.Get("panels.budget.sales_value", ("sold", Whole(t.Sold.Sum())),
                                                         ("market", Whole(t.Market)))),
            (Strings.Get("panels.budget.mid_filled"),
                Strings.Get("panels.budget.filled_value", ("filled", facts.MidFilled),
                                                          ("jobs", facts.MidJobs))),
        ]);

        // Four industries, in the order of TradeKeys and of _trade's rows.
        for (int i = 0; i < 4; i++)
        {
            _trade[i, 0].Text = Number(t.Made[i]);
            _trade[i, 1].Text = Number(t.Served[i]);
            _trade[i, 2].Text = Number(t.Sold[i]);
            _trade[i, 3].Text = Number(t.Unsold[i]);
        }
        Turnover tv = facts.Turnover;
        _turnover.SetRows(
        [
            (Strings.Get("panels.budget.turnover.moved"), Number(tv.Moved)),
            (Strings.Get("panels.budget.turnover.left"), Number(tv.Left)),
            (Strings.Get("panels.budget.turnover.share"),
                Percent(Turnover.Share(tv.Moved + tv.Left, tv.Households))),
            (Strings.Get("panels.budget.turnover.shops"),
                Strings.Get("panels.budget.count_share", ("count", tv.Shops),
                    ("share", Percent(Turnover.Share(tv.Shops, tv.ShopsOpen))))),
            (Strings.Get("panels.budget.turnover.factories"),
                Strings.Get("panels.budget.count_share", ("count", tv.Factories),
                    ("share", Percent(Turnover.Share(tv.Factories, tv.FactoriesOpen))))),
        ]);
    }

    public void Toggle()
    {
        Visible = !Visible;
        // Force the next Refresh to redraw the last month and the history.
        _historyTick = -1;
    }

    // The month a budget covers: the one containing the tick just before the budget's own.
    private static string Month(MonthlyBudget b) => Names.MonthAndYear(GameDate.FromTick(b.Tick - 1));
    private static string Money(long v) => Names.Money(v);
    // A quantity rounded to a whole number, for the trade and turnover rows.
    private static string Number(double n) => TextFormat.Show(Whole(n), Strings.Culture);
    /// <summary>
    /// Halves round away from zero, unlike Math.Round's default: 2.5 becomes 3 and -2.5 becomes -3,
    /// where the default gives 2 and -2.
    /// </summary>
    private static long Whole(double n) => (long)Math.Round(n, MidpointRounding.AwayFromZero);
    // A share, culture's own way: 0.043 is 4.3 %.
    private static string Percent(double share) => share.ToString("P1", Strings.Culture);
    // The rate shown beside each tax slider.
    private static string Rate(int rate) => Strings.Get("panels.budget.rate", ("rate", rate));
    private static string ZoneName(Zone zone) => zone switch
    {
        Zone.Housing => Strings.Get("common.zone.housing"),
        Zone.Retail => Strings.Get("common.zone.retail"),
        _ => Strings.Get("common.zone.production"),
    };

    // A right-aligned label, so each number lines up in its column.
    private static Label Right(string text) => new() { Text = text, HorizontalAlignment = HorizontalAlignment.Right };
}
