// Stand-in for the Godot engine's C# API: images with real pixels (and real 8-bit PNG), textures that keep their
// image, and plain fonts, themes, styleboxes, shaders, meshes and audio that keep what they are given and show or
// play nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot;

public class Image : Resource
{
    public enum Format { L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5, Rf = 8 }

    int _width, _height;
    Format _format = Format.Rgba8;
    byte[] _data = Array.Empty<byte>();

    public Image() { }

    static int BytesPerPixel(Format f) => f switch
    {
        Format.L8 or Format.R8 => 1, Format.La8 or Format.Rg8 => 2, Format.Rgb8 => 3, Format.Rgba8 or Format.Rf => 4,
        _ => throw new NotSupportedException($"Image format {f}"),
    };

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        var image = new Image();
        image.SetData(width, height, useMipmaps, format, new byte[width * height * BytesPerPixel(format)]);
        return image;
    }

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var image = new Image();
        image.SetData(width, height, useMipmaps, format, data);
        return image;
    }

    public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        // Only a too-short buffer is refused and useMipmaps is ignored, so longer data is kept
        // whole; Godot demands the exact size, counting mipmaps when they are asked for.
        if (data.Length < width * height * BytesPerPixel(format))
            throw new ArgumentException($"Expected Image data size of {width}x{height} in {format}, got {data.Length} bytes.");
        (_width, _height, _format, _data) = (width, height, format, (byte[])data.Clone());
    }

    public byte[] GetData() => (byte[])_data.Clone();
    /// <summary>An image of its own with this one's size, format and pixels.</summary>
    internal Image Copy() => CreateFromData(_width, _height, false, _format, _data);
    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public Vector2I GetSize() => new(_width, _height);

    /// <summary>
    /// x and y are not checked here: an x past the width reads the next row, and a point outside
    /// the buffer throws, unlike Godot, which reports an error and returns an empty color.
    /// </summary>
    public Color GetPixel(int x, int y)
    {
        int i = (y * _width + x) * BytesPerPixel(_format);
        float B(int k) => _data[i + k] / 255f;
        return _format switch
        {
            Format.L8 => new Color(B(0), B(0), B(0)),
            Format.La8 => new Color(B(0), B(0), B(0), B(1)),
            Format.R8 => new Color(B(0), 0, 0),
            Format.Rg8 => new Color(B(0), B(1), 0),
            Format.Rgb8 => new Color(B(0), B(1), B(2)),
            Format.Rgba8 => new Color(B(0), B(1), B(2), B(3)),
            Format.Rf => new Color(BitConverter.ToSingle(_data, i), 0, 0),
            _ => default,
        };
    }

    public Color GetPixelv(Vector2I point) => GetPixel(point.X, point.Y);

    public void SetPixel(int x, int y, Color color)
    {
        int i = (y * _width + x) * BytesPerPixel(_format);
        static byte C(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255), 0, 255);
        switch (_format)
        {
            case Format.L8: _data[i] = C(color.Luminance); break;
            case Format.La8: _data[i] = C(color.Luminance); _data[i + 1] = C(color.A); break;
            case Format.R8: _data[i] = C(color.R); break;
            case Format.Rg8: _data[i] = C(color.R); _data[i + 1] = C(color.G); break;
            case Format.Rgb8: _data[i] = C(color.R); _data[i + 1] = C(color.G); _data[i + 2] = C(color.B); break;
            case Format.Rgba8: _data[i] = C(color.R); _data[i + 1] = C(color.G); _data[i + 2] = C(color.B); _data[i + 3] = C(color.A); break;
            case Format.Rf: BitConverter.TryWriteBytes(_data.AsSpan(i, 4), color.R); break;
        }
    }

    public void Fill(Color color) => FillRect(new Rect2I(0, 0, _width, _height), color);

    public void FillRect(Rect2I rect, Color color)
    {
        var r = Clip(rect);
        for (int y = r.Position.Y; y < r.End.Y; y++)
            for (int x = r.Position.X; x < r.End.X; x++) SetPixel(x, y, color);
    }

    Rect2I Clip(Rect2I rect)
    {
        int x0 = Math.Max(0, rect.Position.X), y0 = Math.Max(0, rect.Position.Y);
        int x1 = Math.Min(_width, rect.End.X), y1 = Math.Min(_height, rect.End.Y);
        return new Rect2I(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    void CopyRect(Image src, Rect2I srcRect, Vector2I dst, bool blend)
    {
        for (int y = 0; y < srcRect.Size.Y; y++)
            for (int x = 0; x < srcRect.Size.X; x++)
            {
                int sx = srcRect.Position.X + x, sy = srcRect.Position.Y + y, dx = dst.X + x, dy = dst.Y + y;
                if (sx < 0 || sy < 0 || sx >= src._width || sy >= src._height || dx < 0 || dy < 0 || dx >= _width || dy >= _height) continue;
                var c = src.GetPixel(sx, sy);
                SetPixel(dx, dy, blend ? GetPixel(dx, dy).Blend(c) : c);
            }
    }

    public void BlitRect(Image src, Rect2I srcRect, Vector2I dst) => CopyRect(src, srcRect, dst, false);
    public void BlendRect(Image src, Rect2I srcRect, Vector2I dst) => CopyRect(src, srcRect, dst, true);

    public Image GetRegion(Rect2I region)
    {
        var image = CreateEmpty(region.Size.X, region.Size.Y, false, _format);
        image.BlitRect(this, region, Vector2I.Zero);
        return image;
    }

    public void Convert(Format format)
    {
        if (format == _format) return;
        var old = (Image)Duplicate();
        _format = format;
        _data = new byte[_width * _height * BytesPerPixel(format)];
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++) SetPixel(x, y, old.GetPixel(x, y));
    }

    public Error Decompress() => Error.Ok;
    /// <summary>
    /// FixAlphaEdges changes no pixels, unlike Godot, which recolors transparent pixels from their
    /// neighbors; GenerateMipmaps reports Ok yet makes no mipmaps.
    /// </summary>
    public void FixAlphaEdges() { }
    public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;

    /// <summary>Gives a transparent image of the SVG's own size times the scale: no vector drawing here.</summary>
    public Error LoadSvgFromString(string svgStr, float scale = 1)
    {
        float Attr(string name)
        {
            var m = Regex.Match(svgStr, $@"<svg[^>]*\s{name}=""([0-9.]+)");
            return m.Success ? float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        }
        float w = Attr("width"), h = Attr("height");
        if (w <= 0 || h <= 0)
        {
            var vb = Regex.Match(svgStr, @"viewBox=""[-0-9.]+\s+[-0-9.]+\s+([0-9.]+)\s+([0-9.]+)""");
            if (!vb.Success) return Error.InvalidData;
            w = float.Parse(vb.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            h = float.Parse(vb.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
        int width = Math.Max(1, (int)MathF.Round(w * scale)), height = Math.Max(1, (int)MathF.Round(h * scale));
        SetData(width, height, false, Format.Rgba8, new byte[width * height * 4]);
        return Error.Ok;
    }

    // ---- PNG, 8 bits a channel ----

    public byte[] SavePngToBuffer()
    {
        var image = this;
        if (_format is not (Format.Rgb8 or Format.Rgba8)) { image = (Image)Duplicate(); image.Convert(Format.Rgba8); }
        int bpp = BytesPerPixel(image._format);
        using var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (int y = 0; y < _height; y++)
            {
                z.WriteByte(0);
                z.Write(image._data, y * _width * bpp, _width * bpp);
            }
        using var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        WriteBig(header, 0, (uint)_width);
        WriteBig(header, 4, (uint)_height);
        header[8] = 8;
        header[9] = (byte)(bpp == 4 ? 6 : 2);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// Only 8-bit, non-interlaced files of color types 0, 2, 4 and 6 are read, only the signature's
    /// first two bytes and no CRCs are checked, and a palette file gives FileUnrecognized; Godot
    /// also reads palette, 16-bit and interlaced PNGs.
    /// </summary>
    public Error LoadPngFromBuffer(byte[] buffer)
    {
        try
        {
            if (buffer.Length < 8 || buffer[0] != 137 || buffer[1] != 80) return Error.FileCorrupt;
            int pos = 8, width = 0, height = 0, colorType = 0;
            using var idat = new MemoryStream();
            while (pos + 8 <= buffer.Length)
            {
                int length = (int)ReadBig(buffer, pos);
                string type = System.Text.Encoding.ASCII.GetString(buffer, pos + 4, 4);
                int data = pos + 8;
                if (type == "IHDR")
                {
                    width = (int)ReadBig(buffer, data);
                    height = (int)ReadBig(buffer, data + 4);
                    colorType = buffer[data + 9];
                    if (buffer[data + 8] != 8 || buffer[data + 12] != 0) return Error.FileUnrecognized;
                }
                else if (type == "IDAT") idat.Write(buffer, data, length);
                else if (type == "IEND") break;
                pos = data + length + 4;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || width <= 0 || height <= 0) return Error.FileUnrecognized;
            idat.Position = 0;
            using var z = new ZLibStream(idat, CompressionMode.Decompress);
            int stride = width * channels;
            var pixels = new byte[height * stride];
            var prev = new byte[stride];
            var line = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int filter = z.ReadByte();
                z.ReadExactly(line);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? line[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    line[i] = (byte)(line[i] + filter switch
                    {
                        0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => throw new InvalidDataException("PNG filter"),
                    });
                }
                Buffer.BlockCopy(line, 0, pixels, y * stride, stride);
                (prev, line) = (line, prev);
            }
            SetData(width, height, false, colorType switch { 0 => Format.L8, 4 => Format.La8, 2 => Format.Rgb8, _ => Format.Rgba8 }, pixels);
            return Error.Ok;
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or IndexOutOfRangeException or ArgumentException)
        {
            return Error.FileCorrupt;
        }
    }

    static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    static uint ReadBig(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
    static void WriteBig(byte[] b, int i, uint v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        WriteBig(head, 0, (uint)data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head);
        s.Write(data);
        var crc = new byte[4];
        WriteBig(crc, 0, Crc(head.AsSpan(4).ToArray().Concat(data)));
        s.Write(crc);
    }

    static uint[]? _crcTable;
    static uint Crc(IEnumerable<byte> bytes)
    {
        _crcTable ??= Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (byte b in bytes) crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }
}

public class Texture : Resource { }

public class Texture2D : Texture
{
    internal Image? Kept;
    public virtual Image GetImage() => Kept == null ? null : Kept.Copy();
    public virtual Vector2 GetSize() => Kept == null ? Vector2.Zero : Kept.GetSize();
}

public class ImageTexture : Texture2D
{
    public ImageTexture() { }
    public static ImageTexture CreateFromImage(Image image) => new() { Kept = image.Copy() };
    public void Update(Image image) => Kept = image.Copy();
}

public class Gradient : Resource
{
    public Color[] Colors { get; set; } = { new(0, 0, 0), new(1, 1, 1) };
    public float[] Offsets { get; set; } = { 0, 1 };
}

public class GradientTexture2D : Texture2D
{
    public enum FillEnum { Linear = 0, Radial = 1, Square = 2 }
    public Gradient Gradient { get; set; }
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    /// <summary>
    /// Only the size is real: GetImage gives null because no gradient is drawn, unlike Godot, which
    /// renders the fill into an image.
    /// </summary>
    public override Vector2 GetSize() => new(Width, Height);
}

public class Mesh : Resource
{
    public enum ArrayType { Vertex = 0, Normal = 1, Tangent = 2, Color = 3, TexUV = 4, TexUV2 = 5, Bones = 10, Weights = 11, Index = 12, Max = 13 }
    public enum PrimitiveType { Points = 0, Lines = 1, LineStrip = 2, Triangles = 3, TriangleStrip = 4 }
    [Flags] public enum ArrayFormat : long { }
}

public class ArrayMesh : Mesh
{
    /// <summary>
    /// Stores nothing, so the mesh never gains a surface, unlike Godot.
    /// </summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays, Collections.Array<Collections.Array> blendShapes = null, Collections.Dictionary lods = null, ArrayFormat flags = 0) { }
}

public class Material : Resource { }

public class Shader : Resource
{
    public string Code { get; set; } = "";
}

public class ShaderMaterial : Material
{
    public Shader Shader { get; set; }
    /// <summary>
    /// The value is dropped, unlike Godot, which stores it on the material.
    /// </summary>
    public void SetShaderParameter(StringName param, Variant value) { }
}

/// <summary>A font measured at a fixed width a character; nothing is read or drawn.</summary>
public class Font : Resource
{
    public float GetHeight(int fontSize = 16) => fontSize * 1.4f;
    public float GetAscent(int fontSize = 16) => fontSize * 1.1f;
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
        new((text ?? "").Length * fontSize * 0.6f, GetHeight(fontSize));
}

public class FontFile : Font
{
    /// <summary>
    /// Only checks that the file exists: any file, font or not, gives Ok, unlike Godot, which
    /// parses the font and fails on invalid data.
    /// </summary>
    public Error LoadDynamicFont(string path) => File.Exists(ProjectSettings.GlobalizePath(path)) ? Error.Ok : Error.FileNotFound;
}

public class FontVariation : Font
{
    public Font BaseFont { get; set; }
    public Collections.Dictionary OpentypeFeatures { get; set; } = new();
    public Collections.Dictionary VariationOpentype { get; set; } = new();
    public int SpacingGlyph { get; set; }
}

public class SystemFont : Font
{
    public string[] FontNames { get; set; } = Array.Empty<string>();
}

public static class ThemeDB
{
    public static Font FallbackFont { get; set; } = new();
    public static int FallbackFontSize { get; set; } = 16;
}

/// <summary>Keeps what is set in it; controls look their constants, styleboxes and font sizes up here.</summary>
public class Theme : Resource
{
    internal readonly Dictionary<(string Kind, string Name, string Type), object> Items = new();
    internal readonly Dictionary<string, string> Variations = new();

    public Font DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;

    public void SetColor(StringName name, StringName themeType, Color color) => Items[("color", name, themeType)] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => Items[("constant", name, themeType)] = constant;
    public void SetFont(StringName name, StringName themeType, Font font) => Items[("font", name, themeType)] = font;
    public void SetIcon(StringName name, StringName themeType, Texture2D texture) => Items[("icon", name, themeType)] = texture;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => Items[("stylebox", name, themeType)] = texture;
    public void SetTypeVariation(StringName themeType, StringName baseType) => Variations[themeType] = baseType;
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;

    internal virtual float StyleMargin(int side) => 0;

    /// <summary>A side's margin (left, top, right, bottom): the content margin where set, else the style's own.</summary>
    internal float Margin(int side)
    {
        float m = side switch { 0 => ContentMarginLeft, 1 => ContentMarginTop, 2 => ContentMarginRight, _ => ContentMarginBottom };
        return m >= 0 ? m : StyleMargin(side);
    }

    public Vector2 GetMinimumSize() => new(Margin(0) + Margin(2), Margin(1) + Margin(3));
}

public class StyleBoxEmpty : StyleBox
{
    internal static readonly StyleBoxEmpty Shared = new();
}

public class StyleBoxFlat : StyleBox
{
    int _border;
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public void SetBorderWidthAll(int width) => _border = width;
    /// <summary>
    /// The radius is dropped, unlike Godot, which stores it for each corner.
    /// </summary>
    public void SetCornerRadiusAll(int radius) { }
    internal override float StyleMargin(int side) => _border;
}

public class TextServer : RefCounted
{
    [Flags] public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2 }
    public enum Direction : long { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }
    public enum Orientation : long { Horizontal = 0, Vertical = 1 }
    public enum AutowrapMode : long { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
    public enum OverrunBehavior : long { NoTrimming = 0, TrimChar = 1, TrimWord = 2, TrimEllipsis = 3, TrimWordEllipsis = 4 }

    /// <summary>An OpenType tag: four characters, space padded, packed big-endian.</summary>
    public long NameToTag(string name)
    {
        string tag = (name ?? "").PadRight(4)[..4];
        return (long)tag[0] << 24 | (long)tag[1] << 16 | (long)tag[2] << 8 | tag[3];
    }
}

public static class TextServerManager
{
    static readonly TextServer Primary = new();
    public static TextServer GetPrimaryInterface() => Primary;
}

public class AudioStream : Resource
{
    /// <summary>
    /// Always 0, and the LoadFromBuffer methods below ignore their data; Godot decodes the stream
    /// and reports its real length.
    /// </summary>
    public double GetLength() => 0;
}

public class AudioStreamMP3 : AudioStream
{
    public static AudioStreamMP3 LoadFromBuffer(byte[] streamData) => new();
}

public class AudioStreamOggVorbis : AudioStream
{
    public static AudioStreamOggVorbis LoadFromBuffer(byte[] streamData) => new();
}

public class AudioStreamWav : AudioStream
{
    public static AudioStreamWav LoadFromBuffer(byte[] streamData, Collections.Dictionary options = null) => new();
}

/// <summary>Plays nothing: keeps its stream, volume and whether it is playing.</summary>
public class AudioStreamPlayer : Node
{
    float _from;
    public event Action Finished;
    public AudioStream Stream { get; set; }
    public bool Playing { get; private set; }
    public bool StreamPaused { get; set; }
    public float VolumeLinear { get; set; } = 1;
    public StringName Bus { get; set; } = "Master";

    /// <summary>
    /// Nothing advances: the position stays at fromPosition while playing, and Finished is never
    /// raised, unlike Godot, where the position moves with playback and Finished fires at the end
    /// of the stream.
    /// </summary>
    public void Play(float fromPosition = 0) { _from = fromPosition; Playing = true; }
    public void Stop() => Playing = false;
    public float GetPlaybackPosition() => Playing ? _from : 0;
}
