namespace BrateTor.Sim;

/// <summary>
/// One lot's outline as doubles: the centre of its frontage, the unit vector along that
/// frontage (`Along`) and the unit vector from the front line back into the lot (`Back`),
/// with the half-extents of the rotated footprint.
/// </summary>
public readonly record struct LotOutline(
    double CenterX, double CenterY,
    double AlongX, double AlongY,
    double BackX, double BackY,
    double HalfAlong, double HalfBack);
