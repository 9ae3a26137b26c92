using System.Globalization;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// The load/save screen: pick a kept region. Browsing a region draws a map of
/// it with its towns on it; clicking a town lists what's there; Open is the
/// way into a town of it (founded or still to be founded).
/// </summary>
public partial class RegionScreen : CanvasLayer
{
    /// <summary>Where the kept regions live.</summary>
    public required string RegionsFolder { get; init; }

    /// <summary>The region to show first; when it is not among the kept
    /// regions, the last played one is shown.</summary>
    public string StartRegion { get; init; }

    /// <summary>The town, in that region, to show first - the one a new game
    /// continues. Empty shows none.</summary>
    public string StartTown { get; init; }

    /// <summary>Shows the list of kept regions, with buttons to delete one
    /// and to make a new one.</summary>
    public bool WithList { get; init; }

    /// <summary>Leaving the screen.</summary>
    public event System.Action? Back;

    /// <summary>The way to a newly made region.</summary>
    public event System.Action? NewRegion;

    /// <summary>The chosen town of the chosen region opens.</summary>
    public event System.Action<string, string>? TownOpened;

    List<(string Folder, RegionFile File)> _regions = [];
    string _wanted;                 // the region chosen in the list
    string _previewing;             // the region the running preview reads
    string _shown;                  // the region the picture shows
    RegionImage _image;             // its picture, once read
    System.Threading.Tasks.Task<RegionImage> _preview;
    double _noticeWait;

    RegionPicture _picture;
    Control _loadingNotice;
    Label _title, _regionNote;
    GridContainer _regionFacts;
    Label _townName, _townNote;     // the town chosen on the picture
    GridContainer _townFacts;
    ItemList _list;                 // null when not WithList
    Label _status;
    public override void _Ready()
    {
        VBoxContainer band = MenuBand.Build(this, out Control main);
        if (WithList)
        {
            band.AddChild(Menu.Heading(Strings.Get("screens.region.regions"), 32));
            _list = new() { SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                            CustomMinimumSize = new Vector2(0f, 120f) };
            _list.ItemSelected += index => Want((int)index);
            _list.ItemActivated += _ => OpenPicked();
            band.AddChild(_list);
            HBoxContainer footer = new HBoxContainer();
            footer.AddThemeConstantOverride("separation", 10);
            _delete = MenuBand.Small(Strings.Get("screens.region.delete"), AskToDelete);
            _delete.Disabled = true;
            footer.AddChild(_delete);
            footer.AddChild(MenuBand.Small(Strings.Get("screens.region.new"),
                                           () => NewRegion?.Invoke()));
            band.AddChild(footer);
        }

        // The picture's summary: the region's name when a region is shown, the
        // town's when a town is, what there is when there's nothing to show.
        _title = Menu.Heading("", 32);
        _title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // With the list, the selected row already names the region, so the heading stays hidden.
        _title.Visible = !WithList;
        band.AddChild(_title);
        _regionNote = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        band.AddChild(_regionNote);

        // The region's facts...
        _regionFacts = FactGrid();
        _regionFacts.Visible = !WithList;
        band.AddChild(_regionFacts);
        CheckBox labels = new() { Text = Strings.Get("screens.region.town_names"),
                                  ButtonPressed = true,
                                  FocusMode = Control.FocusModeEnum.None };
        // Starts checked to match Labels = true on the picture.
        labels.Toggled += on => _picture.Labels = on;
        band.AddChild(labels);

        band.AddChild(new HSeparator());

        // ...and, once a town is chosen, the town's facts.
        band.AddChild(_townName = Menu.Heading("", 22));
        _townName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        band.AddChild(_townNote = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart });
        band.AddChild(_townFacts = FactGrid());

        _status = new Label { Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        Palette.Paint(_status, Palette.Alarm);
        band.AddChild(_status);
        if (!WithList) band.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });

        _open = MenuBand.Foot(band, () => Back?.Invoke(),
                              Strings.Get("screens.region.open_town"),
                              OpenPicked);
        _open.Disabled = true;      // until a town is chosen

        _picture = new RegionPicture { Labels = true, Pickable = true, WordUnplayable = false };
        _picture.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _picture.CityPicked += ShowTown;
        _picture.CityActivated += _ => OpenPicked();
        main.AddChild(_picture);

        _loadingNotice = Menu.BusyNotice(Strings.Get("screens.loading"));
        _loadingNotice.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _loadingNotice.Visible = false;
        main.AddChild(_loadingNotice);

        _confirmDelete = new ConfirmationDialog
        {
            Title = Strings.Get("screens.region.delete.title"),
            OkButtonText = Strings.Get("screens.region.delete.ok"),
            Theme = Menu.BuildTheme(),
        };
        ((AcceptDialog)_confirmDelete).Confirmed += DeleteRegion;
        AddChild(_confirmDelete);

        Refresh();
        _list?.GrabFocus();
    }

    static void Note(Label label, string text)
    {
        label.Text = text;
        label.Visible = text.Length > 0;    // an empty label still takes a line
    }

    /// <summary>A town's facts, in name / value columns: a column each, so the
    /// values line up whatever the names are in other languages.</summary>
    static GridContainer FactGrid()
    {
        // Four columns hold two name/value pairs per row, so seven facts fill four rows with the
        // last one half full.
        GridContainer grid = new() { Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 4);
        return grid;
    }

    /// <summary>Replaces the rows, one (name, value) per fact.</summary>
    static void SetFacts(GridContainer grid, params (string Name, string Value)[] facts)
    {
        foreach (Node child in grid.GetChildren())
        {
            // Removed at once, since QueueFree only frees at the end of the frame; until then the
            // old rows would still sit in the grid with the new ones.
            grid.RemoveChild(child);
            child.QueueFree();
        }
        const float FactNameOpacity = 0.75f;   // names a little lighter than the values
        foreach ((string name, string value) in facts)
        {
            Label title = new() { Text = name };
            title.AddThemeColorOverride("font_color",
                Palette.BandText with { A = FactNameOpacity });
            grid.AddChild(title);
            grid.AddChild(new Label { Text = value, HorizontalAlignment = HorizontalAlignment.Right,
                                      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("ui_cancel"))
        {
            // Marked handled first, so no other node also acts on the same key.
            GetViewport().SetInputAsHandled();
            Back?.Invoke();
        }
        else if (e.IsActionPressed("ui_accept") && !_open.Disabled)
        {
            GetViewport().SetInputAsHandled();
            OpenPicked();
        }
    }

    Button _open, _delete;
    ConfirmationDialog _confirmDelete;
    string _deleting = "";

    public void ShowProblem(string message)
    {
        _status.Text = message;
        _status.Visible = true;
    }
    void Refresh()
    {
        _regions = Menu.Regions(RegionsFolder).ToList();
        _list?.Clear();
        foreach ((string _, RegionFile file) in _regions)
            _list?.AddItem(Strings.Get("screens.region.list_item",
                                        ("name", file.Name), ("size", file.Size)));
        // Clearing _wanted makes any preview still running be dropped when it finishes.
        _wanted = _shown = null;
        _image = null;
        _picture.Clear();
        _loadingNotice.Visible = false;
        _open.Disabled = true;
        if (_delete is not null) _delete.Disabled = true;   // nothing chosen yet
        // Left empty when there are regions, because Want sets the region's name.
        _title.Text = _regions.Count > 0 ? "" : Strings.Get("screens.region.none");
        Note(_regionNote, _regions.Count > 0 ? ""
           : WithList ? Strings.Get("screens.region.none.list")
                      : Strings.Get("screens.region.none.alone"));
        SetFacts(_regionFacts);
        ClearTown();
        if (_regions.Count == 0) return;
        string start = _regions.Exists(r => r.Folder == StartRegion)
                     ? StartRegion : SaveGames.LastPlayed(_regions);
        // FindIndex gives -1 when the last played region is not in the list; the first region is
        // shown then.
        int index = Math.Max(0, _regions.FindIndex(r => r.Folder == start));
        _list?.Select(index);
        _list?.EnsureCurrentIsVisible();
        Want(index);
    }

    /// <summary>Asks for the region for a preview, resetting what the last
    /// preview showed: the waiting, and the notice, a moment after, so that a
    /// picture that is there comes without flashing one that is not.</summary>
    void Want(int index)
    {
        (string folder, RegionFile _) = _regions[index];
        _wanted = folder;
        _shown = null;
        _image = null;
        // Seconds before the loading notice may show; UpdatePreview counts this down every frame.
        _noticeWait = 0.2d;
        // Clears the previous region's town pick, so OpenPicked cannot open a town from the old
        // picture.
        _picture.Pick(-1);
        if (_delete is not null) _delete.Disabled = false;  // a chosen region may go
        _open.Disabled = true;
        // A region is not opened: that is the game in it, and the picking of a
        // town.
        _open.Text = Strings.Get("screens.region.open_town");
        _title.Text = _regions[index].File.Name;
        Note(_regionNote, "");
        // Before the preview is read, the seed from the region file is the only fact known.
        SetFacts(_regionFacts, (Strings.Get("screens.region.fact.seed"),
                                _regions[index].File.Seed.ToString(CultureInfo.InvariantCulture)));
        ClearTown();
    }

    void ClearTown(string note = "")
    {
        _townName.Text = "";
        _townName.Visible = false;
        Note(_townNote, note);
        SetFacts(_townFacts);                // the previous town's
    }
    void AskToDelete()
    {
        int[] selected = _list?.GetSelectedItems() ?? [];
        if (selected.Length == 0) return;
        (string folder, RegionFile file) = _regions[selected[0]];
        // The folder is kept at asking time; the confirmation deletes this one even if the list
        // changes meanwhile.
        _deleting = folder;
        _confirmDelete.DialogText = Strings.Get("screens.region.delete.confirm",
                                                 ("region", file.Name));
        _confirmDelete.PopupCentered();
        // Focus goes to Cancel, so an accept key press does not delete the region by default.
        _confirmDelete.GetCancelButton().GrabFocus();
    }
    void DeleteRegion()
    {
        // An earlier problem is cleared first. The list is rebuilt even after a failed delete, to
        // show what is actually left.
        _status.Visible = false;
        try { RegionFolder.Delete(_deleting); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ShowProblem(Strings.Get("screens.region.delete.failed", ("problem", error.Message)));
        }
        Refresh();
    }
    void UpdatePreview(double delta)
    {
        // The preview is read in the background; the loading notice shows
        // only when it comes late.
        System.Threading.Tasks.Task<RegionImage> done = _preview;
        if (done is { IsCompleted: true })
        {
            _preview = null;
            // A preview that finishes after another region was chosen, or after Refresh cleared
            // the choice, is dropped; the check below then starts a read for the region now
            // wanted.
            if (_previewing == _wanted && _wanted is not null)
                ShowPreview(done);
        }
        // Only one read runs at a time. Checking completion first frees the slot in the same
        // frame, and want != _shown keeps an already shown region from being read again.
        if (_preview is null && _wanted is { } want && want != _shown)
        {
            _previewing = want;
            // The lambda captures the local want, so choosing another region while this runs does
            // not change which folder it reads.
            _preview = System.Threading.Tasks.Task.Run(
                () => RegionPreviews.Load(want, RegionFolder.Read(want)));
        }
        // The notice shows only once the wait runs out: with 0.2 s set in Want, a preview ready
        // within 0.2 s never shows it.
        if (_wanted != _shown && (_noticeWait -= delta) <= 0)
            _loadingNotice.Visible = true;
    }
    void ShowPreview(System.Threading.Tasks.Task<RegionImage> done)
    {
        // Set even when the read failed, so the same failing region is not read again every frame.
        _shown = _wanted;
        _loadingNotice.Visible = false;
        if (done.IsFaulted)
        {
            _picture.Clear();
            Note(_regionNote, Strings.Get("screens.region.read_failed",
                ("problem", done.Exception.InnerException?.Message ?? "")));
            return;
        }
        _image = done.Result;
        _picture.SetRegion(_image);
        // The pick is reset after the new region is set, so no index from the old picture carries
        // over onto the new towns.
        _picture.Pick(-1);

        int founded = _image.Cities.Count(c => c.Founded);
        SetFacts(_regionFacts, (Strings.Get("screens.region.fact.seed"),
                                _regions.Find(r => r.Folder == _shown).File?.Seed
                                    .ToString(CultureInfo.InvariantCulture) ?? ""),
                               (Strings.Get("screens.region.fact.founded"),
                                Strings.Get("screens.region.fact.founded.value",
                                            ("founded", founded),
                                            ("towns", _image.Cities.Length))),
                               (Strings.Get("screens.region.fact.population"),
                                Number(_image.Cities.Sum(c => c.Population))),
                               (Strings.Get("screens.region.fact.water"),
                                Percent(_image.WaterPercent)));
        ClearTown(Strings.Get("screens.region.pick_town"));

        // The town a new game continues is picked on opening, with its facts.
        int start = Array.FindIndex(_image.Cities, c =>
            RegionFolder.CityPath(_shown, c.X, c.Y) == StartTown);
        if (start >= 0) { _picture.Pick(start); ShowTown(start); }
    }
    void ShowTown(int index)
    {
        // A pick can come before any image has been read.
        if (_image is null) return;
        RegionCityInfo city = _image.Cities[index];
        _townName.Text = city.Name;
        _townName.Visible = true;
        string note = city.Founded
            ? Strings.Get("screens.region.town.founded",
                          ("population", city.Population), ("date", Names.Date(city.Date)))
            : Strings.Get("screens.region.town.unfounded");
        if (!city.Playable)
            note += "\n" + Strings.Get("screens.region.town.unplayable");
        Note(_townNote, note);
        SetFacts(_townFacts,
            (Strings.Get("screens.region.fact.water"),     Percent(city.WaterPercent)),
            (Strings.Get("screens.region.fact.highways"),  Number(city.Highways)),
            (Strings.Get("screens.region.fact.deposits"),  Number(city.Rich[1])),
            (Strings.Get("screens.region.fact.crossings"), Number(city.Crossings.Length)),
            (Strings.Get("screens.region.fact.soil"),      Number(city.Rich[2])),
            (Strings.Get("screens.region.fact.forest"),    Number(city.Rich[3])),
            (Strings.Get("screens.region.fact.fish"),      Number(city.Rich[4])));
        _open.Text = Strings.Get(city.Founded ? "screens.region.open_town"
                                              : "screens.region.found_town");
        // Unplayable towns can still be picked and show their facts, but Open stays off for them.
        _open.Disabled = !city.Playable;     // the towns that can't be played stay visible, not chosen
    }

    static string Number(long n) => TextFormat.Show(n, Strings.Culture);
    static string Percent(int percent) => Strings.Get("screens.percent",
        ("percent", percent));

    /// <summary>Opens the town picked on the picture, if it can be played.</summary>
    void OpenPicked()
    {
        if (_image is null || _picture.PickedCity < 0) return;
        RegionCityInfo city = _image.Cities[_picture.PickedCity];
        // Double-clicks on the picture or the list reach here without going through the button, so
        // the playable check is repeated.
        if (!city.Playable) return;
        TownOpened?.Invoke(_shown, RegionFolder.CityPath(_shown, city.X, city.Y));
    }
    public override void _Process(double delta)
    {
        UpdatePreview(delta);
    }}
