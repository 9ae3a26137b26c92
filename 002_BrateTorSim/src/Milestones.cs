namespace BrateTor.Sim;

/// <summary>The milestone letters and the unlocks they open.</summary>
public static class Milestones
{
    /// <summary>Each milestone pays once, the first time population reaches the threshold; its threshold sits at the
    /// same index in the tuning's milestone populations.</summary>
    public static readonly string[] Ids =
        ["water", "school", "clinic", "safety", "apartments"];

    /// <summary>
    /// These are in neither Ids nor Letters, so Population gives -1 for them and Passed never lists
    /// them.
    /// </summary>
    public static readonly string[] Retired = ["settled", "shops"];

    public const string Welcome = "welcome";
    public const string Zoning = "zoning";
    public const string TutorialEnd = "tutorial_end";
    public const string MayorsHouse = "mayors_house";
    public const string Offices = "offices";

    /// <summary>
    /// Their order here is the order they take inside Letters.
    /// </summary>
    public static readonly string[] TutorialLetters = [Zoning, TutorialEnd];

    /// <summary>Every letter id in order: the milestones, welcome, the tutorial letters, the mayor's house and offices.</summary>
    public static readonly string[] Letters =
        [.. Ids, Welcome, .. TutorialLetters, MayorsHouse, Offices];

    /// <summary>The milestone a (zone, density) pair opens on its own: Offices for single-density offices,
    /// null for the rest.</summary>
    public static string DensityOpener(Zone zone, Density density) =>
        zone == Zone.Office && density == Density.Single ? Offices : null;

    /// <summary>The qualified check: offices are due once enough educated residents live in town.</summary>
    public static bool OfficesDue(Census census, Tuning t) => census.Educated >= t.OfficeUnlockMid;

    /// <summary>The milestone a building's first placement opens, or null when that building opens none: either
    /// station sends the one safety line. Station and depot stay silent.</summary>
    public static string Opener(BuildingKind kind) => kind switch
    {
        BuildingKind.WaterTower => "water",
        BuildingKind.School => "school",
        BuildingKind.Clinic => "clinic",
        BuildingKind.Police or BuildingKind.Fire => "safety",
        BuildingKind.MayorsHouse => MayorsHouse,
        _ => null
    };

    /// <summary>The kinds whose placement opens the milestone <paramref name="id"/>.</summary>
    public static IEnumerable<BuildingKind> Buildings(string id) =>
        Enum.GetValues<BuildingKind>().Where(k => Opener(k) == id);

    /// <summary>True when the kind opens no milestone or its milestone has already been read.</summary>
    public static bool IsOpen(BuildingKind kind, IEnumerable<string> read)
    {
        // A kind with no opener counts as open before any letter is read.
        string id = Opener(kind);
        return id is null || read.Contains(id);
    }

    /// <summary>The town size each milestone pays at (`MilestonePop`), or -1 when it has none.</summary>
    public static int Population(string id, Tuning t)
    {
        // Ids and MilestonePop are matched by index. A tuning with fewer populations gives -1 for
        // the later milestones, so they never pay and never appear in Passed.
        int i = Array.IndexOf(Ids, id);
        return i >= 0 && i < t.MilestonePop.Length ? t.MilestonePop[i] : -1;
    }

    /// <summary>The milestone ids a town that has reached `peak` has passed, ordered by the population they pay at.</summary>
    public static IEnumerable<string> Passed(int peak, Tuning t) =>
        Ids.Where(id => { int pop = Population(id, t); return pop >= 0 && peak >= pop; }).OrderBy(id => Population(id, t));

    /// <summary>The (zone, density) unlocks the milestone `id` opens: first those its DensityOpener names,
    /// then every DensityUnlock column whose population equals the milestone's, in zone order.</summary>
    public static IEnumerable<(Zone Zone, Density Density)> Opens(string id, Tuning t)
    {
        // This pass ignores population, so offices are listed even though the office milestone has
        // none.
        foreach (Zone zone in ZoneExtensions.Painted)
            for (int density = 1; density <= Densities.Top(zone); density++)
                if (DensityOpener(zone, (Density)density) == id) yield return (zone, (Density)density);
        int pop = Population(id, t);
        // Skips ids that are not milestones (-1). It also skips a population of 0, which would
        // otherwise match every column unlocked from the start.
        if (pop <= 0) yield break;
        foreach (Zone zone in ZoneExtensions.Painted)
        {
            int[] unlocks = t.DensityUnlock[ZoneExtensions.Index(zone)];
            // The column index is the density value, so index 0 is skipped.
            for (int density = 1; density < unlocks.Length; density++)
                if (unlocks[density] == pop) yield return (zone, (Density)density);
        }
    }
}
