using Godot;
using BrateTor.Sim;
using System;
namespace BrateTor.Game.Render;

public partial class MapCamera : Camera2D
{
    const float MinZoom = 0.0625f, MaxZoom = 2f, StartZoom = 0.5f, ZoomStep = 1.25f, PanSpeed = 800f;

    public MapView Map { get; set; }

    // Fires on every input that changes Zoom, so anything framed on the view can reflect
    // it in the same frame instead of one behind
    public event Action<float> ZoomChanged;

    public float ZoomLevel => Zoom.X;

    public override void _Ready() => MakeCurrent();

    public void Frame()
    {
        Zoom = new Vector2(StartZoom, StartZoom);
        // Frame sets Zoom directly instead of going through ZoomAt, so it must raise the event
        // itself.
        ZoomChanged?.Invoke(StartZoom);
        CenterOn(Map.ToView(Map.FlatBounds.GetCenter()));
    }

    public void CenterOn(Vector2 center) { Position = center; Clamp(); }

    public bool Held { get; set; }

    public override void _Process(double delta)
    {
        // Skipped while a LineEdit has focus, so typing the pan keys into a text field doesn't
        // move the map.
        if (Held || GetViewport().GuiGetFocusOwner() is LineEdit) return;

        var dir = Input.GetVector("pan_left", "pan_right", "pan_up", "pan_down");
        if (dir == Vector2.Zero) return;

        // Dividing by zoom means at 0.5 it moves 1600 world units per second, which is still 800
        // pixels on screen.
        Position += dir * PanSpeed * (float)delta / ZoomLevel;   // constant screen speed
        Clamp();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Middle or right mouse drags; wheel zooms, held on map only so panel scrolling works over panels
        if (e is InputEventMouseMotion drag
            && (drag.ButtonMask & (MouseButtonMask.Middle | MouseButtonMask.Right)) != 0)
        {
            // Relative is in screen pixels, so dividing by zoom keeps the grabbed point under the
            // cursor.
            Position -= drag.Relative / ZoomLevel;
            Clamp();
            GetViewport().SetInputAsHandled();
            return;
        }
        // The wheel also sends release events, so counting them would double each step.
        if (e is not InputEventMouseButton { Pressed: true } btn) return;
        if ((btn.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
          && GetViewport().GuiGetHoveredControl() == null)
        {
            var zoom = ZoomLevel * (btn.ButtonIndex == MouseButton.WheelUp ? ZoomStep : 1 / ZoomStep);
            ZoomAt(btn.Position, zoom);
            GetViewport().SetInputAsHandled();
        }
    }

    // Zoom within clamp, no-op at limits
    public void SetZoom(float zoom) => ZoomAt(GetViewportRect().Size / 2, zoom);

    void ZoomAt(Vector2 screen, float zoom)
    {
        zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
        // At the limits this returns before ZoomChanged, so listeners see only real changes.
        if (Mathf.IsEqualApprox(zoom, ZoomLevel)) return;

        // Position is the view centre, so the cursor is measured from the middle. From zoom 1 to
        // 1.25 with offset 100, the centre moves 20 toward the cursor.
        var offset = screen - GetViewportRect().Size / 2;
        var anchor = Position + offset / ZoomLevel;      // point cursor's over
        Zoom = new Vector2(zoom, zoom);
        Position = anchor - offset / zoom;               // keep it under cursor
        Clamp();
        ZoomChanged?.Invoke(zoom);
    }

    void Clamp()
    {
        var r = Map.FlatBounds;
        // Clamps in flat map coordinates, because FlatBounds is in that space and not in view
        // space.
        Position = Map.ToView(Map.ToFlat(Position).Clamp(r.Position, r.End));
    }
}
