using System;
using static BrateTor.Sim.Roads;

namespace BrateTor.Sim;

/// <summary>
/// Desire paths: the low two bits of a tile's path byte say which kind
/// of path it is (<see cref="PathFlags"/>), the other bits hold links
/// to its neighbours. Each link is stored once, on one of the two
/// tiles it joins.
/// </summary>
public static class Paths
{
	/// <summary>Both kinds, the pair the walking uses tell apart.</summary>
	public const PathFlags Kinds = PathFlags.Trail | PathFlags.Walkway;

	/// <summary>A tile that is any path, either kind.</summary>
	public static bool IsPath(Map map, int i) => (map.Path[i] & (byte)Kinds) != 0;
	/// <summary>
	/// Off-map coordinates read as not a path.
	/// </summary>
	public static bool IsPath(Map map, int x, int y) => map.InBounds(x, y) && IsPath(map, map.Index(x, y));

	public static bool IsTrail(Map map, int i) => (map.Path[i] & (byte)PathFlags.Trail) != 0;
	public static bool IsWalkway(Map map, int i) => (map.Path[i] & (byte)PathFlags.Walkway) != 0;
	public static bool IsWalkway(Map map, int x, int y) => map.InBounds(x, y) && IsWalkway(map, map.Index(x, y));

	/// <summary>Who may walk from or to this tile: any path, or the
	/// asphalt that is a road.</summary>
	public static bool Walkable(Map map, int x, int y) => IsPath(map, x, y) || Roads.IsRoad(map, x, y);

	/// <summary>
	/// The tile that holds a direction's link bit, and the bit there:
	/// every link lives at the upper of the two tiles it joins, or the
	/// western one where both lie in the same row.
	/// </summary>
	private static (int X, int Y, PathFlags Flag) Holder(int x, int y, int dir) => dir switch
	{
		0 => (x, y - 1, PathFlags.PathSouth),
		1 => (x + 1, y - 1, PathFlags.PathSouthWest),
		2 => (x, y, PathFlags.PathEast),
		3 => (x, y, PathFlags.PathSouthEast),
		4 => (x, y, PathFlags.PathSouth),
		5 => (x, y, PathFlags.PathSouthWest),
		6 => (x - 1, y, PathFlags.PathEast),
		_ => (x - 1, y - 1, PathFlags.PathSouthEast)
	};

	/// <summary>Whether the tile is linked to its neighbour in that
	/// direction.</summary>
	public static bool Linked(Map map, int x, int y, int dir)
	{
		// Directions run 0 to 7; 0 to 3 may be held by a neighbour, 2 to 5 by this tile.
		var (hx, hy, flag) = Holder(x, y, dir);
		// A holder off the map means no link; a top-row tile asked about direction 0 gets false.
		return map.InBounds(hx, hy) && (map.Path[map.Index(hx, hy)] & (byte)flag) != 0;
	}

	/// <summary>All eight directions' links as a mask, bit n for
	/// direction n.</summary>
	public static int Links(Map map, int x, int y)
	{
		int mask = 0;
		// Linked east and south only, with directions 2 and 4, gives 4 + 16 = 20.
		for (int dir = 0; dir < 8; dir++) if (Linked(map, x, y, dir)) mask |= 1 << dir;
		return mask;
	}

	/// <summary>Links the tile to its neighbour in that direction.</summary>
	public static void Link(Map map, int x, int y, int dir)
	{
		var (hx, hy, flag) = Holder(x, y, dir);
		// Unlike Unlink, there is no bounds check here: the holder tile must be on the map.
		int i = map.Index(hx, hy);
		map.Path[i] = (byte)(map.Path[i] | (byte)flag);
	}

	/// <summary>Drops the link to the neighbour in that direction.</summary>
	private static void Unlink(Map map, int x, int y, int dir)
	{
		var (hx, hy, flag) = Holder(x, y, dir);
		if (!map.InBounds(hx, hy)) return;
		int i = map.Index(hx, hy);
		map.Path[i] = (byte)(map.Path[i] & ~(byte)flag);
	}

	/// <summary>Drops a tile's eight links and its kind. Reports whether
	/// the spot was a path or had any link first.</summary>
	public static bool Clear(Map map, int x, int y)
	{
		bool path = IsPath(map, x, y) || Links(map, x, y) != 0;
		// Links held on neighbours are dropped too, so no neighbour keeps a link to this tile.
		for (int dir = 0; dir < 8; dir++) Unlink(map, x, y, dir);
		int i = map.Index(x, y);
		map.Path[i] = (byte)(map.Path[i] & ~(byte)Kinds); // bits 0-1: the kind
		return path;
	}

	/// <summary>A road laid over tiles: drop every covered tile's kind,
	/// then cut each covered tile's links to any neighbour that is no
	/// longer a path.
	/// </summary>
	public static void Cover(Map map, Tile[] road)
	{
		// All kinds are dropped before any link is checked, so a link between two covered tiles is
		// cut; in one loop it would survive when the neighbour wasn't cleared yet.
		foreach (var c in road)
		{
			int i = map.Index(c.X, c.Y);
			map.Path[i] = (byte)(map.Path[i] & ~(byte)Kinds);
		}
		foreach (var c in road)
			for (int dir = 0; dir < 8; dir++)
				if (Linked(map, c.X, c.Y, dir) && !IsPath(map, c.X + Dx[dir], c.Y + Dy[dir]))
					Unlink(map, c.X, c.Y, dir);
	}

	/// <summary>Lays a path: sets each tile's kind, then links each
	/// consecutive pair where either end is a path. Road tiles are left
	/// alone, and a trail never overwrites a walkway.
	/// </summary>
	public static void LayPath(Map map, Tile[] path, bool walkway)
	{
		foreach (var t in path)
		{
			int i = map.Index(t.X, t.Y);
			if (Roads.IsRoad(map, i) || (!walkway && IsWalkway(map, i))) continue;
			// The link bits are kept; only the kind is replaced, so a walkway run upgrades a
			// trail.
			var kept = (PathFlags)(byte)(map.Path[i] & ~(byte)Kinds);
			map.Path[i] = (byte)((byte)kept | (walkway ? (byte)PathFlags.Walkway : (byte)PathFlags.Trail));
		}
		for (int k = 1; k < path.Length; k++)
		{
			var a = path[k - 1];
			var b = path[k];
			// Either end being a path is enough, so a path can link onto a road tile. Consecutive
			// tiles must be neighbours for Direction to apply.
			if (IsPath(map, a.X, a.Y) || IsPath(map, b.X, b.Y))
				Link(map, a.X, a.Y, Direction(b.X - a.X, b.Y - a.Y));
		}
	}

	/// <summary>Whether a sloped tile has a neighbour on the map whose
	/// terrain isn't plain ground.
	/// </summary>
	public static bool IsShore(Map map, int x, int y)
	{
		if (Slopes.Of(map, x, y) == TileSlope.Flat) return false; // a flat tile is never shore
		for (int dir = 0; dir < 8; dir++)
		{
			int nx = x + Dx[dir], ny = y + Dy[dir];
			if (map.InBounds(nx, ny) && map.Terrain[map.Index(nx, ny)] != 0) return true;
		}
		return false;
	}

	/// <summary>Whether a path may be laid on a tile, is blocked there,
	/// or would change nothing.</summary>
	public static TileCheck PathTile(Map map, int i, bool walkway)
	{
		if (Bridges.IsDeck(map, i)) return TileCheck.Blocked;         // bridge deck
		if (Roads.IsRoad(map, i))
			return Rails.IsTrack(map, i) ? TileCheck.Blocked : TileCheck.Skip;
		int x = i % map.Width, y = i / map.Width;
		if (map.Terrain[i] != 0 || map.InBand(i) || map.Building[i] != 0 || map.Lot[i] != 0 || map.Zone[i] != 0
			|| map.Claim[i] != 0 || map.SiteZone[i] != 0 || map.Rubble[i] != 0 || map.Rail[i] != 0
			|| IsShore(map, x, y))
			return TileCheck.Blocked;
		// A walkway run over a trail reaches Ok and upgrades it; a trail run over a walkway is
		// skipped.
		if (IsWalkway(map, i) || (IsTrail(map, i) && !walkway))
			return TileCheck.Skip; // already what the run would make
		return TileCheck.Ok;
	}

	/// <summary>A road or a walkway: built ground, unlike a trail.</summary>
	public static bool Built(Map map, int x, int y) => Roads.IsRoad(map, x, y) || IsWalkway(map, x, y);
}
