namespace BrateTor.Sim;

/// <summary>
/// One of the footprint shapes a built lot can take:
/// a <c>W</c> by <c>H</c> rectangle of tiles, with its rarity.
/// </summary>
public sealed record LotShape(int W, int H, long Rarity);
