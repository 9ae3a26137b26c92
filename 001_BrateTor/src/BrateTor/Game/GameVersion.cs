using System;
using System.Linq;
using BrateTor.Game.UI;

namespace BrateTor.Game;

/// <summary>The build's human-readable version, as shown on the menus.</summary>
public static class GameVersion
{
	/// <summary>The progress marker shown beside the version number.</summary>
	public const string Name = "Alpha 2";

	/// <summary>The build date, when the assembly metadata carries one parseable as such.</summary>
	public static DateOnly? BuildDate { get; } = System.Reflection.CustomAttributeExtensions
		.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>(typeof(GameVersion).Assembly)
		.Where(a => a.Key == "BuildDate")
		.Select(a => DateOnly.TryParseExact(a.Value, "yyyy-MM-dd", out var d) ? (DateOnly?)d : null)
		.FirstOrDefault();

	/// <summary>The headline the title and opening screens print: the marker, and the build date when known.</summary>
	public static string Label => BuildDate is {} d
		? Strings.Get("screens.version", ("version", Name), ("date", Names.Day(d)))
		: Name;
}
