using System;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

// The last stretch of a service line. The mesh ends where the export enters the district,
// but the vehicles carry on along the same path. Without a stub the asphalt or track would
// simply stop there. This run keeps going outward a little further and tapers to nothing
// at the far end.
//
// The stub uses the same colours as the run it continues, so the two join.
public partial class StubEnds : Node2D
{
    /// <summary>How far past the point a stub runs, in tiles.</summary>
    public const float Overhang = 3.0f;

    /// <summary>Pieces a band is drawn in - enough that the fade reads as a fade.</summary>
    private const int Pieces = 12;

    private Mirror? _mirror;

    /// <summary>
    /// How much of the stub is left when it starts to fade. Before that point the stub is
    /// drawn at full strength. From there it fades to nothing at the far end.
    /// </summary>
    private const float FadeFrom = 0.5f;

    private static readonly Color Ballast = new(140 / 255f, 133 / 255f, 122 / 255f);
    private static readonly Color Shoulder = new(107 / 255f, 101 / 255f, 92 / 255f);

    private static readonly Color Tie = new(78 / 255f, 59 / 255f, 42 / 255f);
    private static readonly Color RailColor = new(180 / 255f, 184 / 255f, 188 / 255f);

    /// <summary>Takes the current mirror and redraws when the network or rail has changed.</summary>
    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        _mirror = mirror;

        if (changes.Full || changes.Network.Count > 0 || changes.Rail.Count > 0)
        {
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        var mirror = _mirror;
        // Nothing is drawn until Refresh has supplied a mirror.
        if (mirror is null)
        {
            return;
        }

        // Pixels per tile, so each stub is Overhang * 32 = 96px long.
        var size = 32f;

        foreach (var point in mirror.Map.ExportPoints)
        {
            // Step the way the vehicles do, away from the point's inward direction.
            var (dx, dy) = Zoning.Step(point.In);

            // y is south, so 'outward' and 'across' are in pixels here.
            var outward = new Vector2(-dx, -dy);
            // Rotates outward a quarter turn, so quads are spread perpendicular to the stub.
            var across = new Vector2(-outward.Y, outward.X);

            // Tile centre plus half a step outward is the tile's outer edge, scaled to pixels. For
            // point (4, 7) stepping out north, (4.5, 7.0) * 32 gives (144, 224).
            var from = (new Vector2(point.X, point.Y) + new Vector2(0.5f, 0.5f) + outward * 0.5f) * size;
            var length = Overhang * size;

            if (point.IsRail)
            {
                Track(from, outward, across, length);
            }
            else
            {
                Road(from, outward, across, length);
            }
        }
    }

    /// <summary>
    /// A road carrying on: the sidewalks, the kerbs, the deck, and the centre line dashes.
    /// </summary>
    private void Road(Vector2 from, Vector2 outward, Vector2 across, float length)
    {
        // Widest first so each narrower band covers the middle, leaving a 2px sidewalk and 1px
        // kerb on each side.
        Band(from, outward, across, length, 0, 11f, TileAtlas.SidewalkColor);
        Band(from, outward, across, length, 0, 9f, TileAtlas.CurbColor);
        Band(from, outward, across, length, 0, 8f, TileAtlas.RoadAsphalt);

        // The centre line: 4px dashes every 8px, each fading with the road.
        for (var along = 2.0f; along < length - 2f; along += 8)
        {
            var left = 1 - (along / length);
            var start = from + (outward * along);
            // Min keeps a dash from running past the end of the stub.
            var end = from + (outward * Math.Min(along + 4f, length));
            DrawColoredPolygon(Quad(start, end, across, 0.5f), Faded(TileAtlas.CenterLineColor, left));
        }
    }

    /// <summary>
    /// Track carrying on: the bed with its shoulders, the ties, and the two rails.
    /// </summary>
    private void Track(Vector2 from, Vector2 outward, Vector2 across, float length)
    {
        Band(from, outward, across, length, 0, 8f, Shoulder);
        Band(from, outward, across, length, 0, 6.5f, Ballast);

        // Ties across the bed, every 3.6px, each fading with the track.
        for (var along = 1.8f; along < length; along += 3.6f)
        {
            var left = 1 - (along / length);
            // Each tie is 1.7px long and 10px across, narrower than the 13px ballast.
            var start = from + (outward * (along - 0.85f));
            var end = from + (outward * (along + 0.85f));
            DrawColoredPolygon(Quad(start, end, across, 5f), Faded(Tie, left));
        }

        // Two rails 2.4px either side of the centre, each 1.2px wide.
        foreach (var side in new[] { -2.4f, 2.4f })
        {
            Band(from, outward, across, length, side, 0.6f, RailColor);
        }
    }

    /// <summary>
    /// A band carrying on: drawn in <see cref="Pieces"/> pieces whose corners each carry
    /// their own alpha, so the band fades along its length.
    /// </summary>
    private void Band(Vector2 from, Vector2 outward, Vector2 across, float length, float offset, float half, Color color)
    {
        var start = from + (across * offset);

        for (var piece = 0; piece < Pieces; piece++)
        {
            var near = outward * (length * piece / Pieces);
            var far = outward * (length * (piece + 1) / Pieces);
            // Opacities fall linearly per piece and Faded reshapes them, so pieces 0 to 5 stay
            // fully opaque.
            var opacityNear = 1 - ((float)piece / Pieces);
            var opacityFar = 1 - ((float)(piece + 1) / Pieces);

            // Quad returns the two corners at the near end first, matching the near, near, far,
            // far colour order.
            DrawPolygon(
                Quad(start + near, start + far, across, half),
                new[] { Faded(color, opacityNear), Faded(color, opacityNear), Faded(color, opacityFar), Faded(color, opacityFar) });
        }
    }

    /// <summary>The four corners of a quad lying across a direction.</summary>
    private static Vector2[] Quad(Vector2 a, Vector2 b, Vector2 across, float half) =>
        new[] { a - (across * half), a + (across * half), b + (across * half), b - (across * half) };

    /// <summary>
    /// The colour at full strength until <see cref="FadeFrom"/> of the run is left. From
    /// there it fades to nothing at the end with a smooth step.
    /// </summary>
    /// <param name="left">How much of the run is left, 1 at the point, 0 at the end.</param>
    private static Color Faded(Color color, float left)
    {
        // With FadeFrom 0.5, left 0.25 gives t 0.5 and alpha half the colour's own.
        var t = Math.Clamp(left / FadeFrom, 0, 1);
        // Smooth step t²(3 - 2t), scaling the colour's own alpha rather than replacing it.
        return new Color(color, color.A * t * t * (3 - (2 * t)));
    }
}
