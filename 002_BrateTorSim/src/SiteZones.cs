/*
 * Plans which map tiles join a zone, working from two per-tile layers: claim ids, which take
 * precedence, and site-zone ids. Candidates are the zoneable tiles inside a rectangle clipped to
 * the map. Plan either starts a new site zone from the candidates nearest a start tile, or hands
 * off to Join, which grows an existing target next to a chosen tile. Choices runs Join once for
 * each target that borders the candidates and ranks the results. PlacePlan picks the site zone
 * around a site footprint that keeps the most suitable tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

public sealed record ZonePlan(ZoneTarget Target, Tile? Join, IReadOnlyList<int> Tiles, long Cost);

public sealed record ZoneJoin(ZoneTarget Target, Tile At, int Added);

public sealed record SitePlan(ushort Zone, IReadOnlyList<int> Claim, IReadOnlyList<int> Release);

public static class SiteZones
{
    public static bool CanZone(Map map, int i)
        => Sites.Match(map, i) != Sector.General && Sites.Stock(map, i, Sites.Match(map, i)) != 0 && Validation.PlaceTile(map, i);

    public static ZoneTarget? TargetAt(Map map, int i)
    {
        return map.Claim[i] != 0
            ? new ZoneTarget(true, map.Claim[i])
            : map.SiteZone[i] != 0
                ? new ZoneTarget(false, map.SiteZone[i])
                : null;
    }

    public static List<int> TilesOf(Map map, ZoneTarget target)
    {
        var list = new List<int>();
        var layer = target.IsClaim ? map.Claim : map.SiteZone;
        for (var i = 0; i < map.TileCount; i++)
            if (layer[i] == target.Id) list.Add(i);
        return list;
    }

    /// <summary>
    /// Finds the lowest site-zone id from 1 upward that no tile uses. Returns 0 when every id is
    /// taken, and Plan treats 0 as failure.
    /// </summary>
    public static ushort NewId(Map map)
    {
        var used = new bool[0x1_0000];
        for (var i = 0; i < map.TileCount; i++) used[map.SiteZone[i]] = true;
        for (var id = 1; id <= ushort.MaxValue; id++) if (!used[id]) return (ushort)id;
        return 0;
    }

    public static List<int> Candidates(Map map, Rect rect)
    {
        var result = new List<int>();
        // The bounds are computed in long so that rect.Y + rect.H and rect.X + rect.W cannot
        // overflow int before being clamped to the map.
        for (var y = Math.Max(0, rect.Y); y < Math.Min((long)map.Height, (long)rect.Y + rect.H); y++)
        for (var x = Math.Max(0, rect.X); x < Math.Min((long)map.Width, (long)rect.X + rect.W); x++)
            if (CanZone(map, map.Index(x, y))) result.Add(map.Index(x, y));
        return result;
    }

    public static ZonePlan Plan(Map map, Rect rect, Tile start, Tile? join, Tuning t)
    {
        var candidates = Candidates(map, rect);
        if (join is not { } at)
        {
            var created = new ZoneTarget(false, NewId(map));
            if (created.Id == 0) return new ZonePlan(created, null, Array.Empty<int>(), 0);
            // Orders by Chebyshev distance from start, breaking ties by index, so the ZoneTiles
            // nearest tiles are kept. The final sort puts them back in index order.
            candidates.Sort((a, b) => Dist(a).CompareTo(Dist(b)) is var c && c != 0 ? c : a.CompareTo(b));
            if (candidates.Count > t.ZoneTiles) candidates.RemoveRange(t.ZoneTiles, candidates.Count - t.ZoneTiles);
            candidates.Sort();
            return new ZonePlan(created, null, candidates, 0);
        }
        if (!map.InBounds(at.X, at.Y) || TargetAt(map, map.Index(at.X, at.Y)) is not { } target)
            return new ZonePlan(default, join, Array.Empty<int>(), 0);
        return Join(map, candidates, target, at, t);

        int Dist(int i) => Math.Max(Math.Abs(i % map.Width - start.X), Math.Abs(i / map.Width - start.Y));
    }

    private static ZonePlan Join(Map map, List<int> candidates, ZoneTarget target, Tile at, Tuning t)
    {
        var empty = new ZonePlan(target, at, Array.Empty<int>(), 0);
        var needs = Needs(map, target);
        // A claim whose lot has no site tile, or whose site sector is General, cannot be grown.
        if (target.IsClaim && needs == Sector.General) return empty;
        var picks = needs == Sector.General ? candidates : candidates.FindAll(i => Sites.Suits(map, i, needs));
        var have = TilesOf(map, target);
        // Only the room left counts. For example, with ZoneTiles 6 and 4 tiles already in the
        // target, open is 2.
        var open = t.ZoneTiles - have.Count;
        // Growth needs at least one pick that shares an edge with the target, so a zone is never
        // extended across a gap.
        if (open <= 0 || !picks.Exists(i => Touches(map, i, target))) return empty;
        var near = new Dictionary<int, int>();
        foreach (var i in picks)
        {
            var x = i % map.Width;
            var y = i / map.Width;
            var gap = int.MaxValue;
            foreach (var h in have) gap = Math.Min(gap, Math.Max(Math.Abs(h % map.Width - x), Math.Abs(h / map.Width - y)));
            near[i] = gap;
        }
        // Copies the list before sorting and trimming. When needs is General, picks is the
        // caller's candidates list, which Choices reuses for every target.
        picks = picks.ToList();
        picks.Sort((a, b) => near[a] != near[b] ? near[a].CompareTo(near[b]) : a.CompareTo(b));
        if (picks.Count > open) picks.RemoveRange(open, picks.Count - open);
        picks.Sort();
        // Only claims carry a cost: for example, 3 picks at a ClaimCost of 5 cost 15.
        return new ZonePlan(target, at, picks, target.IsClaim ? picks.Count * t.ClaimCost : 0);
    }

    private static bool Touches(Map map, int i, ZoneTarget target)
    {
        var x = i % map.Width;
        var y = i / map.Width;
        foreach (var (dx, dy) in Sides)
            if (map.InBounds(x + dx, y + dy) && TargetAt(map, map.Index(x + dx, y + dy)) == target) return true;
        return false;
    }

    public static List<ZoneJoin> Choices(Map map, Rect rect, Tile start, Tuning t)
    {
        var candidates = Candidates(map, rect);
        var at = new Dictionary<ZoneTarget, Tile>();
        foreach (var i in candidates)
        {
            var x = i % map.Width;
            var y = i / map.Width;
            foreach (var (dx, dy) in Sides)
                if (map.InBounds(x + dx, y + dy) && TargetAt(map, map.Index(x + dx, y + dy)) is { } target && !at.ContainsKey(target))
                    at[target] = new Tile(x + dx, y + dy);
        }
        var result = new List<ZoneJoin>();
        foreach (var (target, tile) in at)
        {
            var count = Join(map, candidates, target, tile, t).Tiles.Count;
            if (count > 0) result.Add(new ZoneJoin(target, tile, count));
        }
        // Sorts by tiles added, largest first. Ties put claims before site zones, then order by
        // ascending id.
        result.Sort((a, b) => a.Added != b.Added
            ? b.Added.CompareTo(a.Added)
            : a.Target.IsClaim != b.Target.IsClaim ? a.Target.IsClaim ? -1 : 1 : a.Target.Id.CompareTo(b.Target.Id));
        return result;
    }

    private static Sector Needs(Map map, ZoneTarget target)
    {
        if (!target.IsClaim) return Sector.General;
        for (var i = 0; i < map.TileCount; i++)
            if (map.Lot[i] == target.Id && map.Zone[i] == (byte)Zone.Site) return (Sector)map.Sector[i];
        return Sector.General;
    }

    private static readonly (int X, int Y)[] Sides = { (0, -1), (1, 0), (0, 1), (-1, 0) };

    public static bool FootprintTile(Map map, int i, Sector sector)
    {
        if (!Validation.IsEmptyLand(map, i) || map.Claim[i] != 0 || map.InBand(i)) return false;
        var mine = Sites.Match(map, i);
        return mine == Sector.General || mine == sector;
    }

    public static SitePlan? PlacePlan(Map map, SiteKind kind, int x, int y, Tuning t)
    {
        var size = t.SiteSize;
        var sector = Sites.SectorOf(kind);
        var around = new SortedSet<ushort>();
        // Scans the size by size footprint plus a one-tile border, skipping the four border
        // corners, so only edge-adjacent zones count.
        for (var dy = -1; dy <= size; dy++)
        for (var dx = -1; dx <= size; dx++)
        {
            var corner = (dx == -1 || dx == size) && (dy == -1 || dy == size);
            if (corner || !map.InBounds(x + dx, y + dy)) continue;
            var id = map.SiteZone[map.Index(x + dx, y + dy)];
            if (id != 0) around.Add(id);
        }
        if (around.Count == 0) return null;
        var tiles = new Dictionary<ushort, List<int>>();
        foreach (var id in around) tiles[id] = new List<int>();
        for (var i = 0; i < map.TileCount; i++)
        {
            var id = map.SiteZone[i];
            if (id != 0 && tiles.TryGetValue(id, out var list)) list.Add(i);
        }
        ushort zone = 0;
        var best = 0;
        // The set is ascending and the comparison is strict, so ties go to the lowest id. A zone
        // with no tile that both suits the sector and lies outside the footprint is never chosen.
        foreach (var id in around)
        {
            var fit = tiles[id].Count(i => !new Rect(x, y, size, size).Contains(i % map.Width, i / map.Width) && Sites.Suits(map, i, sector));
            if (fit > best) { best = fit; zone = id; }
        }
        if (zone == 0) return null;
        var claim = tiles[zone].FindAll(i => !new Rect(x, y, size, size).Contains(i % map.Width, i / map.Width) && Sites.Suits(map, i, sector));
        // The release set is the exact complement of the claim set within the chosen zone:
        // footprint tiles plus tiles that do not suit the sector.
        var release = tiles[zone].FindAll(i => new Rect(x, y, size, size).Contains(i % map.Width, i / map.Width) || !Sites.Suits(map, i, sector));
        return new SitePlan(zone, claim, release);
    }

}
