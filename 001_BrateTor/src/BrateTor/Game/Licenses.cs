using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Godot;

namespace BrateTor.Game;

/// <summary>
/// Collects the licenses of this game's components, sorted by name.
/// </summary>
public static partial class Licenses
{
	/// <summary>
	/// A component of which the licence text should be shown.
	/// </summary>
	public sealed record Entry(string Name, string License, Func<string> Text);

	/// <summary>
	/// The components of this game.
	/// </summary>
	/// <remarks>Each text is only read when its <see cref="Entry.Text"/> is called.</remarks>
	public static IReadOnlyList<Entry> All { get; } = new[]
	{
		new Entry("Barlow Semi Condensed Font", "OFL-1.1", () => Unwrap(Embedded("BarlowSemiCondensed-OFL.txt"))),
		new Entry("Cinzel Font", "OFL-1.1", () => Unwrap(Embedded("Cinzel-OFL.txt"))),
		new Entry("Work Sans Font", "OFL-1.1", () => Unwrap(Embedded("WorkSans-OFL.txt"))),
		new Entry("Inconsolata Font", "OFL-1.1", () => Unwrap(Embedded("Inconsolata-OFL.txt"))),
		new Entry("Godot Engine", "MIT", () => Unwrap(Engine.GetLicenseText())),
		new Entry("Godot Engine Components", "Various", GodotComponents),
		new Entry(".NET", "MIT", () => Unwrap(Embedded("DotNet-LICENSE.txt")))
	}
	.OrderBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase).ToArray();

	/// <summary>Returns a licence embedded in this assembly as a resource.</summary>
	static string Embedded(string name)
	{
		using Stream stream = Assembly.GetExecutingAssembly()
			.GetManifestResourceStream("licenses/" + name) ?? throw new System.InvalidOperationException($"no license text {name} in the assembly");
		using var reader = new StreamReader(stream);
		return reader.ReadToEnd();
	}

	/// <summary>The notices Godot carries from its components' separate licenses.</summary>
	static string GodotComponents()
	{
		var text = new StringBuilder();

		// Each component with its copyright holders and license name.
		foreach (var component in Engine.GetCopyrightInfo())
		{
			text.Append((string)component["name"]).Append('\n');
			foreach (var part in (Godot.Collections.Array)component["parts"])
			{
				var entry = (Godot.Collections.Dictionary)part;
				foreach (var copyright in (string[])entry["copyright"])
				{
					text.Append("© ").Append(copyright).Append('\n');
				}
				text.Append("License: ").Append((string)entry["license"]).Append('\n');
			}
			text.Append('\n');
		}

		// The licenses those components use, each in full.
		foreach (var (component, notice) in Engine.GetLicenseInfo())
		{
			// Each licence name is followed by its full text, unwrapped like the embedded ones.
			text.Append('\n').Append((string)component).Append("\n\n").Append(Unwrap((string)notice)).Append("\n\n");
		}
		// Trim drops the blank lines left after the last licence.
		return text.ToString().Trim();
	}

	/// <summary>Hard-wrapped license text, as it ships under licenses/, joined into paragraphs so a
	/// window can wrap it at its own width. Blank lines separate paragraphs either way.</summary>
	public static string Unwrap(string text) =>
		string.Join("\n\n", ParagraphBreak().Split(text.Replace("\r\n", "\n").Trim())
			.Select(p => string.Join(" ", p.Split('\n').Select(l => l.Trim())).Trim()));

	/// <summary>
	/// A blank line may hold spaces or tabs and still ends a paragraph: "a\nb\n \nc" unwraps to "a
	/// b\n\nc".
	/// </summary>
	[GeneratedRegex(@"\n\s*\n")]
	private static partial Regex ParagraphBreak();
}
