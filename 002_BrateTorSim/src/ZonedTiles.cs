namespace BrateTor.Sim;

/// <summary>The zoned tiles growth draws from, and those whose settle counters still run;
/// rebuilt from the map.</summary>
public sealed class ZonedTiles
{
    private readonly System.Collections.Generic.List<int> _tiles = new();
    private readonly System.Collections.Generic.List<int> _settling = new();

    public int Count => _tiles.Count;
    public int this[int k] => _tiles[k];

    /// <summary>Are any settle counters still running?</summary>
    public bool Settling => _settling.Count > 0;

    /// <summary>Collect every tile except unzoned ground and sites, and those still settling.</summary>
    public void Rebuild(Map map)
    {
        _tiles.Clear();
        _settling.Clear();
        for (int i = 0; i < map.TileCount; i++)
        {
            // Unzoned ground and sites are never drawn for growth.
            if (map.Zone[i] is (byte)Zone.None or (byte)Zone.Site) continue;
            _tiles.Add(i);
            if (map.Settle[i] != 0) _settling.Add(i);
        }
    }

    /// <summary>The construction tick: count every settling tile down, drop the finished ones.</summary>
    public void Settle(Map map)
    {
        // Compacts the list in place. write never passes k, so each kept tile moves down without
        // overwriting one not yet read.
        int write = 0;
        for (int k = 0; k < _settling.Count; k++)
        {
            int i = _settling[k];
            // Entries join only with a nonzero counter and leave on reaching 0.
            byte left = (byte)(map.Settle[i] - 1);
            map.Settle[i] = left;
            if (left != 0) _settling[write++] = i;
        }
        _settling.RemoveRange(write, _settling.Count - write);
    }
}
