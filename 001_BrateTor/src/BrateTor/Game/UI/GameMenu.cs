using System;
using Godot;

namespace BrateTor.Game.UI;

/// <summary>
/// The in-game menu: game paused.
///
/// Two columns on one page, one shown at a time. The first leads with
/// return-to-game, then options, music and save-and-exit. Saving brings the
/// second column to the front, with its own list of exits.
/// There is no quit-without-saving, because nothing here saves until asked.
/// </summary>
public partial class GameMenu : Control
{
    public event Action? SaveRequested;
    public event Action<ExitTo>? Exit;
    public event Action?        Closed;

    PanelContainer? _panel;
    VBoxContainer? _main;
    VBoxContainer? _exits;        // the column that leaving prints
    Button?        _save;         // the whole save-and-exit flow is disabled at once
    Button?        _options;
    Button?        _music;
    Button?        _return;
    SettingsPanel? _settings;

    const float ButtonWidth = 280;  // one width for every button in either column

    public override void _Ready()
    {
        // Stays hidden until Open is called.
        Visible = false;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Added first, so it draws under the panel. It dims the game and, with its default mouse
        // filter, takes the clicks meant for what lies behind.
        AddChild(new ColorRect
        {
            Color        = new Color(0, 0, 0, 0.5f),
            AnchorRight  = 1, AnchorBottom = 1,
        });

        var center = new CenterContainer
        {
            AnchorRight  = 1, AnchorBottom = 1,
            MouseFilter  = MouseFilterEnum.Ignore,  // the darkness above takes them instead
        };
        AddChild(center);

        _panel = new PanelContainer();
        center.AddChild(_panel);
        var body  = new VBoxContainer();
        _panel.AddChild(body);

        _main     = AddColumn(body, Strings.Get("screens.menu.title"));
        _return   = AddButton(_main, Strings.Get("screens.menu.return"),      Close);
        _options  = AddButton(_main, Strings.Get("screens.menu.options"),     OpenOptions);
        // Left blank here because ShowMusic fills in the text at the end of _Ready.
        _music    = AddButton(_main, "",                                       () => Settings.MusicOn = !Settings.MusicOn);
        // The buttons are locked before the event fires, so a second press can't start another
        // save. The handler must end with Saved() or SetLeaving(false), or the menu stays locked,
        // Escape included.
        _save     = AddButton(_main, Strings.Get("screens.menu.save_exit"),
            () => { SetLeaving(true); SaveRequested?.Invoke(); });

        _exits    = AddColumn(body, Strings.Get("screens.menu.saved"));
        _exits.Visible = false;
        AddButton(_exits, Strings.Get("screens.menu.continue"),     Close);
        AddButton(_exits, Strings.Get("screens.menu.exit_region"),  () => Exit?.Invoke(ExitTo.Region));
        AddButton(_exits, Strings.Get("screens.menu.exit_title"),   () => Exit?.Invoke(ExitTo.Title));
        AddButton(_exits, Strings.Get("screens.menu.exit_desktop"), () => Exit?.Invoke(ExitTo.Desktop));

        // this page's own colours, edges and fonts
        Theme = Menu.BuildTheme();

        var style = Palette.Box(Palette.Panel, Palette.Line, 4);
        style.ContentMarginLeft = style.ContentMarginRight = 24;
        style.ContentMarginTop  = style.ContentMarginBottom = 20;
        _panel.AddThemeStyleboxOverride("panel", style);

        // Unsubscribed in _ExitTree, so a freed menu is never called back.
        Settings.Changed += ShowMusic;
        ShowMusic();
    }

    public override void _ExitTree() => Settings.Changed -= ShowMusic;

    /// <summary>The music button names what clicking it does.</summary>
    void ShowMusic()
    {
        _music!.Text = Strings.Get(Settings.MusicOn ? "screens.menu.music.on" : "screens.menu.music.off");
        // The hint shows only while MusicFolder is empty, since an empty tooltip shows nothing.
        _music.TooltipText = Settings.MusicFolder == "" ? Strings.Get("screens.menu.music.no_folder") : "";
    }

    /// <summary>Opens on the main column, with the save-and-exit flow live.</summary>
    public void Open()
    {
        // Clears any lock left over from the last time the menu was open.
        SetLeaving(false);
        _main!.Visible  = true;
        _exits!.Visible = false;
        Visible = true;
    }

    /// <summary>Game saved: the other column comes to the front, and nothing goes back.</summary>
    public void Saved()
    {
        // Lifting the lock also lets Escape close the menu again. The exit buttons were never
        // locked.
        SetLeaving(false);
        _main!.Visible  = false;
        _exits!.Visible = true;
    }

    public void Close()
    {
        // Escape and the buttons both lead here, and this guard keeps Closed to one raise per
        // opening.
        if (!Visible) { return; }
        // Freed first, so the next Open shows the panel rather than an old settings page.
        CloseOptions();
        Visible = false;
        Closed?.Invoke();
    }

    /// <summary>A save is underway or failed: nothing here may start another one.</summary>
    public void SetLeaving(bool leaving)
    {
        // The exits column isn't listed here, so its buttons stay live.
        _save!.Disabled    = leaving;
        _options!.Disabled = leaving;
        _music!.Disabled   = leaving;
        _return!.Disabled  = leaving;
    }

    /// <summary>
    /// Read off the save button, so SetLeaving stays the only place that sets it.
    /// </summary>
    public bool Leaving => _save!.Disabled;

    public override void _UnhandledInput(InputEvent e)
    {
        // Mouse events pass on, because the dim layer deals with those.
        if (!Visible || e is not InputEventKey) { return; }
        GetViewport().SetInputAsHandled(); // nothing behind the menu listens
        // Held-key repeats don't count, and Escape can't close the menu while a save holds it.
        if (e.IsActionPressed("cancel") && !e.IsEcho() && !Leaving) { Close(); }
    }

    void OpenOptions()
    {
        // the panel is hidden, not removed, so nothing it has on
        // screen changes when it comes back
        _panel!.Visible = false;
        // A fresh panel is made each time, and CloseOptions frees it.
        _settings = new SettingsPanel { InTown = true }; 
        _settings.Closed += CloseOptions;
        AddChild(_settings);
    }

    void CloseOptions()
    {
        if (_settings is null) { return; }
        // QueueFree is deferred, so the field is cleared now and a second call stops at the guard.
        _settings.QueueFree();
        _settings = null;
        _panel!.Visible = true;
    }

    static VBoxContainer AddColumn(Container parent, string title)
    {
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);
        parent.AddChild(column);

        var head = Menu.Heading(title, 24);
        head.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(head);
        return column;
    }

    static Button AddButton(VBoxContainer column, string text, Action pressed)
    {
        // No button takes keyboard focus, so keys never press them.
        var button = new Button { Text = text, FocusMode = FocusModeEnum.None };
        button.CustomMinimumSize = new Vector2(ButtonWidth, 40);
        button.AddThemeFontSizeOverride("font_size", 18);

        button.Pressed += pressed;
        column.AddChild(button);
        return button;
    }
}
