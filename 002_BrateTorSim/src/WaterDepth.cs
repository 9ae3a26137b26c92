namespace BrateTor.Sim;

/// <summary>
/// How deep each water tile is: how far it lies from the nearest land.
/// </summary>
/// <remarks>
/// Cells cap at <see cref="Deepest"/> — a byte per tile, "deep" everywhere past the cap.
/// </remarks>
public static class WaterDepth
{
    public const int Deepest = 8;

    public static byte[] Compute(Map map)
    {
        // Tiles with terrain 0 are the sources. The field is only worked out as far as Deepest.
        var d = DistanceField.Compute(map, i => map.Terrain[i] == 0, Deepest);
        var depth = new byte[map.TileCount];
        // The clamp keeps values in a byte. Every tile past the cap reads Deepest.
        for (int i = 0; i < depth.Length; i++) depth[i] = (byte)Math.Min(d[i], Deepest);
        return depth;
    }
}
