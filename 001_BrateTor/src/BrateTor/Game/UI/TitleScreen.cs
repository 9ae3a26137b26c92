using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>The title screen: the latest town as a backdrop, and a coloured
/// band beside it holding the wordmark, the actions and the version.</summary>
public partial class TitleScreen : Node
{
    // The band's share of the screen's width.
    const float BandShare = 0.22f;

    // ...but never narrower than the buttons need.
    const float BandMinWidth = ButtonMaxWidth;
    const float ButtonMaxWidth = 360;
    const int BandMargin = 48;
    const float BandOpacity = 0.85f;
    const int VersionMargin = 20;
    const float VersionOpacity = 0.7f;
    const int VersionFontSize = 18;
    const double BackdropFade = 0.5;
    const double LoadingNoticeDelay = 0.2;
    Task<SaveGame?>? _latest;
    SaveGame? _game;
    Button _continue = null!, _new = null!, _settings = null!, _about = null!, _tools = null!, _lotBrowser = null!;
    MarginContainer _buttons = null!, _footer = null!;
    VBoxContainer _mainButtons = null!, _toolsButtons = null!, _column = null!;
    Label _status = null!, _wordmark = null!, _subtitle = null!, _version = null!;
    Panel _background = null!;
    Backdrop _backdrop = null!;
    PanelContainer _band = null!;
    readonly CanvasLayer _menu = new() { Name = "Menu" };
    public required string RegionsFolder { get; init; }
    public KeptTown? Kept { get; init; }
    // Set when coming back from a tool: the screen opens on the Tools column.
    public bool OpenTools { get; init; }
    /// <summary>A town is chosen: play it on.</summary>
    public event Action<SaveGame>? Continue;
    /// <summary>A region is chosen, not a town within it: work it.</summary>
    public event Action? Region;
    /// <summary>New region: the planner.</summary>
    public event Action? NewRegion;
    /// <summary>Load a saved region.</summary>
    public event Action? Load;
    /// <summary>The screen is on: the opening notices wait for it.</summary>
    public event Action? Revealed;
    /// <summary>The Lot Browser.</summary>
    public event Action? LotBrowser;
    /// <summary>Music Player: the music's own screen.</summary>
    public event Action? MusicPlayer;
    Control _splash = null!;
    // Over the screen while the latest town loads.
    LoadingCover _cover = null!;
    // How long before the cover shows its loading line.
    double _splashWait = LoadingNoticeDelay;
    // That the menu is up: the splash and the notice step aside for it.
    bool _revealed;
    // What the screen's looks are laid out for: the look it last asked for.
    string _styled = "";

    /// <summary>That the screen is up - visible and the splash pulled off it -
    /// which is when the opening notices go with it.</summary>
    public bool IsRevealed { get; private set; }

    public override void _Ready()
    {
        _backdrop = new Backdrop { Name = "Backdrop" };
        _backdrop.Shown += () => Reveal(withTown: true);
        _backdrop.Failed += () => Reveal(withTown: false);
        AddChild(_backdrop);

        AddChild(_menu);
        _background = Menu.Background(_menu);
        // The band starts transparent. Reveal either fades it in over the town or makes it opaque
        // at once.
        _band = new PanelContainer { Modulate = new Color(1, 1, 1, 0) };
        _band.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.LeftWide);
        _menu.AddChild(_band);

        _column = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        _column.AddThemeConstantOverride("separation", 10);
        _band.AddChild(_column);

        _footer = new MarginContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkEnd,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _footer.AddThemeConstantOverride("margin_bottom", VersionMargin);
        _version = new Label { Text = GameVersion.Label, HorizontalAlignment = HorizontalAlignment.Center };
        _version.AddThemeFontSizeOverride("font_size", VersionFontSize);
        _footer.AddChild(_version);
        _band.AddChild(_footer);
        // Laid out once before listening for size changes, so the first frame already has its
        // widths.
        Resize();
        GetViewport().SizeChanged += Resize;

        _wordmark = new Label { Text = Strings.Get("screens.title.wordmark"), HorizontalAlignment = HorizontalAlignment.Center };
        _wordmark.AddThemeFontOverride("font", Palette.WordmarkFont());
        _wordmark.AddThemeFontSizeOverride("font_size", 64);
        _subtitle = new Label { Text = Strings.Get("screens.title.subtitle"), HorizontalAlignment = HorizontalAlignment.Center };
        _subtitle.AddThemeFontSizeOverride("font_size", 22);
        var names = new VBoxContainer();
        names.AddThemeConstantOverride("separation", 0);
        names.AddChild(_wordmark);
        names.AddChild(_subtitle);
        _column.AddChild(names);
        _column.AddChild(new Control { CustomMinimumSize = new Vector2(0, 24) });

        _buttons = new MarginContainer();
        _column.AddChild(_buttons);
        // Two columns in the same slot: the menu's buttons, and the tools in
        // their place.
        var main = _mainButtons = new VBoxContainer();
        main.AddThemeConstantOverride("separation", 10);
        _buttons.AddChild(main);
        var tools = _toolsButtons = new VBoxContainer { Visible = false, SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        tools.AddThemeConstantOverride("separation", 10);
        _buttons.AddChild(tools);
        // Checked once, on the screen thread. Region and Load stay disabled when there are no
        // regions.
        bool regions = Menu.Regions(RegionsFolder).Any();
        _continue = AddButton(main, Strings.Get("screens.title.continue"), () => Continue?.Invoke(_game!));
        _continue.Disabled = true;
        AddButton(main, Strings.Get("screens.title.region"), () => Region?.Invoke()).Disabled = !regions;
        _new = AddButton(main, Strings.Get("screens.title.new"), () => NewRegion?.Invoke());
        AddButton(main, Strings.Get("screens.title.load"), () => Load?.Invoke()).Disabled = !regions;
        _tools = AddButton(main, Strings.Get("screens.title.tools"), () => ShowTools(true));
        _settings = AddButton(main, Strings.Get("screens.title.settings"), () => OpenSettings());
        _about = AddButton(main, Strings.Get("screens.title.about"), () => OpenAbout());
        AddButton(main, Strings.Get("screens.title.quit"), () => GetTree().Quit());
        _lotBrowser = AddButton(tools, Strings.Get("screens.title.lot_browser"), () => LotBrowser?.Invoke());
        AddButton(tools, Strings.Get("screens.title.music_player"), () => MusicPlayer?.Invoke());
        AddButton(tools, Strings.Get("screens.title.back"), () => ShowTools(false));
        // Back from a tool lands here, on the Tools column.
        if (OpenTools)
        {
            // Deferred so the height that ShowTools locks is measured after Restyle below has
            // given the band its theme.
            Callable.From(() => ShowTools(true)).CallDeferred();
        }
        _status = new Label { Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _column.AddChild(_status);
        Restyle();
        Settings.Changed += Restyle;

        _splash = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        _splash.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _menu.AddChild(_splash);
        _cover = new() { Text = Strings.Get("screens.loading") };
        _cover.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _splash.AddChild(_cover);

        // Off the screen thread: looking through the saves can be slow.
        var folder = RegionsFolder;
        // The lambda reads the local copy, not this node, from the worker thread.
        _latest = Task.Run(() => SaveGames.Latest(folder));
    }

    /// <summary>The menu comes up: the splash fades out, and with a town to
    /// show, the flat background fades away and the band in over it.</summary>
    void Reveal(bool withTown)
    {
        // The backdrop's Shown or Failed and the save check in _Process can each call this, so
        // only the first call counts.
        if (_revealed) { return; }

        _revealed = true;
        LoadingLines.Started();
        // The splash lets clicks through while it fades.
        _splash.MouseFilter = Control.MouseFilterEnum.Ignore;
        var out_ = CreateTween();
        out_.TweenProperty(_splash, "modulate:a", 0f, 0.5);
        // The splash is freed once it has faded out.
        out_.TweenCallback(Callable.From(_splash.QueueFree));
        if (!withTown)
        {
            _band.Modulate = Colors.White;
            Shown();
        }
        else
        {
            var back = CreateTween().SetParallel();
            back.TweenProperty(_background, "modulate:a", 0f, BackdropFade);
            back.TweenProperty(_band, "modulate:a", 1f, BackdropFade);
            // Chained after the parallel fades, so IsRevealed and Revealed come only once the band
            // is fully in.
            back.Chain().TweenCallback(Callable.From(Shown));
        }

        // The main column or the tools one, whichever is up.
        (_toolsButtons.Visible ? _lotBrowser : _continue.Disabled ? _new : _continue).GrabFocus();
    }

    // Hides the main column and shows the tools one, or back, focus following
    // each way: to the first tool, or the "Tools" that opens them. The slot's
    // height is the main column's, locked first when going in, so Back lands
    // at the Tools button in its place.
    void ShowTools(bool show)
    {
        if (show)
        {
            // The main column's height is measured while it is still visible. Without this, the
            // slot would shrink to the shorter tools column and Back would move the buttons.
            _buttons.CustomMinimumSize = new Vector2(0, _mainButtons.GetCombinedMinimumSize().Y);
        }
        _mainButtons.Visible = !show;
        _toolsButtons.Visible = show;
        // Before the reveal, the splash covers the menu, and Reveal sets focus itself.
        if (_revealed) { (show ? _lotBrowser : _tools).GrabFocus(); }
    }

    // Cancel goes back to the main column from the tools.
    public override void _UnhandledInput(InputEvent e)
    {
        // While the About panel is up the band is hidden, so cancel is left to that panel.
        if (_toolsButtons.Visible && _band.Visible && e.IsActionPressed("ui_cancel"))
        {
            GetViewport().SetInputAsHandled();
            ShowTools(false);
        }
    }

    void Shown()
    {
        IsRevealed = true;
        Revealed?.Invoke();
    }

    public override void _ExitTree()
    {
        // Settings.Changed is a static event, so without this it would keep calling into this
        // screen after it is gone.
        Settings.Changed -= Restyle;
        GetViewport().SizeChanged -= Resize;
    }

    // The band's width, and the width the column takes up inside it.
    void Resize()
    {
        // The band takes 22% of the width, but never less than 360. At 1920 wide it is 422.4 and
        // the column gets 326.4; at 1280 wide the band is held at 360 and the column gets 264.
        float width = Mathf.Max(BandMinWidth, GetViewport().GetVisibleRect().Size.X * BandShare);
        _band.OffsetRight = width;
        // The 96 is the band's margin of 48 on each side, so the column fits inside the panel's
        // padding.
        var size = new Vector2(Mathf.Min(ButtonMaxWidth, width - 96), 0);
        _column.CustomMinimumSize = size;
        _footer.CustomMinimumSize = size;
    }

    // Only when the look has changed since it was last laid out.
    void Restyle()
    {
        // A settings change that leaves the look as it was does not rebuild themes.
        if (_styled == Palette.Current.Id) { return; }

        _styled = Palette.Current.Id;
        _background.Theme = Menu.BuildTheme();
        _band.Theme = Menu.BandTheme();
        _band.AddThemeStyleboxOverride("panel", Menu.BandBox(BandOpacity, BandMargin));
        _wordmark.AddThemeColorOverride("font_color", Palette.BandText);
        _subtitle.AddThemeColorOverride("font_color", Palette.BandText);
        _version.AddThemeColorOverride("font_color", Palette.BandText with { A = VersionOpacity });
        Menu.Primary(_continue);
        // On the flat screen colour.
        _background.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = Palette.Screen });
    }

    public void OpenSettings(string group = "general")
    {
        var panel = new SettingsPanel { StartGroup = group };
        panel.Closed += () =>
        {
            panel.QueueFree();
            _settings.GrabFocus();
        };
        _menu.AddChild(panel);
    }

    void OpenAbout(bool fromLicenses = false)
    {
        // The band steps aside while the panel is up.
        _band.Visible = false;
        var panel = new AboutPanel { FocusLicenses = fromLicenses };
        panel.Closed += () =>
        {
            panel.QueueFree();
            _band.Visible = true;
            _about.GrabFocus();
        };
        panel.LicensesPressed += () =>
        {
            // The band stays hidden across the licenses panel. Reopening About keeps it hidden
            // until that panel's Closed.
            panel.QueueFree();
            var licenses = new LicensesPanel();
            // Back returns to the panel that opened it, not all the way out.
            licenses.Back += () =>
            {
                licenses.QueueFree();
                // Reopened with focus on its licenses button, where the user left it.
                OpenAbout(fromLicenses: true);
            };
            _menu.AddChild(licenses);
        };
        _menu.AddChild(panel);
    }

    static Button AddButton(VBoxContainer column, string text, Action pressed)
    {
        var button = new Button { Text = text };
        button.CustomMinimumSize = new Vector2(0, 40);
        button.AddThemeFontSizeOverride("font_size", 20);
        button.Pressed += pressed;
        column.AddChild(button);
        return button;
    }

    /// <summary>What's wrong, set under the buttons: a saved game the game can't
    /// open, most likely.</summary>
    public void ShowProblem(string message)
    {
        _status.Text = message;
        _status.Visible = true;
    }

    public override void _Process(double delta)
    {
        // After a short wait, the cover shows its loading line.
        if (!_revealed && (_splashWait -= delta) is <= 0)
        {
            _cover.ShowNotice(true);
        }
        // Read once into a local. Clearing _latest below means the result is handled on one frame
        // only.
        var task = _latest;
        if (task is null || !task.IsCompleted) { return; }

        _latest = null;
        if (task.IsFaulted)
        {
            // Task.Run wraps the failure in an AggregateException, so the save's own error is the
            // inner one.
            GD.PushError("can't look for saves: " + task.Exception!.InnerException?.Message);
            Reveal(withTown: false);
            return;
        }
        var game = task.Result;
        // No town: the menu is all there is.
        if (game is null)
        {
            Reveal(withTown: false);
            return;
        }

        // Continue is enabled and _game is set in the same frame, so a click can never find _game
        // null.
        _continue.Disabled = false;
        _game = game;
        // The town kept in memory from before is reused rather than loaded again from its path.
        if (Kept is { } kept && kept.Matches(game.Path))
        {
            // The town kept from before is the latest: it's shown as it is.
            _backdrop.Show(kept.City);
            return;
        }

        // The cover stays up until the backdrop raises Shown or Failed, and either one brings up
        // the menu.
        _backdrop.Load(game.Path);
    }
}
