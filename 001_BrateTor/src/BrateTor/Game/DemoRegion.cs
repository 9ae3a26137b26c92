using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace BrateTor.Game;

/// <summary>First-run seeding of the player's <c>user://regions</c> folder with a built-in region,
/// so there is something to open before any city has ever been saved.</summary>
/// <remarks>
/// Compiled into the game DLL as the <c>demo-region/**</c> manifest resources and copied out
/// verbatim. A regions folder that exists is left alone, whatever it holds. Each extracted city
/// file gets its last-write time from the <c>save.written</c> ticks in its preview.
/// </remarks>
public static class DemoRegion
{
	/// <summary>The manifest-resource prefix of the embedded region's files.</summary>
	const string Prefix = "demo-region/";

	/// <summary>The folder the region is installed as, under <c>user://regions</c>.</summary>
	const string FolderName = "demo-region";

	/// <summary>Seeds the region when and only when there is no region folder at all.</summary>
	/// <remarks>
	/// <para>
	/// Call before reading the folder for regions or before an autostart assumes any is there.
	/// Extraction goes into a sibling <c>.tmp</c> folder and moves into place whole.
	/// </para>
	/// <para>
	/// A failure is reported with <see cref="Godot.GD.PushError(string)"/> and swallowed: a broken
	/// install degrades to an empty start rather than a crash.
	/// </para>
	/// </remarks>
	public static void InstallIfFirstRun(string regionsFolder)
	{
		// Any existing folder counts, even an empty one, so a player who deleted the demo never
		// gets it back.
		if (Directory.Exists(regionsFolder))
		{
			return;
		}

		try
		{
			Install(regionsFolder);
		}
		// Only the failures that can come from the filesystem, the resource or the metadata:
		// anything else in here is a bug, and masking one as a degraded demo would hide it.
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
		{
			Godot.GD.PushError($"can't install the demo region: {e.Message}");
			// The regions folder did not exist before this install, so a partial one is removed
			// and a later run tries again.
			try
			{
				if (Directory.Exists(regionsFolder))
				{
					Directory.Delete(regionsFolder, recursive: true);
				}
			}
			catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
			{
				Godot.GD.PushError($"can't remove the partial demo region: {cleanup.Message}");
			}
		}
	}

	static void Install(string regionsFolder)
	{
		string folder = Path.Combine(regionsFolder, FolderName);
		string staging = folder + ".tmp";

		// A staging folder left by an earlier failed run is cleared so its stale files are not
		// moved in.
		if (Directory.Exists(staging))
		{
			Directory.Delete(staging, recursive: true);
		}
		// File.Create makes no folders, so the preview subfolder is made first; this also creates
		// the regions folder, which the final move needs.
		Directory.CreateDirectory(Path.Combine(staging, "preview"));

		var assembly = Assembly.GetExecutingAssembly();
		foreach (string name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(Prefix)))
		{
			using Stream source = assembly.GetManifestResourceStream(name)!;
			// "demo-region/preview/a.json" lands at preview/a.json inside staging.
			using var destination = File.Create(Path.Combine(staging, name[Prefix.Length..]));
			source.CopyTo(destination);
		}

		// Done before the move, so the folder is never seen with extraction times.
		Restamp(staging);
		// Last step: the region folder appears only once complete.
		Directory.Move(staging, folder);
	}

	/// <summary>Stamps every city's save time back over the one the embedded file loses.</summary>
	/// <remarks>
	/// The time is the <c>save.written</c> value of the city's preview, read as UTC ticks.
	/// Cities without a preview are left alone.
	/// </remarks>
	static void Restamp(string folder)
	{
		foreach (string preview in Directory.GetFiles(Path.Combine(folder, "preview"), "*.json"))
		{
			string city = Path.Combine(folder, Path.GetFileNameWithoutExtension(preview) + ".city");
			// A preview with no matching city is skipped.
			if (!File.Exists(city))
			{
				continue;
			}
			using var meta = JsonDocument.Parse(File.ReadAllText(preview));
			long written = meta.RootElement.GetProperty("save").GetProperty("written").GetInt64();
			// The value is counted in 100-nanosecond ticks from the start of year 1.
			File.SetLastWriteTimeUtc(city, new System.DateTime(written, System.DateTimeKind.Utc));
		}
	}
}
