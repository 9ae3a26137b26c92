using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Godot;

namespace BrateTor.Game
{
	/// <summary>
	/// Saved keys for the actions in <see cref="Actions"/>.
	/// </summary>
	/// <remarks>
	/// Only keyboard bindings are saved, in the <c>keys</c> section of <c>user://settings.cfg</c>,
	/// and only for actions that are off the key the project ships with.
	/// </remarks>
	public static class KeyBindings
	{
		/// <summary>
		/// The section of <c>user://settings.cfg</c> the keys are saved in.
		/// </summary>
		const string Section = "keys";

		/// <summary>
		/// Every action whose key can be rebound.
		/// </summary>
		public static readonly string[] Actions;

		/// <summary>
		/// Raised when a binding is saved or the keys are put back to their defaults.
		/// </summary>
		public static event System.Action Changed;

		/// <summary>
		/// Installs the saved keys over the project defaults. Call once, at game start.
		/// </summary>
		public static void Load()
		{
			ConfigFile config = new ConfigFile();
			// With no file, an unreadable one or no keys section, the project defaults stay in
			// place.
			if (config.Load("user://settings.cfg") != Error.Ok || !config.HasSection(Section))
			{
				return;
			}
			foreach (string action in config.GetSectionKeys(Section))
			{
				if (!Actions.Contains(action))
				{
					// Skipped rather than kept: the user can't reach them to set them.
					GD.PushWarning($"Unknown key action {action} in user://settings.cfg");
					continue;
				}
				// Keys are stored as their long value; 0 is Key.None and leaves the action
				// unbound.
				Apply(action, (Key)(long)config.GetValue(Section, action, default));
			}
		}

		/// <summary>The key an action is bound to now, or <see cref="Key.None"/> when it has none.</summary>
		public static Key KeyOf(string action) => InputMap.ActionGetEvents(action)
			.OfType<InputEventKey>().FirstOrDefault()?.PhysicalKeycode ?? Key.None;

		/// <summary>Bind a key to an action, taking it off whatever action had it,
		/// and write the whole table to disk. <see cref="Key.None"/> leaves the action unbound.</summary>
		/// <remarks>
		/// Takes the key itself rather than a captured input event, so the persisted form cannot drift
		/// from what is displayed or what <see cref="Apply"/> installs.
		/// </remarks>
		public static void Set(string action, Key key)
		{
			// Key.None when the action has no key, which then passes to any action it swaps with.
			Key previous = KeyOf(action);
			if (previous == key)
			{
				return;   // no write and no refresh
			}
			if (key != Key.None)
			{
				// A key has one meaning: the action that had it takes this action's old key,
				// so the two keys swap.
				foreach (string collider in Actions)
				{
					// Every action holding the key is moved, so a key shared in project.godot ends
					// up on this action alone.
					if (collider != action && KeyOf(collider) == key)
					{
						Apply(collider, previous);
					}
				}
			}
			Apply(action, key);
			// Save rewrites the whole section and raises Changed.
			Save();
		}

		/// <summary>Put every action back on the key the project ships with, and forget the saved ones.</summary>
		public static void Reset()
		{
			// Restores every action's events from project.godot, not only the keyboard ones.
			InputMap.LoadFromProjectSettings();
			ConfigFile config = new ConfigFile();
			// Loaded first so the other sections of the file survive the rewrite; a missing file
			// gives an empty config.
			config.Load("user://settings.cfg");
			if (config.HasSection(Section))
			{
				config.EraseSection(Section);
			}
			config.Save("user://settings.cfg");
			Changed?.Invoke();
		}

		/// <summary>Whether an action is bound to anything but its shipped key.</summary>
		public static bool Moved(string action) => KeyOf(action) != DefaultOf(action);

		/// <summary>The key the shipped <c>project.godot</c> puts an action on, read from there so a
		/// new project.godot action needs no second list here.</summary>
		static Key DefaultOf(string action) => ProjectSettings
			.GetSetting($"input/{action}").AsGodotDictionary()["events"].AsGodotArray()
			.Select(v => v.AsGodotObject()).OfType<InputEventKey>().FirstOrDefault()?.PhysicalKeycode ?? Key.None;

		/// <summary>One action's key bindings, replacing whatever it had.</summary>
		static void Apply(string action, Key key)
		{
			// Only key events are removed; mouse and joypad events on the action remain.
			foreach (var bound in InputMap.ActionGetEvents(action).OfType<InputEventKey>().ToList())
			{
				InputMap.ActionEraseEvent(action, bound);
			}
			if (key != Key.None)
			{
				// A physical keycode, so the binding follows the key's position rather than the
				// keyboard layout.
				InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
			}
		}

		/// <summary>Writes the key of every action that is off its shipped key.</summary>
		static void Save()
		{
			ConfigFile config = new ConfigFile();
			config.Load("user://settings.cfg");
			if (config.HasSection(Section))
			{
				config.EraseSection(Section);
			}
			// An action put back on its shipped key leaves no entry; an action unbound from a
			// shipped key is written as 0.
			foreach (string action in Actions.Where(Moved))
			{
				config.SetValue(Section, action, (long)KeyOf(action));
			}
			Godot.Error result = config.Save("user://settings.cfg");
			if (result != Godot.Error.Ok)
			{
				GD.PushWarning($"Couldn't save the keys: {result}");
			}
			Changed?.Invoke();
		}

		static KeyBindings()
		{
			var actions = new List<string>
			{
				"pan_up", "pan_down", "pan_left", "pan_right",
				"pause",
				"open_build", "open_reports", "open_overlays", "open_mail",
				"tool_inspect", "tool_route", "tool_bulldoze", "tool_dezone",
				"fixed_1", "fixed_2", "fixed_3", "fixed_4", "fixed_5", "fixed_6",
				"rotate_building", "flip_line",
				"next_option",
				"land_raise", "land_lower", "land_level_up", "land_level_down"
			};
			// Appends hotbar_1 to hotbar_20, for 46 actions in all.
			actions.AddRange(Enumerable.Range(1, 20).Select(i => $"hotbar_{i}"));
			Actions = actions.ToArray();
		}
	}
}
