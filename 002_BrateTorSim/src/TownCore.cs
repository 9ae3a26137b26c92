namespace BrateTor.Sim;

/// <summary>
/// Shared town data the tuning draws on.
/// </summary>
public static class TownCore
{
    /// <summary>The building catalog as of a catalog revision; the one catalog there is serves every revision.</summary>
    public static IReadOnlyList<BuildingSpec> CatalogFrom(int revision) => Catalog.Default;
}
