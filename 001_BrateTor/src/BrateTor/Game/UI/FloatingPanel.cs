using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace BrateTor.Game.UI;

// A floating window the player can move by a handle and resize at its borders, both kept on the screen. Where a panel was placed is remembered in the settings file under its Key and restored on the next start; a panel not placed opens at its default size, and a double-click on the handle resets it. A value in the file that isn't a rect only warns.
public partial class FloatingPanel : PanelContainer
{
	private const string Section = "panels";
	private const string SettingsFile = "user://settings.cfg";

	// Keys of panels that no longer float: skipped when reading, so the next save drops them.
	private static readonly string[] Retired = ["budget"];

	public const int Grip = 10; // the width of the border strip that resizes a panel, and the margin its contents sit inside
	public required string Key { get; init; }
	public Vector2 DefaultSize { get; init; }
	public Vector2 LeastSize { get; init; }

	// Every panel's place as last saved, read from the file on first use.
	private static Dictionary<string, Rect2> _remembered; // keyed by Key
	private static Dictionary<string, Rect2> Remembered => _remembered ??= Load();

	// Where this panel was left, if it has been placed.
	public Rect2? Placed => Remembered.TryGetValue(Key, out var rect) ? rect : null;

	public event Action<FloatingPanel> Unplaced; // the panel's place was reset; the host gives it its default place again

	private Edge _resizing;
	private bool _dragging;
	private Vector2 _grabbed;
	private Rect2 _from;

	public override void _Ready()
	{
		CustomMinimumSize = LeastSize;
		Size = Placed?.Size ?? DefaultSize;
		var box = Palette.Box(Palette.Panel, Palette.Line);
		box.ContentMarginLeft = box.ContentMarginRight = box.ContentMarginTop = box.ContentMarginBottom = Grip; // the contents sit inside the strip the panel is resized along
		AddThemeStyleboxOverride("panel", box);
	}

	// Makes a control the panel's handle: dragging it moves the panel, a double-click resets its place.
	protected void Handle(Control handle)
	{
		handle.MouseFilter = MouseFilterEnum.Stop;
		handle.MouseDefaultCursorShape = CursorShape.Move;
		handle.GuiInput += e =>
		{
			switch (e)
			{
				// This case must stay above the plain left-button one, which would match a
				// double-click too and start a drag instead of a reset.
				case InputEventMouseButton { ButtonIndex: MouseButton.Left, DoubleClick: true }:
					_dragging = false;
					Unplace();
					break;
				case InputEventMouseButton { ButtonIndex: MouseButton.Left } press:
					if (_dragging && !press.Pressed) Save(); // the drag ends on the release
					_dragging = press.Pressed; // a press starts a drag, a release ends it
					_grabbed = press.GlobalPosition;
					_from = GetRect();
					break;
				case InputEventMouseMotion move when _dragging: // the panel follows the pointer
					// The start rect plus how far the pointer has moved since the press. Global
					// positions are used because the handle moves with the panel, and a local one
					// would shift under the pointer.
					Place(new Rect2(_from.Position + move.GlobalPosition - _grabbed, _from.Size));
					break;
				default:
					return;
			}
			handle.AcceptEvent();
		};
	}

	// Forgets the remembered place, goes back to the default size and raises Unplaced so the host can place the panel again.
	public void Unplace()
	{
		if (Remembered.Remove(Key)) Save();
		Size = DefaultSize;
		Unplaced?.Invoke(this);
	}

	// Puts the panel back where it was left, kept on the screen, when it has been placed; otherwise at the host's position.
	public void PlaceAt(Vector2 position)
	{
		// Place clamps again, so a place saved on a larger screen comes back on this one.
		if (Placed is { } remembered) Place(remembered);
		else Position = position;
	}

	public override void _GuiInput(InputEvent e)
	{
		switch (e)
		{
			case InputEventMouseButton { ButtonIndex: MouseButton.Left } press:
				if (_resizing != Edge.None && !press.Pressed) Save(); // the resize ends on the release
				_resizing = press.Pressed ? EdgeAt(press.Position) : Edge.None; // a press on a border starts a resize
				_grabbed = press.GlobalPosition;
				_from = GetRect();
				// A press or release off the borders goes unaccepted.
				if (_resizing == Edge.None) return;
				break;
			case InputEventMouseMotion move when _resizing != Edge.None:
				Resize(move.GlobalPosition - _grabbed);
				break;
			case InputEventMouseMotion move:
				MouseDefaultCursorShape = CursorAt(EdgeAt(move.Position));
				return;
			default:
				return;
		}
		AcceptEvent();
	}

	// The dragged border(s) move with the pointer, the opposite ones holding, never closer than the combined minimum size.
	private void Resize(Vector2 by)
	{
		var minimum = GetCombinedMinimumSize();
		float left = _from.Position.X, top = _from.Position.Y, right = _from.End.X, bottom = _from.End.Y;
		// For example, from 100 to 400 with a minimum width of 150, dragging the left border 200
		// to the right stops it at 250.
		if (_resizing.HasFlag(Edge.Left)) left = Math.Min(left + by.X, right - minimum.X);
		if (_resizing.HasFlag(Edge.Right)) right = Math.Max(right + by.X, left + minimum.X);
		if (_resizing.HasFlag(Edge.Top)) top = Math.Min(top + by.Y, bottom - minimum.Y);
		if (_resizing.HasFlag(Edge.Bottom)) bottom = Math.Max(bottom + by.Y, top + minimum.Y);
		Place(new Rect2(left, top, right - left, bottom - top));
	}

	// Sizes and places the panel: at least its combined minimum size, at most the screen, and kept entirely on it. Remembered under Key.
	private void Place(Rect2 rect)
	{
		var screen = GetViewportRect().Size;
		var minimum = GetCombinedMinimumSize();
		// The upper bound never drops under the minimum, since Math.Clamp throws when max is less
		// than min. On an 800-wide screen with a 900 minimum, the width stays 900.
		var size = new Vector2(
			Math.Clamp(rect.Size.X, minimum.X, Math.Max(minimum.X, screen.X)),
			Math.Clamp(rect.Size.Y, minimum.Y, Math.Max(minimum.Y, screen.Y)));
		// A panel as large as the screen or larger is pinned to the top-left corner.
		var position = new Vector2(
			Math.Clamp(rect.Position.X, 0, Math.Max(0, screen.X - size.X)),
			Math.Clamp(rect.Position.Y, 0, Math.Max(0, screen.Y - size.Y)));
		// Each step of a drag or resize updates the remembered place, while the file is written
		// only by Save.
		Remembered[Key] = new Rect2(position, size);
		Position = position;
		Size = size;
	}

	// The rects in the settings file's panels section, retired keys skipped.
	private static Dictionary<string, Rect2> Load()
	{
		var rects = new Dictionary<string, Rect2>();
		var data = new ConfigFile();
		if (data.Load(SettingsFile) != Error.Ok || !data.HasSection(Section)) return rects;
		foreach (var key in data.GetSectionKeys(Section))
		{
			if (Retired.Contains(key)) continue;
			if (data.GetValue(Section, key).Obj is Rect2 rect) rects[key] = rect;
			else GD.PushWarning($"Unknown {Section}/{key} in {SettingsFile}; placing it as at first");
		}
		return rects;
	}

	// Keeps every other section of the file as it was and rewrites the panels section from the remembered places. Runs at the end of a move or resize and on a reset.
	private static void Save()
	{
		var config = new ConfigFile();
		// A missing file leaves the config empty, and the save creates it.
		config.Load(SettingsFile);
		// The section is dropped whole, so keys that were reset, retired or unreadable are gone
		// from the file after the rewrite.
		if (config.HasSection(Section)) config.EraseSection(Section);
		foreach (var (key, rect) in Remembered) config.SetValue(Section, key, rect);
		var error = config.Save(SettingsFile);
		if (error != Error.Ok) GD.PushWarning($"Couldn't save the panels' places: {error}");
	}

	// The edges whose border strip a point in the panel lies in; two at a corner.
	private Edge EdgeAt(Vector2 at)
	{
		var edge = Edge.None;
		// Because of the else, on a panel narrower than two strips (20 pixels) the left and top
		// edges win.
		if (at.X < Grip) edge |= Edge.Left;
		else if (at.X >= Size.X - Grip) edge |= Edge.Right;
		if (at.Y < Grip) edge |= Edge.Top;
		else if (at.Y >= Size.Y - Grip) edge |= Edge.Bottom;
		return edge;
	}

	// The arrow a border invites: a side, a corner, or the default elsewhere.
	private static CursorShape CursorAt(Edge edge) => edge switch
	{
		Edge.Left or Edge.Right => CursorShape.Hsize,
		Edge.Top or Edge.Bottom => CursorShape.Vsize,
		Edge.Left | Edge.Top or Edge.Right | Edge.Bottom => CursorShape.Fdiagsize,
		Edge.Right | Edge.Top or Edge.Left | Edge.Bottom => CursorShape.Bdiagsize,
		_ => CursorShape.Arrow,
	};

	[Flags]
	private enum Edge
	{
		None = 0,

		Left = 1,
		Right = 2,
		Top = 4,
		Bottom = 8,
	}
}
