using System.Collections.Generic;
using System.Text;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Game.Render;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>Builds the inspector's hover card and its pieces as Godot nodes from an InspectView.</summary>
public static class InspectCard
{
	// Pictures are cached by what they show, so equal lots and buildings share one texture.
	private static readonly Dictionary<LotKey, ImageTexture> LotPictures = new();
	/// <summary>
	/// Building entries always use the first site kind. Site entries use building kind None and
	/// setting zero, keyed by their site kind.
	/// </summary>
	private static readonly Dictionary<(BuildingKind, int, SiteKind), ImageTexture> BuildingPictures = new();

	/// <summary>Everything that decides how a lot is drawn.</summary>
	private readonly record struct LotKey(
		Zone Zone, HomeType Type,
		int Hx, int Hy,     // the footprint's half extents, in tenths
		int Variant,
		LotState State, Ground Ground, int Frontage, Wealth Level);

	public const int TitleSize = 18, PanelTitleSize = 20, FactSize = 14, HeadingSize = 12, PictureSide = 84;

	// Cached, so the labels share the same two resources.
	private static Font _strong, _regular;
	public static Font Strong => _strong ??= Palette.LoadFont("SemiBold");
	public static Font Regular => _regular ??= Palette.LoadFont("Medium");

	public static Label Line(string text, Font font, int size, Color color)
	{
		// Ignore lets pointer input pass through the card to whatever lies under it.
		Label label = new() { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
		label.AddThemeFontOverride("font", font);
		label.AddThemeFontSizeOverride("font_size", size);
		label.AddThemeColorOverride("font_color", color);
		return label;
	}

	public static Color ColorOf(Tone tone) => tone switch
	{
		Tone.Good => Palette.Gain, Tone.Warn => Palette.Pending, Tone.Bad => Palette.Alarm, _ => Palette.Text,
	};

	/// <summary>A one pixel rule with breathing room above and below.</summary>
	public static Control Rule(int above = 5, int below = 5)
	{
		MarginContainer m = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
		m.AddThemeConstantOverride("margin_top", above);
		m.AddThemeConstantOverride("margin_bottom", below);
		m.AddChild(new ColorRect
		{
			Color = Palette.Line,
			CustomMinimumSize = new Vector2(0, 1),
			MouseFilter = Control.MouseFilterEnum.Ignore,
		});
		return m;
	}

	public static Control FactLine(Fact fact)
	{
		HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", TitleSize);    // 18px gap between name and value
		Label name = Line(fact.Name, Regular, FactSize, Palette.Muted);
		name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		row.AddChild(name);
		row.AddChild(Line(fact.Value, Strong, FactSize, ColorOf(fact.Tone)));
		return row;
	}

	/// <summary>The status line: a small coloured dot and its label in the same colour.</summary>
	public static Control StatusLine((string Label, Tone Tone) status)
	{
		// Plain status is drawn muted, not in the ordinary text colour that ColorOf gives it.
		Color row = status.Tone is Tone.Plain ? Palette.Muted : ColorOf(status.Tone);
		HBoxContainer line = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
		line.AddThemeConstantOverride("separation", 6);
		Panel chip = new() { CustomMinimumSize = new Vector2(8, 8), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
		chip.AddThemeStyleboxOverride("panel", Palette.Box(row, radius: 4));
		line.AddChild(chip);
		line.AddChild(Line(status.Label, Strong, FactSize, row));
		return line;
	}

	/// <summary>The cursor card: nameplate, the chosen setting, the at-a-glance figures, and one
	/// coloured tag for the state the card speaks to.</summary>
	public static Control Hover(InspectView v)
	{
		VBoxContainer card = new() { MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(180, 0) };
		card.AddThemeConstantOverride("separation", 1);
		card.AddChild(Line(v.Title, Strong, TitleSize, Palette.Text));
		if (v.Setting is { } setting) card.AddChild(Line(setting, Regular, FactSize, Palette.Muted));
		if (v.Summary.Count > 0)
		{
			card.AddChild(Rule());
			foreach (Fact f in v.Summary) card.AddChild(FactLine(f));
		}
		if (v.Status.Count > 0)
		{
			MarginContainer tagRow = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
			tagRow.AddThemeConstantOverride("margin_top", 4);
			// Only the first status is shown here, but Signature covers all of them.
			tagRow.AddChild(StatusLine(v.Status[0]));
			card.AddChild(tagRow);
		}
		return card;
	}

	/// <summary>A string of everything the card shows, so a view that has not changed keeps the
	/// same signature and need not be rebuilt.</summary>
	public static string Signature(InspectView v)
	{
		StringBuilder b = new();
		// A null Setting appends nothing, so it signs the same as an empty one.
		b.Append(v.Title).Append('|').Append(v.Setting).Append('|');
		foreach ((string label, Tone tone) in v.Status) b.Append(label).Append((int)tone).Append(';');
		b.Append('|');
		foreach (Fact f in v.Summary) b.Append(f.Name).Append('=').Append(f.Value).Append((int)f.Tone).Append(';');
		// Groups are signed even though the hover card does not show them.
		foreach (FactGroup g in v.Groups)
		{
			b.Append('#').Append(g.Heading);
			foreach (Fact f in g.Facts) b.Append(f.Name).Append('=').Append(f.Value).Append((int)f.Tone).Append(';');
		}
		// The lot id and building position make views of different but identical-looking objects
		// sign differently.
		b.Append('|').Append(v.Lot?.Id);
		Building building = v.Building;
		b.Append(building is null ? "" : $"{building.Kind}{building.X},{building.Y}");
		return b.ToString();
	}

	/// <summary>The picture beside the card: a building by its kind, a school site by its sector,
	/// a lot by what is drawn on it. Pictures are made once and kept.</summary>
	public static ImageTexture Picture(Mirror m, InspectView v, int side = PictureSide)
	{
		// A building wins over a lot when the view has both.
		if (v.Building is { } b)
		{
			// A park is pictured by its size setting, so all parks of one setting share a picture.
			ParkSize? size = Tools.ParkSizeOf(b.Kind);
			// Buildings other than parks share setting zero, so each such kind has one picture.
			int setting = size is { } s ? Tools.ParkSetting(s, b.Look) : 0;
			// A failed draw caches null, so that kind is not drawn again and always returns null.
			if (!BuildingPictures.TryGetValue((b.Kind, setting, default(SiteKind)), out ImageTexture built))
				BuildingPictures[(b.Kind, setting, default(SiteKind))] = built = size is not null
				? ToolIcons.PictureAt(Tool.Park, setting, side)
				: Texture(Try(() => KeyPictures.Of(b.Kind, side)));
			return built;
		}
		// With neither building nor lot there is no picture.
		if (v.Lot is not { } lot) return null;

		int tile = m.Index(lot.X, lot.Y);
		LotState state = StructureLayer.StateAt(m, tile);

		if (lot.Zone is Zone.Site)
		{
			SiteKind kind = Sites.KindOf(Sites.SectorOf(m.Map, lot));
			if (!BuildingPictures.TryGetValue((0, 0, kind), out ImageTexture built))
				BuildingPictures[(0, 0, kind)] = built = Texture(KeyPictures.OfSite(kind, side));
			return built;
		}

		LotOutline o = lot.Placement.Outline();
		float halfHeight = (float)o.HalfAlong * 32f;
		float halfDepth = (float)o.HalfBack * 32f;
		Ground ground = m.GroundUnder(lot);
		// Only residential lots split the cache by frontage. Other zones use zero.
		int frontage = lot.Zone is Zone.Housing ? lot.Placement.Frontage : 0;
		Wealth level = lot.Zone is Zone.Housing or Zone.Office ? lot.Level : Wealth.Low;
		// Half extents are rounded to tenths. For example, 12.31 and 12.34 both key as 123, and
		// they share the picture drawn at the first size seen.
		LotKey key = new(lot.Zone, lot.Type, (int)System.Math.Round(halfHeight * 10), (int)System.Math.Round(halfDepth * 10),
			lot.Variant, state, ground, frontage, level);
		if (!LotPictures.TryGetValue(key, out ImageTexture home))
			LotPictures[key] = home = Texture(KeyPictures.OfLot(
				lot.Zone, lot.Type, halfHeight, halfDepth, lot.Variant, state, ground, frontage, side, level));
		return home;
	}

	/// <summary>A part this game does not draw comes back empty.</summary>
	private static KeyPictures.Picture? Try(System.Func<KeyPictures.Picture> draw)
	{
		// Only ArgumentOutOfRangeException is caught. Other failures propagate, and school-site
		// and lot drawing are not wrapped.
		try { return draw(); }
		catch (System.ArgumentOutOfRangeException) { return null; }
	}

	private static ImageTexture Texture(KeyPictures.Picture? picture) =>
		picture is not { } p ? null
		: ImageTexture.CreateFromImage(Image.CreateFromData(p.Width, p.Height, false, Image.Format.Rgba8, p.Pixels));
}

public readonly record struct Fact(string Name, string Value, Tone Tone = Tone.Plain);
public sealed record FactGroup(string Heading, List<Fact> Facts, bool Grid = false);
public sealed class InspectView
{
	public string Title = "";
	public string Setting;
	public bool Hovers;
	public readonly List<(string Label, Tone Tone)> Status = new();
	public readonly List<Fact> Summary = new();       // what the hover card shows at a glance
	/// <summary>
	/// The hover card reads only Title, Setting, Summary and the first Status.
	/// </summary>
	public readonly List<FactGroup> Groups = new();    // what the hover card leaves out
	public Lot Lot;
	public Building Building;
	public Tile Tile;
}
