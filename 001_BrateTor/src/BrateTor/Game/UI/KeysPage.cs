/*
 * Builds a settings page with one row per action in KeyBindings.Actions: the action's name, a
 * button showing its key, and a button that clears it, followed by a reset-all button. Clicking a
 * key button arms a wait in _waiting, and the next fresh key press that reaches that button binds
 * its physical keycode, while Escape cancels instead of binding. The wait is dropped on focus
 * loss, on clear or reset, and when the page stops being visible. Refresh repaints every row and
 * is subscribed to KeyBindings.Changed from _Ready until _ExitTree.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BrateTor.Game.UI;

public partial class KeysPage : VBoxContainer {
	/// <summary>
	/// Minimum pixel widths for the name column and the key column; the clear column takes its
	/// natural width.
	/// </summary>
	private const int LabelWidth = 220, KeyWidth = 140;
	/// <summary>
	/// Key buttons and clear buttons, both keyed by action name, so Take and Refresh can reach a
	/// row's controls from the action alone.
	/// </summary>
	private readonly Dictionary<string, Button> _buttons = new Dictionary<string, Button>();
	private readonly Dictionary<string, Button> _clears = new Dictionary<string, Button>();
	// the action we're waiting for the next key press on, if any
	string _waiting;

	public override void _Ready() {
		AddThemeConstantOverride("separation", 12);
		var grid = new GridContainer { Columns = 3 };
		grid.AddThemeConstantOverride("h_separation", 16);
		grid.AddThemeConstantOverride("v_separation", 6);
		AddChild(grid);
		// Each action adds exactly three cells, so it fills one row of the three-column grid:
		// name, key, clear.
		foreach (var action in KeyBindings.Actions) {
			grid.AddChild(new Label { Text = NameOf(action), CustomMinimumSize = new Vector2(LabelWidth, 0) });
			var button = new Button { CustomMinimumSize = new Vector2(KeyWidth, 0), SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
			button.Pressed += () => Wait(action);
			// Every input on the button goes to Take, which ignores it unless this action is the
			// one waiting.
			button.GuiInput += (e) => Take(action, e);
			// losing focus without a key abandons the wait; otherwise the next button's click would bind to this action
			button.FocusExited += () => { if (_waiting == action) Wait(null); };
			grid.AddChild(button);
			_buttons[action] = button;
			var clear = new Button { Text = "×", TooltipText = Strings.Get("screens.settings.keys.clear") };
			// Key.None is what Refresh treats as unbound, so this leaves the row's clear button
			// disabled.
			clear.Pressed += () => { Wait(null); KeyBindings.Set(action, Key.None); };
			grid.AddChild(clear);
			_clears[action] = clear;
		}
		var reset = new Button { Text = Strings.Get("screens.settings.keys.reset"), SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
		// Any armed wait is dropped before the defaults are restored.
		reset.Pressed += () => { _waiting = null; KeyBindings.Reset(); };
		AddChild(reset);
		// Refresh also runs for binding changes made elsewhere; _ExitTree removes the handler so a
		// page that has left the tree is not called.
		KeyBindings.Changed += Refresh;
		Refresh();
	}

	public override void _ExitTree() => KeyBindings.Changed -= Refresh;

	public override void _Notification(int what) {
		// people flip tabs with the wait still armed — don't let the next click bind a key
		if (what == NotificationVisibilityChanged && !IsVisibleInTree() && _waiting != null) {
			_waiting = null;
			Refresh();
		}
	}

	private void Take(string action, InputEvent e) {
		// Only a fresh key-down on the waiting action counts; mouse events, releases and
		// auto-repeat echoes pass through untouched.
		if (_waiting != action || e is not InputEventKey k || !k.Pressed || k.Echo) {
			return;
		}
		_buttons[action].AcceptEvent(); // don't let it reach Menu's UnhandledInput, which would leave the screen on Escape
		_waiting = null;
		// esc cancels, so esc is still closable
		if (k.PhysicalKeycode != Key.Escape) KeyBindings.Set(action, k.PhysicalKeycode);
		Refresh();
	}

	private void Wait(string action) {
		_waiting = action;
		Refresh();
	}

	private void Refresh() {
		foreach (var (action, button) in _buttons) {
			// Text precedence: the press prompt while waiting, else the name from Tools.KeyOf,
			// else the "none" string when that name is empty.
			button.Text = action == _waiting ? Strings.Get("screens.settings.keys.press") : Tools.KeyOf(action) is { Length: > 0 } key ? key : Strings.Get("screens.settings.keys.none");
			button.AddThemeColorOverride("font_color", KeyBindings.Moved(action) ? Palette.Text : Palette.Muted);
			// Nothing to clear when the action has no key.
			_clears[action].Disabled = KeyBindings.KeyOf(action) == Key.None;
		}
	}

	/// <summary>
	/// Display name for an action: fixed_1 to fixed_6 borrow zone and tool strings, hotbar_N passes
	/// the suffix as the slot ("hotbar_3" gives slot "3"), and an unlisted action shows its raw
	/// name.
	/// </summary>
	private static string NameOf(string action) =>
		action switch {
			"fixed_1" => Strings.Get("common.zone.housing"),
			"fixed_2" => Strings.Get("common.zone.retail"),
			"fixed_3" => Strings.Get("common.zone.office"),
			"fixed_4" => Strings.Get("tools.fixed.resources"),
			"fixed_5" => Strings.Get("tools.fixed.manufacturing"),
			"fixed_6" => Strings.Get("tools.group.landscaping"),
			_ when action.StartsWith("hotbar_") => Strings.Get("screens.settings.keys.hotbar", ("slot", action["hotbar_".Length..])),
			_ => action switch {
				"pan_up" => Strings.Get("screens.settings.keys.pan_up"),
				"pan_down" => Strings.Get("screens.settings.keys.pan_down"),
				"pan_left" => Strings.Get("screens.settings.keys.pan_left"),
				"pan_right" => Strings.Get("screens.settings.keys.pan_right"),
				"pause" => Strings.Get("screens.settings.keys.pause"),
				"open_build" => Strings.Get("screens.settings.keys.open_build"),
				"open_reports" => Strings.Get("screens.settings.keys.open_reports"),
				"open_overlays" => Strings.Get("screens.settings.keys.open_overlays"),
				"open_mail" => Strings.Get("screens.settings.keys.open_mail"),
				"tool_inspect" => Strings.Get("screens.settings.keys.tool_inspect"),
				"tool_route" => Strings.Get("screens.settings.keys.tool_route"),
				"tool_bulldoze" => Strings.Get("screens.settings.keys.tool_bulldoze"),
				"tool_dezone" => Strings.Get("screens.settings.keys.tool_dezone"),
				"rotate_building" => Strings.Get("screens.settings.keys.rotate_building"),
				"flip_line" => Strings.Get("screens.settings.keys.flip_line"),
				"next_option" => Strings.Get("screens.settings.keys.next_option"),
				"land_raise" => Strings.Get("screens.settings.keys.land_raise"),
				"land_lower" => Strings.Get("screens.settings.keys.land_lower"),
				"land_level_up" => Strings.Get("screens.settings.keys.land_level_up"),
				"land_level_down" => Strings.Get("screens.settings.keys.land_level_down"),
				_ => action,
			},
		};
}
