using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Render;
using BrateTor.Game.UI;
using BrateTor.Sim;
using Palette = BrateTor.Game.UI.Palette;

namespace BrateTor.Game.Dev;

// A dev-only gallery of the visual catalog: every lot variant, building, tree and site, drawn by the
// same code the game renders them with, beside each other, so a style or layout shift shows up in one pass.
// Left to right along the header are four look axes — turn (q/e), state (v: in use, vacant,
// building), ground (g) and, on the lot galleries, variant (the rows). F fits the stage; the wheel
// zooms about the cursor and dragging pans. No game scene loads.
public partial class LotBrowser : Control
{
    private const float MinZoom = 0.25f;
    private const float MaxZoom = 4f;
    private const float ZoomStep = 1.25f;

    /// <summary>
    /// V cycles in this order, starting at index 0, in use.
    /// </summary>
    private static readonly LotState[] States = [LotState.InUse, LotState.Vacant, LotState.Building];
    private static readonly Ground[] Grounds = Enum.GetValues<Ground>();

    // One look among the many the galleries render: where to stop on each axis.
    private readonly record struct Options(int Turn, LotState State, Ground Ground);
    /// <summary>
    /// Built once per browser, while the object is constructed.
    /// </summary>
    private readonly List<Entry> _entries = Catalog();

    private Tree _list = null!;
    private Stage _stage = null!;
    private Label _status = null!;
    private Entry? _entry;
    private int _turn;
    private int _state;
    private int _ground;

    // The entry to open with, by its name or as "Group: Name".
    public string? Start { get; init; }
    public event Action? Back;

    public override void _Ready()
    {
        // A window surface: the catalog beside the stage, in the game's theme and tint.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var row = new HBoxContainer { AnchorRight = 1, AnchorBottom = 1 };
        row.AddThemeConstantOverride("separation", 0);
        AddChild(row);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(240, 0), Theme = Menu.BuildTheme() };
        var box = Palette.Box(Palette.Panel);
        box.ContentMarginLeft = box.ContentMarginRight = box.ContentMarginTop = box.ContentMarginBottom = 8;
        panel.AddThemeStyleboxOverride("panel", box);
        row.AddChild(panel);

        var side = new VBoxContainer();
        side.AddThemeConstantOverride("separation", 8);
        panel.AddChild(side);

        // With search off, typed letters aren't taken by the list and reach the browser's keys.
        _list = new Tree { HideRoot = true, AllowSearch = false, SizeFlagsVertical = SizeFlags.ExpandFill };
        StyleList(_list);
        side.AddChild(_list);

        // Back to the screen the browser was opened from.
        var back = new Button { Text = Strings.Get("screens.title.back"), CustomMinimumSize = new Vector2(0, 40),
                                FocusMode = FocusModeEnum.None };
        back.AddThemeFontSizeOverride("font_size", 20);
        back.Pressed += () => Back?.Invoke();
        side.AddChild(back);

        // The catalog, one branch per group; the entry Start names, else the first, starts selected.
        var root = _list.CreateItem();
        var groups = new Dictionary<string, TreeItem>();
        TreeItem? pick = null;
        var matched = false;
        foreach (var entry in _entries)
        {
            if (!groups.TryGetValue(entry.Group, out var group))
            {
                group = groups[entry.Group] = _list.CreateItem(root);
                group.SetText(0, entry.Group);
                group.SetSelectable(0, false);
            }
            var item = _list.CreateItem(group);
            item.SetText(0, entry.Name);
            // The index into _entries is stored as the item's metadata.
            item.SetMetadata(0, _entries.IndexOf(entry));
            // The first match wins. Start matches by name alone or as "Group: Name", ignoring
            // case. A null Start never matches, so the first entry opens.
            if (!matched && (string.Equals(entry.Name, Start, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals($"{entry.Group}: {entry.Name}", Start, StringComparison.OrdinalIgnoreCase)))
            {
                pick = item;
                matched = true;
            }
            // Set once, to the first item; later items replace it only through a match.
            pick ??= item;
        }
        // Group rows carry no metadata, so the Int check ignores them. Choosing an entry refits
        // the stage.
        _list.ItemSelected += () =>
        { if (_list.GetSelected() is { } item && item.GetMetadata(0).VariantType == Variant.Type.Int)
                Show(_entries[item.GetMetadata(0).AsInt32()], true); };

        // The stage fills what's left, with the status line over it.
        var holder = new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipContents = true };
        row.AddChild(holder);
        _stage = new Stage { AnchorRight = 1, AnchorBottom = 1 };
        holder.AddChild(_stage);
        _status = new Label { Position = new Vector2(12, 8) };
        _status.AddThemeColorOverride("font_shadow_color", Colors.Black);
        // Added after the stage, so it draws on top of it.
        holder.AddChild(_status);

        _list.GrabFocus();
        pick?.Select(0);
        if (pick != null) _list.ScrollToItem(pick);
        // Deferred because the stage has no size yet during _Ready. The Fit reached through Select
        // above returns early on Size.X <= 0, and this one runs after layout.
        Callable.From(() => _stage.Fit()).CallDeferred();
    }

    // The look of a tree list in a side panel: raised box, tinted selection, small chevrons.
    internal static void StyleList(Tree list)
    {
        var box = Palette.Box(Palette.Raised, Palette.Line, 4);
        box.ContentMarginLeft = box.ContentMarginRight = box.ContentMarginTop = box.ContentMarginBottom = 6;
        list.AddThemeStyleboxOverride("panel", box);
        // No focus ring, and no guide or relationship lines.
        list.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        foreach (var kind in new[] { "selected", "selected_focus", "cursor", "cursor_unfocused" })
            list.AddThemeStyleboxOverride(kind, Palette.Box(Palette.Selected));
        list.AddThemeStyleboxOverride("hovered", Palette.Box(Palette.Hover));
        list.AddThemeStyleboxOverride("hovered_dimmed", Palette.Box(Palette.Hover));
        list.AddThemeColorOverride("font_color", Palette.Text);
        list.AddThemeColorOverride("font_hovered_color", Palette.Text);
        list.AddThemeColorOverride("font_selected_color", Palette.SelectedText);
        list.AddThemeColorOverride("guide_color", Colors.Transparent);
        list.AddThemeColorOverride("relationship_line_color", Colors.Transparent);
        list.AddThemeColorOverride("parent_hl_line_color", Colors.Transparent);
        list.AddThemeColorOverride("children_hl_line_color", Colors.Transparent);
        list.AddThemeConstantOverride("v_separation", 6);
        list.AddThemeIconOverride("arrow", Chevron(down: true, Palette.Text));
        list.AddThemeIconOverride("arrow_collapsed", Chevron(down: false, Palette.Text));
    }

    // A V or a >, drawn antialiased into a small square texture.
    private static ImageTexture Chevron(bool down, Color color)
    {
        const int pixels = 12;
        float Distance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // Clamping t keeps the projection on the segment, so points past an end measure to
            // that end.
            var t = Math.Clamp((p - a).Dot(ab) / ab.LengthSquared(), 0, 1);
            return p.DistanceTo(a + ab * t);
        }
        // Two equal strokes meeting at a point, so the arrow rotates to right as cleanly as down.
        var points = down
            ? new[] { new Vector2(2.5f, 4), new Vector2(6f, 7.5f), new Vector2(9.5f, 4) }
            : new[] { new Vector2(4, 2.5f), new Vector2(7.5f, 6), new Vector2(4, 9.5f) };
        var image = Image.CreateEmpty(pixels, pixels, false, Image.Format.Rgba8);
        for (var y = 0; y < pixels; y++) for (var x = 0; x < pixels; x++)
        {
            // Distances are sampled at pixel centres.
            var p = new Vector2(x + 0.5f, y + 0.5f);
            var d = Math.Min(Distance(p, points[0], points[1]), Distance(p, points[1], points[2]));
            // Coverage is full within 0.4 of a stroke and fades to none at 1.4, so a pixel 0.9
            // away gets alpha 0.5.
            var coverage = Math.Clamp(1.4f - d, 0, 1);
            // Keeps the colour's RGB and scales its alpha by coverage.
            image.SetPixel(x, y, new Color(color, color.A * coverage));
        }
        return ImageTexture.CreateFromImage(image);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Key repeats also arrive as pressed, so holding a key keeps cycling.
        if (e is not InputEventKey { Pressed: true } key) return;
        switch (key.Keycode)
        {
            // Adding 3 rather than subtracting 1 keeps the index from going negative under %. With
            // four turns, 0 goes to 3, one step back.
            case Key.Q: _turn = (_turn + 3) % Iso.Turns.Length; Redraw(); break;
            case Key.E: _turn = (_turn + 1) % Iso.Turns.Length; Redraw(); break;
            case Key.V: _state = (_state + 1) % States.Length; Redraw(); break;
            case Key.G: _ground = (_ground + 1) % Grounds.Length; Redraw(); break;
            case Key.F: _stage.Fit(); break;
            case Key.Escape: Back?.Invoke(); break;
            // Other keys return without being marked handled, so they pass on.
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }

    private void Redraw()
    { if (_entry != null) Show(_entry, false); }

    /// <summary>
    /// fit is true only when the list selection changes; the look keys redraw at the current zoom
    /// and pan.
    /// </summary>
    private void Show(Entry entry, bool fit)
    {
        _entry = entry;
        var o = new Options(_turn, States[_state], Grounds[_ground]);
        try { _stage.Show(entry.Draw(o), null, fit); }
        // A placement that can't be drawn names its variant and shows its error instead of failing the
        // whole gallery — the catalog is exactly where such a variant gets found, not discovered later.
        catch (Exception ex)
        { GD.PushError($"lot browser: can't draw {entry.Name}: {ex}"); _stage.Show(null, $"can't draw {entry.Name}: {ex.Message}", fit); }
        var status = new List<string> { $"{entry.Group}: {entry.Name}", $"turn {_turn} (Q/E)" };
        // Only galleries that vary along an axis list it. The V and G indices still cycle on the
        // others.
        if (entry.TakesState) status.Add($"{StateName(States[_state])} (V)");
        if (entry.TakesGround) status.Add($"{Grounds[_ground]} ground (G)");
        status.Add("wheel zooms, drag pans, F fits");
        _status.Text = string.Join("   ·   ", status);
    }

    // "MediumPark" reads as "Medium park".
    private static string Words(string name)
        => string.Concat(name.Select((ch, i) => i > 0 && char.IsUpper(ch) ? $" {char.ToLowerInvariant(ch)}" : ch.ToString()));

    private static string StateName(LotState state) => state switch
    {
        LotState.InUse => "in use",
        LotState.Vacant => "vacant",
        _ => "building",
    };

    // Every gallery the list offers, in the order it shows them.
    private static List<Entry> Catalog()
    {
        var t = Tuning.Default;
        var entries = new List<Entry>();
        var variants = Enumerable.Range(0, t.LotVariants).Select(v => $"variant {v}").ToArray();

        // Variants down, one column per lot shape.
        Grid LotGrid(Options o, Zone zone, HomeType type, IReadOnlyList<LotShape> shapes, Wealth level = default)
        {
            var lots = new Lot[variants.Length, shapes.Count];
            for (var r = 0; r < variants.Length; r++)
                for (var c = 0; c < shapes.Count; c++)
                    lots[r, c] = new Lot(1, zone, 0, 0, shapes[c].W, shapes[c].H, Facing.South, (byte)r) { Type = type, Level = level };
            var cells = Arts(o, lots);
            return new Grid(variants, shapes.Select(s => $"{s.W}x{s.H}").ToArray(), cells);
        }

        foreach (var type in new[] { HomeType.House, HomeType.Duplex, HomeType.Triplex, HomeType.Rowhouses, HomeType.WalkUp, HomeType.HighRise })
        {
            // Shapes narrower than the type's minimum width are left out.
            var shapes = Densities.Shapes(Zone.Housing, Densities.DensityOf(type), t)
                                  .Where(s => s.W >= Densities.MinWidth(type)).ToArray();
            var name = type switch
            {
                HomeType.WalkUp => "Walk-up",
                HomeType.HighRise => "High-rise",
                _ => type.ToString(),
            };
            entries.Add(new Entry("Housing $", name, o => LotGrid(o, Zone.Housing, type, shapes), true, true));
            // High-rise gets no $$ gallery.
            if (type != HomeType.HighRise)
                entries.Add(new Entry("Housing $$", name, o => LotGrid(o, Zone.Housing, type, shapes, Wealth.Mid), true, true));
        }

        // Each shop building on the lot shapes that can hold it, at the plainer wealth level that has any.
        foreach (var building in Enum.GetValues<ShopBuilding>())
        {
            var level = Wealth.Low;
            var shapes = t.ShapesFor(Zone.Retail)
                          .Where(sh => LotModels.ShopBuildings(sh.W * 16f, sh.H * 16f, Wealth.Low).Contains(building)).ToArray();
            // No low-wealth shape holds this building, so high wealth is tried. With none there
            // either, the building gets no entry.
            if (shapes.Length == 0)
            {
                level = Wealth.Mid;
                shapes = t.ShapesFor(Zone.Retail)
                          .Where(sh => LotModels.ShopBuildings(sh.W * 16f, sh.H * 16f, level).Contains(building)).ToArray();
            }
            if (shapes.Length != 0)
                entries.Add(new Entry(level == Wealth.Mid ? "Retail $$" : "Retail $", Words(building.ToString()), o =>
                {
                    var lots = new Lot[variants.Length, shapes.Length];
                    for (var r = 0; r < variants.Length; r++)
                        for (var c = 0; c < shapes.Length; c++)
                        {
                            // The fitting list depends on the shape, so it is taken per column.
                            var fits = LotModels.ShopBuildings(shapes[c].W * 16f, shapes[c].H * 16f, level);
                            // The lot variant that lands on this building, once per round of the fitting buildings.
                            var variant = r * fits.Count + fits.ToList().IndexOf(building);
                            lots[r, c] = new Lot(1, Zone.Retail, 0, 0, shapes[c].W, shapes[c].H, Facing.South, (byte)variant) { Level = level };
                        }
                    var cells = Arts(o, lots);
                    return new Grid(variants.Select(name => name.Replace("variant", "look")).ToArray(),
                                    shapes.Select(sh => $"{sh.W}x{sh.H}").ToArray(), cells);
                }, true, true));
        }

        entries.Add(new Entry("Zoned", "Manufacturing", o => LotGrid(o, Zone.Manufacturing, default, t.ShapesFor(Zone.Manufacturing)), true, true));

        foreach (var density in new[] { Density.Single, Density.Multi })
        {
            var type = Densities.OfficeType(density);
            entries.Add(new Entry("Zoned", "Office " + Densities.Name(Zone.Office, density),
                                  o => LotGrid(o, Zone.Office, type, [.. Densities.Shapes(Zone.Office, density, t)]), true, true));
        }

        entries.Add(new Entry("Zoned", "Sites", o =>
        {
            var kinds = Enum.GetValues<SiteKind>();
            var art = StructureArt.For(o.Turn);
            var cells = new Art?[1, kinds.Length];
            for (var c = 0; c < kinds.Length; c++)
                cells[0, c] = Art.From(art.Lot(new Lot(1, Zone.Site, 0, 0, t.SiteSize, t.SiteSize, Facing.South, 0),
                                               LotState.InUse, o.Ground, kinds[c], 0));
            // A single unnamed row.
            return new Grid([""], kinds.Select(kind => Words(kind.ToString())).ToArray(), cells);
        }, false, true));

        entries.Add(Buildings("Civic", "Town", Kind(BuildingKind.BrateTor), Kind(BuildingKind.MayorsHouse)));
        entries.Add(Buildings("Civic", "Services", Kind(BuildingKind.Police), Kind(BuildingKind.Fire), Kind(BuildingKind.School),
                              Kind(BuildingKind.Clinic), Kind(BuildingKind.WaterTower)));
        entries.Add(Buildings("Civic", "Power", Kind(BuildingKind.CoalPlant)));
        entries.Add(Buildings("Civic", "Rail", Kind(BuildingKind.Station), Kind(BuildingKind.Depot)));
        entries.Add(Buildings("Parks", "Park", Looks<ParkLook>(BuildingKind.Park)));
        entries.Add(Buildings("Parks", "Medium park", Looks<MediumParkLook>(BuildingKind.ParkMedium)));
        entries.Add(Buildings("Parks", "Large park", Looks<LargeParkLook>(BuildingKind.ParkLarge)));
        entries.Add(Buildings("Parks", "Trail head", Kind(BuildingKind.TrailHead)));
        entries.Add(Buildings("Play", "Recreation", Kind(BuildingKind.SplashPad), Kind(BuildingKind.CommunityPool),
                              Kind(BuildingKind.Skatepark), Kind(BuildingKind.DogPark)));
        entries.Add(Buildings("Play", "Sports", Kind(BuildingKind.BaseballField), Kind(BuildingKind.BasketballCourt), Kind(BuildingKind.FootballField)));
        entries.Add(Buildings("Play", "Leisure", Kind(BuildingKind.Gym), Kind(BuildingKind.Museum), Kind(BuildingKind.IceRink),
                              Kind(BuildingKind.Plaza)));

        // Sizes down, three variants across.
        foreach (var species in new[] { Species.Oak, Species.Pine, Species.Birch, Species.Poplar, Species.Palm })
            entries.Add(new Entry("Trees", species.ToString(), o =>
            {
                var art = StructureArt.For(o.Turn);
                var cells = new Art?[TreeModels.Sizes.Length, 3];
                for (var r = 0; r < TreeModels.Sizes.Length; r++)
                    for (var c = 0; c < 3; c++)
                        cells[r, c] = Art.From(art.Tree(species, r, c));
                return new Grid(TreeModels.Sizes.Select(size => $"size {size}").ToArray(),
                                Enumerable.Range(0, 3).Select(n => $"variant {n}").ToArray(), cells);
            }));

        return entries;
    }

    // The lots' art, prepared together first as the world does, then one still per cell.
    private static Art?[,] Arts(Options o, Lot[,] lots)
    {
        // All lots of the page are prepared in one batch before any still is taken. The state,
        // ground, site kind and 0 passed here must match what art.Lot gets below.
        LotArt.Shared.Prepare(lots.Cast<Lot>().Select(l => (l, o.State, o.Ground, default(SiteKind), 0)), o.Turn);
        var art = StructureArt.For(o.Turn);
        var cells = new Art?[lots.GetLength(0), lots.GetLength(1)];
        for (var r = 0; r < lots.GetLength(0); r++)
            for (var c = 0; c < lots.GetLength(1); c++)
                cells[r, c] = Art.From(art.Lot(lots[r, c], o.State, o.Ground, default, 0));
        return cells;
    }

    // One row of buildings, each at its catalog size and the given look.
    private static Entry Buildings(string group, string name, params (BuildingKind Kind, int Look, string Name)[] kinds)
        => new(group, name, o =>
        {
            var art = StructureArt.For(o.Turn);
            var cells = new Art?[1, kinds.Length];
            for (var c = 0; c < kinds.Length; c++)
            {
                // First throws when the kind has no catalog spec. Draw runs inside Show's try, so
                // that shows up as a draw error.
                var spec = global::BrateTor.Sim.Catalog.Default.First(s => s.Kind == kinds[c].Kind);
                var (w, h) = Stations.Size(spec, Facing.South);
                cells[0, c] = Art.From(art.Building(new Building(1, spec.Kind, 0, 0, w, h, Facing.South, kinds[c].Look), null, null));
            }
            return new Grid([""], kinds.Select(k => k.Name).ToArray(), cells);
        });

    // A building at its only look, under its catalog name; a kind with no catalog spec goes by its
    // own name, and Buildings shows it as a draw error.
    internal static (BuildingKind, int, string) Kind(BuildingKind kind)
        => (kind, 0, global::BrateTor.Sim.Catalog.Default.FirstOrDefault(s => s.Kind == kind)?.Name ?? Words(kind.ToString()));

    // A building once per look in T.
    internal static (BuildingKind, int, string)[] Looks<T>(BuildingKind kind) where T : struct, Enum
        => Enum.GetValues<T>().Select(l => (kind, Convert.ToInt32(l), Words(l.ToString()))).ToArray();

    // The canvas a grid of arts is drawn on, zoomed and panned by the mouse.
    private sealed partial class Stage : Control
    {
        private static readonly Color Land = new(0.4627451f, 0.5882353f, 0.42352942f, 1); // the grass, a touch brighter
        private static readonly Color Band = new(0, 0, 0, 0.08f);
        private const float Pad = 10; // ground showing around each art, so neighbouring arts don't touch

        private Grid? _grid;
        private string? _problem;
        private float[] _colX = [], _colW = [], _rowY = [], _rowH = [];
        private Vector2 _size;
        private float _zoom = 1;
        private Vector2 _pan;
        private bool _dragging;

        public void Show(Grid? grid, string? problem, bool fit)
        {
            // Layout must run first, because Fit reads the new _size.
            _grid = grid; _problem = problem; Layout();
            // QueueRedraw runs whether or not fit is set.
            if (fit) Fit(); QueueRedraw();
        }

        private void Layout()
        {
            if (_grid == null) { _size = Vector2.Zero; return; }
            var rows = _grid.Cells.GetLength(0); var cols = _grid.Cells.GetLength(1);
            _colW = new float[cols];
            _rowH = new float[rows];
            for (var r = 0; r < rows; r++) for (var c = 0; c < cols; c++)
                if (_grid.Cells[r, c] is { } art)
                {
                    // A column is as wide as its widest art plus Pad on both sides. Columns and
                    // rows with no art stay 0.
                    _colW[c] = Math.Max(_colW[c], art.Bounds.Size.X + 2 * Pad);
                    _rowH[r] = Math.Max(_rowH[r], art.Bounds.Size.Y + 2 * Pad);
                }
            _colX = new float[cols];
            _rowY = new float[rows];
            for (var c = 1; c < cols; c++) _colX[c] = _colX[c - 1] + _colW[c - 1];
            for (var r = 1; r < rows; r++) _rowY[r] = _rowY[r - 1] + _rowH[r - 1];
            // Running sums: widths 50 and 70 put the columns at 0 and 50 and make the grid 120
            // wide.
            _size = new Vector2(_colX[^1] + _colW[^1], _rowY[^1] + _rowH[^1]);
        }

        public void Fit()
        {
            // There is nothing to fit with no grid, or before the stage has a width.
            if (_size == Vector2.Zero || Size.X <= 0) return;
            var room = Size - new Vector2(116, 80); // the header, and room for the row names on the left
            // The zoom limits win over the fit, so a very large grid can still overflow the room
            // at MinZoom.
            _zoom = Mathf.Clamp(Math.Min(room.X / _size.X, room.Y / _size.Y), MinZoom, MaxZoom);
            // Centres the scaled grid in the room past the header and the row-name margin. A room
            // of 884x620 and a 442x310 grid give zoom 2 and pan (100, 64).
            _pan = (new Vector2(100, 64) + (room - _size * _zoom) / 2).Round();
            QueueRedraw();
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton b)
            {
                // A wheel notch sends a press and a release; only the press zooms.
                if (b.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown && b.Pressed)
                {
                    var z = Mathf.Clamp(_zoom * (b.ButtonIndex == MouseButton.WheelUp ? ZoomStep : 1 / ZoomStep), MinZoom, MaxZoom);
                    // Keeps the point under the cursor fixed while zooming. With the cursor at x
                    // 400, pan 100 and zoom going from 1 to 1.25, the point 300 units in gets pan
                    // 400 - 300 * 1.25 = 25, and 25 + 300 * 1.25 is still 400.
                    _pan = b.Position - (b.Position - _pan) * (z / _zoom);
                    _zoom = z;
                    QueueRedraw(); AcceptEvent();
                }
                else if (b.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle)
                { _dragging = b.Pressed; AcceptEvent(); }
            }
            else if (e is InputEventMouseMotion m && _dragging)
            { _pan += m.Relative; QueueRedraw(); AcceptEvent(); }
        }

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), Land);
            var font = ThemeDB.FallbackFont;
            var size = ThemeDB.FallbackFontSize;
            // Drawn in screen space before any transform, so the error stays readable at any zoom.
            // With no grid, nothing else is drawn.
            if (_problem != null)
                DrawString(font, new Vector2(12, 60), _problem, HorizontalAlignment.Left, -1, size, Palette.Alarm);
            if (_grid == null) return;

            // Nearest while zoomed in, so each pixel of the art stays crisp; zoomed out below 1:1,
            // mipmapped linear keeps the shrunken art from shimmering.
            TextureFilter = _zoom >= 1 ? TextureFilterEnum.Nearest : TextureFilterEnum.LinearWithMipmaps;
            DrawSetTransform(_pan, 0, new Vector2(_zoom, _zoom));
            // Every other row, starting with the second, gets a faint band.
            for (var r = 1; r < _rowY.Length; r += 2)
                DrawRect(new Rect2(0, _rowY[r], _size.X, _rowH[r]), Band);

            // Every yard before any building, so a yard reaching into a neighbour's cell lies beneath it.
            foreach (var pass in new[] { true, false })
                for (var r = 0; r < _rowY.Length; r++)
                    for (var c = 0; c < _colX.Length; c++)
                        if (_grid.Cells[r, c] is { } art)
                        {
                            // Centred in its column, standing Pad above the bottom of its row.
                            var outer = art.Bounds;
                            // Bounds may start left of or above the origin, so its Position is
                            // subtracted. Rounding to whole pixels keeps nearest filtering sharp.
                            // A column 100 wide holding an art whose bounds start at x -30 and are
                            // 80 wide puts the art's origin at 10 + 30 = 40.
                            var at = new Vector2(_colX[c] + (_colW[c] - outer.Size.X) / 2 - outer.Position.X,
                                                 _rowY[r] + _rowH[r] - Pad - outer.End.Y).Round();
                            // Pass true draws only yards and skips arts without one; pass false
                            // draws the arts themselves.
                            if ((pass ? art.Yard : art) is { } part)
                                DrawTextureRectRegion(part.Texture, new Rect2(at + part.Offset, part.Region.Size),
                                                      part.Region);
                        }
            // Back to screen space, so labels stay at font size whatever the zoom.
            DrawSetTransform(Vector2.Zero);

            for (var c = 0; c < _colX.Length; c++)
            {
                var label = _grid.Columns[c];
                var width = font.GetStringSize(label, HorizontalAlignment.Left, -1, size).X;
                // Column names sit 8 pixels above the grid's top, centred on their column.
                DrawString(font, new Vector2(_pan.X + (_colX[c] + _colW[c] / 2) * _zoom - width / 2, _pan.Y - 8),
                           label, HorizontalAlignment.Left, -1, size, Colors.White);
            }
            for (var r = 0; r < _rowY.Length; r++)
            {
                var label = _grid.Rows[r];
                var width = font.GetStringSize(label, HorizontalAlignment.Left, -1, size).X;
                // Row names end 8 pixels left of the grid. Adding half the font size roughly
                // centres the baseline in the row.
                DrawString(font, new Vector2(_pan.X - width - 8, _pan.Y + (_rowY[r] + _rowH[r] / 2) * _zoom + size / 2f),
                           label, HorizontalAlignment.Left, -1, size, Colors.White);
            }
        }
    }

    // One drawable: a texture region at an offset, with an optional yard drawn beneath it.
    private sealed record Art(Texture2D Texture, Rect2 Region, Vector2 Offset, Art? Yard = null)
    {
        // The still as-is; the browser's cells are the bare sprites, not the world's placed ones.
        public static Art From(StructureSprite s)
            => new(s.Texture, new Rect2(Vector2.Zero, s.Texture.GetSize()), s.Offset,
                   s.Yard is { } yard ? From(yard) : null);

        public static Art From(TreeSprite t) => new(t.Atlas, t.Region, t.Offset);

        // The rectangle the art covers, its yard included.
        public Rect2 Bounds
        {
            get { var r = new Rect2(Offset, Region.Size); return Yard is { } yard ? r.Merge(yard.Bounds) : r; }
        }
    }
    // A gallery page: row names, column names and an art per cell.
    private sealed record Grid(string[] Rows, string[] Columns, Art?[,] Cells);
    private sealed record Entry(string Group, string Name, Func<Options, Grid> Draw,
                                bool TakesState = false, bool TakesGround = false);
}
