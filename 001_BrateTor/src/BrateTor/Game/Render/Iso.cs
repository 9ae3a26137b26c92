using Godot;

namespace BrateTor.Game.Render;

/// <summary>
/// The isometric turn. The data keeps its flat north-up coordinates; at draw
/// time they are mapped to screen by a turn (X right, Y down) followed by a
/// squash and a scale. The turn runs about the origin.
/// There are four turns, a quarter turn apart.
/// </summary>
public sealed class Iso
{
    public const float Yaw = 22.5f;
    private const float Squash = 0.75f;
    private const float Size = 1.5f;

    public int Turn { get; }

    public Transform2D Ground { get; }

    private Iso(int turn)
    {
        Turn = turn;
        // Each quarter turn adds 90 degrees to the yaw: turn 1 is 112.5 degrees.
        float angle = Mathf.DegToRad(Yaw + 90 * turn);
        float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
        // Columns are the screen images of flat X and Y; their second component is squashed by
        // 0.75, then all scaled by 1.5.
        Ground = new Transform2D(
            new Vector2(cos, Squash * sin) * Size,
            new Vector2(-sin, Squash * cos) * Size,
            Vector2.Zero);
    }

    public Vector2 Project(Vector2 flat) => Ground * flat;

    public static readonly Iso[] Turns = [new(0), new(1), new(2), new(3)];
}
