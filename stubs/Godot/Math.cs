// Stand-in for the Godot engine's C# API: the math structs, computed for real.
using System;
using System.Globalization;

namespace Godot;

public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Fill = 3 }
public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2;
    const float Epsilon = 1e-06f;

    public static float Abs(float s) => MathF.Abs(s);
    public static float AngleDifference(float from, float to)
    {
        float difference = (to - from) % Tau;
        return 2 * difference % Tau - difference;
    }
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float DegToRad(float deg) => deg * (Pi / 180);
    public static double RadToDeg(double rad) => rad * (180 / Math.PI);
    public static float Floor(float s) => MathF.Floor(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = Epsilon * MathF.Abs(a);
        if (tolerance < Epsilon) tolerance = Epsilon;
        return MathF.Abs(a - b) < tolerance;
    }
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static int PosMod(int a, int b)
    {
        int c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }
    public static float MoveToward(float from, float to, float delta) =>
        MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
    public static float PosMod(float a, float b)
    {
        float c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(double s) => (int)Math.Round(s, MidpointRounding.AwayFromZero);
    public static float Sin(float s) => MathF.Sin(s);
    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to)) return from;
        float x = Clamp((weight - from) / (to - from), 0, 1);
        return x * x * (3 - 2 * x);
    }
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Tan(float s) => MathF.Tan(s);
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;
    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);

    public readonly float Angle() => MathF.Atan2(Y, X);
    public readonly Vector2 Ceil() => new(MathF.Ceiling(X), MathF.Ceiling(Y));
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
    public readonly float Cross(Vector2 with) => X * with.Y - Y * with.X;
    public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));
    public readonly Vector2 Max(Vector2 with) => new(MathF.Max(X, with.X), MathF.Max(Y, with.Y));
    public readonly Vector2 Min(Vector2 with) => new(MathF.Min(X, with.X), MathF.Min(Y, with.Y));
    public readonly Vector2 Normalized()
    {
        float l = LengthSquared();
        if (l == 0) return Zero;
        l = MathF.Sqrt(l);
        return new(X / l, Y / l);
    }
    public readonly Vector2 Orthogonal() => new(Y, -X);
    public readonly Vector2 Rotated(float angle)
    {
        float s = MathF.Sin(angle), c = MathF.Cos(angle);
        return new(X * c - Y * s, X * s + Y * c);
    }
    public readonly Vector2 Round() => new(Mathf.Round(X), Mathf.Round(Y));

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(float scale, Vector2 vec) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);
    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static Vector2I Zero => new(0, 0);

    public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2I operator *(Vector2I vec, int scale) => new(vec.X * scale, vec.Y * scale);
    public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
    public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);
    public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);
    public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);
    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2I v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }

    public readonly Rect2 Expand(Vector2 to)
    {
        Vector2 begin = Position.Min(to), end = End.Max(to);
        return new Rect2(begin, end - begin);
    }
    public readonly Vector2 GetCenter() => Position + Size * 0.5f;
    public readonly Rect2 Grow(float by) => new(Position.X - by, Position.Y - by, Size.X + 2 * by, Size.Y + 2 * by);
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
            return !(Position.X > b.Position.X + b.Size.X || Position.X + Size.X < b.Position.X
                  || Position.Y > b.Position.Y + b.Size.Y || Position.Y + Size.Y < b.Position.Y);
        return !(Position.X >= b.Position.X + b.Size.X || Position.X + Size.X <= b.Position.X
              || Position.Y >= b.Position.Y + b.Size.Y || Position.Y + Size.Y <= b.Position.Y);
    }
    public readonly Rect2 Merge(Rect2 b)
    {
        Vector2 begin = Position.Min(b.Position), end = End.Max(b.End);
        return new Rect2(begin, end - begin);
    }
    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);
    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }
    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Rect2I(Vector2I position, int width, int height) : this(position, new Vector2I(width, height)) { }
    public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }

    public Vector2I End { readonly get => Position + Size; set => Size = new Vector2I(value.X - Position.X, value.Y - Position.Y); }
    public readonly bool HasPoint(Vector2I point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
    public static bool operator ==(Rect2I left, Rect2I right) => left.Equals(right);
    public static bool operator !=(Rect2I left, Rect2I right) => !left.Equals(right);
    public readonly bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2I r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;
    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }

    public static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    public readonly Vector2 Scale
    {
        get
        {
            float det = X.X * Y.Y - X.Y * Y.X;
            return new Vector2(X.Length(), MathF.Sign(det) * Y.Length());
        }
    }

    public readonly Vector2 BasisXform(Vector2 v) => new(X.X * v.X + Y.X * v.Y, X.Y * v.X + Y.Y * v.Y);

    public readonly Transform2D AffineInverse()
    {
        float det = X.X * Y.Y - X.Y * Y.X;
        if (det == 0) throw new InvalidOperationException("Determinant is zero.");
        float idet = 1 / det;
        var inv = new Transform2D(new Vector2(Y.Y * idet, -X.Y * idet), new Vector2(-Y.X * idet, X.X * idet), Vector2.Zero);
        inv.Origin = -inv.BasisXform(Origin);
        return inv;
    }

    public static Vector2 operator *(Transform2D transform, Vector2 vector) => transform.BasisXform(vector) + transform.Origin;
    public static Rect2 operator *(Transform2D transform, Rect2 rect)
    {
        Vector2 pos = transform * rect.Position;
        var result = new Rect2(pos, Vector2.Zero);
        result = result.Expand(transform * new Vector2(rect.Position.X + rect.Size.X, rect.Position.Y));
        result = result.Expand(transform * new Vector2(rect.Position.X, rect.Position.Y + rect.Size.Y));
        return result.Expand(transform * (rect.Position + rect.Size));
    }
    public static Transform2D operator *(Transform2D left, Transform2D right) =>
        new(left.BasisXform(right.X), left.BasisXform(right.Y), left * right.Origin);
    public static bool operator ==(Transform2D left, Transform2D right) => left.Equals(right);
    public static bool operator !=(Transform2D left, Transform2D right) => !left.Equals(right);
    public readonly bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform2D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1) { R = c.R; G = c.G; B = c.B; A = a; }
    public Color(string code)
    {
        string hex = code.StartsWith('#') ? code[1..] : code;
        int Digits(int i, int n) => int.Parse(hex.Substring(i, n), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        float Part(int i, int n) => n == 1 ? Digits(i, 1) * 17 / 255f : Digits(i, 2) / 255f;
        // Only 3, 4, 6 or 8 hex digits are accepted here, with or without a leading '#', and
        // anything else throws. Godot's constructor also accepts a colour name such as "red".
        int w = hex.Length switch { 3 or 4 => 1, 6 or 8 => 2, _ => throw new ArgumentOutOfRangeException(nameof(code), $"Invalid color code: {code}") };
        R = Part(0, w); G = Part(w, w); B = Part(2 * w, w);
        A = hex.Length is 4 or 8 ? Part(3 * w, w) : 1;
    }

    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

    /// <summary>
    /// R8, G8 and B8 are read-only here. In Godot they can also be set, which writes the matching
    /// channel as the value over 255.
    /// </summary>
    public readonly int R8 => (int)MathF.Round(R * 255);
    public readonly int G8 => (int)MathF.Round(G * 255);
    public readonly int B8 => (int)MathF.Round(B * 255);
    public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
    public readonly Color Lerp(Color to, float weight) =>
        new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));
    public readonly string ToHtml(bool includeAlpha = true)
    {
        static string Hex(float v) => ((int)MathF.Round(Mathf.Clamp(v, 0, 1) * 255)).ToString("x2", CultureInfo.InvariantCulture);
        return Hex(R) + Hex(G) + Hex(B) + (includeAlpha ? Hex(A) : "");
    }

    /// <summary>The colour laid over this one, as Image.BlendRect mixes them.</summary>
    internal readonly Color Blend(Color over)
    {
        // Blend is internal here, so script code can't call it. Godot exposes Blend publicly.
        float sa = 1 - over.A, a = A * sa + over.A;
        if (a == 0) return new Color(0, 0, 0, 0);
        return new Color((R * A * sa + over.R * over.A) / a, (G * A * sa + over.G * over.A) / a, (B * A * sa + over.B * over.A) / a, a);
    }

    public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
}

public static class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color White => new(1, 1, 1);
    public static Color Transparent => new(1, 1, 1, 0);
}
