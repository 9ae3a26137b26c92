using System.Globalization;
using System.IO;
using System.Linq;
using BrateTor.Sim;
using Godot;
using static Godot.Control;
using Task = System.Threading.Tasks.Task;

namespace BrateTor.Game.UI;

/// <summary>
/// The region designer: you set the land (how big, how much water, where it meets the sea, how many
/// rivers, how much forest, where the hills and deposits are) and choose a seed; <see cref="RegionGen.Generate"/>
/// then makes the region and it is drawn, and you can redraw until it looks good.
/// <para>
/// Using it saves the region as a new folder and starts playing it. Move a slider and, after a moment's
/// pause, the picture redraws.
/// </para>
/// </summary>
public partial class NewRegionScreen : CanvasLayer
{
    /// <summary>How long the picture waits after a change before it redraws, in seconds.</summary>
    private const double Settle = 0.3;

    private RegionPicture _picture = null!;
    private LineEdit _name = null!;
    private LineEdit _seedBox = null!;
    private OptionButton _size = null!;
    private OptionButton _coasts = null!;
    private HSlider _water = null!;
    private HSlider _rivers = null!;
    private HSlider _forest = null!;
    private HSlider _deposits = null!;
    private HSlider _hills = null!;
    private HSlider _desert = null!;
    private Label _status = null!;
    private Control _generatingNotice = null!;
    private Button _use = null!;
    private Button _regenerate = null!;
    private uint _seed;
    private bool _stale = true;
    private double _wait;
    private System.Threading.Tasks.Task<Preview>? _generating;
    private System.Threading.Tasks.Task<string>? _saving;
    private Preview? _preview;

    private const float LabelWidth = 84f;

    /// <summary>Where regions are kept: one folder for each.</summary>
    public required string RegionsFolder { get; init; }

    /// <summary>Leave the designer.</summary>
    public event System.Action? Back;

    /// <summary>A region has been saved; play it (the new region's folder).</summary>
    public event System.Action<string>? Created;

    public override void _Ready()
    {
        var band = MenuBand.Build(this, out var draw);

        band.AddChild(Menu.Heading(Strings.Get("screens.new_region.title"), 32));

        // RegionsFolder is a required init property, so it is already set when the default name is
        // worked out here.
        _name = new LineEdit
        {
            Text = DefaultName(),
            PlaceholderText = Strings.Get("screens.new_region.name.placeholder"),
        };
        band.AddChild(Labeled(Strings.Get("screens.new_region.name"), _name));

        _seedBox = new LineEdit { PlaceholderText = Strings.Get("screens.new_region.seed.placeholder") };
        _seedBox.TextSubmitted += _ => UseSeedBox();
        _seedBox.TextChanged += _ => _regenerate.Disabled = !SeedBoxChanged();
        band.AddChild(Labeled(Strings.Get("screens.new_region.seed"), _seedBox));

        var seedButtons = new HBoxContainer();
        // A new seed is drawn at once, without the pause.
        seedButtons.AddChild(MenuBand.Small(Strings.Get("screens.new_region.randomize"), () => Request(NewSeed(), now: true)));
        _regenerate = MenuBand.Small(Strings.Get("screens.new_region.regenerate"), UseSeedBox);
        _regenerate.Disabled = true;
        seedButtons.AddChild(_regenerate);
        band.AddChild(seedButtons);

        band.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });
        band.AddChild(Menu.Heading(Strings.Get("screens.new_region.settings"), 24));

        _size = new OptionButton();
        foreach (var size in Sizes)
            _size.AddItem(Strings.Plural("screens.new_region.size.item", size, ("size", size)));
        // The default size comes from RegionSettings; its Size has to be one of Sizes for IndexOf
        // to find it.
        _size.Select(System.Array.IndexOf(Sizes, new RegionSettings(4, 1, -1, 1, 1, 1, 1, 1).Size));
        _size.ItemSelected += _ => Request(_seed);
        band.AddChild(Labeled(Strings.Get("screens.new_region.size"), _size));

        _coasts = new OptionButton();
        _coasts.AddItem(Strings.Get("screens.new_region.coasts.random"));
        _coasts.AddItem(Strings.Get("screens.new_region.coasts.none"));
        for (int sides = 1; sides <= 4; sides++)
            _coasts.AddItem(Strings.Plural("screens.new_region.coasts.sides", sides, ("sides", sides)));
        _coasts.ItemSelected += _ => Request(_seed);
        band.AddChild(Labeled(Strings.Get("screens.new_region.coasts"), _coasts));

        _water = Amount(band, Strings.Get("screens.new_region.water"));
        _rivers = Amount(band, Strings.Get("screens.new_region.rivers"));
        _forest = Amount(band, Strings.Get("screens.new_region.forest"));
        _deposits = Amount(band, Strings.Get("screens.new_region.deposits"));
        _hills = Amount(band, Strings.Get("screens.new_region.hills"));
        _desert = Amount(band, Strings.Get("screens.new_region.desert"));

        _status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
        band.AddChild(_status);

        band.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });

        _use = MenuBand.Foot(band, () => Back?.Invoke(), Strings.Get("screens.new_region.use"), UsePreview);
        _use.Disabled = true;

        _picture = new RegionPicture();
        _picture.SetAnchorsPreset(LayoutPreset.FullRect);
        draw.AddChild(_picture);

        _generatingNotice = Menu.BusyNotice(Strings.Get("screens.new_region.generating"));
        _generatingNotice.SetAnchorsPreset(LayoutPreset.FullRect);
        draw.AddChild(_generatingNotice);

        // The first preview is drawn straight away with a random seed.
        Request(NewSeed(), now: true);
    }

    /// <summary>A seed nobody typed, anywhere in the whole range of seeds.</summary>
    private static uint NewSeed() => (uint)System.Random.Shared.NextInt64((long)uint.MaxValue + 1);

    /// <summary>A row of a label and the control that goes with it.</summary>
    private static Control Labeled(string text, Control control)
    {
        var row = new HBoxContainer();
        row.AddChild(new Label { Text = text, CustomMinimumSize = new Vector2(LabelWidth, 0) });
        control.CustomMinimumSize = new Vector2(0, 36);
        control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(control);
        return row;
    }

    /// <summary>A slider (a percentage, 0–200) with its number beside it.</summary>
    private HSlider Amount(Container parent, string text)
    {
        var slider = new HSlider
        {
            MinValue = 0,
            MaxValue = 2,
            Step = 0.25,
            Value = 1,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        var value = new Label { Text = Percent(1), CustomMinimumSize = new Vector2(56, 0), HorizontalAlignment = HorizontalAlignment.Right };
        var row = new HBoxContainer { CustomMinimumSize = new Vector2(0, 30) };
        row.AddChild(new Label { Text = text, CustomMinimumSize = new Vector2(LabelWidth, 0) });
        slider.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(slider);
        row.AddChild(value);
        // A slider change keeps the current seed and waits for the pause.
        slider.ValueChanged += v => { value.Text = Percent(v); Request(_seed); };
        parent.AddChild(row);
        return slider;
    }

    /// <summary>A percentage, as the designer shows it (100 % is the standard).</summary>
    private static string Percent(double amount) =>
        Strings.Get("screens.percent", ("percent", (int)System.Math.Round(amount * 100)));

    /// <summary>Whether what's typed differs from the seed that's drawn.</summary>
    private bool SeedBoxChanged() =>
        _seedBox.Text.Trim() != _seed.ToString(CultureInfo.InvariantCulture);

    /// <summary>Use the seed that's been typed in (a fresh one if the box is empty).</summary>
    private void UseSeedBox()
    {
        // Enter or Regenerate with the drawn seed still in the box does nothing.
        if (!SeedBoxChanged())
            return;
        string text = _seedBox.Text.Trim();
        if (text.Length == 0)
        {
            Request(NewSeed(), now: true);
            return;
        }

        // NumberStyles.None takes digits only: no sign, spaces or separators. A number above
        // uint.MaxValue fails too, and the message gives that limit.
        if (uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out uint seed))
            Request(seed, now: true);
        else
            ShowStatus(
                Strings.Get(
                    "screens.new_region.seed.invalid",
                    ("max", uint.MaxValue.ToString(CultureInfo.InvariantCulture))),
                Palette.Alarm);
    }

    /// <summary>The region sizes the designer offers.</summary>
    private static readonly int[] Sizes = { 2, 3, 4, 5 };

    /// <summary>The designer's controls as a <see cref="RegionSettings"/>.</summary>
    private RegionSettings Settings() => new(
            Sizes[_size.Selected],
            _water.Value,
            // -1 random, then none, then 1 to 4 (how many edges the sea comes in)
            _coasts.Selected == 0 ? -1 : _coasts.Selected - 1,
            _rivers.Value,
            _forest.Value,
            _deposits.Value,
            _hills.Value,
            _desert.Value);

    /// <summary>
    /// Draw this choice after a short pause; <paramref name="now"/> skips that (a
    /// new seed, or Enter). Nothing has been made yet, so changing your mind costs nothing.
    /// </summary>
    private void Request(uint seed, bool now = false)
    {
        _seed = seed;
        // The box now shows the drawn seed, so Regenerate has nothing to do.
        _seedBox.Text = seed.ToString(CultureInfo.InvariantCulture);
        _regenerate.Disabled = true;
        _stale = true;
        _wait = now ? 0 : Settle;
        // Use stays off until the new preview arrives, so the previous one can't be saved as if it
        // matched the controls.
        _use.Disabled = true;
        ShowStatus("", Palette.BandText);
        _generatingNotice.Visible = true;
    }

    /// <summary>Show a message under the settings, in a colour from the palette.</summary>
    private void ShowStatus(string text, Color color)
    {
        _status.Text = text;
        _status.Visible = text.Length > 0;
        Palette.Paint(_status, color);
    }

    /// <summary>Escape leaves; Enter uses what's drawn.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("ui_cancel"))
        {
            GetViewport().SetInputAsHandled();
            Back?.Invoke();
        }
        else if (e.IsActionPressed("ui_accept") && !_use.Disabled)
        {
            GetViewport().SetInputAsHandled();
            UsePreview();
        }
    }

    public override void _Process(double delta)
    {
        // While a save is running nothing else is generated or picked up.
        if (_saving != null)
        {
            FinishSaving();
            return;
        }

        if (_generating != null)
        {
            // Only one generation runs at a time; a request made meanwhile waits for it and starts
            // in the same frame it is picked up.
            if (!_generating.IsCompleted)
                return;
            FinishGenerating();
        }

        // Each Request resets _wait, so a run of slider moves keeps pushing the redraw back; at
        // Settle = 0.3 and 60 frames a second that is about 18 quiet frames. The countdown only
        // runs while _stale is set.
        if (!_stale || (_wait -= delta) > 0)
            return;

        _stale = false;
        // Settings() reads the controls, so it and the seed are taken here on the main thread, and
        // the task only works on these copies.
        uint seed = _seed;
        var settings = Settings();
        _generating = Task.Run(() =>
        {
            var cities = RegionGen.Generate(seed, settings.Apply());
            return new Preview(seed, settings, cities, RegionImage.Build(cities, settings.Size));
        });
    }

    /// <summary>Pick up what came back (or say why it didn't).</summary>
    private void FinishGenerating()
    {
        var done = _generating!;
        _generating = null;
        if (done.IsFaulted)
        {
            // Task wraps the failure, so the full exception is logged and only the inner message
            // is shown.
            GD.PushError(done.Exception!.ToString());
            ShowStatus(
                Strings.Get("screens.new_region.generate_failed", ("problem", done.Exception.InnerException?.Message ?? "")),
                Palette.Alarm);
            _generatingNotice.Visible = false;
            return;
        }

        // The settings changed while this one was running, so its result is dropped; the notice
        // stays up for the newer one.
        if (_stale)
            return;

        _preview = done.Result;
        _picture.SetRegion(_preview.Image);
        _generatingNotice.Visible = false;
        // All is true for an empty list too, so a region with no cities also counts as having no
        // land, and Use stays off.
        if (_preview.Image.Cities.All(c => !c.Playable))
            ShowStatus(Strings.Get("screens.new_region.no_land"), Palette.Alarm);
        else
            _use.Disabled = false;
    }

    private string DefaultName() => RegionFolder.DefaultName(RegionsFolder, Strings.Get("screens.new_region.default_name"));

    /// <summary>Save what's on screen as a new region, and leave it all to the next screen.</summary>
    private void UsePreview()
    {
        // Nothing is saved until a preview has come back.
        if (_preview is not { } preview)
            return;

        // A blank name falls back to the same default the box started with.
        string name = _name.Text.Trim();
        if (name.Length == 0)
            name = DefaultName();
        // The folder and preview are copied into locals so the task doesn't touch the node.
        string parent = RegionsFolder;
        // Turned off so a second save can't start while this one runs.
        _use.Disabled = true;
        ShowStatus(Strings.Get("screens.new_region.saving"), Palette.BandText);
        _saving = Task.Run(() =>
        {
            Directory.CreateDirectory(parent);
            string folder = RegionFolder.NewFolder(parent, name);
            RegionFolder.Create(folder, name, preview.Seed, preview.Settings, preview.Cities);
            RegionPreviews.Write(folder, preview.Cities, preview.Settings.Size);
            return folder;
        });
    }

    /// <summary>Hand the new region back, or say why the save failed.</summary>
    private void FinishSaving()
    {
        if (!_saving!.IsCompleted)
            return;
        var done = _saving;
        _saving = null;
        if (done.IsFaulted)
        {
            ShowStatus(
                Strings.Get("screens.new_region.save_failed", ("problem", done.Exception!.InnerException?.Message ?? "")),
                Palette.Alarm);
            // The preview is kept, so the player can try the save again if the controls still match it.
            _use.Disabled = _stale;
            return;
        }

        Created?.Invoke(done.Result);
    }

    private sealed record Preview(uint Seed, RegionSettings Settings, City[] Cities, RegionImage Image);
}
