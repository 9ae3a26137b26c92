namespace BrateTor.Game.UI;

using System;
using Godot;

// A flat silhouette of a city: a back row of blocks, a front row in a lighter
// shade, and the bratetor in the middle. Drawn rather than baked, with a fixed
// seed, so it's the same blocks at every size.
public partial class LoadingSkyline : Control {
	static readonly Color Back = new("292d32"), Front = new("32373d");
	const float DesignHeight = 1440;
	const int Seed = 7;

	public override void _Notification(int what) {
		if (what == NotificationResized) QueueRedraw();
	}

	// x, w, h from the bottom — drawn the same at any screen height by scaling by
	// the screen's height. The horizontal stretches to whatever width the host
	// gives it.
	public override void _Draw() {
		if (Size.Y <= 0) return;
		var u = Size.Y / DesignHeight;          // design px per screen px
		var w = Size.X / u;                     // design-space width to cover
		var random = new Random(Seed);
		float Next() => (float)random.NextDouble();
		for (var x = -20f; x < w + 20; ) {
			var backWidth = 90 + Next() * 160;
			var backHeight = 60 + Next() * 150;
			Block(x, backWidth, backHeight, LoadingSkyline.Back, u);
			x += backWidth + Next() * 10;
		}
		var centre = w / 2 - 90;    // the hall is 180 wide
		for (var x = -20f; x < w + 20; ) {
			if (x > centre - 60 && x < centre + 180) {
				BrateTor(centre, u);
				x = centre + 195;
				continue;
			}
			var width = 50 + Next() * 130;
			var height = 30 + Next() * (Next() < 0.15f ? 200 : 110);
			Block(x, width, height, LoadingSkyline.Front, u);
			// The occasional mast: a thin spire rising above the roof.
			if (Next() < 0.2f) Block(x + width / 2 - 2, 4, height + 30, LoadingSkyline.Front, u);
			x += width + (Next() < 0.3f ? 20 + Next() * 50 : 0);
		}
	}

	void Block(float x, float w, float h, Color color, float u)
		=> DrawRect(new Rect2(x * u, Size.Y - h * u, w * u, h * u), color);

	void BrateTor(float left, float u) {
		// The building, its drum, the dome, and a flagpole with its flag.
		Block(left, 180, 95, LoadingSkyline.Front, u);       // building
		Block(left + 25, 130, 125, LoadingSkyline.Front, u); // drum
		var dome = new Vector2[25];
		var centre = new Vector2((left + 90) * u, Size.Y - 123 * u);
		for (var i = 0; i <= 24; i++) {
			var angle = Mathf.Pi * i / 24;
			dome[i] = centre + new Vector2(-Mathf.Cos(angle), -Mathf.Sin(angle)) * (45 * u);
		}
		DrawColoredPolygon(dome, Front);
		Block(left + 88, 4, 200, LoadingSkyline.Front, u);   // pole
		DrawRect(new Rect2((left + 92) * u, Size.Y - 200 * u, 22 * u, 13 * u), Front); // flag
	}

}
