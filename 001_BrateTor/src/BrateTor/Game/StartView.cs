using System.Globalization;
using Godot;
using BrateTor.Game.Render;

namespace BrateTor.Game;

/// <summary>Where a city's view is when it is first shown, as asked for on the command line.</summary>
/// <remarks>
/// <para>
/// A flag that is missing is left unset; a flag whose value can't be read is warned about and left unset.
/// </para>
/// <list type="table">
///   <listheader><term>Flag</term><description>Effect</description></listheader>
///   <item><term><i>--zoom 96</i></term><description>Opens the view at that zoom; any positive number.</description></item>
///   <item><term><i>--look-at 192,160</i></term><description>Puts that tile in the middle of the view.</description></item>
///   <item><term><i>--turn 2</i></term><description>Starts the view turned by 0 to 3 quarter turns.</description></item>
///   <item><term><i>--top-down</i></term><description>Looks straight down on the town.</description></item>
///   <item><term><i>--overlay road-access</i></term><description>Starts with that overlay on; dashes and underscores in the name are ignored.</description></item>
///   <item><term><i>--route 192,160</i></term><description>Asks for a route to that tile.</description></item>
/// </list>
/// </remarks>
public sealed record StartView(float? Zoom, Vector2I? LookAt, int? Turn,
	bool TopDown = false, Overlay? Overlay = null, Vector2I? Route = null)
{
	/// <summary>The view the command line asks for, or <see langword="null"/> when it asks for none.</summary>
	/// <param name="args">The process arguments.</param>
	public static StartView? Read(string[] args)
	{
		// Invariant culture makes "--zoom 1.5" read the same on every system locale.
		var inv = CultureInfo.InvariantCulture;

		float? zoom = null;
		if (Value("--zoom", args) is {} zoomText)
		{
			if (float.TryParse(zoomText, NumberStyles.Float, inv, out var z) && z > 0)
			{
				zoom = z;
			}
			else
			{
				GD.PushWarning($"--zoom needs a positive number, not {zoomText}; ignoring it");
			}
		}

		// Shared by --look-at and --route, which both take a tile as x,y.
		Vector2I? Tile(string name, string[] args)
		{
			if (Value(name, args) is not {} text)
			{
				return null;
			}
			// "192,160" gives x 192 and y 160; "192,160,1" or "192" fails the length check.
			var parts = text.Split(',');
			if (parts.Length == 2 && int.TryParse(parts[0], inv, out var x) && int.TryParse(parts[1], inv, out var y))
			{
				return new Vector2I(x, y);
			}
			GD.PushWarning($"{name} needs a tile as x,y, not {text}; ignoring it");
			return null;
		}
		var lookAt = Tile("--look-at", args);
		var route = Tile("--route", args);

		int? turn = null;
		if (Value("--turn", args) is {} turnText)
		{
			if (int.TryParse(turnText, inv, out var t) && t is >= 0 and <= 3)
			{
				turn = t;
			}
			else
			{
				GD.PushWarning($"--turn needs 0 to 3, not {turnText}; ignoring it");
			}
		}

		// A bare flag with no value, so Value is not used.
		bool topDown = System.Array.IndexOf(args, "--top-down") >= 0;

		Overlay? overlay = null;
		if (Value("--overlay", args) is {} overlayText)
		{
			// "road-access" and "Road_Access" both become "roadaccess" and match
			// case-insensitively.
			if (System.Enum.TryParse<Overlay>(
					overlayText.Replace("-", "").Replace("_", ""), ignoreCase: true, out var o))
			{
				overlay = o;
			}
			else
			{
				GD.PushWarning($"--overlay needs an overlay's name, such as road-access, not {overlayText}; ignoring it");
			}
		}

		// Null only when no flag took effect, so a caller can tell a plain start from an asked-for
		// view.
		return zoom is null && lookAt is null && turn is null && !topDown && overlay is null && route is null
			? null : new StartView(zoom, lookAt, turn, topDown, overlay, route);
	}

	static string? Value(string name, string[] args)
	{
		// Only the first occurrence of a flag counts.
		int i = System.Array.IndexOf(args, name);
		if (i < 0)
		{
			return null;
		}
		// Whatever follows is taken as the value, so "--zoom --top-down" warns about the zoom.
		if (i + 1 < args.Length)
		{
			return args[i + 1];
		}
		GD.PushWarning($"{name} needs a value; ignoring it");
		return null;
	}
}
