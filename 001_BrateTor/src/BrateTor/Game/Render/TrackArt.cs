using System;
using System.Collections.Generic;
using System.Numerics;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// The rail art, painted rather than drawn by hand: one 48×48 picture per track look, its middle
/// on the tile's centre, so track running into a corner has room past the tile's edge. Each link
/// runs from the tile's edge to the centre node; two links make one smooth arc between their
/// edges, any other count a fan of straight spokes, as the roads are drawn. The bed (ballast,
/// ties, crossing deck, platform) and the top (rails, buffers, gate posts) are separate passes,
/// so every tile's rails lie over its neighbours' ballast.
/// </summary>
public static class TrackArt
{
    /// <summary>
    /// Everything that decides a track picture. <see cref="Links"/> holds one bit per direction,
    /// 0 north, then clockwise in eighths. Track over a road carries the road's half width in
    /// pixels and its axis, and whether gate posts are painted; bare track carries 0, false,
    /// false. <see cref="Platform"/> is the direction of a station platform beside the track,
    /// or -1.
    /// </summary>
    public readonly record struct Key(int Links, int RoadHalf, bool RoadAlongX, bool Gates, int Platform);

    /// <summary>The two passes: what lies under the rails, and the rails and what stands on them.</summary>
    public enum Pass { Bed, Top }

    private const int Side = 48;
    private const float Middle = Side / 2f;
    /// <summary>From the centre to the tile's edge, along each axis.</summary>
    private const float Reach = 16f;
    private const float BallastHalf = 8f, TieHalf = 6.5f, TieEvery = 4f, RailOffset = 3.5f, RailHalf = 0.7f;
    /// <summary>Gate posts stand this far along the road from the track's middle.</summary>
    private const float PostOffTrack = 9f;

    private static readonly Rgb Ballast = Rgb.Hex(0x8A8378), Tie = Rgb.Hex(0x5B4636), Rail = Rgb.Hex(0xB8BCC0),
        RailEdge = Rgb.Hex(0x5E6266), Deck = Rgb.Hex(0x7E7A72), Slab = Rgb.Hex(0xC9C4B8), SafetyLine = Rgb.Hex(0xE0C040),
        Buffer = Rgb.Hex(0xB5433B), Post = Rgb.Hex(0xF2F0EA), PostEdge = Rgb.Hex(0x2A2A2C);

    /// <summary>Past the tile's edge each run carries on this far, so it meets the next tile's without a seam.</summary>
    private const float Overhang = Middle - Reach;

    /// <summary>
    /// One stretch of centre line, as points from its first end. Its ties start
    /// <paramref name="Start"/> along it, at the tile's edge, and stand <paramref name="Every"/>
    /// apart; <paramref name="RoundEnd"/> lets the ballast round off past its last point, where a
    /// spoke meets the others at the centre.
    /// </summary>
    private sealed record Run(Vector2[] Points, float Length, float Start, float Every, bool RoundEnd);

    /// <summary>The picture of one pass, as 48 × 48 RGBA8 bytes, row by row.</summary>
    public static byte[] Paint(Key key, Pass pass)
    {
        var runs = Runs(key.Links);
        var pixels = new byte[Side * Side * 4];
        for (int py = 0; py < Side; py++)
            for (int px = 0; px < Side; px++)
            {
                var at = new Vector2(px + 0.5f - Middle, py + 0.5f - Middle);
                var (color, alpha) = pass == Pass.Bed ? BedAt(key, runs, at) : TopAt(key, runs, at);
                if (alpha <= 0) continue;
                int i = (py * Side + px) * 4;
                pixels[i] = (byte)Math.Clamp(color.R, 0f, 255f);
                pixels[i + 1] = (byte)Math.Clamp(color.G, 0f, 255f);
                pixels[i + 2] = (byte)Math.Clamp(color.B, 0f, 255f);
                pixels[i + 3] = (byte)Math.Clamp(alpha * 255f, 0f, 255f);
            }
        return pixels;
    }

    /// <summary>
    /// Where a crossing's gate posts stand, off the tile's centre in pixels: one at each edge of
    /// the road, each on the near side of the track for the traffic that keeps right on it.
    /// </summary>
    public static IEnumerable<Vector2> GatePosts(Key key)
    {
        float edge = key.RoadHalf + 2f;
        if (key.RoadAlongX)
        {
            yield return new Vector2(-PostOffTrack, edge);
            yield return new Vector2(PostOffTrack, -edge);
        }
        else
        {
            yield return new Vector2(-edge, -PostOffTrack);
            yield return new Vector2(edge, PostOffTrack);
        }
    }

    /// <summary>
    /// The centre lines of a track with these links: two links make one curve from edge to edge
    /// that leaves each edge straight; any other count makes a spoke from each edge to the centre.
    /// A tile with no link gets a short piece along X.
    /// </summary>
    private static List<Run> Runs(int links)
    {
        var ends = new List<Vector2>();
        for (int d = 0; d < 8; d++)
            if ((links & (1 << d)) != 0) ends.Add(new Vector2(Roads.Dx[d], Roads.Dy[d]) * Reach);
        var runs = new List<Run>();
        if (ends.Count == 0)
            runs.Add(Measure([new(-Reach * 0.6f, 0), new(Reach * 0.6f, 0)], 0, false));
        else if (ends.Count == 2)
        {
            // A quadratic curve with its control point at the centre: straight for opposite
            // links, and a smooth turn, tangent to both links, otherwise.
            var points = new Vector2[19];
            for (int k = 0; k <= 16; k++)
            {
                float t = k / 16f;
                points[k + 1] = (1 - t) * (1 - t) * ends[0] + 2 * (1 - t) * t * Vector2.Zero + t * t * ends[1];
            }
            points[0] = ends[0] + Vector2.Normalize(ends[0]) * Overhang;
            points[18] = ends[1] + Vector2.Normalize(ends[1]) * Overhang;
            runs.Add(Measure(points, Overhang, false, Overhang));
        }
        else
            foreach (var end in ends)
                runs.Add(Measure([end + Vector2.Normalize(end) * Overhang, end, Vector2.Zero], Overhang, ends.Count > 1));
        return runs;
    }

    /// <summary>
    /// A run with its length, and its tie spacing: the whole number of ties nearest
    /// <see cref="TieEvery"/> apart, so the ties meet the next tile's at the edge.
    /// </summary>
    private static Run Measure(Vector2[] points, float start, bool roundEnd, float after = 0)
    {
        float length = 0;
        for (int k = 1; k < points.Length; k++) length += Vector2.Distance(points[k - 1], points[k]);
        float inside = length - start - after;
        return new Run(points, length, start, inside / MathF.Max(1, MathF.Round(inside / TieEvery)), roundEnd);
    }

    /// <summary>
    /// The distance from a point to the nearest centre line, how far along that line the nearest
    /// point lies, and whether the point lies past one of the line's ends rather than beside it.
    /// </summary>
    private static (float Distance, float Along, Run? Run, bool Past) Nearest(List<Run> runs, Vector2 at)
    {
        float best = float.MaxValue, along = 0;
        Run? nearest = null;
        bool past = false;
        foreach (var run in runs)
        {
            float start = 0;
            for (int k = 1; k < run.Points.Length; k++)
            {
                Vector2 a = run.Points[k - 1], b = run.Points[k];
                float step = Vector2.Distance(a, b);
                float raw = step < 1e-5f ? 0 : Vector2.Dot(at - a, b - a) / (step * step), t = Math.Clamp(raw, 0, 1);
                float distance = Vector2.Distance(at, a + (b - a) * t);
                if (distance < best)
                {
                    best = distance; along = start + t * step; nearest = run;
                    past = (k == 1 && raw < 0) || (k == run.Points.Length - 1 && raw > 1);
                }
                start += step;
            }
        }
        return (best, along, nearest, past);
    }

    /// <summary>How much of a pixel a band of this half width covers, at this distance from its middle.</summary>
    private static float Cover(float halfWidth, float distance) => Math.Clamp(halfWidth - distance + 0.5f, 0, 1);

    /// <summary>Whether a point lies on the road a crossing's track runs over.</summary>
    private static bool OnRoad(Key key, Vector2 at) =>
        key.RoadHalf > 0 && MathF.Abs(key.RoadAlongX ? at.Y : at.X) <= key.RoadHalf;

    private static (Rgb, float) BedAt(Key key, List<Run> runs, Vector2 at)
    {
        var (distance, along, run, past) = Nearest(runs, at);
        // Past a run's end the track stops square, but for a spoke's rounded meeting at the centre.
        if (past && !(run!.RoundEnd && along > run.Length / 2)) return (default, 0);
        if (OnRoad(key, at))
        {
            // Over a road the track is set in a deck of panels, seamed every four pixels, in
            // place of ballast and ties.
            float deck = Cover(TieHalf + 1, distance);
            if (deck <= 0) return (default, 0);
            return (MathF.Abs(along % 4f) < 0.6f ? Deck.Tone(0.85f) : Deck, deck);
        }
        float ballast = Cover(BallastHalf, distance);
        var color = Ballast.Tone(0.94f + (Materials.Noise(MathF.Floor(at.X + Middle), MathF.Floor(at.Y + Middle), 17) * 0.12f));
        // A tie fills the middle half of each tie step, so the edges fall between ties.
        float phase = run is null ? 0 : ((along - run.Start) / run.Every % 1f + 1f) % 1f;
        if (distance <= TieHalf && phase is >= 0.25f and < 0.75f) color = Tie;
        float platform = PlatformAt(key.Platform, at);
        if (platform > 0 && distance > BallastHalf - 1)
            return (platform > 1 ? SafetyLine : Slab, 1);
        return (color, ballast);
    }

    /// <summary>
    /// A platform beside the track: 0 off it, 1 on the slab, 2 on the safety line along its
    /// track edge.
    /// </summary>
    private static float PlatformAt(int direction, Vector2 at)
    {
        if (direction < 0) return 0;
        var toward = new Vector2(Roads.Dx[direction & 7], Roads.Dy[direction & 7]);
        float outward = Vector2.Dot(at, toward);
        if (outward < BallastHalf || outward > Reach) return 0;
        return outward < BallastHalf + 1.2f ? 2 : 1;
    }

    private static (Rgb, float) TopAt(Key key, List<Run> runs, Vector2 at)
    {
        if (key.Gates && key.RoadHalf > 0)
            foreach (var post in GatePosts(key))
            {
                var off = Vector2.Abs(at - post);
                float d = MathF.Max(off.X, off.Y);
                if (d <= 1.6f) return (d > 1f ? PostEdge : Post, 1);
            }
        var (distance, along, run, past) = Nearest(runs, at);
        if (past) return (default, 0);
        // A dead end carries a buffer across its end at the centre.
        if (run is not null && runs.Count == 1 && BitOperations.PopCount((uint)key.Links) == 1 && along > run.Length - 1.5f && distance <= RailOffset + 1.5f)
            return (Buffer, 1);
        float rail = Cover(RailHalf, MathF.Abs(distance - RailOffset));
        if (rail <= 0) return (default, 0);
        // The rail's head is bright; its outer edge darker.
        return (distance > RailOffset + 0.3f ? RailEdge : Rail, rail);
    }
}
