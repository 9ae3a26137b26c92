using System.Collections.Generic;
using System.Linq;

using Godot;

namespace BrateTor.Game.Render;

//The flame on every burning yard at once: rising smoke, then flicking tongues - an outer orange and a
//whiter hot core - instead of one flat blob. They stretch and pulse on a clock of their own, each fire offset by its lot.
public partial class FlameLayer : Node2D {
    public void Show(IReadOnlyList<(Vector2 At, float R, int Lot)> flames) {
        // Copied, so later changes to the caller's list never reach the drawing.
        _flames = flames.ToArray();
        // Only redraws every frame while something burns.
        SetProcess(_flames.Count > 0);
        QueueRedraw();
    }

    public override void _Process(double delta) => QueueRedraw();

    /// <summary>
    /// First flame on the lot wins; null when it isn't burning.
    /// </summary>
    public Vector2? At(int lot) {
        foreach (var (at, _, l) in _flames)
            if (l == lot) return at;
        return null;
    }

    public override void _Draw() {
        var t = Time.GetTicksMsec() / 1000f;
        foreach (var (at, r, lot) in _flames) {
            //smoke: cool rings climbing off the fire and widening as they rise
            for (var k = 0; k < 3; k++) {
                // Each ring loops every 1/0.6 ≈ 1.7s, the three a third of a loop apart.
                var phase = (t * .6f + k / 3f + lot * .13f) % 1f;
                var c = at + new Vector2(Mathf.Sin(t + k + lot) * r * .25f, -r * (.9f + 1.6f * phase));
                var color = Smoke;
                color.A = Smoke.A * (1 - phase);
                DrawCircle(c, r * (.25f + .35f * phase), color);
            }
            //flames: three tongues - outer orange, inner hot - rooted at the fire, each flicking on its own beat
            for (var tongue = -1; tongue <= 1; tongue++) {
                // Scales the tongue's height between 0.5 and 1.
                var flick = .75f + .25f * Mathf.Sin(t * 9 + lot * 1.7f + tongue * 2.1f);
                var foot = at + new Vector2(tongue * r * .3f, 0);
                var tall = r * (tongue == 0 ? 1.1f : .75f) * flick;
                var wide = r * .22f;
                // Tongues are built at the origin; the reset after the loop keeps later drawing
                // unshifted.
                DrawSetTransform(foot, 0, null);
                DrawColoredPolygon(Tongue(Vector2.Zero, wide, tall), Outer);
                DrawColoredPolygon(Tongue(new Vector2(0, -wide * .2f), wide * .55f, tall * .6f), Inner);
            }
            DrawSetTransform(Vector2.Zero, 0, null);
        }
    }

    static readonly Color Outer = new(.95f, .38f, .08f, .9f);
    static readonly Color Inner = new(1f, .82f, .25f, .95f);
    static readonly Color Smoke = new(.25f, .24f, .24f, .45f);

    //a tongue: a flattened half-disc below its foot, rising to a pointed tip above it
    static Vector2[] Tongue(Vector2 foot, float wide, float tall) {
        var points = new List<Vector2>();
        for (var k = 0; k <= 6; k++) {
            var a = Mathf.Pi * k / 6;
            // y points down, so angles 0 to π trace the lower half right to left; the three points
            // added next close one uncrossed outline.
            points.Add(foot + new Vector2(Mathf.Cos(a) * wide, Mathf.Sin(a) * wide * .6f));
        }
        points.Add(foot + new Vector2(-wide * .6f, -tall * .5f));
        points.Add(foot + new Vector2(0, -tall));
        points.Add(foot + new Vector2(wide * .6f, -tall * .5f));
        return points.ToArray();
    }

    IReadOnlyList<(Vector2 At, float R, int Lot)> _flames = [];
}
