namespace BrateTor.Sim;

/// <summary>
/// Coal plants: a per-building output that creeps with its crew, overtime when the city needs
/// more, and a crew that follows the load.
/// </summary>
public static class Plants
{
    public static bool IsPlant(Building building, Tuning tuning) =>
        tuning.SpecFor(building.Kind) is { PowerKw: > 0 };

    /// <summary>
    /// PlantKwPerWorker is floored at 1 to avoid dividing by zero. For example, 5000 kW at 250 per
    /// worker gives 20.
    /// </summary>
    public static int WorkerCapacity(BuildingSpec spec, Tuning tuning) =>
        spec.PowerKw / Math.Max(1, tuning.PlantKwPerWorker);

    public static int StartJobs(BuildingSpec spec, Tuning tuning) =>
        tuning.PlantRules ? Math.Min(tuning.PlantStartJobs, WorkerCapacity(spec, tuning)) : 0;

    /// <summary>Workers at each plant, summed over their commute groups.</summary>
    public static Dictionary<ushort, int> Filled(CommuterTable commuters)
    {
        var filled = new Dictionary<ushort, int>();
        if (commuters != null)
            foreach (CommuteGroup g in commuters.All)
                if (g.AtPlant) filled[g.Job] = filled.GetValueOrDefault(g.Job) + g.Size;
        return filled;
    }

    /// <summary>
    /// Output stays between PlantMinOutput and the rating. With 3 workers at 250, a minimum of 1000
    /// and a 5000 rating, it is 1000. With rules off, it is always the rating.
    /// </summary>
    public static int Output(BuildingSpec spec, int filled, Tuning tuning) =>
        tuning.PlantRules ? Math.Min(spec.PowerKw, Math.Max(tuning.PlantMinOutput, filled * tuning.PlantKwPerWorker)) : spec.PowerKw;

    /// <summary>How much the city makes right now: each plant at what it's worked.</summary>
    public static int TotalOutput(BuildingTable buildings, CommuterTable commuters, Tuning tuning)
    {
        Dictionary<ushort, int> filled = Filled(commuters);
        int total = 0;
        foreach (Building b in buildings.All)
            if (tuning.SpecFor(b.Kind) is { PowerKw: > 0 } spec)
                total += Output(spec, filled.GetValueOrDefault(b.Id), tuning);
        return total;
    }

    /// <summary>How far beyond its worked rate this plant could go on overtime.</summary>
    public static int OvertimeMargin(BuildingSpec spec, int filled, Tuning tuning)
    {
        if (!tuning.PlantRules) return 0;
        // Overtime scales with the crew's own rate, not the floored output. It is then capped by
        // the headroom left under the rating.
        int overtime = (int)(filled * tuning.PlantKwPerWorker * tuning.PlantOvertime);
        return Math.Max(0, Math.Min(overtime, spec.PowerKw - Output(spec, filled, tuning)));
    }

    /// <summary>Share each plant's overtime margin runs up to so the city covers its load, and the watts that buys.</summary>
    public static int Overtime(IReadOnlyList<(Building Building, BuildingSpec Spec, int Filled)> plants,
                               double wantedKw, Tuning tuning)
    {
        int output = 0, margin = 0;
        foreach (var (_, spec, filled) in plants)
        {
            output += Output(spec, filled, tuning);
            margin += OvertimeMargin(spec, filled, tuning);
        }

        double need = tuning.PlantRules ? wantedKw - output : 0;
        // With no need, the share is 0. With need but no margin, the share is 1, which flags
        // plants flat out without adding watts. Otherwise it is need/margin capped at 1: 300 over
        // 1200 gives 0.25.
        double share = need <= 0 ? 0 : margin == 0 ? 1 : Math.Min(1, need / margin);

        int kw = 0;
        foreach (var (b, spec, filled) in plants)
        {
            int m = OvertimeMargin(spec, filled, tuning);
            // Ceiling keeps small margins from rounding to nothing, and Min keeps them within m.
            // The total can slightly exceed the need.
            b.OvertimeKw = Math.Min(m, (int)Math.Ceiling(m * share));
            // A plant already at its rating is never marked as on overtime.
            b.Overtime = Output(spec, filled, tuning) < spec.PowerKw ? share : 0;
            kw += b.OvertimeKw;
        }
        return kw;
    }

    public static void CountOvertime(BuildingTable buildings, Tuning tuning)
    {
        foreach (Building b in buildings.All)
            if (IsPlant(b, tuning))
                b.OvertimeCycles = b.Overtime > 0 ? b.OvertimeCycles + 1 : 0;
    }

    /// <summary>Running flat out long enough - its own criterion, never the plant's health.</summary>
    public static bool HelpWanted(Building plant, Tuning tuning) =>
        tuning.PlantRules && plant.Overtime > 0 &&
        (plant.Overtime >= tuning.PlantOvertimeWarn || plant.OvertimeCycles >= tuning.PlantOvertimeMonths * 8.0);

    /// <summary>Crews follow what the plants need: they rise at once and fall only slowly.</summary>
    public static void Staff(Map map, LotTable lots, BuildingTable buildings, Tuning tuning)
    {
        if (!tuning.PlantRules) return;

        long totalKw = 0;
        foreach (Building b in buildings.All)
            totalKw += tuning.SpecFor(b.Kind)?.PowerKw ?? 0;
        if (totalKw == 0) return;

        double loadKw = PowerPass.Load(map, lots, tuning).Total / 1000.0;
        foreach (Building b in buildings.All)
        {
            if (tuning.SpecFor(b.Kind) is not { PowerKw: > 0 } spec) continue;

            // Each plant takes a share of the load in proportion to its rating, converted to a
            // headcount.
            double wanted = loadKw * spec.PowerKw / totalKw / Math.Max(1, tuning.PlantKwPerWorker);
            int want = (int)Math.Ceiling(wanted * tuning.PlantJobsRise);
            int floor = (int)Math.Ceiling(wanted * tuning.PlantJobsFall);
            // A crew already above floor is held at floor, never below want. With want 10, floor
            // 14 and 20 jobs, the crew becomes 14.
            int kept = Math.Max(want, Math.Min(b.Jobs, floor));
            // PlantStartJobs is the lower bound, but capacity wins if it is smaller.
            b.Jobs = Math.Min(Math.Max(kept, tuning.PlantStartJobs), WorkerCapacity(spec, tuning));
            b.Spare = Math.Max(0, b.Jobs - want);
        }
    }

    /// <summary>The road tiles touching a plant's footprint; a facing building uses its front side only, others all four.</summary>
    public static IEnumerable<int> SideRoads(Map map, Building b)
    {
        // The sides run top, right, bottom, left. Facing is cast to index this, so its enum order
        // must match.
        var sides = new[]
        {
            (X: b.X,         Y: b.Y - 1,   DX: 1, DY: 0, Length: b.W),
            (X: b.X + b.W,   Y: b.Y,       DX: 0, DY: 1, Length: b.H),
            (X: b.X,         Y: b.Y + b.H, DX: 1, DY: 0, Length: b.W),
            (X: b.X - 1,     Y: b.Y,       DX: 0, DY: 1, Length: b.H),
        };
        if (Catalog.Faces(b.Kind))
            sides = new[] { sides[(int)b.Facing] };
        foreach (var side in sides)
            for (int k = 0; k < side.Length; k++)
            {
                int x = side.X + k * side.DX, y = side.Y + k * side.DY;
                // Only straight road tiles count as reaching the plant.
                if (Roads.IsStraightRoad(map, x, y)) yield return map.Index(x, y);
            }
    }

    /// <summary>Whether a plant stands and whether a road from the exports reaches one of them.</summary>
    public static Development Check(Map map, BuildingTable buildings, Tuning tuning)
    {
        // With rules off, a plant and its road are taken as present.
        if (!tuning.PlantRules) return new Development(HasPlant: true, RoadOut: true);

        var plants = buildings.All.Where(b => IsPlant(b, tuning)).ToList();
        // No plant gives default: every flag false.
        if (plants.Count == 0) return default;

        bool[] reached = ReachedFromExports(map, buildings, tuning);
        return new Development(
            HasPlant: true,
            RoadOut: plants.Any(b => SideRoads(map, b).Any(i => reached[i])));
    }

    public static bool[] ReachedFromExports(Map map, BuildingTable buildings, Tuning tuning) =>
        ReachedFrom(map, HaulPass.Starts(map, buildings, tuning).Ends);

    /// <summary>Every road tile reached from a traffic start.</summary>
    public static bool[] ReachedFrom(Map map, IEnumerable<int> starts)
    {
        var reached = new bool[map.TileCount];
        var queue = new Queue<int>();
        foreach (int start in starts)
        {
            // Duplicate starts are queued once.
            if (reached[start]) continue;
            reached[start] = true;
            queue.Enqueue(start);
        }

        while (queue.TryDequeue(out int i))
        {
            int x = i % map.Width, y = i / map.Width;
            // All eight directions are tried. Roads.Linked decides which ones connect, so the
            // flood follows road links only.
            for (int d = 0; d < 8; d++)
            {
                if (!Roads.Linked(map, x, y, d)) continue;
                int n = map.Index(x + Roads.Dx[d], y + Roads.Dy[d]);
                if (reached[n]) continue;
                reached[n] = true;
                queue.Enqueue(n);
            }
        }
        return reached;
    }
}
