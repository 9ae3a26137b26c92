using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>Back-to-front tile order for a view turn: a tile comes after its neighbours on the back side, and a lot or a
/// building is placed as a whole once the tiles behind its footprint are.</summary>
public static class DepthOrder
{
    public static List<int> BackToFront(Map map, LotTable lots, IReadOnlyList<Building> buildings, int turn)
    {
        // The back side per turn is 0: (-1,-1), 1: (-1,+1), 2: (+1,+1), 3: (+1,-1).
        int backX = turn is 0 or 1 ? -1 : 1, backY = turn is 0 or 3 ? -1 : 1;
        Dictionary<ushort, Building> byId = [];
        foreach (var b in buildings) byId[b.Id] = b;
        List<int> order = new(map.TileCount);
        bool[] seen = new bool[map.TileCount];

        static List<Tile>? Footprint(Map map, LotTable lots, Dictionary<ushort, Building> buildings, int i)
        {
            // A lot on the tile takes precedence over a building. Id 0 means none.
            ushort lot = map.Lot[i];
            if (lot != 0 && lots.TryGet(lot, out var l)) return [.. l.Tiles()];
            ushort b = map.Building[i];
            if (b != 0 && buildings.TryGetValue(b, out var s))
            {
                List<Tile> all = new(s.W * s.H);
                for (int y = s.Y; y < s.Y + s.H; y++)
                    for (int x = s.X; x < s.X + s.W; x++) all.Add(new Tile(x, y));
                return all;
            }
            return null;
        }

        // A tile goes in only after its two neighbours on the back side; a footprint's tiles are marked together and
        // each of them descends to its own back neighbours.
        void Descend(int x, int y)
        {
            if (map.InBounds(x, y + backY)) Emit(map.Index(x, y + backY));
            if (map.InBounds(x + backX, y)) Emit(map.Index(x + backX, y));
        }
        void Emit(int i)
        {
            if (seen[i]) return;
            seen[i] = true;
            List<Tile>? tiles = Footprint(map, lots, byId, i);
            if (tiles == null) Descend(i % map.Width, i / map.Width);
            else
            {
                // Every footprint tile is marked before descending, so none of them is emitted on
                // its own. Only tile i stands for the whole footprint in the order.
                foreach (Tile t in tiles) seen[map.Index(t.X, t.Y)] = true;
                foreach (Tile t in tiles) Descend(t.X, t.Y);
            }
            order.Add(i);
        }

        // Every tile is tried, so each loose tile and each footprint appears exactly once.
        for (int i = 0; i < map.TileCount; i++) Emit(i);
        return order;
    }
}
