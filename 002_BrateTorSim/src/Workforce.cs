namespace BrateTor.Sim;

/// <summary>The simulation's workforce: the workers of every household plus those of
/// the seekers still arriving, with the employed counted from the commuter groups.
/// The settled population leaves the seekers' workers out.</summary>
public readonly record struct Workforce(int Workers, int Employed, int Seekers,
  int SeekerWorkers)
{
  /// The settled population: every worker bar the seekers'.
  public int Settled => Workers - SeekerWorkers;

  /// The settled population with no job.
  public int SettledJobless => Math.Max(0, Settled - Employed);

  /// The unemployment rate of the settled population.
  public double SettledUnemployment => Settled == 0 ? 0 : (double)SettledJobless / Settled;

  /// The unemployment rate of the whole workforce, seekers included.
  public double Unemployment =>
    Workers == 0 ? 0 : (double)Math.Max(0, Workers - Employed) / Workers;

  /// <summary>
  /// Arrivals still on the way count as seekers, and their workers go into both Workers and
  /// SeekerWorkers, so Settled leaves them out. Employed counts every commuter group, so it can
  /// exceed Settled. For example, Workers 10, SeekerWorkers 4 and Employed 8 give Settled 6 and
  /// SettledJobless 0.
  /// </summary>
  public static Workforce Of(LotTable lots, CommuterTable commuters,
    IEnumerable<Arrival> arrivals)
  {
    int workers = 0, seekers = 0, seekerWorkers = 0;
    foreach (Household h in lots.Households)
    {
      workers += h.Workers;
      if (!h.Seeker) continue;
      seekers++;
      seekerWorkers += h.Workers;
    }
    int arrivedSeekers = 0, arrivedWorkers = 0;
    foreach (Arrival a in arrivals)
    {
      if (!a.Seeker) continue;
      arrivedSeekers++;
      arrivedWorkers += a.Workers;
    }
    return new Workforce(Workers: workers + arrivedWorkers,
      Employed: commuters.All.Sum(g => g.Size),
      Seekers: seekers + arrivedSeekers, SeekerWorkers: seekerWorkers + arrivedWorkers);
  }
}
