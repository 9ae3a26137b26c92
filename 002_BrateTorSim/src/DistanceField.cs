namespace BrateTor.Sim;

/// <summary>
/// A multi-source four-way distance field over one map. Distances are in
/// steps between neighbouring tiles.
/// </summary>
public static class DistanceField
{
    /// <summary>What a tile that no source reaches within the limit is left at.</summary>
    public const int Unreached = int.MaxValue;

    /// <summary>
    /// Dx and Dy are read in pairs: entry i of each gives one of the four neighbour offsets, so
    /// both must keep four entries in the same order.
    /// </summary>
    internal static ReadOnlySpan<int> Dx => new[] { 0, 1, 0, -1 };
    internal static ReadOnlySpan<int> Dy => new[] { -1, 0, 1, 0 };

    /// <summary>Search the map outward from every tile that
    /// <paramref name="isSource"/> names, up to
    /// <paramref name="maxDistance"/> steps.</summary>
    public static int[] Compute(Map map, Func<int, bool> isSource, int maxDistance)
    {
        int count = map.TileCount;
        var distance = new int[count];
        Array.Fill(distance, Unreached);
        // One slot per tile is enough, because a tile is queued only while it is still Unreached
        // and is marked before it is queued.
        var queue = new int[count];
        int head = 0, tail = 0;

        for (int index = 0; index < count; index++)
            if (isSource(index))
            {
                distance[index] = 0;
                queue[tail++] = index;
            }

        while (head < tail)
        {
            int at = queue[head++];
            int next = distance[at] + 1;
            // Tiles at exactly maxDistance keep their distance but are not expanded, so no tile
            // gets more than maxDistance.
            if (next > maxDistance) continue;

            // This must match map.Index laid out row by row: with Width 10, index 23 is x 3, y 2.
            int x = at % map.Width, y = at / map.Width;
            for (int i = 0; i < 4; i++)
            {
                int nx = x + Dx[i], ny = y + Dy[i];
                if (!map.InBounds(nx, ny)) continue;
                int there = map.Index(nx, ny);
                if (distance[there] != Unreached) continue;
                distance[there] = next;
                queue[tail++] = there;
            }
        }
        return distance;
    }
}
