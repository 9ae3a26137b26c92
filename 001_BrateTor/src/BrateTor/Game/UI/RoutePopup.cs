using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Game.Render;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// What stands where the pointer is when the routes layer is on: a card about
/// the thing itself — a home, a job, a shop, a building, a tile of road — and
/// the trips that touch it, each set against its colour on the map.
///
/// It stands above the point rather than being it, so the cursor can come down
/// on the thing it says something about without the card being in the way.
/// Everything on it passes the pointer by, which is what lets a person stand on
/// a path itself to be told where it goes.
/// </summary>
public partial class RoutePopup : PanelContainer
{
    private const float Lift = 24f;
    private VBoxContainer _box = null!;

    // Built only when the view changes — this is read every frame, and the
    // facts it reads come out of the mirror.
    private RouteView? _shown;
    /// <summary>
    /// This starts true so the first Refresh always fills the card.
    /// </summary>
    private bool _stale = true;

    /// <summary>The map point this card is about, on screen.</summary>
    public Vector2 Spot { get; private set; }

    public required RouteFilter Filter { get; init; }

    public override void _Ready()
    {
        // A card you can click is one you cannot click around.
        MouseFilter = MouseFilterEnum.Ignore;

        var look = Palette.Box(Palette.Raised, Palette.Line);
        look.ContentMarginLeft = look.ContentMarginRight = 10;
        look.ContentMarginTop = look.ContentMarginBottom = 7;
        AddThemeStyleboxOverride("panel", look);

        _box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _box.AddThemeConstantOverride("separation", 1);
        AddChild(_box);

        // What is drawn under the pointer is a different question once the
        // trips drawn change, so the card is read again.
        Filter.Changed += () => _stale = true;

        Visible = false;
    }

    /// <summary>
    /// Reads what stands at <paramref name="tile"/> — or nothing, which takes
    /// the card away. Everything comes out of the simulation's own facts, so
    /// what it says is what the indicators say.
    /// </summary>
    public void Refresh(Mirror m, Tile? tile)
    {
        // The card is hidden when there is no tile, when the tile is off the map, or when the
        // mirror's route view is about another tile. Forgetting _shown makes the next visit
        // rebuild.
        if (tile is not { } t || !m.InBounds(t.X, t.Y) || m.Routes.Tile != m.Index(t.X, t.Y))
        {
            Visible = false;
            _shown = null;
            return;
        }

        var routes = m.Routes;
        // The card is rebuilt only when the mirror hands over a different view object or the
        // filter has changed. The same view on a later frame keeps the rows already there.
        if (!ReferenceEquals(routes, _shown) || _stale)
        {
            _shown = routes;
            _stale = false;
            Fill(m, t, routes);
        }

        Visible = true;
    }

    /// <summary>
    /// Stands the card's bottom edge over <paramref name="point"/>, clamped
    /// inside the window.
    /// </summary>
    public void PlaceAbove(Vector2 point)
    {
        // Size is taken from the content first, so the clamp works on the card's real size. With
        // the point at (500, 300) and a 200 by 80 card, the corner goes to (400, 196).
        Size = GetCombinedMinimumSize();
        var view = GetViewportRect().Size;
        var spot = point - new Vector2(Size.X / 2f, Size.Y + Lift);
        // The Max(0, ...) keeps the upper bound from going negative, so a card larger than the
        // window pins to the top-left corner.
        Position = new Vector2(
            Mathf.Clamp(spot.X, 0, Mathf.Max(0, view.X - Size.X)),
            Mathf.Clamp(spot.Y, 0, Mathf.Max(0, view.Y - Size.Y)));
    }

    private void Fill(Mirror m, Tile t, RouteView view)
    {
        foreach (var old in _box.GetChildren())
        {
            // Each row is removed before being freed, since QueueFree only frees at the end of the
            // frame and the old rows would otherwise still sit in the box.
            _box.RemoveChild(old);
            old.QueueFree();
        }

        // Where it says its trips go from: the house itself, not its centre of
        // gravity — a trip is measured off the cell the person steps out of.
        var facts = InspectFacts.Of(m, t, debug: false);
        var lot = facts.Lot;
        // Building corners are in tiles, so the centre is scaled by 32 pixels a tile. X 4 and W 3
        // give (4 + 1.5) × 32 = 176.
        Spot = lot is not null
            ? RouteLayer.Center(lot)
            : facts.Building is { } b
                ? new Vector2(b.X + b.W / 2f, b.Y + b.H / 2f) * 32f
                : MapView.TileCenter(m.Index(t.X, t.Y), m.Width);

        _box.AddChild(InspectCard.Line(facts.Title, InspectCard.Strong, 18, Palette.Text));

        // One row per mode that has anything on it here, in the order they are
        // declared — which is the order the moment's truth keeps them, so the
        // card never reads differently from the map.
        var counts = view.CountByMode(Filter.Shows);
        var any = false;
        foreach (var mode in System.Enum.GetValues<RouteMode>())
        {
            if (counts[(int)mode] == 0)
            {
                continue;
            }

            any = true;
            _box.AddChild(Row(mode, counts[(int)mode], Filter.Shows(mode)));
        }

        if (!any)
        {
            // An empty focus means nothing stands on the tile. Otherwise the thing is there but
            // has no counted trips.
            _box.AddChild(InspectCard.Line(
                Strings.Get(view.Focus is RouteFocus.None ? "inspect.route.nothing_here" : "inspect.route.no_routes"),
                InspectCard.Regular,
                14,
                Palette.Muted));
        }
    }

    private static Control Row(RouteMode mode, int count, bool shown)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);

        // The same colour the path is drawn in, and dimmed when that mode is
        // not on the map — so the card still agrees with what is there.
        var colour = RouteLayer.ColorOf(mode);
        row.AddChild(new ColorRect
        {
            Color = shown ? new Color(colour.R, colour.G, colour.B, 1) : new Color(colour.R, colour.G, colour.B, 0.35f),
            CustomMinimumSize = new Vector2(10, 10),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        });

        var name = InspectCard.Line(Strings.Get(CountKey(mode)), InspectCard.Regular, 14, shown ? Palette.Text : Palette.Muted);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(name);

        row.AddChild(new Control { CustomMinimumSize = new Vector2(12, 0), MouseFilter = MouseFilterEnum.Ignore });

        row.AddChild(InspectCard.Line(TextFormat.Show(count, Strings.Culture), InspectCard.Strong, 14, shown ? Palette.Text : Palette.Muted));
        return row;
    }

    private static string CountKey(RouteMode mode) => mode switch
    {
        RouteMode.Walk => "inspect.route.count.walk",
        RouteMode.Car => "inspect.route.count.car",
        RouteMode.Train => "inspect.route.count.train",
        RouteMode.Truck => "inspect.route.count.truck",
        _ => "inspect.route.count.freight_train",
    };
}
