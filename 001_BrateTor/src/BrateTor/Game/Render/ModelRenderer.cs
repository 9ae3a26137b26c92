using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BrateTor.Game.Render;

/// <summary>Isometric rasterizer: turns a <see cref="Model"/> into a tight-cropped RGBA pixmap.
/// Orthographic iso camera; faces and blobs are supersampled and depth-tested, every face is
/// lit by a fixed sun with cast shadows, then each sample block is averaged into one pixel.</summary>
public static class ModelRenderer
{
    /// <summary>
    /// Size scales ground units to screen pixels; Squash is the sine of the camera elevation, so
    /// Squash² + CosElevation² = 0.5625 + 0.4375 = 1.
    /// </summary>
    private const float Size = 1.5f;
    private const float Squash = 0.75f;

    private const int Samples = 3; // supersamples per pixel along each axis
    private static readonly float CosElevation = MathF.Sqrt(0.4375f);

    /// <summary>Weight of world height in the depth key, so higher points count as nearer to
    /// the camera and paint over what stands behind them.</summary>
    private static readonly float HeightDepth = 0.75f / (Size * CosElevation);

    /// <summary>Fixed house style: the same face is the same shade in every pixmap.</summary>
    private static readonly Vector3 Light = Vector3.Normalize(new Vector3(-0.62f, 0.3f, 0.72f));

    // Face lighting: direct faces get Ambient + Direct * lambert; cast shadows cap a face at
    // Shadowed, tree canopies at CanopyShade.
    private const float Ambient = 0.56f;
    private const float Direct = 0.56f;
    private const float Shadowed = 0.66f;
    private const float CanopyShade = 0.84f;

    /// <summary>Gray that faded models are mixed toward.</summary>
    private static readonly Rgb FadeGray = new(107, 107, 107);

    /// <summary>A rendered frame: tight-cropped transparent pixmap (W*H*4 RGBA) plus the
    /// screen offset of its top-left corner. <see cref="Vents"/>: chimney exit points in
    /// screen px (x, y) with the vent's height scaled to screen units.</summary>
    public readonly record struct Result(
        byte[] Pixels, int Width, int Height, int OffsetX, int OffsetY,
        (float X, float Y, float Radius)[]? Vents = null);

    /// <param name="yawDegrees">Rotation about the vertical axis. World is Z-up.</param>
    public static Result Render(Model model, float yawDegrees, ModelPart part = ModelPart.All)
    {
        // A piece is dropped as a whole once any of its above-ground faces touches a road; piece 0
        // is never dropped this way, and with no road corners nothing is.
        var off = model.RoadCorners.Count == 0
            ? new HashSet<int>()
            : model.Faces.Where(f => f.Piece != 0 && !f.OnGround && f.Points.Any(p => model.OnRoad(p.X, p.Y))).Select(f => f.Piece).ToHashSet();
        var faces = model.Faces.Where(f =>
            (part == ModelPart.All || f.OnGround == (part == ModelPart.Ground))
            && (f.Piece == 0 || !off.Contains(f.Piece))).ToList();
        // Blobs are tested at their root when they have one, else at their centre.
        var blobs = part == ModelPart.Ground ? new List<Model.Blob>() : model.Blobs.Where(b => !model.OnRoad(b.Root?.X ?? b.Center.X, b.Root?.Y ?? b.Center.Y)).ToList();

        float yaw = yawDegrees * MathF.PI / 180f;
        float cos = MathF.Cos(yaw), sin = MathF.Sin(yaw);

        // World → screen: rotate about Z, scale, squash the ground axis, then lift by height.
        (float, float) proj(Vector3 p) => ((cos * p.X - sin * p.Y) * Size, (sin * p.X + cos * p.Y) * Size * Squash - p.Z);

        // Starting at MaxValue/MinValue lets an empty model be detected below as minX > maxX.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var f in faces)
            foreach (var p in f.Points)
            {
                var (x, y) = proj(p); minX = MathF.Min(minX, x); maxX = MathF.Max(maxX, x); minY = MathF.Min(minY, y); maxY = MathF.Max(maxY, y);
            }
        foreach (var b in blobs)
        {
            var (x, y) = proj(b.Center);
            // an isometric ellipsoid's screen box is as wide as a sphere of radius RadiusX*Size
            minX = MathF.Min(minX, x - b.RadiusX * Size); maxX = MathF.Max(maxX, x + b.RadiusX * Size);
            minY = MathF.Min(minY, y - b.RadiusZ); maxY = MathF.Max(maxY, y + b.RadiusZ);
        }

        if (minX > maxX) minX = maxX = minY = maxY = 0; // empty model: one transparent cell
        // Floor/ceiling plus one pixel each side keeps every edge inside the buffer; e.g. x from
        // 2.3 to 10.6 gives ox = 1 and W = 12 - 1 = 11.
        int ox = (int)MathF.Floor(minX) - 1, oy = (int)MathF.Floor(minY) - 1;
        int W = (int)MathF.Ceiling(maxX) + 1 - ox, H = (int)MathF.Ceiling(maxY) + 1 - oy;
        int sw = W * Samples, sh = H * Samples;

        var colors = new Rgb[sw * sh];
        var depths = new float[sw * sh];
        // MinValue marks a sample nothing was drawn on; Resolve counts coverage by it.
        Array.Fill(depths, float.MinValue);

        // Light turned by the inverse yaw into model space, so shadow rays come from the same
        // screen-fixed sun at any yaw.
        var lx = new Vector3(cos * Light.X + sin * Light.Y, -sin * Light.X + cos * Light.Y, Light.Z);

        // Depth decides visibility, not draw order, except near ties: faces keep the first writer
        // within 0.01.
        foreach (var face in faces) DrawFace(face, model, cos, sin, lx, ox, oy, sw, sh, colors, depths);
        foreach (var b in blobs) DrawBlob(b, cos, sin, ox, oy, sw, sh, colors, depths);

        // Chimney exits projected to screen; none for the ground part or a model without vents.
        (float, float, float)[]? vents = part == ModelPart.Ground || model.Vents.Count == 0 ? null
            : model.Vents.Select(v => { var (sx, sy) = proj(v.Item1); return (sx, sy, v.Item2 * Size); }).ToArray();
        return new Result(Resolve(colors, depths, W, H, sw, model.Fade), W, H, ox, oy, vents);
    }

    private static void DrawFace(Model.Face face, Model model, float cos, float sin, Vector3 light,
        int x0, int y0, int sw, int sh, Rgb[] colors, float[] depths)
    {
        var pts = face.Points;
        bool onGround = face.OnGround, growth = model.RoadCorners.Count > 0;

        // basis: e1 along the first edge, n the outward normal (cross of the planar basis);
        // convex N-gons only
        var p0 = pts[0];
        var e1 = Vector3.Normalize(pts[1] - p0);
        // Points wound counterclockwise seen from outside give the outward normal.
        var n = Vector3.Cross(e1, pts[^1] - p0);
        if (n.LengthSquared() < 1e-9f) return; // degenerate face
        n = Vector3.Normalize(n);
        var e2 = Vector3.Cross(n, e1);

        var normal = new Vector3(cos * n.X - sin * n.Y, sin * n.X + cos * n.Y, n.Z);
        // (0, CosElevation, Squash) is the unit vector toward the camera; faces at or below zero
        // against it are turned away.
        if (normal.Y * CosElevation + normal.Z * Squash <= 1e-3f)
        {
            if (!face.TwoSided) return; // away from the camera; closed solids hide these
            normal = -normal; // open plane faces (the two sides of a fence bar) seen from behind
        }

        // Ambient + a direct lambert term; each face stays one value before its texture.
        float light01 = MathF.Max(0f, Vector3.Dot(normal, Light));
        float shade = Ambient + Direct * light01;
        // lit vertical walls and flat tops also test for cast shadows
        bool planar = MathF.Abs(n.Z) < 0.05f, antiV = light01 > 0f && (planar || MathF.Abs(n.Z) >= 0.99f);

        var s = new (float X, float Y)[pts.Length];
        float zMin = float.MaxValue, zMax = float.MinValue;
        for (int i = 0; i < pts.Length; i++)
        {
            s[i] = ((cos * pts[i].X - sin * pts[i].Y) * Size, (sin * pts[i].X + cos * pts[i].Y) * Size * Squash - pts[i].Z);
            zMin = MathF.Min(zMin, s[i].Y); zMax = MathF.Max(zMax, s[i].Y);
        }
        // Screen images of the unit basis vectors; inverting this 2x2 maps a screen offset from
        // s[0] back to (u, v) on the face. At yaw 0 with e1 = +X and e2 = +Y: a = (1.5, 0), b =
        // (0, 1.125), det = 1.6875.
        float ax = (cos * e1.X - sin * e1.Y) * Size, ay = (sin * e1.X + cos * e1.Y) * Size * Squash - e1.Z;
        float bx = (cos * e2.X - sin * e2.Y) * Size, by = (sin * e2.X + cos * e2.Y) * Size * Squash - e2.Z;
        float det = ax * by - ay * bx;
        if (MathF.Abs(det) < 1e-5f) return; // face end-on: ax*by==ay*bx is a line, nothing to invert
        float ia = by / det, ib = -bx / det, ic = -ay / det, id = ax / det;

        var p = s[0];
        int y0i = Math.Max(0, (int)((zMin - y0) * Samples)), y1i = Math.Min(sh - 1, (int)((zMax - y0) * Samples) + 1);
        for (int iy = y0i; iy <= y1i; iy++)
        {
            float sy = y0 + (iy + 0.5f) / Samples;
            float l = float.MaxValue, r = float.MinValue;
            for (int i = 0; i < s.Length; i++)
            {
                var a = s[i]; var b = s[(i + 1) % s.Length];
                // Half-open crossing test: a vertex on the row is counted once and horizontal
                // edges are skipped.
                if ((a.Y <= sy) == (b.Y <= sy)) continue;
                float x = a.X + (sy - a.Y) / (b.Y - a.Y) * (b.X - a.X);
                l = MathF.Min(l, x); r = MathF.Max(r, x);
            }
            if (l > r) continue;
            // Ceiling and floor around the -0.5 take only samples whose centres lie inside [l, r].
            int x0i = Math.Max(0, (int)MathF.Ceiling((l - x0) * Samples - .5f)),
                x1i = Math.Min(sw - 1, (int)MathF.Floor((r - x0) * Samples - .5f));
            float dy = sy - p.Y;
            for (int ix = x0i; ix <= x1i; ix++)
            {
                float sx = x0 + (ix + 0.5f) / Samples, dx = sx - p.X;
                float u = ia * dx + ib * dy, v = ic * dx + id * dy; // uv in ground units
                var point = p0 + e1 * u + e2 * v;

                if (!onGround & growth && model.OnRoad(point.X, point.Y)) continue; // nothing above ground is drawn on a road

                // Larger depth is nearer the camera.
                float depth = (sin * point.X + cos * point.Y) * CosElevation + point.Z * HeightDepth;
                int di = iy * sw + ix;
                // The 0.01 margin stops a coplanar or touching face drawn later from overwriting
                // the first.
                if (depth <= depths[di] + 0.01f) continue;
                depths[di] = depth;
                float e = antiV ? MathF.Min(shade, Shade(model, point, light)) : shade;
                // walls darken toward the ground over their lowest three units
                if (planar && point.Z < 3f) e *= 0.86f + 0.14f * (point.Z / 3f);
                colors[di] = face.Material(u, v).Tone(e);
            }
        }
    }

    /// <summary>Cap on a point's shade from cast shadows: solids and trunk spheres give
    /// <see cref="Shadowed"/>, tree canopies <see cref="CanopyShade"/>, otherwise no cap.</summary>
    private static float Shade(Model model, Vector3 point, Vector3 light)
    {
        if (InShadow(model, point, light, model.Spheres, solids: true)) return Shadowed;
        if (InShadow(model, point, light, model.Canopies)) return CanopyShade;
        return float.MaxValue;
    }

    /// <summary>Casts a ray from just off the point toward the light against the model's boxes
    /// (when <paramref name="solids"/>) and the given spheres; casters standing on a road
    /// cast nothing.</summary>
    private static bool InShadow(Model model, Vector3 point, Vector3 light, List<(Vector3 Center, float Radius)> spheres, bool solids = false)
    {
        // Starting 0.3 toward the sun and 0.25 up keeps the ray off the surface it starts from.
        var from = point + new Vector3(light.X * 0.3f, light.Y * 0.3f, 0.25f);
        foreach (var caster in solids ? model.Solids : (IEnumerable<Model.Solid>)Array.Empty<Model.Solid>())
        {
            if (model.OnRoad((caster.X0 + caster.X1) / 2, (caster.Y0 + caster.Y1) / 2)) continue;
            // near starts at 0 so boxes behind the start point are ignored; far > 0.2 drops boxes
            // the ray only grazes at its start.
            float near = 0f, far = float.MaxValue;
            if (Slab(from.X, light.X, caster.X0, caster.X1, ref near, ref far) &&
                Slab(from.Y, light.Y, caster.Y0, caster.Y1, ref near, ref far) &&
                Slab(from.Z, light.Z, caster.Z0, caster.Z1, ref near, ref far) && far > 0.2f)
                return true;
        }

        foreach (var (trunk, radius) in spheres)
        {
            if (model.OnRoad(trunk.X, trunk.Y)) continue;
            var m = from - trunk;
            float t = Vector3.Dot(m, light), c = m.LengthSquared() - radius * radius;
            // t < 0 puts the centre ahead along the ray; a positive discriminant means the ray's
            // line passes within the radius.
            if (t < 0 && t * t - c > 0) return true;
        }
        return false;
    }

    private static bool Slab(float origin, float direction, float low, float high, ref float near, ref float far)
    {
        // A ray parallel to the slab hits only if its origin lies between the planes.
        if (MathF.Abs(direction) < 1e-6f) return origin >= low && origin <= high;
        float a = (low - origin) / direction, b = (high - origin) / direction;
        if (a > b) { (a, b) = (b, a); }
        near = MathF.Max(near, a); far = MathF.Min(far, b);
        return near <= far;
    }

    /// <summary>Draws a blob (tree canopy, bush) as a shaded ellipsoid on screen, horizontal
    /// radius <i>RadiusX*Size*0.72</i> and vertical radius <i>RadiusZ</i>: noise-banded tones
    /// with a lift toward the light, quantized to sixths.</summary>
    private static void DrawBlob(Model.Blob blob, float cos, float sin, int x0, int y0, int sw, int sh,
        Rgb[] colors, float[] depths)
    {
        var c = blob.Center;
        // screen position and depth of the blob's centre
        float gx = (cos * c.X - sin * c.Y) * Size, gy = (sin * c.X + cos * c.Y) * Size * Squash - c.Z;
        float depthCenter = (sin * c.X + cos * c.Y) * CosElevation + c.Z * HeightDepth;
        float rx = blob.RadiusX * Size * 0.72f, rz = blob.RadiusZ;

        // Two extra sample rows past the bound; the per-sample test below rejects anything
        // outside.
        int y1 = Math.Min(sh, (int)((gy + rz - y0) * Samples) + 2), y2 = Math.Max(0, (int)((gy - rz - y0) * Samples));
        for (int iy = y2; iy < y1; iy++)
        {
            float sy = y0 + (iy + 0.5f) / Samples;
            float v = (sy - gy) / rz;
            if (MathF.Abs(v) >= 1f) continue;
            float lim = MathF.Sqrt(1f - v * v) * rx; // the ellipse's half-width on this sample row

            int lx = Math.Min(sw, (int)((gx + lim - x0) * Samples) + 2), rl = Math.Max(0, (int)((gx - lim - x0) * Samples));
            for (int ix = rl; ix < lx; ix++)
            {
                float sx = x0 + (ix + 0.5f) / Samples;
                float u = (sx - gx) / rx;
                float q = 1f - u * u - v * v;
                if (q <= 0f) continue;
                float top = MathF.Sqrt(q);

                // Depth bulges toward the camera by up to RadiusX, so a canopy's front covers what
                // its centre would not.
                float depth = depthCenter + top * blob.RadiusX;
                int di = iy * sw + ix;
                if (depth <= depths[di]) continue;
                depths[di] = depth;

                // coarse screen noise, a lift toward the light, then quantized to sixths
                float noise = Materials.Noise(MathF.Floor(sx / 2), MathF.Floor(sy / 2), blob.Seed);
                // Screen y grows downward, so -v is up; top adds a lift toward the bulge's crown.
                float echo = MathF.Max(0f, u * Light.X - v * Light.Z + top * 0.45f);
                float shade = 0.62f + 0.62f * echo + (noise - 0.5f) * 0.26f;
                // E.g. shade 0.9 → 5.4 → 5 → 0.833.
                colors[di] = blob.Color.Tone(MathF.Round(shade * 6f) / 6f);
            }
        }
    }

    /// <summary>Averages each 3x3 sample block into one opaque RGBA pixel mixed toward
    /// <see cref="FadeGray"/> by <paramref name="fade"/>; sparsely covered pixels stay transparent.</summary>
    private static byte[] Resolve(Rgb[] colors, float[] depths, int width, int height, int sw, float fade)
    {
        var buffer = new byte[width * height * 4];
        for (int oy = 0; oy < height; oy++)
            for (int ox = 0; ox < width; ox++)
            {
                float r = 0, g = 0, b = 0; int filled = 0;
                for (int sy = 0; sy < Samples; sy++)
                {
                    int row = (oy * Samples + sy) * sw + ox * Samples;
                    for (int sx = 0; sx < Samples; sx++)
                    {
                        int di = row + sx;
                        if (depths[di] == float.MinValue) continue;
                        var c = colors[di]; r += c.R; g += c.G; b += c.B; filled++;
                    }
                }
                // The cutoff is Samples + 1, so it tracks Samples linearly while a block holds
                // Samples² samples.
                if (filled <= Samples + 1) continue; // fewer than five of nine samples covered: transparent
                var px = new Rgb(r / filled, g / filled, b / filled).Mix(FadeGray, fade);
                int di2 = (oy * width + ox) * 4;
                // Lit faces reach shade Ambient + Direct = 1.12, so channels are clamped before
                // the byte cast.
                buffer[di2] = (byte)Math.Clamp(px.R, 0f, 255f);
                buffer[di2 + 1] = (byte)Math.Clamp(px.G, 0f, 255f);
                buffer[di2 + 2] = (byte)Math.Clamp(px.B, 0f, 255f);
                buffer[di2 + 3] = 255;
            }
        return buffer;
    }
}
