using System;
using System.Threading.Tasks;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Game.Render;
using BrateTor.Sim;

namespace BrateTor.Game;

/// <summary>
/// The live city behind intro and main-menu: a saved or running town, played on its own at x1.
/// The snapshot and the warmed map are built on a task, and once they are ready the camera
/// drifts over the zoned area.
/// </summary>
public partial class Backdrop : Node
{
    public event Action? Shown;
    public event Action? Failed;

    private Task<(Mirror, MirrorChanges)>? _loading;
    private MapView? _map;
    private Camera2D? _camera;
    private Rect2 _box;

    // The camera drifts slowly along a diagonal heading inside the zoned area; where it crosses a
    // side only that axis flips, so it glances off the walls instead of stopping.
    private const float BackdropZoom = 1f;
    private const float BackdropDrift = 12f;
    /// <summary>
    /// Normalized so the speed is BackdropDrift units per second in any direction: (1, 0.6) becomes
    /// about (0.857, 0.514).
    /// </summary>
    private Vector2 _heading = new Vector2(1f, 0.6f).Normalized();

    /// <summary>Loads a save and shows it; the snapshot and the warmed map are built on a task, so the first frame shown is the city.</summary>
    public void Load(string path)
    {
        Start(() => Save.ReadFile(path));
    }

    /// <summary>Shows an existing city (a game already running in this session): the same warming on a task, without loading a save.</summary>
    public void Show(City city)
    {
        Start(() => city);
    }

    private void Start(Func<City> city)
    {
        // The map goes in right away, blank, and is filled once the task is done.
        var map = new MapView { Name = "MapView", ZotsShown = false };
        _map = map;
        AddChild(map);
        // The city delegate also runs on the task, so a failing Save.ReadFile faults the task and
        // is reported in _Process instead of throwing here.
        _loading = Task.Run(() => Fill(city(), map));
    }

    private static (Mirror, MirrorChanges) Fill(City city, MapView map)
    {
        var mirror = new Mirror();
        var changes = mirror.Apply(Snapshot.Capture(city, Speed.X1, true));
        map.Warm(mirror);
        return (mirror, changes);
    }

    public override void _Process(double delta)
    {
        // Once the city is shown, the camera only drifts.
        if (_camera != null)
        {
            // Delta is capped at 0.1 s, so after a long frame the camera moves at most 1.2 units
            // (12 × 0.1) rather than jumping across the box.
            Drift((float)Math.Min(delta, 0.1));
            return;
        }

        var loading = _loading;
        if (loading is null || !loading.IsCompleted)
            return;
        // Cleared first, so a result or a fault is handled once only.
        _loading = null;

        // The task keeps its own exception (a broken save, in practice): the detail goes to the log and the caller is told.
        if (loading.IsFaulted)
        {
            // The task wraps the thrown exception in an AggregateException, so the message comes
            // from InnerException.
            GD.PushError($"can't show the backdrop: {loading.Exception.InnerException?.Message}");
            Failed?.Invoke();
            return;
        }

        var (mirror, changes) = loading.Result;
        var map = _map!;
        map.Refresh(mirror, changes);
        map.SetZoom(BackdropZoom);

        // The camera starts on the center of the zoned area and stays within its box; without zoning it sits on the map's center.
        var camera = new Camera2D { Zoom = new Vector2(BackdropZoom, BackdropZoom) };
        var center = MapView.ZonedCenter(mirror) ?? map.FlatBounds.GetCenter();
        camera.Position = map.ToView(center);
        // Without zoning the box has zero size at the center, so the clamp pins the camera there.
        _box = ViewBox(map, MapView.ZonedBox(mirror) ?? new Rect2(center, Vector2.Zero));
        AddChild(camera);
        camera.MakeCurrent();
        _camera = camera;
        Shown?.Invoke();
    }

    /// <summary>The box in camera space: the view's projection can turn a rectangle into a parallelogram, so the corners are checked one by one instead of taking the first and last overall.</summary>
    private static Rect2 ViewBox(MapView map, Rect2 flat)
    {
        var box = new Rect2(map.ToView(flat.Position), Vector2.Zero);
        box = box.Expand(map.ToView(flat.Position + new Vector2(flat.Size.X, 0f)));
        box = box.Expand(map.ToView(flat.End));
        return box.Expand(map.ToView(flat.Position + new Vector2(0f, flat.Size.Y)));
    }

    /// <summary>One frame of the camera's walk: it moves along its heading, and where it crosses the box it flips only the axis that crossed and keeps the other, so it slides along the wall instead of ricocheting square off it.</summary>
    private void Drift(float dt)
    {
        var next = _camera!.Position + _heading * (BackdropDrift * dt);

        // Abs points the heading back inward rather than toggling it, so a repeated crossing can't
        // flip it outward again.
        if (next.X < _box.Position.X || next.X > _box.End.X)
            _heading.X = next.X < _box.Position.X ? Math.Abs(_heading.X) : -Math.Abs(_heading.X);
        if (next.Y < _box.Position.Y || next.Y > _box.End.Y)
            _heading.Y = next.Y < _box.Position.Y ? Math.Abs(_heading.Y) : -Math.Abs(_heading.Y);

        // The clamp catches the overshooting step. The flipped heading takes effect next frame.
        _camera.Position = next.Clamp(_box.Position, _box.End);
    }
}
