using System;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// A region's picture, drawn square and centred in the control, with each town's border, its crossings, its name and a mark over unplayable ones.
/// Hand it the picture and park it where it goes; it never picks the control's size.
/// </summary>
public partial class RegionPicture : Control
{
    /// <summary>Writes a word over unplayable towns when this is true.</summary>
    public bool WordUnplayable { get; init; } = true;

    /// <summary>Names the playable towns that have been founded, on a halo.</summary>
    public bool Labels { get => _labels; set { _labels = value; QueueRedraw(); } }
    /// <summary>
    /// Backing field for Labels, whose setter also queues a redraw.
    /// </summary>
    private bool _labels;

    /// <summary>Answers a click on a town by picking it.</summary>
    public bool Pickable { get; init; }

    public event Action<int>? CityPicked;

    /// <summary>Answers a double-click, where <see cref="CityPicked"/> answers a single click.</summary>
    public event Action<int>? CityActivated;

    /// <summary>The index of the picked town, or -1.</summary>
    public int PickedCity => _picked;

    private RegionImage? _image;
    private ImageTexture? _texture;
    /// <summary>
    /// -1 means no town is picked.
    /// </summary>
    private int _picked = -1;

    private static readonly Color Border = new(1f, 1f, 1f, 0.3f);
    private static readonly Color Crossing = new(1f, 0.85f, 0.3f, 1f);
    private static readonly Color Picked = new(1f, 1f, 1f, 1f);
    private static readonly Color Unplayable = new(0.1f, 0.05f, 0.05f, 0.55f);

    /// <summary>The font size a label's width is measured at, whatever the cell is.</summary>
    private const int MeasureSize = 100;

    /// <summary>The share of a cell's width a label may take up.</summary>
    private const float LabelFill = 0.7f;

    private const int LabelMinSize = 12;
    private const int LabelMaxSize = 24;

    /// <summary>At most this share of a cell's height, so the picture stays the hero.</summary>
    private const float LabelMaxShare = 0.14f;

    private static readonly Color LabelHalo = new(0, 0, 0, 0.75f);

    private static readonly Font LabelFont = Palette.LoadVariableFont("WorkSans", 700);

    public void SetRegion(RegionImage image)
    {
        _image = image;
        // The texture is rebuilt from the picture on every call. The filter smooths it when the
        // square is smaller or larger than the picture.
        _texture = ImageTexture.CreateFromImage(image.Picture);
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        QueueRedraw();
    }

    public void Clear()
    {
        _image = null;
        _texture = null;
        QueueRedraw();
    }

    public void Pick(int index)
    {
        // There is no range check here. Draw skips the frame for an index outside the towns.
        _picked = index;
        QueueRedraw();
    }

    /// <summary>The square the picture is drawn on, centred in the control.</summary>
    private Rect2 Square()
    {
        // Example: an 800 by 600 control gives a side of 600, placed at (100, 0).
        var side = MathF.Min(Size.X, Size.Y);
        return new Rect2((Size - new Vector2(side, side)) / 2, new Vector2(side, side));
    }

    public override void _Draw()
    {
        if (_image is null || _texture is null) return;
        var square = Square();
        DrawTextureRect(_texture, square, false);
        // Town positions are in cells and crossings are in tiles. With a 600 square and 3 towns a
        // side, a cell is 200.
        var cell = square.Size.X / _image.Size;
        var tile = square.Size.X / _image.Pixels;
        var font = ThemeDB.FallbackFont;
        foreach (var town in _image.Cities)
        {
            var at = square.Position + new Vector2(town.X, town.Y) * cell;
            if (!town.Playable)
            {
                // The dark fill goes first so the border is drawn over it.
                DrawRect(new Rect2(at, new Vector2(cell, cell)), Unplayable);
            }
            DrawRect(new Rect2(at, new Vector2(cell, cell)), Border, false, 1);
            foreach (var crossing in town.Crossings)
            {
                // Adding 0.5 puts the dot at the centre of its tile rather than its corner.
                DrawCircle(at + (new Vector2(crossing.X, crossing.Y) + new Vector2(0.5f, 0.5f)) * tile, 2.5f,
                    Crossing);
            }
            if (!town.Playable && WordUnplayable)
            {
                DrawOutlined(font, at + new Vector2(6, 18), Strings.Get("screens.region.unplayable"));
            }
            if (Labels && town.Playable && town.Founded)
            {
                DrawCentered(LabelFont, at + new Vector2(cell, cell) / 2, cell, town.Name);
            }
        }
        // Drawn after every town so neighbouring borders can't cover the frame.
        if (_picked >= 0 && _picked < _image.Cities.Length)
        {
            var town = _image.Cities[_picked];
            DrawRect(new Rect2(square.Position + new Vector2(town.X, town.Y) * cell, new Vector2(cell, cell)),
                Picked, false, 2);
        }
    }

    private void DrawCentered(Font font, Vector2 center, float cell, string text)
    {
        // The size shrinks to fit the name in the cell, within the minimum and maximum sizes.
        var width = font.GetStringSize(text, fontSize: MeasureSize).X;
        // Example: a name 250 wide at size 100 in a 200 cell gives 56, capped at min(24, 28) = 24.
        // The outer Max keeps the cap at 12 or more, so a small cell still clamps to 12.
        // Max(width, 1) guards an empty name.
        var size = (int)Mathf.Clamp(MeasureSize * cell * LabelFill / Mathf.Max(width, 1),
            LabelMinSize, Mathf.Max(LabelMinSize, Mathf.Min(LabelMaxSize, cell * LabelMaxShare)));
        var height = font.GetHeight(size);
        // The box spans the whole cell for centring. The baseline sits half the line height above
        // centre, plus the ascent, so the text is centred vertically.
        var at = new Vector2(center.X - cell / 2, center.Y - height / 2 + font.GetAscent(size));
        var halo = Mathf.Max(3, size / 6);
        // The halo is drawn before the fill so the fill lands on top.
        DrawStringOutline(font, at, text, HorizontalAlignment.Center, cell, size, halo, LabelHalo);
        DrawString(font, at, text, HorizontalAlignment.Center, cell, size, Godot.Colors.White);
    }

    private void DrawOutlined(Font font, Vector2 at, string text)
    {
        DrawStringOutline(font, at, text, fontSize: 14, size: 4, modulate: Godot.Colors.Black);
        DrawString(font, at, text, fontSize: 14, modulate: Godot.Colors.White);
    }

    public override void _GuiInput(InputEvent e)
    {
        // A double-click is also a left press, so it picks the town before it activates it.
        if (!Pickable || _image is null || e is not InputEventMouseButton { Pressed: true } button
            || button.ButtonIndex is not MouseButton.Left) return;
        var square = Square();
        // Clicks in the margins beside the square are ignored.
        if (!square.HasPoint(button.Position)) return;
        var cell = square.Size.X / _image.Size;
        // The clamp keeps a click on the far edge from giving an index of Size.
        var picked = Mathf.Clamp((int)((button.Position - square.Position).X / cell),
            0, _image.Size - 1);
        var second = Mathf.Clamp((int)((button.Position - square.Position).Y / cell),
            0, _image.Size - 1);
        // Row-major order, as Load builds it. Example: Size 3, column 2, row 1 gives 5.
        var index = second * _image.Size + picked;
        Pick(index);
        CityPicked?.Invoke(index);
        if (button.DoubleClick) CityActivated?.Invoke(index);
    }
}
