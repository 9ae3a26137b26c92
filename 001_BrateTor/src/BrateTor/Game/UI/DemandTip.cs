using System.Collections.Generic;
using Godot;

namespace BrateTor.Game.UI;

// A zone's demand as a tooltip: the title, a bar per level, a row per level that has a share, then the notes.
public static partial class DemandTip
{
	private const int TitleSize = 18, RowSize = 14, NoteSize = 12, NoteWidth = 220;

	public static Control Build(string title, int zone, IReadOnlyList<DemandLevel> levels, IReadOnlyList<string> notes)
	{
		// Ignore lets the pointer pass through the tooltip.
		var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		box.AddThemeConstantOverride("separation", 2);
		box.CustomMinimumSize = new Vector2(170, 0);
		box.AddChild(ToolTip.Line(title, ToolTip.Strong, TitleSize, Palette.Text));
		var grid = new LevelBars(zone, levels) { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin }; // keeps its own width instead of stretching across the tooltip
		var indented = new MarginContainer();
		indented.AddThemeConstantOverride("margin_top", 6);
		indented.AddThemeConstantOverride("margin_bottom", 6);
		indented.AddChild(grid);
		box.AddChild(indented);

		// A row only for the levels that have a share.
		foreach (var level in levels)
			if (level.Share is not null) box.AddChild(Row(level.Tag, level.Line));
		foreach (var note in notes)
		{
			var line = ToolTip.Line(note, ToolTip.Regular, NoteSize, Palette.Muted);
			line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			line.CustomMinimumSize = new Vector2(NoteWidth, 0); // the width the note wraps at
			box.AddChild(line);
		}
		return box;
	}

	private static Control Row(string tag, string text)
	{
		// A level's tag on the left, its line on the right.
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", TitleSize);
		var word = ToolTip.Line(tag, ToolTip.Regular, RowSize, Palette.Muted);
		word.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; // the tag takes the spare width, so the text sits at the right edge
		row.AddChild(word);
		row.AddChild(ToolTip.Line(text, ToolTip.Strong, RowSize, Palette.Text));
		return row;
	}

	// The levels as bars above and below a zero line, each with its tag beneath.
	private partial class LevelBars : Control
	{
		private const int Slot = 36, BarWidth = 18, Height = 66, FontSize = 12;
		private const float TagHeight = 14f; // the strip at the foot kept for the tags

		private readonly int _zone;
		private readonly IReadOnlyList<DemandLevel> _levels;

		public LevelBars(int zone, IReadOnlyList<DemandLevel> levels)
		{
			_zone = zone;
			_levels = levels;
			// One slot per level; with no levels the bars take no width.
			CustomMinimumSize = new Vector2(levels.Count * Slot, Height);
			MouseFilter = MouseFilterEnum.Ignore;
		}

		public override void _Draw()
		{
			// Each level's track, its share from the zero line, then its tag.
			var font = ToolTip.Regular;
			// The bars get the height above the tag strip, split evenly about the zero line. At
			// the minimum height of 66 that is (66 - 14) / 2 = 26, so shares are drawn up to 26
			// pixels either way.
			var zero = (Size.Y - TagHeight) / 2;
			for (var i = 0; i < _levels.Count; i++)
			{
				var level = _levels[i];
				// Centred in its slot, (36 - 18) / 2 = 9 pixels in from the slot's left. The track
				// spans both halves, from the top down to twice the zero line.
				var bar = new Rect2(i * Slot + (Slot - BarWidth) / 2f, 0, BarWidth, 2 * zero);
				DrawRect(bar, DemandChart.Track, true);
				if (level.Share is double share)
				{
					var height = DemandChart.Height(share, zero);
					// A negative height hangs below the zero line, and its rect is built with the
					// height made positive rather than given a negative size.
					DrawRect(height >= 0 ? new Rect2(bar.Position.X, zero - height, BarWidth, height) : new Rect2(bar.Position.X, zero, BarWidth, -height), DemandChart.LevelColor(_zone, i), true);
				}
				var color = level.Share is null ? Palette.Muted : Palette.Text; // blank reads as blank, not as a bar at 0%
				var width = font.GetStringSize(level.Tag, HorizontalAlignment.Left, -1, FontSize).X;
				DrawString(font, new Vector2(i * Slot + (Slot - width) / 2f, Size.Y - 1), level.Tag, HorizontalAlignment.Left, -1, FontSize, color); // centred under each bar, the baseline at the graph's foot
			}

			// The zero line last, across every column, so it runs over the bars.
			DrawLine(new Vector2(0, zero), new Vector2(Size.X, zero), Palette.Muted * new Color(1, 1, 1, 0.6f));
		}
	}
}
