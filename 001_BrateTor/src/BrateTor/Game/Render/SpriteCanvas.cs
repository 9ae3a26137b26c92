using System;
using Godot;
using BrateTor.Game.Host;

namespace BrateTor.Game.Render;

/// <summary>
/// Hand-pixeled building art drawn into a byte buffer from convex polygons, vertical walls and
/// lines, then turned into a mipmapped sprite. The pixel patterns are deterministic functions of
/// the local coordinates.
/// </summary>
public sealed class SpriteCanvas
{
	private readonly int _width;
	private readonly int _height;
	private readonly byte[] _pixels;
	private readonly Vector2 _origin;

	public SpriteCanvas(Rect2 bounds)
	{
		var area = bounds.Grow(1);
		// For example, bounds at (-10.4, -20) sized 20×30 give origin (12, 21) and a 24×34 buffer.
		_origin = (-area.Position).Ceil();
		_width = Mathf.CeilToInt(area.Size.X) + 2;
		_height = Mathf.CeilToInt(area.Size.Y) + 2;
		_pixels = new byte[_width * _height * 4];
	}

	private void Put(int x, int y, Color c)
	{
		// The unsigned casts reject negative and oversized coordinates in one compare. Such pixels
		// are dropped.
		if ((uint)x >= (uint)_width || (uint)y >= (uint)_height) return;
		int i = (y * _width + x) * 4;
		_pixels[i] = (byte)c.R8;
		_pixels[i + 1] = (byte)c.G8;
		_pixels[i + 2] = (byte)c.B8;
		// Every written pixel is opaque and untouched pixels stay transparent. The colour's own
		// alpha is ignored.
		_pixels[i + 3] = 255;
	}

	public void FillConvex(ReadOnlySpan<Vector2> points, Color color)
	{
		float first = float.MaxValue, last = float.MinValue;
		foreach (var point in points)
		{
			first = Math.Min(first, point.Y + _origin.Y);
			last = Math.Max(last, point.Y + _origin.Y);
		}
		for (int y = Mathf.FloorToInt(first); y <= Mathf.CeilToInt(last); y++)
		{
			// Rows sample at pixel centres. Edges that don't cross the centre line are skipped, so
			// b.Y - a.Y is never zero below.
			float mid = y + 0.5f;
			float left = float.MaxValue, right = float.MinValue;
			for (int i = 0; i < points.Length; i++)
			{
				var a = points[i] + _origin;
				var b = points[(i + 1) % points.Length] + _origin;
				if ((a.Y <= mid) == (b.Y <= mid)) continue;
				float x = a.X + (mid - a.Y) / (b.Y - a.Y) * (b.X - a.X);
				left = Math.Min(left, x);
				right = Math.Max(right, x);
			}
			// The span is half-open, covering round(left) up to but not including round(right).
			for (int x = Mathf.RoundToInt(left); x < Mathf.RoundToInt(right); x++) Put(x, y, color);
		}
	}

	/// <summary>A vertical wall rising from the segment a-b (footprint coordinates), one source
	/// texel per pixel along the wall, each column rising from the ground line.</summary>
	public void Wall(Vector2 a, Vector2 b, float height, Func<int, int, Color> pattern)
	{
		if (a.X > b.X) (a, b) = (b, a);
		a += _origin;
		b += _origin;
		int x0 = Mathf.RoundToInt(a.X), x1 = Mathf.RoundToInt(b.X);
		// This maps screen columns to texels along the true wall length. For example, a 10-long
		// wall over 8 columns gives 1.25. Max guards the zero-width case, where the loop runs zero
		// times.
		float scale = a.DistanceTo(b) / Math.Max(1, x1 - x0);
		for (int x = x0; x < x1; x++)
		{
			int column = (int)((x - x0) * scale);
			int ground = Mathf.RoundToInt(a.Y + (x + 0.5f - a.X) / (b.X - a.X) * (b.Y - a.Y));
			// Inclusive, so each column is height + 1 pixels tall.
			for (int rise = 0; rise <= height; rise++) Put(x, ground - rise, pattern(column, rise));
		}
	}

	/// <summary>A digitized line: one pixel per step along the longer axis.</summary>
	public void Line(Vector2 a, Vector2 b, Color color)
	{
		a += _origin;
		b += _origin;
		int steps = Mathf.CeilToInt(Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)));
		for (int s = 0; s <= steps; s++)
		{
			// A zero-length line still puts the single pixel at a.
			var p = a.Lerp(b, steps == 0 ? 0 : (float)s / steps);
			Put(Mathf.FloorToInt(p.X), Mathf.FloorToInt(p.Y), color);
		}
	}

	public StructureSprite Finish() => ToSprite(_width, _height, _pixels, -_origin);

	/// <summary>Builds a sprite from the pixel buffer, with alpha edges fixed and mipmaps generated.</summary>
	public static StructureSprite ToSprite(int width, int height, byte[] pixels, Vector2 offset)
	{
		var image = Godot.Image.CreateFromData(width, height, false, Godot.Image.Format.Rgba8, pixels);
		// Transparent texels take neighbouring colours before mipmapping, so filtered edges don't
		// darken.
		image.FixAlphaEdges();
		image.GenerateMipmaps();
		return new(ImageTexture.CreateFromImage(image), image, offset);
	}
}
