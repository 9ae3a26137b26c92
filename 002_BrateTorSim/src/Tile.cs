namespace BrateTor.Sim;

/// <summary>One map tile by its column and row; tile (x, y) sits at index y * Width + x.</summary>
public readonly record struct Tile(int X, int Y);
