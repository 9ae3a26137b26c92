namespace BrateTor.Sim;

/// <summary>One side of a map: whether a neighbour meets it, and the map's own gates along it.</summary>
public sealed record BorderEdge(bool Neighbor, int[] Spots);

/// <summary>A map's claim on its own fringe: how wide its band is, which sides of it a neighbour meets, and where along
/// them it keeps a gate.</summary>
public sealed record MapBorder(int Band, BorderEdge[] Edges);
