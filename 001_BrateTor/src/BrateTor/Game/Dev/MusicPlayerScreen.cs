using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Godot;
using BrateTor.Game.UI;
using static System.Math;

namespace BrateTor.Game.Dev;

/// <summary>
/// A music player, not a music setting. It plays anything in the folder, reads the
/// catalog when it has one, and has the controls a player has: previous, pause or
/// play, next, shuffle, repeat, seek bar, and the volume.
///
/// Nothing on this screen writes state. Leaving stops the song and asks you
/// nothing, since there is nothing to lose.
/// </summary>
public partial class MusicPlayerScreen : Godot.Control
{
    const float SeekStep  = 10f;
    /// <summary>
    /// Seconds into a song after which Previous restarts it instead of going back.
    /// </summary>
    const double RestartAfter = 3d;
    /// <summary>
    /// Seconds a song takes to fade out before a switch, pause or leave.
    /// </summary>
    const double SwitchFade   = 0.25;

    public event Action? Back;

    readonly AudioStreamPlayer _player = new() { Bus = "Master" };
    readonly Random _random = new();

    /// <param name="Key">The file or entry that plays, an index key into the library.</param>
    /// <param name="Role">Which list it is from on the screen, shown above the title.</param>
    sealed record Song(string Key, string Role);

    MusicLibrary? _library;
    List<Song> _songs = [];

    string? _folder;
    string _name   = "";
    string _empty  = "";

    int _generation;
    int _request;
    /// <summary>
    /// -1 while no song is chosen.
    /// </summary>
    int _current = -1;
    bool _loading;
    bool _failed;
    bool _selecting;
    bool _dragging;
    double? _resumeAt;            // where a song that is paused was
    Tween? _fade;
    Action? _afterFade;           // what the fade is fading for
    bool _pausing;                // the fade ends paused, not silent
    bool _leaving;

    readonly List<TreeItem> _items = [];

    Tree _list = null!;
    Button _load = null!;
    Label  _libraryName = null!, _message = null!;
    PanelContainer _card = null!;
    MarginContainer _body = null!;
    VBoxContainer  _songBox = null!;
    Label _role = null!, _songName = null!, _path = null!;
    Label _time = null!, _length = null!, _note = null!;
    HSlider _seek = null!, _volume = null!;
    Button  _play = null!, _shuffle = null!, _repeat = null!;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Menu.BuildTheme();

        AddChild(_player);
        _player.Finished += SongEnded;

        var layout = new HBoxContainer { AnchorRight = 1, AnchorBottom = 1 };
        layout.AddThemeConstantOverride("separation", 0);
        AddChild(layout);
        layout.AddChild(BuildSide());
        layout.AddChild(BuildMain());

        Settings.Changed += Follow;
        // _folder starts null, so this first call always reads the library.
        Follow();
    }

    public override void _ExitTree()
    {
        // Otherwise the settings event would keep calling into a screen that has left the tree.
        Settings.Changed -= Follow;
        // Both counters move so that scans and reads still on a worker do nothing once their
        // deferred callback runs after the screen has gone.
        _generation++;
        _request++;
        _fade?.Kill();
        StopSong();
    }

    // Lists.

    Control BuildSide()
    {
        var side = new PanelContainer { CustomMinimumSize = new Vector2(320, 0) };
        var sideBox = Palette.Box(Palette.Panel, null, 0);
        sideBox.ContentMarginLeft = sideBox.ContentMarginRight =
            sideBox.ContentMarginTop = sideBox.ContentMarginBottom = 8;
        side.AddThemeStyleboxOverride("panel", sideBox);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        side.AddChild(box);

        _list = new Tree
        {
            HideRoot    = true,
            AllowSearch = false,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        LotBrowser.StyleList(_list);
        // Select sets the selection from code, which raises ItemSelected; _selecting keeps that
        // from starting the song a second time. Group headers carry no int metadata, so they never
        // play.
        _list.ItemSelected  += () =>
        { if (!_selecting && _list.GetSelected() is { } one &&
            one.GetMetadata(0).VariantType == Variant.Type.Int)
            Play(one.GetMetadata(0).AsInt32()); };
        // Activating plays even the song already selected, so Enter or a double click restarts it.
        _list.ItemActivated += () =>
        { if (_list.GetSelected() is { } one &&
            one.GetMetadata(0).VariantType == Variant.Type.Int)
            Play(one.GetMetadata(0).AsInt32()); };
        box.AddChild(_list);

        var back = new Button
        {
            Text = Strings.Get("screens.title.back"),
            CustomMinimumSize = new Vector2(0, 40),
            FocusMode = FocusModeEnum.None,
        };
        back.AddThemeFontSizeOverride("font_size", 20);
        back.Pressed += Leave;
        box.AddChild(back);
        return side;
    }

    // The song.

    Control BuildMain()
    {
        var main = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        main.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = Palette.Screen });

        var anchor = new Control();
        main.AddChild(anchor);

        var center = new CenterContainer { AnchorRight = 1, AnchorBottom = 1 };
        anchor.AddChild(center);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 14);
        center.AddChild(column);

        _card = new PanelContainer { CustomMinimumSize = new Vector2(460, 0) };
        var cardBox = Palette.Box(Palette.Panel, Palette.Line, 6);
        cardBox.ContentMarginLeft = cardBox.ContentMarginRight = 22;
        cardBox.ContentMarginTop  = cardBox.ContentMarginBottom = 18;
        _card.AddThemeStyleboxOverride("panel", cardBox);
        column.AddChild(_card);

        var info = new VBoxContainer();
        info.AddThemeConstantOverride("separation", 14);
        _card.AddChild(info);

        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 8);

        _libraryName = new Label
        {
            ThemeTypeVariation = "StrongLabel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        top.AddChild(_libraryName);
        _load = MakeButton("Load", () => MusicFolderDialog.Open(this), 80);
        _load.TooltipText = Strings.Get("screens.settings.music.pick");
        top.AddChild(_load);
        info.AddChild(top);

        info.AddChild(new HSeparator());

        // Holds either the message or the song, one at a time.
        _body = new MarginContainer();
        info.AddChild(_body);

        _message = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            AutowrapMode        = TextServer.AutowrapMode.WordSmart,
        };
        _body.AddChild(_message);

        var song = _songBox = new VBoxContainer();
        song.AddThemeConstantOverride("separation", 10);
        _body.AddChild(song);

        _role = Muted();
        song.AddChild(_role);

        _songName = new Label
        {
            ThemeTypeVariation = "StrongLabel",
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        _songName.AddThemeFontSizeOverride("font_size", 26);
        song.AddChild(_songName);

        _path = Muted();
        _path.ClipText = true;
        _path.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _path.AddThemeFontOverride("font", Palette.MonoFont());
        song.AddChild(_path);

        _seek = Slider(0.01);
        _seek.DragStarted += () => _dragging = true;
        _seek.DragEnded   += _ => { _dragging = false; SeekTo(_seek.Value); };
        // During a drag only the time label follows; the seek happens once, on DragEnded. A click
        // on the bar without dragging seeks at once.
        _seek.ValueChanged += v => { if (_dragging) _time.Text = Clock(v); else SeekTo(v); };
        song.AddChild(_seek);

        var times = new HBoxContainer();
        _time = Muted();
        times.AddChild(_time);
        times.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        _length = Muted();
        times.AddChild(_length);
        song.AddChild(times);

        var controls = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        controls.AddThemeConstantOverride("separation", 8);
        controls.AddChild(MakeButton("Previous", Previous, 100));
        _play = MakeButton("Play", PlayOrPause, 100);
        controls.AddChild(_play);
        controls.AddChild(MakeButton("Next", () => Play(NextIndex()), 100));
        song.AddChild(controls);

        var options = new HBoxContainer();
        options.AddThemeConstantOverride("separation", 8);
        _shuffle = Toggle("Shuffle", "Next picks any song in the list");
        options.AddChild(_shuffle);
        _repeat = Toggle("Repeat", "Plays the song over when it ends");
        options.AddChild(_repeat);
        options.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        options.AddChild(Muted("Volume"));
        _volume = Slider(1);
        _volume.MaxValue = 100;
        _volume.CustomMinimumSize = new Vector2(120, 0);
        _volume.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // While a fade runs it owns the volume; it sets the slider's value back when done.
        _volume.ValueChanged += _ => { if (_fade == null) _player.VolumeLinear = Volume; };
        _volume.Value = Settings.MusicVolume;
        _player.VolumeLinear = Volume;
        options.AddChild(_volume);
        song.AddChild(options);

        _note = new Label { Text = " " };
        _note.AddThemeColorOverride("font_color", Palette.Alarm);
        song.AddChild(_note);

        var keys = Muted(
            "Space play or pause · Left and Right seek 10 s · Up and Down pick a song · Esc back");
        keys.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(keys);

        return main;
    }

    // Widgets.

    static Label Muted(string text = "")
    {
        var label = new Label { Text = text };
        label.AddThemeColorOverride("font_color", Palette.Muted);
        return label;
    }

    static Button MakeButton(string text, Action pressed, int width)
    {
        var button = new Button
        {
            Text = text,
            CustomMinimumSize = new Vector2(width, 36),
            FocusMode = FocusModeEnum.None,
        };
        button.Pressed += pressed;
        return button;
    }

    static Button Toggle(string text, string tooltip)
    {
        var button = new Button { Text = text, TooltipText = tooltip, ToggleMode = true, FocusMode = FocusModeEnum.None };
        button.AddThemeStyleboxOverride("pressed", Palette.Box(Palette.Selected, null, 4));
        button.AddThemeStyleboxOverride("hover_pressed", Palette.Box(Palette.Selected, null, 4));
        button.AddThemeColorOverride("font_pressed_color", Palette.SelectedText);
        button.AddThemeColorOverride("font_hover_pressed_color", Palette.SelectedText);
        return button;
    }

    static HSlider Slider(double step)
    {
        var slider = new HSlider { Step = step, FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var track  = Palette.Box(Palette.Raised, Palette.Line, 3);
        track.ContentMarginTop = track.ContentMarginBottom = 3;
        slider.AddThemeStyleboxOverride("slider", track);
        slider.AddThemeStyleboxOverride("grabber_area", Palette.Box(Palette.Selected, null, 3));
        slider.AddThemeStyleboxOverride("grabber_area_highlight", Palette.Box(Palette.Selected, null, 3));
        return slider;
    }

    // The library.

    /// <summary>Reads the library again whenever the music folder setting changes.</summary>
    void Follow()
    {
        // The same folder keeps its song playing; only a different one is read again.
        if (Settings.MusicFolder != _folder)
            FadeThen(Rescan);
    }

    void Rescan()
    {
        // Bumping _generation makes any scan still running discard its result, and bumping
        // _request abandons a song read in flight.
        var generation = ++_generation;
        _request++;
        StopSong();

        _folder = Settings.MusicFolder;
        _library = null;
        _songs = [];
        _current = -1;
        _failed = false;
        // A trailing slash is trimmed, since GetFileName of "music/" returns an empty name.
        _name = _folder == "" ? ""
            : MusicLibrary.IsZip(_folder) ? Path.GetFileNameWithoutExtension(_folder)
            : Path.GetFileName(_folder.TrimEnd('/', '\\'));
        _empty = _folder == "" ? "No music is chosen. Load a folder or zip of songs."
            : "Reading the songs...";

        // The old list is cleared before the scan so no song from the previous folder can be
        // picked.
        FillList(Array.Empty<(string, string, IReadOnlyList<string>)>());
        Refresh();
        if (_folder == "") return;

        // The worker and callback use this scan's folder even if _folder changes meanwhile.
        var folder = _folder;
        Task.Run(() => Scan(folder))
            .ContinueWith(found => Callable.From(() =>
            {
                // A rescan or exit since this scan began has bumped _generation, so this result is
                // for a folder no longer shown and is dropped.
                if (generation != _generation) return;
                if (found.Result is not (var library, var catalog))
                {
                    _empty = "Can't read " + folder + ".";
                    Refresh();
                    return;
                }
                _library = library;
                _name = catalog.Manifest.Name;
                _empty = "No MP3, Ogg, or WAV files in " + _name + ".";
                FillList(
                [
                    ("Title screen",   "Title screen song",      catalog.Title),
                    ("Region screens", "Region screens song",    catalog.Region),
                    ("Town",           "Town song",              catalog.Town),
                    ("Not played",     "Not played in the game", catalog.NotPlayed),
                ]);
                // Selects the first song without playing it.
                if (_songs.Count > 0) Select(0);
                Refresh();
            }).CallDeferred());
    }

    /// <summary>The library and its catalog, or no music at all. Runs on a worker,
    /// so reading many files does not hold up the screen.</summary>
    static (MusicLibrary, MusicCatalog)? Scan(string folder)
    {
        try
        {
            var library = MusicLibrary.Open(folder);
            return (library, MusicCatalog.Read(library, GD.PushWarning));
        }
        catch (Exception e) { GD.PushWarning("Can't read the music " + folder + ": " + e.Message); return null; }
    }

    void FillList(IEnumerable<(string Header, string Role, IReadOnlyList<string> Songs)> groups)
    {
        _list.Clear();
        _items.Clear();
        _songs = [];
        var root = _list.CreateItem();
        foreach (var (header, role, keys) in groups)
        {
            // An empty group gets no header.
            if (keys.Count == 0) continue;
            var hold = _list.CreateItem(root);
            hold.SetText(0, header + " (" + keys.Count + ")");
            hold.SetSelectable(0, false);
            foreach (var key in keys)
            {
                var line = _list.CreateItem(hold);
                line.SetText(0, Path.GetFileNameWithoutExtension(key));
                // The metadata is the song's index in _songs, and _items stays parallel to _songs.
                line.SetMetadata(0, _songs.Count);
                _songs.Add(new Song(key, role));
                _items.Add(line);
            }
        }
    }

    void Select(int index)
    {
        _current = index;
        _selecting = true;
        _items[index].Select(0);
        _list.ScrollToItem(_items[index]);
        _selecting = false;
    }

    // The player.

    void Play(int index)
    {
        // Selecting before the fade shows the choice in the list while the old song fades out.
        if (_library == null || index < 0 || index >= _songs.Count) return;
        Select(index);
        _failed = false;
        Refresh();
        FadeThen(() => StartSong(index));
    }

    /// <summary>Reads and plays one song. A newer request or folder abandons it between
    /// reads, so choosing another reads nothing for the song it walked past.</summary>
    void StartSong(int index)
    {
        if (_library is not { } library || index < 0 || index >= _songs.Count) return;
        // Frees the previous stream before reading the next.
        StopSong();

        _loading = true;
        _failed  = false;
        Refresh();
        var request = ++_request;
        var key = _songs[index].Key;

        Task.Run(() => MusicPlayer.Read(library, key))
            .ContinueWith(read => Callable.From(() =>
            {
                // A newer song, folder or exit has bumped _request since this read began, so the
                // stream is disposed here; nothing else holds it.
                if (request != _request)
                {
                    read.Result?.Dispose();
                    return;
                }
                _loading = false;
                if (read.Result is { } stream)
                {
                    _player.Stream = stream;
                    // A pause left over from the previous song must not hold the new one.
                    _player.StreamPaused = false;
                    _player.Play();
                }
                else _failed = true;
                Refresh();
            }).CallDeferred());
    }

    /// <summary>Takes the song down but keeps the player, so the next one plays on the
    /// same bus at the same volume.</summary>
    void StopSong()
    {
        _player.Stop();
        // The stream is taken off the player before it is disposed.
        if (_player.Stream is { } last)
        {
            _player.Stream = null;
            last.Dispose();
        }
        // A remembered seek belongs to the old song.
        _resumeAt = null;
        _loading = false;
    }

    void PlayOrPause()
    {
        if (_pausing)
        {
            // Pressed again while fading out to pause: cancel the pause.
            _fade?.Kill();
            _fade = null;
            _afterFade = null;
            _pausing = false;
            _player.VolumeLinear = Volume;
        }
        else if (_player.Stream is null)
        {
            // Nothing is down yet, so there is nothing to pick up.
            if (!_loading) Play(Max(0, _current));
        }
        else if (_player.StreamPaused)
        {
            // Resume from the position remembered by a seek while paused.
            _player.StreamPaused = false;
            // Without a remembered seek, unpausing carries on from where it stopped.
            if (_resumeAt is { } was) _player.Play((float)was);
            _resumeAt = null;
        }
        else
        {
            // Faded out first, because pausing cuts it off.
            _pausing = true;
            // _pausing is set first, since when nothing is heard AfterFade runs inside this call
            // and clears it.
            FadeThen(() => _player.StreamPaused = true);
        }
        Refresh();
    }

    /// <summary>
    /// Slider 0 to 100 as linear volume: 75 gives 0.75.
    /// </summary>
    float Volume => (float)_volume.Value / 100f;

    /// <summary>Whether the song is actually heard, and so whether a change must fade it out first.</summary>
    bool Audible => _player.Stream is not null && _player.Playing && !_player.StreamPaused;

    /// <summary>Fades the song out before doing something that needs it silent. A request
    /// made while a fade runs replaces the one waiting, except while leaving, when the
    /// leave is kept.</summary>
    void FadeThen(Action next)
    {
        // While leaving, a later request cannot replace the leave that is waiting.
        if (_leaving && _afterFade is not null) return;
        _afterFade = next;
        // A fade already running ends in AfterFade, which runs whichever action was stored last.
        if (_fade is not null) return;
        // Nothing is heard, so the action runs at once without a fade.
        if (!Audible) { AfterFade(); return; }

        _fade = CreateTween();
        _fade.TweenProperty(_player, "volume_linear", 0f, SwitchFade);
        _fade.TweenCallback(Callable.From(AfterFade));
    }

    void AfterFade()
    {
        // _fade and _afterFade are cleared before the action runs, so the action can call FadeThen
        // and start a new request.
        _fade = null;
        _pausing = false;
        var then = _afterFade;
        _afterFade = null;
        then?.Invoke();
        // The volume comes back only after the action, so the old song is already stopped or
        // paused and is not heard again at full volume.
        _player.VolumeLinear = Volume;
        Refresh();
    }

    /// <summary>Fades the song out, then stops it and goes back. Drops anything still
    /// waiting for a fade, and only leaves once.</summary>
    void Leave()
    {
        if (_leaving) return;
        // Anything waiting is dropped so the leave is the only action left.
        _afterFade = null;
        _leaving = true;
        FadeThen(() => { StopSong(); Back?.Invoke(); });
    }

    void Previous()
    {
        // A song a few seconds in goes back to its start, the way a player is used.
        if (_player.Stream is not null && SongTime() > RestartAfter) SeekTo(0);
        else if (_songs.Count > 0) Play((_current - 1 + _songs.Count) % _songs.Count);
    }

    int NextIndex()
    {
        if (_songs.Count == 0) return -1;
        if (_shuffle.ButtonPressed && _songs.Count > 1)
        {
            // Picks from Count - 1 slots and steps over the current one. With 5 songs and current
            // 2, picks 0 to 3 become 0, 1, 3 or 4. With _current at -1 the result is 1 to Count -
            // 1.
            var pick = _random.Next(_songs.Count - 1);
            return pick < _current ? pick : pick + 1;     // never the one on now
        }
        // With _current at -1 this gives 0.
        return (_current + 1) % _songs.Count;
    }

    void SongEnded()
    {
        // Repeat starts the same stream again from the start, with no fade.
        if (_repeat.ButtonPressed) { _player.Play(); return; }
        Play(NextIndex());
    }

    // Seeking.

    void SeekTo(double seconds)
    {
        if (_player.Stream is not { } stream) return;
        // A 180 s song clamps to 0 to 179.95 s. Max keeps the range valid for streams shorter than
        // 0.05 s.
        seconds = Clamp(seconds, 0, Max(0, stream.GetLength() - 0.05));   // never slipped past the end
        // Play would unpause, so while paused the position is only remembered and used on resume.
        if (_player.StreamPaused) _resumeAt = seconds;
        else _player.Play((float)seconds);
        Refresh();
    }

    /// <summary>Where the song is. A seek while paused is kept until it plays again,
    /// so this reports that one first.</summary>
    double SongTime() => _resumeAt ?? (_player.Stream is null ? 0f : _player.GetPlaybackPosition());

    // Display.

    void Refresh()
    {
        var noMusic = _folder is null or "";
        _libraryName.Text = noMusic ? "No music" : _name;
        _libraryName.TooltipText = noMusic ? "" : _folder;

        // Kept at the height of the song view, so switching to the message does not
        // make the card jump.
        _body.CustomMinimumSize = new Vector2(0, _songBox.GetCombinedMinimumSize().Y);

        var hasSong = _current >= 0 && _current < _songs.Count;
        _songBox.Visible = hasSong;
        _message.Visible = !hasSong;
        _message.Text    = _empty;
        // With no song shown, the song labels and play button keep their old text.
        if (!hasSong) return;
        var song = _songs[_current];

        _role.Text = song.Role;
        _songName.Text = Path.GetFileNameWithoutExtension(song.Key);
        _path.Text     = Relative(song.Key);
        _path.TooltipText = _library?.Describe(song.Key) ?? "";

        _play.Text = _player.Stream is not null && !_player.StreamPaused && !_pausing
            ? "Pause" : "Play";
        _note.Text = _failed ? "Can't play this song; see the log." : " ";
        ShowTime();
    }

    /// <summary>The seek bar and its two times. Also run every frame, so the bar moves
    /// while the song plays.</summary>
    void ShowTime()
    {
        var length = _player.Stream?.GetLength() ?? 0;
        _seek.Editable = length > 0;
        // MaxValue stays above the minimum of 0 even when there is no length.
        _seek.MaxValue = Max(length, 0.01);
        _length.Text = length > 0 ? Clock(length) : "-:--";

        if (_dragging) return;    // While dragging, the bar and time follow the drag.
        var at = SongTime();
        // Without NoSignal the bar's ValueChanged would seek to this spot every frame.
        _seek.SetValueNoSignal(at);
        _time.Text = Clock(at);
    }

    public override void _Process(double delta)
    {
        if (_player.Stream is not null) ShowTime();
    }

    /// <summary>
    /// Space plays or pauses, the arrows seek, and Escape leaves. Keys only count while
    /// nothing but the song list has focus.
    /// </summary>
    public override void _Input(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true } key || _leaving) return;
        // Another control holding focus keeps its keys. Buttons and sliders take no focus, so
        // clicking them leaves the shortcuts working.
        if (GetViewport().GuiGetFocusOwner() is { } focus && focus != _list) return;
        switch (key.Keycode)
        {
            // Space ignores key repeat so a held key does not toggle back and forth; the arrows
            // accept repeat and keep seeking.
            case Key.Space when !key.Echo: PlayOrPause(); break;
            case Key.Left:  SeekTo(SongTime() - SeekStep); break;
            case Key.Right: SeekTo(SongTime() + SeekStep); break;
            // Only the first press leaves; repeats from a held key do nothing.
            case Key.Escape when !key.Echo: Leave(); break;
            // Other keys are left unhandled for the rest of the game.
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }

    /// <summary>The key without the library's root, for showing.</summary>
    string Relative(string key)
    {
        // With no root or an empty one, the key is shown whole.
        if (_library is not { Root: { Length: > 0 } root }) return key;
        // The root match ignores case, and the separator after it is dropped.
        return key.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? key[root.Length..].TrimStart('/', '\\') : key;
    }

    static string Clock(double seconds)
    {
        // 125.7 s shows as "2:05"; negative times show as "0:00".
        var whole = (int)Max(0, seconds);
        return whole / 60 + ":" + (whole % 60).ToString("00");
    }
}
