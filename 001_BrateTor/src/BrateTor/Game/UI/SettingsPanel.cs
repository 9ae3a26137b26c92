/*
 * Builds a modal settings dialog in code: a dimmed backdrop, a centred panel with a title and
 * rule, a column of toggle buttons that switch between pages, and a Close button. Each field's
 * selection handler only writes to Settings, while Refresh, run once at build time and then on
 * every Settings.Changed, reads Settings back into every control, so the controls show stored
 * values rather than their own state. The hotbar page opens a BuildPanel overlay for one set and
 * slot, remembered until Assigned writes the choice through Hotbar. Layout resizes the panel with
 * the window, then defers fitting the hotbar until the panel has measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace BrateTor.Game.UI;

/// <summary>
/// Settings, modelled as a dialog box: a column of group buttons down the left, one group's page of
/// fields filling the main area, and Close below the page.
/// </summary>
public partial class SettingsPanel : Control
{
    /// <summary>
    /// The panel's minimum size as a fraction of this control's size; a 1600 by 900 window asks for
    /// 1120 by 630.
    /// </summary>
    const float PanelShare  = 0.7f;
    const int   TitleSize   = 32;
    /// <summary>
    /// Letter spacing as a fraction of the title size: 0.18 times 32 gives 5.76 passed to
    /// Menu.Spaced.
    /// </summary>
    const float TitleSpacing = 0.18f;
    const int   GroupWidth  = 200;
    const int   ScrollRoom  = 16;          // the page and each group's fields stand a step apart
    const int   GroupFontSize = 18;        // the group buttons fall to this face so one word fits the width
    const int   HeadingSize   = 22;        // each group's own title, set on its own page not in the picker
    const int   LabelWidth  = 160;
    const int   ControlWidth = 280;
    /// <summary>
    /// The order must match the AddGroup calls in _Ready, because the index of StartGroup here
    /// picks the entry in _groups.
    /// </summary>
    public static readonly string[] GroupIds = ["general", "graphics", "sound", "keys", "hotbar"];
    /// <summary>
    /// An id not found in GroupIds opens the first group, because the -1 from IndexOf is clamped to
    /// 0.
    /// </summary>
    public string StartGroup { get; init; } = "general";
    /// <summary>
    /// Read only in _Ready, so it must be given at construction; when true the colour scheme picker
    /// is locked unless a palette override already locks it.
    /// </summary>
    public bool InTown { get; init; }
    static readonly Vector2 PanelMinimum = new(720, 480);   // this panel's own threshold, not the menu's

    OptionButton _uiScale, _frameRate;
    OptionButton _window, _palette, _tutorial;
    Button _musicFolder, _musicClear;
    /// <summary>
    /// Caches the last folder passed to MusicManifest.NameOf so Refresh looks a name up again only
    /// when the folder changes; _musicNamed starts null, so the first Refresh always compares
    /// unequal.
    /// </summary>
    string _musicNamed, _musicName = "";
    OptionButton _musicOn, _musicVolume;
    OptionButton _devConsole;
    HotbarEditor _hotbar;
    ScrollContainer _scroll;
    BuildPanel _build;
    Label _hotbarNote;
    int _buildSet = -1, _buildSlot = -1;   // which choice the build panel is changing; -1 for none
    /// <summary>
    /// Pairs each group button with its page in AddGroup order, which is GroupIds order; ShowGroup
    /// and the start selection index into it.
    /// </summary>
    readonly List<(Button Group, Control Page)> _groups = [];
    PanelContainer _panel;
    Label _title;
    ColorRect _rule, _divider;
    /// <summary>
    /// The id of the colour scheme the current styling was built for; Refresh compares it with
    /// Palette.Current.Id to decide whether to restyle.
    /// </summary>
    string _styled = "";

    public event Action Closed;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The half-transparent rect keeps the default mouse filter, so it takes clicks meant for
        // whatever lies behind the dialog.
        AddChild(new ColorRect { Color = new Color(0, 0, 0, 0.5f), AnchorRight = 1, AnchorBottom = 1 });

        // The centring layer ignores the mouse so clicks around the panel fall through to the
        // dimming rect.
        var dim = new CenterContainer { AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(dim);

        var panel = _panel = new PanelContainer();
        dim.AddChild(panel);

        var column = new VBoxContainer();
        // Zero separation, so the space between title, rule and main area comes only from the Gap
        // spacers.
        column.AddThemeConstantOverride("separation", 0);
        panel.AddChild(column);

        column.AddChild(_title = new Label
        {
            Text = Strings.Get("screens.settings.title"), Uppercase = true,
        });
        _title.AddThemeFontOverride("font", Menu.Spaced(Palette.WordmarkFont(), TitleSpacing * TitleSize));
        _title.AddThemeFontSizeOverride("font_size", TitleSize);
        column.AddChild(Gap(0, 10));
        column.AddChild(_rule = new ColorRect { CustomMinimumSize = new Vector2(0, 2), MouseFilter = MouseFilterEnum.Ignore });
        column.AddChild(Gap(0, 20));

        var main = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        main.AddThemeConstantOverride("separation", 24);
        column.AddChild(main);

        var groupList = new VBoxContainer { CustomMinimumSize = new Vector2(GroupWidth, 0) };
        groupList.AddThemeConstantOverride("separation", 4);
        main.AddChild(groupList);

        main.AddChild(_divider = new ColorRect { CustomMinimumSize = new Vector2(1, 0), MouseFilter = MouseFilterEnum.Ignore });

        // Holds the scroll box and then the Close button, so Close stays below the pages and never
        // scrolls away.
        var pageHolder = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        pageHolder.AddThemeConstantOverride("separation", ScrollRoom);
        main.AddChild(pageHolder);

        // every group's page sits in one scroll box; only the current one is visible
        var scroll = _scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            FollowFocus = true,
        };
        pageHolder.AddChild(scroll);
        var pages = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.AddChild(pages);

        // One ButtonGroup makes the group buttons exclusive, so pressing one releases the others
        // and only one page is shown.
        var group = new ButtonGroup();
        // AddGroup returns the content it was given, so rows can be added to each Grid after its
        // group exists.
        var general  = AddGroup("screens.settings.group.general", Grid());
        var graphics = AddGroup("screens.settings.group.graphics", Grid());
        var sound    = AddGroup("screens.settings.group.sound", Grid());
        AddGroup("screens.settings.group.keys", new KeysPage());
        var hotbarPage = new VBoxContainer();
        hotbarPage.AddThemeConstantOverride("separation", 12);
        AddGroup("screens.settings.group.hotbar", hotbarPage);

        _uiScale = new OptionButton();
        // Items follow Settings.UiScales order, so a selected index maps straight back into that
        // array, and Refresh maps back the same way; a level of 1.25 reads as 125 percent.
        foreach (var scale in Settings.UiScales) _uiScale.AddItem(ScaleName(scale));
        _uiScale.ItemSelected += index => Settings.UiScale = Settings.UiScales[(int)index];
        // A fixed override disables the picker and puts the fixed scale, rounded to two places, in
        // its tooltip.
        if (Settings.UiScaleOverride is { } fixedScale)
        {
            _uiScale.Disabled = true;
            _uiScale.TooltipText = Strings.Get("screens.settings.ui_scale.fixed", ("scale", Math.Round(fixedScale, 2)));
        }
        AddRow(graphics, Strings.Get("screens.settings.ui_scale"), _uiScale);

        _window = new OptionButton();
        _window.AddItem(Strings.Get("screens.settings.window.windowed"));
        _window.AddItem(Strings.Get("screens.settings.window.full_screen"));
        // Item 0 is windowed and item 1 full screen; Refresh selects by the same positions.
        _window.ItemSelected += index => Settings.FullScreen = index == 1;
        AddRow(graphics, Strings.Get("screens.settings.window"), _window);

        _frameRate = new OptionButton();
        // A rate of zero or less is listed as following the screen, any other rate by its fps
        // value.
        foreach (var rate in Settings.FrameRates)
            _frameRate.AddItem(rate > 0 ? Strings.Get("screens.settings.frame_rate.fps", ("fps", rate)) : Strings.Get("screens.settings.frame_rate.screen"));
        _frameRate.ItemSelected += index => Settings.FrameRate = Settings.FrameRates[(int)index];
        if (Settings.FrameRateOverride is { } fixedRate)
        {
            _frameRate.Disabled = true;
            _frameRate.TooltipText = Strings.Get("screens.settings.frame_rate.fixed", ("fps", fixedRate));
        }
        AddRow(graphics, Strings.Get("screens.settings.frame_rate"), _frameRate);

        _palette = new OptionButton();
        foreach (var scheme in Palette.Schemes) _palette.AddItem(Strings.Get(scheme.NameKey));
        _palette.ItemSelected += index => Settings.Palette = Palette.Schemes[(int)index].Id;
        // A pinned palette takes precedence over the town lock, so only one of the two tooltips is
        // shown.
        if (Settings.PaletteOverride is { } pinned)
        {
            _palette.Disabled = true;
            _palette.TooltipText = Strings.Get("screens.settings.colors.fixed", ("palette", pinned));
        }
        else if (InTown)
        {
            _palette.Disabled = true;
            _palette.TooltipText = Strings.Get("screens.settings.colors.in_town");
        }
        AddRow(graphics, Strings.Get("screens.settings.colors"), _palette);

        _tutorial = new OptionButton();
        _tutorial.AddItem(Strings.Get("screens.settings.tutorial.on"));
        _tutorial.AddItem(Strings.Get("screens.settings.tutorial.off"));
        // Item 0 means on, so only index 0 stores true; the sound and console pickers below follow
        // the same order.
        _tutorial.ItemSelected += index => Settings.Tutorial = index == 0;
        AddRow(general, Strings.Get("screens.settings.tutorial"), _tutorial);

        _devConsole = new OptionButton();
        _devConsole.AddItem(Strings.Get("screens.settings.dev_console.on"));
        _devConsole.AddItem(Strings.Get("screens.settings.dev_console.off"));
        _devConsole.ItemSelected += index => Settings.DevConsole = index == 0;
        if (Settings.DevConsoleOverride)
        {
            _devConsole.Disabled = true;
            _devConsole.TooltipText = Strings.Get("screens.settings.dev_console.fixed");
        }
        AddRow(general, Strings.Get("screens.settings.dev_console"), _devConsole);

        // choose a music folder through a folder dialog; the clear button empties the choice
        var musicRow = new HBoxContainer();
        _musicFolder = new Button { SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        // The chosen folder is not read back here; the button's text follows Settings.MusicFolder
        // on the next Refresh.
        _musicFolder.Pressed += () => MusicFolderDialog.Open(this);
        musicRow.AddChild(_musicFolder);
        _musicClear = new Button
        {
            Text = Strings.Get("screens.settings.music.clear"),
            TooltipText = Strings.Get("screens.settings.music.clear.tooltip"),
        };
        // An empty folder is the none state: Refresh then shows the none text and disables this
        // button.
        _musicClear.Pressed += () => Settings.MusicFolder = "";
        musicRow.AddChild(_musicClear);
        AddRow(sound, Strings.Get("screens.settings.music"), musicRow);
        _musicOn = new OptionButton();
        _musicOn.AddItem(Strings.Get("screens.settings.music_on.on"));
        _musicOn.AddItem(Strings.Get("screens.settings.music_on.off"));
        _musicOn.ItemSelected += index => Settings.MusicOn = index == 0;
        AddRow(sound, Strings.Get("screens.settings.music_on"), _musicOn);
        _musicVolume = new OptionButton();
        foreach (var volume in Settings.MusicVolumes) _musicVolume.AddItem(Strings.Get("screens.percent", ("percent", volume)));
        _musicVolume.ItemSelected += index => Settings.MusicVolume = Settings.MusicVolumes[(int)index];
        AddRow(sound, Strings.Get("screens.settings.music_volume"), _musicVolume);

        // The minimum width gives the autowrapping note a width to wrap at inside the page.
        _hotbarNote = new Label { Text = Strings.Get("screens.settings.hotbar.note"), AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(280, 0) };
        hotbarPage.AddChild(_hotbarNote);
        _hotbar = new HotbarEditor();
        hotbarPage.AddChild(_hotbar);

        // A second full-rect centring layer added after the dialog, so the build panel draws above
        // it; the layer ignores the mouse so only the panel itself takes input.
        var overlay = new CenterContainer { AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(overlay);
        _build = new BuildPanel();
        overlay.AddChild(_build);
        // Remembers which set and slot the build panel is changing, because Assigned reports only
        // the chosen slot to store.
        _hotbar.Choose += (set, slot) =>
        {
            _buildSet = set;
            _buildSlot = slot;
            _build.Open(set, slot);
        };
        _build.Assigned += (set, slot) =>
        {
            // The set passed with Assigned is not used; the stored pair decides where to write,
            // and with no pair chosen nothing is written but the editor still refreshes.
            if (_buildSet >= 0) Hotbar.SetIn(_buildSet, _buildSlot, slot);
            _hotbar.Refresh();
        };

        // ShrinkEnd pushes Close to the right edge of the page column.
        var close = new Button { Text = Strings.Get("screens.close"), SizeFlagsHorizontal = SizeFlags.ShrinkEnd, CustomMinimumSize = new Vector2(100, 0) };
        close.Pressed += () => Closed?.Invoke();
        pageHolder.AddChild(close);

        // Subscribed before the first Refresh and removed in _ExitTree, so the static event stops
        // calling this node once it leaves the tree.
        Settings.Changed += Refresh;
        // Refresh and Layout run only after every control exists, since Refresh touches all of
        // them and Layout needs _panel, _scroll and _hotbar.
        Refresh();
        Layout();
        var start = Math.Max(0, Array.IndexOf(GroupIds, StartGroup));
        // Pressing the start button fires Toggled and so ShowGroup; grabbing focus then presses it
        // again through FocusEntered, which changes nothing.
        _groups[start].Group.ButtonPressed = true;
        _groups[start].Group.GrabFocus();

        // each group is a toggle button in the list and a page of its own, headed by the group's name
        Control AddGroup(string nameKey, Control content)
        {
            var name = Strings.Get(nameKey);
            var button = new Button
            {
                Text = name,
                ToggleMode = true,
                ButtonGroup = group,
                Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(0, 36),
            };
            button.AddThemeFontSizeOverride("font_size", GroupFontSize);
            groupList.AddChild(button);
            // Every page starts hidden; only ShowGroup makes one visible.
            var page = new VBoxContainer { Visible = false };
            page.AddThemeConstantOverride("separation", ScrollRoom);
            page.AddChild(Menu.Heading(name, HeadingSize));
            page.AddChild(content);
            pages.AddChild(page);
            _groups.Add((button, page));
            // The index is captured per group so each toggle handler shows its own page.
            var index = _groups.Count - 1;
            button.Toggled += on =>
            {
                if (on) ShowGroup(index);
            };
            // Moving focus onto a group button, for example with arrow keys, presses it and so
            // switches page without a click.
            button.FocusEntered += () => button.ButtonPressed = true;
            return content;
        }
    }

    public override void _ExitTree() => Settings.Changed -= Refresh;

    public override void _Notification(int what)
    {
        // Resize notifications can arrive before _Ready has built the panel, so Layout is skipped
        // while _panel is null.
        if (what == NotificationResized && _panel != null) Layout();
    }

    // Esc steps back rather than walking straight out: first the build panel, and only then the whole page.
    public override void _UnhandledInput(InputEvent e)
    {
        if (!e.IsActionPressed("ui_cancel")) return;
        // Marked handled first so the cancel press reaches no other node, whichever branch runs.
        GetViewport().SetInputAsHandled();
        if (_build.Visible) _build.Close();
        else Closed?.Invoke();
    }

    void Layout()
    {
        // the panel takes a share of the window, no smaller than its own minimum and never past the window's edge
        var size = (Size * PanelShare).Max(PanelMinimum);
        // A 800 by 600 window scales to 560 by 420, is raised to 720 by 480, and fits under 768 by
        // 568; a 700 by 500 window ends at 668 by 468.
        _panel.CustomMinimumSize = size.Min(Size - new Vector2(32, 32));
        // the hotbar is fitted once the panel has measured
        Callable.From(FitHotbar).CallDeferred();
    }

    void FitHotbar()
    {
        // Chrome is everything in the panel beside the scroll box: margins, group list, divider
        // and separations; a 1120 wide panel with an 820 wide scroll box gives 300, so Fit
        // receives 804.
        var chrome = _panel.Size.X - _scroll.Size.X;
        _hotbar.Fit(_panel.CustomMinimumSize.X - chrome - ScrollRoom);
    }

    void ShowGroup(int index)
    {
        // Closing the build panel on every switch keeps it from staying open over another group's
        // page.
        _build.Close();
        for (var i = 0; i < _groups.Count; i++) _groups[i].Page.Visible = i == index;
    }

    void Refresh()
    {
        // the style is rebuilt only when the colour scheme changes
        if (_styled != Palette.Current.Id)
        {
            _styled = Palette.Current.Id;
            Theme = Menu.BuildTheme();
            var box = Menu.PanelBox();
            box.ContentMarginLeft = box.ContentMarginRight = 32;
            box.ContentMarginTop = box.ContentMarginBottom = 28;
            // Each restyle builds a fresh panel box and sets its margins to 32 at the sides and 28
            // above and below.
            _panel.AddThemeStyleboxOverride("panel", box);
            _title.AddThemeColorOverride("font_color", Palette.Text);
            _rule.Color = Palette.Line;
            _divider.Color = Palette.Line;
            _hotbarNote.AddThemeColorOverride("font_color", Palette.Muted);
            _build.AddThemeStyleboxOverride("panel", Menu.PanelBox());
            _hotbar.Refresh();
            // The group buttons are restyled with the rest, since their boxes and colours are
            // built from the palette.
            foreach (var entry in _groups) StyleGroupButton(entry.Group);
        }

        // Each selection is looked up by value in the same array its items were built from; frame
        // rate and volume fall back to the first item when the stored value is not listed.
        _palette.Select(Array.IndexOf(Palette.Schemes, Palette.Current));
        _uiScale.Select(Array.IndexOf(Settings.UiScales, Settings.UiScale));
        _window.Select(Settings.FullScreen == false ? 0 : 1);
        _frameRate.Select(Math.Max(0, Array.IndexOf(Settings.FrameRates, Settings.FrameRate)));
        _tutorial.Select(Settings.Tutorial ? 0 : 1);
        var folder = Settings.MusicFolder;
        if (folder != _musicNamed)
        {
            _musicNamed = folder;
            // An empty folder skips the manifest lookup and leaves the cached name empty.
            _musicName = folder == "" ? "" : MusicManifest.NameOf(folder);
        }
        _musicFolder.Text = folder == "" ? Strings.Get("screens.settings.music.none") : _musicName;
        _musicFolder.TooltipText = folder == "" ? Strings.Get("screens.settings.music.pick") : folder;
        _musicClear.Disabled = folder == "";
        _musicOn.Select(Settings.MusicOn ? 0 : 1);
        // Volume can still show its value while music is off, but cannot be changed until music is
        // on.
        _musicVolume.Disabled = !Settings.MusicOn;
        _musicVolume.Select(Math.Max(0, Array.IndexOf(Settings.MusicVolumes, Settings.MusicVolume)));
        _devConsole.Select(Settings.DevConsoleOn ? 0 : 1);
    }

    static void StyleGroupButton(Button button)
    {
        // Sets only the horizontal margins to 12 and returns the same box so each style can be
        // built and padded in one call.
        static StyleBoxFlat Pad(StyleBoxFlat box)
        {
            box.ContentMarginLeft = box.ContentMarginRight = 12;
            return box;
        }

        // Fresh boxes are built for every button on each restyle, so buttons do not share style
        // objects.
        var pad = Pad(Palette.Box(Colors.Transparent, radius: 4));
        var hover = Pad(Palette.Box(Palette.Hover, radius: 4));
        var selected = Pad(Palette.Box(Palette.Selected, radius: 4));
        button.AddThemeStyleboxOverride("normal", pad);
        button.AddThemeStyleboxOverride("hover", hover);
        // pressed reads as pressed here, it is the page that is showing
        button.AddThemeStyleboxOverride("pressed", selected);
        // Hovering the current group keeps the selected look instead of switching to the plain
        // hover box.
        button.AddThemeStyleboxOverride("hover_pressed", selected);
        // Focus shows as an outline in the line colour over a transparent box, so it marks the
        // button without hiding the pressed fill.
        button.AddThemeStyleboxOverride("focus", Pad(Palette.Box(Colors.Transparent, Palette.Line, 4)));
        button.AddThemeColorOverride("font_color", Palette.Text);
        button.AddThemeColorOverride("font_hover_color", Palette.Text);
        button.AddThemeColorOverride("font_focus_color", Palette.Text);
        button.AddThemeColorOverride("font_pressed_color", Palette.SelectedText);
        button.AddThemeColorOverride("font_hover_pressed_color", Palette.SelectedText);
    }

    /// <summary>How the UI-scale level is named: the platform's own screen scale as itself, otherwise a percentage.</summary>
    static string ScaleName(float? scale) => scale is { } level
        ? Strings.Get("screens.percent", ("percent", (int)MathF.Round(level * 100)))
        : Strings.Get("screens.settings.ui_scale.screen");

    static GridContainer Grid()
    {
        // Two columns hold a label and its control; AddRow adds both at once, so each call fills
        // exactly one row.
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", ScrollRoom);
        grid.AddThemeConstantOverride("v_separation", 10);
        return grid;
    }

    /// <summary>
    /// An empty spacer of fixed size that ignores the mouse, so it never blocks clicks.
    /// </summary>
    static Control Gap(int width, int height) => new() { CustomMinimumSize = new Vector2(width, height), MouseFilter = MouseFilterEnum.Ignore };

    static void AddRow(Control grid, string name, Control control)
    {
        grid.AddChild(new Label { Text = name, CustomMinimumSize = new Vector2(LabelWidth, 0) });
        // Replaces the control's minimum width with ControlWidth while keeping its own minimum
        // height.
        control.CustomMinimumSize = new Vector2(ControlWidth, control.CustomMinimumSize.Y);
        control.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;   // one width for every page's fields, widest control included
        grid.AddChild(control);
    }
}
