using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

// The mailbox: a list down the left, the open letter on the right. The pin on the
// strip wears the unread count; this window is why to go.
public partial class MailWindow : FloatingPanel
{
    const int ListWidth = 220;

    // The whole lower-cased catalogue, each row's id and its wording. The send predicates
    // live in the sim's Milestones table; this is only how each of theirs is seen.
    public static readonly IReadOnlyDictionary<string, (string Title, string Body)> Letters =
        new Dictionary<string, (string, string)>
        {
            ["welcome"]      = ("mail.welcome.title", "mail.welcome.body"),
            ["zoning"]       = ("mail.zoning.title", "mail.zoning.body"),
            ["tutorial_end"] = ("mail.tutorial_end.title", "mail.tutorial_end.body"),
            ["mayors_house"] = ("mail.mayors_house.title", "mail.mayors_house.body"),
            ["offices"]      = ("mail.offices.title", "mail.offices.body"),
            ["water"]        = ("mail.water.title", "mail.water.body"),
            ["school"]       = ("mail.school.title", "mail.school.body"),
            ["clinic"]       = ("mail.clinic.title", "mail.clinic.body"),
            ["safety"]       = ("mail.safety.title", "mail.safety.body"),
            ["apartments"]   = ("mail.apartments.title", "mail.apartments.body"),
        };

    public required SimHost Host { get; init; }
    public required Mirror Mirror { get; init; }

    // The pin counts what the mayor still hasn't opened.
    public int Unread => Sent().Count(e => !IsRead(e.Id));

    // What the town has actually sent, letter by letter, in the order it sent them.
    // Each `Milestones` row's own tick; a news letter's own stamp.
    List<(string Id, int Tick)> Sent()
    {
        var list = new List<(string Id, int Tick)>();
        for (var k = 0; k < Mirror.Milestones.Length; k++)
            if (Letters.ContainsKey(Mirror.Milestones[k]))
                list.Add((Mirror.Milestones[k],
                    k < Mirror.MilestoneTicks.Length ? Mirror.MilestoneTicks[k] : Mirror.Tick));
        for (var i = 0; i < Mirror.News.Length; i++)
            list.Add((NewsLetter.IdOf(i), Mirror.News[i].Tick));
        // Sorted ascending by tick; OrderBy is stable, so a milestone and a news letter on the
        // same tick keep milestone-then-news order. Refresh walks the list backwards to draw it
        // newest first.
        return list.OrderBy(l => l.Tick).ToList();
    }

    /// <summary>
    /// Ids opened here but not yet reflected in the mirror's read state. IsRead checks this set
    /// first, so a letter stops counting as unread the moment it is opened. Unsend takes an id back
    /// out.
    /// </summary>
    readonly HashSet<string> _sent = [];   // read here before the sim says so
    readonly ButtonGroup _group = new();
    VBoxContainer _list = null!;
    Label _empty = null!;
    Control _letter = null!;
    Label _title = null!, _date = null!, _text = null!, _opens = null!;
    (int, int) _listed = (-1, -1);   // rows, unread: what's already drawn
    string _picked = null!;

    // The game holds still while the mailbox is open and goes back to its speed on close.
    Speed _resume = Speed.X1;

    /// <summary>
    /// Strings.Reloaded is static, so the window unsubscribes here to stop a freed window from
    /// being called.
    /// </summary>
    public override void _ExitTree() => Strings.Reloaded -= Reword;

    public override void _Ready()
    {
        base._Ready();
        // Hidden before VisibilityChanged is hooked, so this first hide does not try to restore a
        // speed.
        Visible = false;
        Strings.Reloaded += Reword;
        VisibilityChanged += () =>
        {
            // The speed is restored only if the game is still paused on close. A speed the player
            // picked while the window was open is kept.
            if (Visible) { _resume = Mirror.Speed; Host.SetSpeed(Speed.Paused); }
            else if (Mirror.Speed == Speed.Paused) Host.SetSpeed(_resume);
        };
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 8);
        AddChild(v);

        var header = new HBoxContainer();
        var title = new Label { Text = Strings.Get("mail.title"), ThemeTypeVariation = "StrongLabel",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        Handle(title);
        header.AddChild(title);
        var close = new Button { Text = "x", FocusMode = Control.FocusModeEnum.None };
        close.Pressed += () => Visible = false;
        header.AddChild(close);
        v.AddChild(header);

        _empty = new Label { Text = Strings.Get("mail.empty") };
        v.AddChild(_empty);

        // The inbox and the letter side by side, a separator between them.
        var columns = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        columns.AddThemeConstantOverride("separation", 12);
        v.AddChild(columns);

        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(ListWidth, 0),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        columns.AddChild(scroll);
        _list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_list);

        columns.AddChild(new VSeparator());

        var pane = new ScrollContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        columns.AddChild(pane);
        var letter = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        letter.AddThemeConstantOverride("separation", 6);
        pane.AddChild(letter);

        _title = new Label { ThemeTypeVariation = "StrongLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _title.AddThemeFontSizeOverride("font_size", 20);
        letter.AddChild(_title);
        _date = new Label();
        letter.AddChild(_date);
        _text = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        letter.AddChild(_text);
        _opens = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        letter.AddChild(_opens);

        // The whole two-column area, so an empty mailbox hides the list and the letter together.
        _letter = columns;
    }

    public void Toggle()
    {
        if (Visible) { Visible = false; return; }
        Visible = true;
        // Refresh does nothing while hidden, so the stored counts may be out of date. Reset them
        // to force a redraw.
        _listed = (-1, -1);   // drawn at one size, not drawn between openings
        var sent = Sent();
        // The rows must exist before Pick so that Show can press the matching one.
        Refresh();
        // Sent is oldest first, so this finds the oldest unread letter. With nothing unread, the
        // tuple default has a null Id, and the newest letter is opened instead.
        var first = sent.FirstOrDefault(l => !IsRead(l.Id)).Id
            ?? (sent.Count > 0 ? sent[^1].Id : null);
        if (first != null) Pick(first);
    }

    // Rebuilt only when a letter arrives or one is read — the inbox is not drawn on
    // every tick, and when it is, an unchanged inbox does not blink.
    public void Refresh()
    {
        if (!Visible) return;
        var sent = Sent();
        int unread = sent.Count(l => !IsRead(l.Id));
        // Picking a letter that is already read changes neither count. Show moves the highlight
        // itself without a rebuild.
        if ((sent.Count, unread) == _listed) return;
        _listed = (sent.Count, unread);
        _empty.Visible = sent.Count == 0;
        _letter.Visible = sent.Count > 0;
        foreach (var child in _list.GetChildren())
        {
            // Removed right away, not only queued for freeing, so that Show's GetChildren never
            // matches a stale row.
            _list.RemoveChild(child);
            child.QueueFree();
        }
        for (var k = sent.Count - 1; k >= 0; k--)   // newest first
        {
            var (id, tick) = sent[k];
            bool read = IsRead(id);
            var row = new Button
            {
                Text = (read ? "" : "● ") + TitleOf(id) + "\n" + Names.Date(GameDate.FromTick(tick)),
                ToggleMode = true,
                ButtonGroup = _group,
                FocusMode = Control.FocusModeEnum.None,
                Alignment = HorizontalAlignment.Left,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                ButtonPressed = id == _picked,
            };
            row.AddThemeFontOverride("font", Palette.LoadFont(read ? "Medium" : "SemiBold"));
            if (read) row.AddThemeColorOverride("font_color", Palette.Muted);
            row.SetMeta("id", id);
            row.Pressed += () => Pick(id);
            _list.AddChild(row);
        }
    }

    void Pick(string id)
    {
        // Show sets _picked first, so the list Refresh rebuilds below keeps this row pressed.
        Show(id);
        if (!IsRead(id))   // reading marks it, and the pin stops counting it
        {
            _sent.Add(id);
            Host.Enqueue(new ReadMailCmd(id));
            Refresh();   // this window mirroring what arrives, not waiting for it
        }
    }

    void Show(string id)
    {
        _picked = id;
        Palette.Paint(_date, Palette.Muted);
        foreach (var b in _list.GetChildren().OfType<Button>())
            b.SetPressedNoSignal((string)b.GetMeta("id") == id);
        _title.Text = TitleOf(id);
        var news = NewsOf(id);
        if (news != null)
        {
            _date.Text = Names.Date(GameDate.FromTick(news.Tick));
            _text.Text = NewsBody(news);
            _opens.Visible = false;
            return;
        }
        var k = Array.IndexOf(Mirror.Milestones, id);
        // A milestone with a position but no tick gets an empty date from DateOf.
        _date.Text = k >= 0 ? DateOf(k) : Names.Date(Mirror.Date);   // a tutorial line has no calendar
        _text.Text = Strings.Get(Letters[id].Body,
            ("population", Milestones.Population(id, Mirror.Tuning)));
        var unlocked = Milestones.Opens(id, Mirror.Tuning)
            .Select(o => Strings.Get("mail.opens.item",
                ("density", Names.Density(o.Zone, o.Density)), ("zone", ZoneName(o.Zone))))
            .ToList();
        // The landmark letters name the buildings they open too.
        unlocked.AddRange(Milestones.Buildings(id).Select(Tools.BuildingName));
        _opens.Text = unlocked.Count > 0 ? Strings.Get("mail.opens", ("list", string.Join(", ", unlocked))) : "";
        _opens.Visible = unlocked.Count > 0;
    }

    // A news letter by id, or null for a milestone one.
    NewsLetter? NewsOf(string id)
    {
        var k = NewsLetter.IndexOf(id);
        // IndexOf is negative for milestone ids; the upper bound covers a news id the mirror no
        // longer holds.
        return k < 0 || k >= Mirror.News.Length ? null : Mirror.News[k];
    }

    // Looked up on every draw, so a language change shows on the next one.
    string TitleOf(string id)
    {
        if (NewsOf(id) is { } news)
            return Strings.Get(news.Kind switch
            {
                NewsKind.Debt => "mail.debt.title",
                NewsKind.Fires => "mail.fires.title",
                NewsKind.Crossings => "mail.crossings.title",
                _ => "mail.water.shortage.title",
            });
        return Strings.Get(Letters[id].Title);
    }
    static string NewsBody(NewsLetter news)
    {
        var v = news.Values;
        switch (news.Kind)
        {
            case NewsKind.Debt:
                return Strings.Plural("mail.debt.body", v[1], ("funds", Tools.Money(v[0])), ("months", v[1]));
            case NewsKind.Fires:
                var lots = new List<string>();
                if (v[0] > 0) lots.Add(Strings.Plural("mail.fires.homes", v[0], ("count", v[0])));
                if (v[1] > 0) lots.Add(Strings.Plural("mail.fires.shops", v[1], ("count", v[1])));
                if (v[2] > 0) lots.Add(Strings.Plural("mail.fires.factories", v[2], ("count", v[2])));
                if (v[3] > 0) lots.Add(Strings.Plural("mail.fires.offices", v[3], ("count", v[3])));
                // If every count is zero, the list is empty and the body gets an empty join.
                return Strings.Get("mail.fires.body", ("lots", string.Join(", ", lots)));
            case NewsKind.Crossings:
                var parts = new List<string>();
                if (v[0] > 0) parts.Add(Strings.Plural("mail.crossings.opened", v[0], ("count", v[0])));
                if (v[1] > 0) parts.Add(Strings.Plural("mail.crossings.closed", v[1], ("count", v[1])));
                // Empty when both counts are zero.
                return string.Join(" ", parts);
            default:
                return Strings.Plural("mail.water.shortage.body", v[0], ("lots", v[0]));
        }
    }

    // Shows what a letter looks like: opens the window on it without reading it. By id.
    public void Preview(string id)
    {
        if (!Visible) Visible = true;
        _listed = (-1, -1);   // a letter may already be in the inbox; the list must show it
        Refresh();
        // A previewed letter may not have been sent yet. Force the letter side visible even when
        // Refresh found an empty inbox.
        _empty.Visible = false;
        _letter.Visible = true;
        Show(id);
    }

    // A preview is nobody's to read: after `Preview` the inbox must look as unread as it
    // was, and so must the pin.
    public void Unsend(string id)
    {
        // Without the local mark, IsRead falls back to what the mirror records.
        _sent.Remove(id);
        _listed = (-1, -1);   // the inbox is whatever it is unread, not whatever the preview last showed
    }

    // `Strings.Reloaded`: the open window follows a language change — title, date and
    // text are re-read, not left as drawn.
    void Reword()
    {
        if (!Visible) return;
        _listed = (-1, -1);   // the rows' titles are strings too
        Refresh();
        // Nothing has been picked before the first letter is opened.
        if (_picked is { } id) { _empty.Visible = false; _letter.Visible = true; Show(id); }
    }

    bool IsRead(string id)
    {
        if (_sent.Contains(id)) return true;
        // News carries its own read flag; milestone letters are read once their id is in MailRead.
        return NewsOf(id) is { } news ? news.Read : Array.Exists(Mirror.MailRead, r => r == id);
    }

    string DateOf(int k)
        => k >= 0 && k < Mirror.MilestoneTicks.Length
            ? Names.Date(GameDate.FromTick(Mirror.MilestoneTicks[k])) : "";

    static string ZoneName(Zone zone) => zone switch
    {
        Zone.Housing => Strings.Get("common.zone.housing"),
        Zone.Retail => Strings.Get("common.zone.retail"),
        Zone.Office => Strings.Get("common.zone.office"),
        _ => Strings.Get("common.zone.production"),
    };

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Visible || !e.IsActionPressed("cancel") || e.IsEcho()) return;
        // Marked as handled, so nothing else also reacts to this same cancel press.
        GetViewport().SetInputAsHandled();
        Visible = false;
    }
}
