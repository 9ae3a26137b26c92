using System;
using Godot;
using BrateTor.Game.Dev;
using BrateTor.Game.Host;
using BrateTor.Game.Render;
using BrateTor.Game.UI;
using BrateTor.Sim;

namespace BrateTor.Game;

// Runs one city, soft real-time.
//
// SimHost: the sim on its own thread; this side copies the returned state (Mirror) and reads
// one event per frame. MapView holds the city's art for one view at a time: top-down or cube,
// plus a set for other turns of view. Art is drawn ahead of the camera until it settles.
// ToolController puts the player's commands on a queue to the sim. MapCamera frames the map.
// Hud shows the time, the feed, and the overlay's key.
public partial class CityScreen : Node
{
    readonly Mirror _mirror = new();
    const int SettleFrames = 3;
    int _calm;

    public required Sim.City City { get; init; }
    public required string SavePath { get; init; }

    // Where to open the city: take the camera there once, instead of on the centre of the
    // zoning, and resume the view, turn, overlay and zoom it names.
    public StartView? Start { get; set; }

    public event Action<Sim.City, ExitTo>? Left;

    SimHost? _host;
    MapView? _mapView;
    MapCamera? _camera;
    ToolController? _tools;
    Hud? _hud;
    bool _leaving;
    ExitTo? _exitTo;            // what to do once the save lands
    bool _closing;              // the window is going: wait for the save, then quit

    public SimHost Host => _host!;
    public Hud Hud => _hud!;
    public MapView MapView => _mapView!;
    public bool IsSettled { get; private set; }

    public override void _Ready()
    {
        // Draw under everything.
        _mapView = new MapView { Name = "MapView" };
        AddChild(_mapView);
        // Draw art near the camera as it moves, until the screen has settled (see Settle).
        _mapView.DrawArtAhead = true;

        _camera = new MapCamera { Name = "Camera", Map = _mapView };
        _camera.ZoomChanged += _mapView.SetZoom;  // near the camera the glyphs are images
        AddChild(_camera);

        _host = new SimHost(City, SavePath);

        _tools = new ToolController { Name = "Tools", Mirror = _mirror, Map = _mapView };
        _tools.Committed += _host.Enqueue;
        _tools.ToolChanged += tool =>
                                  // the Zone tool picks a kind in the rubric bar; the others place a street
                                  _mapView.HideZot(tool == Tool.SiteZone ? Zot.NoClaim : default);
        AddChild(_tools);

        _host.Start();
        // Read the route before TakeSnapshot, because the first full snapshot clears Start.
        var route = Start?.Route;
        // This runs before the Hud exists, which is why TakeSnapshot reaches the Hud with ?.
        TakeSnapshot();                                     // so the UI has data on frame 1

        _hud = new Hud
               {
                   Name = "Hud",
                   Host = _host,
                   Mirror = _mirror,
                   Tools = _tools,
                   Overlay = _mapView.Overlay,
                   Mode = _mapView.Mode,
                   Map = _mapView,
                   Camera = _camera
               };
        _hud.ViewTurned += TurnView;
        _hud.ViewSwitched += SwitchView;
        _hud.Leaving += to =>
                            {
                                _leaving = true;
                                _exitTo = to;
                                _host.Save();
                            };
        _hud.Exit += Exit;                  // straight away, when a slow sim cannot manage the save
        AddChild(_hud);

        // The report of the turn you just played: its routes, drawn again on the map.
        if (route is { } where)
            _hud.ShowRoutes(new Tile(where.X, where.Y));
    }

    public override void _ExitTree()
        => _host!.Dispose();

    // Esc, one step at a time: it puts away what is open, and opens the menu when nothing
    // is.
    public override void _UnhandledInput(InputEvent e)
    {
        // Echoes are ignored so that holding Esc does not close several layers at once.
        if (!e.IsActionPressed("cancel") || e.IsEcho()) return;
        GetViewport().SetInputAsHandled();
        if (!_hud!.CloseOverlays())
            _hud.OpenMenu();
    }

    public override void _Process(double delta)
    {
        if (!IsSettled)
            Settle();
        TakeSnapshot();
        // Every queued event is handled this frame. The loop stops early only to quit or to exit.
        while (_host!.TryTakeEvent(out var ev))
        {
            GD.Print(ev);

            // A copy isn't the city, and plays no part in leaving it.
            if (ev is CopySaved copied)
            {
                // A copy only reports to the console. It never reaches the HUD feed and never ends
                // a leave or close.
                DevConsole.Say?.Invoke(copied.Failure is null
                                           ? $"wrote {copied.Path}"
                                           : $"couldn't write {copied.Path}: {copied.Failure}");

                continue;
            }

            // The window closed: quit once the save lands.
            if (_closing && ev is TownAutoSaved) { GetTree().Quit(); return; }
            if (_closing && ev is AutosaveFailed failed)
                // Don't lock the window: close it and say where the city was kept.
                    { _closing = false; _hud!.CloseFailed(failed.Detail, () => GetTree().Quit()); continue; }

            _hud!.ShowEvent(ev);

            // Leaving waits for the save; a failure must not leave the window locked.
            if (_leaving && ev is TownSaved) { _leaving = false; if (_exitTo is { } to) { Exit(to); return; } else _hud.Saved(); }
            else if (_leaving && ev is HostError) { _leaving = false; _hud.LeaveFailed(); }
        }
    }

    // SettleFrames calm frames in a row, and the art on the screen has caught up with
    // what was zoned. After that, art is no longer drawn ahead of the camera.
    void Settle()
    {
        // Any busy frame resets the count, so the frames must be calm in a row. With busy, calm,
        // calm, busy, calm, calm, calm, the screen settles on the seventh frame.
        _calm = _mapView!.DrawingArt || ToolIcons.Pending > 0 ? 0 : _calm + 1;
        if (_calm < SettleFrames) return;
        IsSettled = true;
        _mapView!.DrawArtAhead = false;
    }

    void Exit(ExitTo to)
    {
        if (to == ExitTo.Desktop)
        {
            GetTree().Quit();

            return;
        }

        _host!.Dispose();
        Left?.Invoke(_host.City, to);
    }

    // Leaving for the region: pause the sim and let the HUD ask first.
    public void Leave()
    {
        // While a leave or close is under way, another request is ignored.
        if (_leaving || _closing) return;
        _host!.SetSpeed(Speed.Paused);
        _hud!.Leave(ExitTo.Region);
    }

    // The game is going (its window closed): save the city first, and quit once that has
    // happened.
    public void CloseWindow()
    {
        if (_leaving || _closing) return;
        // Set before the autosave is asked for, so _Process recognises its TownAutoSaved as the
        // cue to quit.
        _closing = true;
        _host!.SetSpeed(Speed.Paused);
        _host.Autosave();
    }

    void TakeSnapshot()
    {
        var snap = _host!.TakeSnapshot();
        if (snap is null) return;
        var changes = _mirror.Apply(snap);

        // Always refresh: the sim stays quiet while the city is left as is, but a turn or
        // an overlay passes every cell and has nothing new in the changes.
        _mapView!.Refresh(_mirror, changes);
        _hud?.MapChanged(changes);

        // Only a full snapshot moves the camera. Partial ones leave it where the player put it.
        if (!changes.Full) return;

        // A full snapshot frames the camera again.
        _camera!.Frame();

        // Open on the centre of the zoning, when there is one.
        if (MapView.ZonedCenter(_mirror) is { } centre)
            _camera!.CenterOn(_mapView!.ToView(centre));

        // Once, on entering the city: where to look, what to show, and how near up close.
        // The viewpoint goes last - the turn or view would re-centre it on the centre of the
        // zoning.
        if (Start is not { } start) return;
        // Cleared before use so the start view is applied once. Later full snapshots only reframe
        // and centre on the zoning.
        Start = null;

        if (start.Turn is { } turn) _mapView!.SetTurn(turn);
        if (start.TopDown) { _mapView!.SetMode(MapViewMode.TopDown); _hud?.ShowView(_mapView.Mode); }
        if (start.Overlay is { } overlay) _mapView!.Overlay.SetMode(overlay);
        if (start.Zoom is { } close) _camera!.SetZoom(close);

        if (start.LookAt is { } at)
            _camera!.CenterOn(_mapView!.ToView(((Vector2)at + new Vector2(0.5f, 0.5f)) * 32f));
        else if (start.Turn is not null || start.TopDown)
            // Only a new view puts it back on the city's centre.
            if (MapView.ZonedCenter(_mirror) is { } back)
                _camera!.CenterOn(_mapView!.ToView(back));
    }

    void SwitchView()
    {
        // Swap the forms, keeping the camera's place: switch the form, then put the camera
        // back where its centre was in flat coordinates.
        var flat = _mapView!.ToFlat(_camera!.Position);
        _mapView.SetMode(_mapView.Mode == MapViewMode.Isometric
                             ? MapViewMode.TopDown
                             : MapViewMode.Isometric);

        _camera!.CenterOn(_mapView.ToView(flat));
        _hud!.ShowView(_mapView.Mode);
    }

    // Turn the view, without moving it: keep the camera's place in city coordinates, so the
    // same buildings stay under the centre.
    void TurnView(int step)
    {
        // Taken before SetTurn for the same reason: after the turn, ToFlat maps through the new
        // turn.
        var flat = _mapView!.ToFlat(_camera!.Position);
        _mapView.SetTurn(_mapView.Turn + step);
        _camera!.CenterOn(_mapView.ToView(flat));
    }
}
