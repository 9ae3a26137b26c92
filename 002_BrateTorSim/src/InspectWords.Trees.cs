using System.Linq;

namespace BrateTor.Sim;

public static partial class InspectWords
{
    // What stands on a tile: the kind, the density whose cap lies nearest the tile's cap, and how
    // grown, from the share of the cap the trees fill (below 0.4, below 0.8, or more).
    public readonly record struct TreeLook(Species Species, TreeDensity Density, int Growth, double Share);

    public static TreeLook TreesAt(Map map, int i, Tuning t)
    {
        int cap = map.TreeCap[i];
        // OrderBy is stable, so on a tie the lowest enum value wins. TreeDensityCap needs an entry
        // for every TreeDensity value.
        var density = Enum.GetValues<TreeDensity>()
            .OrderBy(d => System.Math.Abs(t.TreeDensityCap[(int)d] - cap)).First();
        // A zero cap gives share 0 instead of dividing by zero. For example, 30 trees under a cap
        // of 50 give 0.6, which reads young.
        double share = cap == 0 ? 0 : (double)map.Trees[i] / cap;
        int growth = share < 0.4 ? 0 : share < 0.8 ? 1 : 2;
        return new TreeLook((Species)map.TreeKind[i], density, growth, share);
    }

    public static string Trees(Map map, int i, Tuning t)
    {
        var look = TreesAt(map, i, t);
        string phase = new[] { "saplings", "young", "grown" }[look.Growth];
        return $"{look.Species.ToString().ToLowerInvariant()}, {look.Density.ToString().ToLowerInvariant()}, {phase} ({100 * look.Share:0}%)";
    }
}
