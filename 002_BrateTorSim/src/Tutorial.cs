namespace BrateTor.Sim;

/// <summary>
/// The tutorial's checklist, as pure facts over the map. No progress is stored anywhere: what is read
/// now is exactly what is finished now.
/// </summary>
public static class Tutorial
{
    /// <summary>Every step, in the order they are shown — the one table the list and the fact reader share.</summary>
    public static readonly TutorialStep[] Steps = Enum.GetValues<TutorialStep>();

    /// <summary>Each stage's checklist as the steps it asks for, in the order they are shown.</summary>
    public static readonly TutorialStep[][] Stages =
    [
        [TutorialStep.Plant, TutorialStep.PlantRoad, TutorialStep.RoadOut],
        [TutorialStep.Housing, TutorialStep.Retail, TutorialStep.Production],
    ];

    /// <summary>
    /// The letter marking each stage as reached. The first needs no check: stage zero is where every
    /// town starts.
    /// </summary>
    public static readonly string[] StageLetters = ["welcome", "zoning", "tutorial_end"];

    /// <summary>The furthest stage whose letter has been read; zero when none has.</summary>
    public static int Stage(IReadOnlyCollection<string> read)
    {
        // Scanning down from the last letter means a later letter counts even when earlier ones
        // were never read. Index 0 is never tested. The result can equal Stages.Length, which
        // Finished reports as done.
        for (var i = StageLetters.Length - 1; i > 0; i--) if (read.Contains(StageLetters[i])) return i;
        return 0;
    }

    /// <summary>Past the last stage: every checklist is behind the player.</summary>
    public static bool Finished(int stage) => stage >= Stages.Length;

    /// <summary>The steps finished now, as a set the client renders directly (<c>done[(int)step]</c>).</summary>
    public static bool[] Done(Map map, IEnumerable<Building> buildings, Development development, Tuning t)
    {
        // Materialised once because the plants are enumerated several times below, and buildings
        // may be a lazy sequence.
        var plants = buildings.Where(b => Plants.IsPlant(b, t)).ToList();
        // Indexing by (int)step only works while the step values run from 0 to Steps.Length - 1
        // without gaps.
        var done = new bool[Steps.Length];
        done[(int)TutorialStep.Plant] = plants.Count > 0;
        done[(int)TutorialStep.PlantRoad] = plants.Any(p => Plants.SideRoads(map, p).Any());
        // A plant is also required, so development.RoadOut on its own never ticks this step.
        done[(int)TutorialStep.RoadOut] = plants.Count > 0 && development.RoadOut;
        done[(int)TutorialStep.Housing] = ZonedWithRoad(map, Zone.Housing);
        done[(int)TutorialStep.Retail] = ZonedWithRoad(map, Zone.Retail);
        // Either zoned manufacturing with road access or any claimed tile in a sector satisfies
        // this.
        done[(int)TutorialStep.Production] = ZonedWithRoad(map, Zone.Manufacturing) || WorkingSite(map);
        return done;
    }

    /// <summary>Every step of <paramref name="stage"/> finished.</summary>
    public static bool StageDone(int stage, bool[] done) =>
        Stages[stage].All(s => done[(int)s]);

    /// <summary>
    /// The first unfinished step in <paramref name="stage"/>. Null once that stage's steps are done.
    /// </summary>
    public static TutorialStep? Current(int stage, bool[] done)
    {
        // stage must be below Stages.Length. Check Finished first, because Stage can return a
        // value that would index past Stages here.
        foreach (var step in Stages[stage])
            if (!done[(int)step]) return step;
        return null;
    }

    /// <summary>Some tile that is both claimed and in a sector.</summary>
    static bool WorkingSite(Map map)
    {
        for (var i = 0; i < map.TileCount; i++)
        {
            // A zero in either layer rules the tile out. An empty map returns false.
            if (map.Claim[i] == 0 || map.Sector[i] == 0) continue;
            return true;
        }
        return false;
    }

    static bool ZonedWithRoad(Map map, Zone zone)
    {
        for (var i = 0; i < map.TileCount; i++)
        {
            // Returns on the first match. A map with no tiles returns false.
            if (map.Zone[i] != (byte)zone || map.RoadAccess[i] == 0) continue;
            return true;
        }
        return false;
    }
}
