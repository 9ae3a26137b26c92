using Godot;
using BrateTor.Game.Host;
using BrateTor.Game.Render;

namespace BrateTor.Game.UI;

/// <summary>
/// A square plan of the whole city: the land as one texture, the zone overlay as a wash over the top, and a
/// rectangle where the camera is.
/// Dragging anywhere in it centres the main view at that point; the wheel is left to the game underneath.
/// </summary>
public partial class MiniMap : Control
{
    /// <summary>Side of the square in view pixels.</summary>
    public float Side { get; init; } = DefaultSide;

    /// <summary>Whether the zone overlay is drawn over the land.</summary>
    public bool ShowsOverlay { get; init; } = true;

    public required Mirror Mirror { get; init; }
    public required OverlayLayer Overlay { get; init; }
    public required MapView Map { get; init; }
    public required MapCamera Camera { get; init; }

    private Image? _town;
    private ImageTexture? _townTexture;
    /// <summary>
    /// Starts stale, with the timer already at the interval, so the first visible frame with a map
    /// builds the land at once.
    /// </summary>
    private bool _townStale = true;
    private double _sinceTown = TownRefreshSeconds;
    private Color _tint = TownTint;
    private bool _dragging;

    private const double TownRefreshSeconds = 0.5;
    private static readonly Color TownTint = new(0.7f, 0.7f, 0.7f);
    private static readonly Color Outline = new(1f, 1f, 1f, 0.9f);

    /// <summary>Default side of the square, in view pixels.</summary>
    public const float DefaultSide = 200f;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(Side, Side);
        ClipContents = true;
        TextureFilter = TextureFilterEnum.Nearest;
        MouseDefaultCursorShape = CursorShape.Cross;
        TooltipText = Strings.Get("panels.mini_map.tip");
        // Under the zones the land is dimmed so they read over it; without them it is drawn at full brightness.
        if (!ShowsOverlay)
        {
            _tint = Colors.White;
        }
    }

    public void MapChanged(MirrorChanges changes)
    {
        // Only changes to terrain, network, zones, resources or elevation alter the land picture;
        // anything else leaves the texture as it is.
        if (changes.Full || changes.Terrain.Count + changes.Network.Count + changes.Zone.Count + changes.Resource.Count + changes.Elevation.Count > 0)
        {
            _townStale = true;
        }
    }

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree())
        {
            return;
        }
        // Rebuilding the land walks every tile of the map, so it is re-made at most every half second,
        // not on every frame the map changes.
        _sinceTown += delta;
        // Nothing is built while the map holds at most one tile; the stale flag stays set, so the
        // land is built once the map is larger.
        if (_townStale && _sinceTown >= TownRefreshSeconds && Mirror.TileCount > 1)
        {
            DrawTown();
        }
        QueueRedraw();   // every frame; the camera outline moves while the game runs
    }

    /// <summary>
    /// Re-makes the land texture from the map, reusing the image while the map keeps its size.
    /// </summary>
    private void DrawTown()
    {
        // The flag and timer are reset before building, so a change that arrives afterwards waits
        // at least another half second.
        _townStale = false;
        _sinceTown = 0;
        var px = RegionImage.TownPixels(Mirror.Map);
        // A new image and texture only when the map's size changes. The pixel data is RGB8, three
        // bytes a tile, so a 128 by 128 map needs 49,152 bytes.
        if (_town is null || _town.GetWidth() != Mirror.Width || _town.GetHeight() != Mirror.Height)
        {
            _town = Image.CreateFromData(Mirror.Width, Mirror.Height, false, Image.Format.Rgb8, px);
            _townTexture = ImageTexture.CreateFromImage(_town);
        }
        else
        {
            _town.SetData(Mirror.Width, Mirror.Height, false, Image.Format.Rgb8, px);
            _townTexture!.Update(_town);
        }
    }

    /// <summary>The map cells within, aspect kept, centred.</summary>
    private Rect2 MapRect()
    {
        // Fits the map inside the control without stretching. A 200 by 200 control and a 100 by 50
        // map give a scale of min(2, 4) = 2, so the rect is 200 by 100 at (0, 50). Max(1, …) keeps
        // an empty map from dividing by zero.
        var scale = Mathf.Min(Size.X / Mathf.Max(1, Mirror.Width), Size.Y / Mathf.Max(1, Mirror.Height));
        var origin = (Size - new Vector2(Mirror.Width, Mirror.Height) * scale) / 2f;
        return new Rect2(origin, new Vector2(Mirror.Width, Mirror.Height) * scale);
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), Colors.Black);
        var rect = MapRect();
        if (_townTexture is not null)
        {
            DrawTextureRect(_townTexture, rect, false, _tint);
        }
        // The thematic zone overlay, the same picture the main view draws, over the land so the zones read
        // against the roads rather than against the ground.
        if (ShowsOverlay)
        {
            var zones = Overlay.Picture;
            if (zones is not null && Overlay.Mode != Render.Overlay.None)
            {
                DrawTextureRect(zones, rect, false, null);
            }
        }
        // And the camera, as a rectangle — where its corners land on the map rather than where they are on
        // the screen, since they are the same point only when the view looks square onto it.
        DrawCameraOutline(rect);
        DrawRect(new Rect2(Vector2.Zero, Size), Palette.Line, false);
    }

    /// <summary>The four corners of the view, mapped onto the map and outlined as a polyline back to the first.</summary>
    private void DrawCameraOutline(Rect2 rect)
    {
        var viewport = Map.GetViewport();
        // Takes screen points back through the canvas and the map's own transform, into the map's
        // local space.
        var toView = (viewport.GetCanvasTransform() * Map.GetGlobalTransform()).AffineInverse();
        var viewSize = viewport.GetVisibleRect().Size;
        Vector2[] viewCorners = [Vector2.Zero, new(viewSize.X, 0), viewSize, new(0, viewSize.Y)];
        var toPixels = rect.Size.X / Mathf.Max(1, Mirror.Width);
        var corners = new Vector2[viewCorners.Length + 1];
        for (var i = 0; i < viewCorners.Length; i++)
        {
            // Dividing by 32 turns map units into tiles, the same factor LookAt multiplies by;
            // change one and the outline and the click disagree.
            corners[i] = rect.Position + Map.ToFlat(toView * viewCorners[i]) / 32f * toPixels;
        }
        // Repeats the first corner so the polyline closes.
        corners[^1] = corners[0];
        DrawPolyline(corners, Outline, 1.5f);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } button)
        {
            // The drag lasts only while the left button is held; its release ends it.
            _dragging = button.Pressed;
            if (button.Pressed)
            {
                LookAt(button.Position);
            }
            // Press and release are both consumed so the view underneath never sees the click.
            // Other buttons, the wheel among them, pass through.
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion motion && _dragging)
        {
            LookAt(motion.Position);
            AcceptEvent();
        }
    }

    private void LookAt(Vector2 at)
    {
        var rect = MapRect();
        // Before layout the control can have no size, and the division below would be by zero.
        if (rect.Size.X <= 0)
        {
            return;
        }
        // With the rect at (0, 50) and 200 by 100 on a 100 by 50 map, a click at (100, 100) lands
        // on tile (50, 25).
        var mapPixel = (at - rect.Position) / rect.Size * new Vector2(Mirror.Width, Mirror.Height);
        Camera.CenterOn(Map.ToView(mapPixel * 32f));
    }
}
