namespace BrateTor.Sim;

/// <summary>Seeking: Whole households in search of work move into the town, either
/// at the supply-led rate (<see cref="HomeRate"/>) or, otherwise, at a fixed rate
/// while the settled unemployment and the mean happiness allow it.</summary>
public static class SeekerPass
{
  /// The households that arrived this pass and what they changed.
  public readonly record struct Outcome(int Arrived, GrowthChange Changed);

  /// <param name="tick">Today's tick.</param>
  /// <param name="taxRate">The tax setting adds its own term to the day's score
  /// (<see cref="Tuning.TaxSensitivity"/>).</param>
  /// <param name="population">The city's size, which sets the shopping grace
  /// (<see cref="DesirabilityPass.ShopGrace"/>).</param>
  public static Outcome Run(Map map, LotTable lots, BuildingTable buildings,
    CommuterTable commuters, List<Arrival> arrivals, RebuildBudget rebuilds,
    ShopRouteTable routes, Rng rng, Tuning t, int tick, int taxRate, int population,
    Development development, Dictionary<int, bool>? plantable = null,
    SchoolRouteTable? schools = null,
    ClinicRouteTable? clinics = null)
  {
    if (!development.Arrivals) return default;
    Workforce force = Workforce.Of(lots, commuters, arrivals);
    double supply, unemployment;
    if (t.SupplyLed)
    {
      supply = HomeRate(lots, force, t);
      // The rate already falls as unemployment rises, so the cap on the seekers' workers is lifted
      // here.
      unemployment = double.MaxValue;
      if (supply <= 0) return default;
    }
    else
    {
      if (t.SeekersPerCycle <= 0 || t.SeekerShare <= 0) return default;
      supply = t.SeekersPerCycle;
      // This caps the seekers' workers as a share of the settled workforce. A share of 0.1 of 30
      // settled gives 3; below 1, nobody comes.
      unemployment = t.SeekerShare * force.Settled;
      if (unemployment < 1 || force.SettledUnemployment > t.SeekerUnemployment
        || MeanHappiness(lots) < t.SeekerHappiness) return default;
    }
    List<int> starts = Starts(map, buildings, t);
    if (starts.Count == 0) return default;
    // When the town is not supply-led, seekers who need work come only while
    // there is room for them.
    if (!t.SupplyLed && t.SeekersNeedWork && ArrivalPass.LowRoomFor(map, lots, buildings,
      commuters, arrivals, t) <= 0) return default;
    double grace = DesirabilityPass.ShopGrace(population, t);

    // The tax term replaces the one NewDay set. It is zero at TaxNeutral and grows with the
    // distance from it, times TaxSensitivity.
    ArrivalPass.Day day = ArrivalPass.NewDay(map, lots, buildings, commuters, arrivals,
      rebuilds, routes, grace, rng, t, tick, plantable ?? new Dictionary<int, bool>(),
      schools: schools, clinics: clinics, population: population)
      with { Tax = t.TaxSensitivity * (taxRate - t.TaxNeutral) };
    ArrivalPass.SeekerWork work = ArrivalPass.WorkFor(day);
    if (!work.Any) return default;

    // This starts from the seekers' workers already counted, arrivals en route included.
    int seekerWorkers = force.SeekerWorkers;
    int arrived = 0;
    GrowthChange changed = GrowthChange.None;
    // The fractional part arrives by chance: a supply of 2.3 gives 2 households, or 3 with a 30%
    // chance.
    int whole = (int)supply;
    double fraction = supply - whole;
    if (fraction > 0 && rng.Chance(fraction)) whole++;

    for (int i = 0; i < whole; i++)
    {
      int residents = OccupancyPass.DrawResidents(rng, t);
      // A household brings one worker if it has a single resident and two otherwise.
      int size = residents >= 2 ? 2 : 1;
      // A household that would take the seekers past their share, or that finds no
      // place, ends the pass.
      if (seekerWorkers + size > unemployment) break;
      GrowthChange change = ArrivalPass.Seek(day, work, (byte)residents, (byte)size);
      if (change == GrowthChange.None) break;
      changed |= change;
      seekerWorkers += size;
      arrived++;
    }
    return new Outcome(arrived, changed);
  }

  /// <summary>The supply-led arrival rate per cycle (<see cref="Tuning.SupplyLed"/>): A
  /// base pace plus a term per household, scaled by the town's appeal and cut back
  /// as unemployment rises past the seekers' limit.</summary>
  public static double HomeRate(LotTable lots, Workforce force, Tuning t)
  {
    // This counts the households already in town, not the pending arrivals.
    int arrivals = lots.Households.Count();
    // For example, a pace of 4, a growth of 0.1 and 20 households give 6, or 0.75 after dividing
    // by 8, before appeal and joblessness.
    double perDay = t.HomePace + t.HomePaceGrowth * arrivals;
    // Without a span, a town over the unemployment limit gets nothing; with one,
    // the rate falls off linearly across it.
    double jobless = t.HomePaceJoblessSpan <= 0
      ? (force.Unemployment > t.SeekerUnemployment ? 0 : 1)
      : Math.Clamp(1 - (force.Unemployment - t.SeekerUnemployment)
        / t.HomePaceJoblessSpan, 0, 1);
    return perDay / 8.0 * ArrivalPass.Appeal(lots, t) * jobless;
  }

  private static double MeanHappiness(LotTable lots)
  {
    long sum = 0;
    int homes = 0;
    foreach (Household h in lots.Households)
    {
      sum += h.Happiness;
      homes++;
    }
    // A town with no households scores 0, so a positive happiness threshold stops fixed-rate
    // seekers.
    return homes == 0 ? 0 : (double)sum / homes;
  }

  /// Where a seeking household can start: The road export points, and under plant
  /// rules only those reached from a plant's side roads.
  public static List<int> Starts(Map map, BuildingTable buildings, Tuning t)
  {
    // This is indexed by map tile; without plant rules it stays null and every road export point
    // counts.
    bool[]? reached = t.PlantRules ? Plants.ReachedFrom(map,
      buildings.All.Where(b => Plants.IsPlant(b, t)).SelectMany(b => Plants.SideRoads(map, b)))
      : null;
    var starts = new List<int>();
    foreach (ExportPoint p in map.ExportPoints)
    {
      if (!p.IsRoad) continue;
      int s = map.Index(p.X, p.Y);
      if (reached != null && !reached[s]) continue;
      starts.Add(s);
    }
    return starts;
  }
}
