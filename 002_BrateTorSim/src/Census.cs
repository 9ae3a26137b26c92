namespace BrateTor.Sim;

/// <summary>
/// The town counted once a cycle: its people, homes and jobs. Taken fresh by
/// <see cref="Take"/>; the cycle then fills in what the other passes know (employment, open
/// mid rooms, room for homes) and, under supply-led growth, the land figures.
/// </summary>
public sealed class Census
{
    /// <summary>Residents of every household in town.</summary>
    public int Population { get; set; }
    public int Households { get; set; }
    public int MidHouseholds { get; set; }
    /// <summary>The households' labour force, with the workers of seekers still on their way.</summary>
    public int Workers { get; set; }
    public int Employed { get; set; }
    /// <summary>Workers of mid households: those who can take a mid job.</summary>
    public int Skilled { get; set; }
    /// <summary>Residents of households schooled to EducationFull.</summary>
    public int Educated { get; set; }
    /// <summary>Homes on built housing lots that no household holds or is moving into.</summary>
    public int VacantHomes { get; set; }
    /// <summary>Every job: retail, office, manufacturing, sites and the public jobs.</summary>
    public int Jobs { get; set; }
    public int RetailJobs { get; set; }
    public int RetailMidJobs { get; set; }
    public int ManufacturingJobs { get; set; }
    public int OfficeJobs { get; set; }
    public int OfficeMidJobs { get; set; }
    /// <summary>Posts at plants and civic buildings.</summary>
    public int PlantJobs { get; set; }
    public int SiteJobs { get; set; }
    public int VacantRetailJobs { get; set; }
    public int VacantManufacturingJobs { get; set; }
    public int VacantOfficeJobs { get; set; }
    public int MidOpen { get; set; }
    /// <summary>Households the town still has room for; the vacant homes until the land survey
    /// adds the land.</summary>
    public double HomeRoom { get; set; }
    public double HomePace { get; set; }
    public double RetailLandJobs { get; set; }
    public double FactoryLandJobs { get; set; }
    public double OfficeLandJobs { get; set; }
    public bool NoRoomForHomes { get; set; }
    public MidShort MidShort { get; set; }

    /// <summary>What a kind has in use: households for housing, filled jobs for the others.</summary>
    public int this[Zone zone] => zone switch
    {
        Zone.Housing => Households,
        Zone.Retail => RetailJobs - VacantRetailJobs,
        Zone.Manufacturing => ManufacturingJobs - VacantManufacturingJobs,
        Zone.Office => OfficeJobs - VacantOfficeJobs,
        _ => 0,
    };

    /// <summary>What a kind has standing empty: homes for housing, jobs for the others.</summary>
    public int Vacancy(Zone zone) => zone switch
    {
        Zone.Housing => VacantHomes,
        Zone.Retail => VacantRetailJobs,
        Zone.Manufacturing => VacantManufacturingJobs,
        Zone.Office => VacantOfficeJobs,
        _ => 0,
    };

    /// <summary>
    /// Counts the town from its lots, buildings and households. Jobs are what the lots can hold
    /// now (none while vacant or burning); a job is filled while a household holds it or an
    /// arrival is on its way to it, and a home while a household lives in it or is moving in.
    /// </summary>
    public static Census Take(Map map, LotTable lots, Tuning t, BuildingTable buildings, List<Arrival> arrivals)
    {
        var c = new Census();
        // Held jobs by lot id; plant slots and slots of lots gone are left out below.
        var held = new Dictionary<int, int>();
        var coming = new Dictionary<ushort, int>();
        void Hold(int? slot)
        {
            if (slot is int s && !JobSlot.IsPlant(s)) held[JobSlot.Key(s)] = held.GetValueOrDefault(JobSlot.Key(s)) + 1;
        }

        foreach (var h in lots.Households)
        {
            c.Households++;
            c.Population += h.Residents;
            c.Workers += h.Workers;
            if (h.Level == Wealth.Mid)
            {
                c.MidHouseholds++;
                c.Skilled += h.Workers;
            }
            if (h.Education >= t.EducationFull) c.Educated += h.Residents;
            c.Employed += (h.Job1.HasValue ? 1 : 0) + (h.Job2.HasValue ? 1 : 0);
            Hold(h.Job1);
            Hold(h.Job2);
        }
        foreach (var a in arrivals)
        {
            coming[a.Lot] = coming.GetValueOrDefault(a.Lot) + 1;
            if (a.Seeker) c.Workers += a.Workers;
            foreach (int slot in a.JobSlots) Hold(slot);
        }

        foreach (var lot in lots.All)
        {
            if (lot.Zone == Zone.Housing)
            {
                if (LotTable.IsVacant(map, lot)) continue;
                int homes = OccupancyPass.Homes(map, lot, t);
                c.VacantHomes += Math.Max(0, homes - lots.HouseholdsOn(lot.Id).Count - coming.GetValueOrDefault(lot.Id));
                continue;
            }
            if (lot.Zone is not (Zone.Retail or Zone.Manufacturing or Zone.Office or Zone.Site)) continue;
            int jobs = Sectors.LotJobs(map, lot, t);
            int empty = Math.Max(0, jobs - held.GetValueOrDefault(lot.Id));
            switch (lot.Zone)
            {
                case Zone.Retail:
                    c.RetailJobs += jobs;
                    c.RetailMidJobs += WealthLevels.MidJobs(lot, jobs, t);
                    c.VacantRetailJobs += empty;
                    break;
                case Zone.Manufacturing:
                    c.ManufacturingJobs += jobs;
                    c.VacantManufacturingJobs += empty;
                    break;
                case Zone.Office:
                    c.OfficeJobs += jobs;
                    c.OfficeMidJobs += WealthLevels.MidJobs(lot, jobs, t);
                    c.VacantOfficeJobs += empty;
                    break;
                default:
                    c.SiteJobs += jobs;
                    break;
            }
        }
        foreach (var b in buildings.All) c.PlantJobs += b.Jobs;
        c.Jobs = c.RetailJobs + c.ManufacturingJobs + c.OfficeJobs + c.SiteJobs + c.PlantJobs;
        c.HomeRoom = c.VacantHomes;
        return c;
    }
}

/// <summary>A closed month's census, kept in the town's history.</summary>
public sealed record MonthlyCensus(int Tick, Census Census);
