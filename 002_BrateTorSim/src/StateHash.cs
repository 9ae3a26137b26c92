using System.Runtime.CompilerServices;

namespace BrateTor.Sim;

/// <summary>
/// Everything in a city that is truth, folded to one number: the RNG state, the
/// tick, and every building, lot, household, and arrival with everything attached
/// to it, plus the map's layers.
///
/// FNV-1a, 64 bits, little-endian. Small enough to be listed by hand here, which
/// is the point: no serializer decides the bytes, so the number means the same on
/// every machine. Booleans are written as 0/1, doubles as their bits.
/// </summary>
public static class StateHash
{
    /// <summary>A running FNV-1a hash, with a whole city folded in one field at a time.</summary>
    private struct Fnv
    {
        public ulong Value { get; private set; }

        /// <summary>Start at the FNV offset basis.</summary>
        public Fnv() => Value = 0xCBF29CE484222325;

        /// <summary>Fold one byte in.</summary>
        public void AddByte(byte b) => Value = (Value ^ b) * 0x100000001B3;

        /// <summary>Fold an integer in least significant byte first, so the bytes
        /// never change with the machine that wrote them.</summary>
        public void Add(long v)
        {
            // Every value widens to eight bytes, so an int, a byte and a bool written as 0/1 of
            // the same value hash alike. 0x0102 folds as 02 01 and then six zero bytes, and -1
            // folds as eight 0xFF bytes. The multiply in AddByte relies on wrapping modulo 2^64.
            for (int i = 0; i < 8; i++) AddByte((byte)(v >> (8 * i)));
        }
    }

    /// <summary>The full hash of a city.</summary>
    public static ulong Of(City city)
    {
        // Field order is part of the hash. Moving, adding or dropping any Add changes the value
        // for every city, so two hashes only compare when made by the same sequence.
        var h = new Fnv();

        h.Add(city.Tick);
        // Booleans go in as 0 or 1, widened to a full eight bytes like any other integer.
        h.Add(city.Founded ? 1 : 0);
        h.Add(city.Funds);
        // The RNG state is included so two cities that agree now but would draw differently later
        // do not match. Each uint word widens without sign extension.
        foreach (uint w in city.Rng.GetState()) h.Add(w);
        foreach (var r in city.TaxRates) h.Add(r);
        // Doubles fold in as raw bits, so 0.0 and -0.0 hash differently and no rounding or
        // formatting enters.
        foreach (double d in city.Demand) h.Add(BitConverter.DoubleToInt64Bits(d));
        foreach (double d in city.SectorDemand.Value) h.Add(BitConverter.DoubleToInt64Bits(d));
        h.Add(BitConverter.DoubleToInt64Bits(city.Market));
        h.Add(BitConverter.DoubleToInt64Bits(city.Rebuilds.Credit));
        h.Add(city.Rebuilds.Started);
        h.Add(BitConverter.DoubleToInt64Bits(city.ShopRises.Credit));
        h.Add(city.ShopRises.Started);
        h.Add(BitConverter.DoubleToInt64Bits(city.OfficeRebuilds.Credit));
        h.Add(city.OfficeRebuilds.Started);
        h.Add(city.PeakPopulation);
        // The milestone record and its ages. The count is written ahead so two
        // records sharing a leading entry cannot hash the same once one of them
        // is longer.
        h.Add(city.Milestones.Count);
        foreach (string key in city.Milestones)
            h.Add(Array.IndexOf(Milestones.Letters, key));
        foreach (int t in city.MilestoneTicks) h.Add(t);
        h.Add(city.DevTouched ? 1 : 0);
        h.Add(city.MailRead.Count);
        // Same encoding as the milestone keys above.
        foreach (string key in city.MailRead)
            h.Add(Array.IndexOf(Milestones.Letters, key));
        // The newspaper in held order: two letters of one kind can differ in
        // their values, and their read marks too.
        h.Add(city.News.Count);
        foreach (var n in city.News)
        {
            h.Add((byte)n.Kind);
            h.Add(n.Tick);
            h.Add(n.Read ? 1 : 0);
            foreach (long v in n.Values) h.Add(v);
        }
        // The running flow totals.
        h.Add(city.FlowTotal.Moves);
        h.Add(city.FlowTotal.Departures);
        h.Add(city.FlowTotal.ShopsClosed);
        h.Add(city.FlowTotal.SeekersArrived);
        h.Add(city.FlowTotal.SeekersHired);
        // The fire census and the reach map.
        h.Add(city.Fires.Totals.Started);
        h.Add(city.Fires.Totals.PutOut);
        h.Add(city.Fires.Totals.BurnedDown);
        h.Add(city.Fires.Totals.HouseholdsLost);
        h.Add(city.Fires.Totals.Spread);
        foreach (var (lot, brigade) in city.Fires.Reached)
        {
            h.Add(lot);
            h.Add(brigade);
        }
        // And the brigade census and the engines in the field.
        h.Add(city.Fires.Totals.Sent);
        h.Add(city.Fires.Totals.Arrived);
        h.Add(city.Fires.Totals.WaitTicks);
        foreach (var engine in city.Fires.Engines)
        {
            h.Add(engine.Id);
            h.Add(engine.Station);
            h.Add(engine.Lot);
            h.Add((byte)engine.State);
            h.Add(engine.At);
            h.Add(engine.Progress);
            h.Add(engine.Worked);
            foreach (int route in engine.Route) h.Add(route);
        }
        // The census and the commute aggregate.
        h.Add(city.Census.Population);
        h.Add(city.Census.NoRoomForHomes ? 1 : 0);
        h.Add(city.Census.RetailJobs);
        h.Add(city.Census.ManufacturingJobs);
        h.Add(city.Census.VacantHomes);
        h.Add(city.Census.VacantRetailJobs);
        h.Add(city.Census.VacantManufacturingJobs);
        h.Add(city.Census.SiteJobs);
        h.Add(city.Census.Workers);
        h.Add(city.Census.PlantJobs);
        h.Add(city.Census.Employed);
        h.Add(city.Commute.Workers);
        h.Add(city.Commute.Employed);
        h.Add(city.Commute.CostSum);
        // The commuter set, the train leg that lives with each group, and the id
        // counter.
        h.Add(city.Commuters.NextId);
        foreach (var group in city.Commuters.All)
        {
            h.Add(group.Id);
            h.Add(group.Home);
            h.Add(group.HomeAt);
            h.Add(group.Job);
            h.Add(group.JobAt);
            h.Add(group.AtPlant ? 1 : 0);
            h.Add(group.Size);
            h.Add((byte)group.Level);
            h.Add(group.Cost);
            h.Add((byte)group.Mode);
            h.Add(group.Waited);
            foreach (int at in group.Route) h.Add(at);
            // The train leg only exists while the group rides.
            var train = group.Train;
            if (train != null)
            {
                h.Add(train.Board);
                h.Add(train.BoardAt);
                h.Add(train.Alight);
                h.Add(train.AlightAt);
                foreach (int at in train.Rail) h.Add(at);
                foreach (int at in train.Egress) h.Add(at);
                h.Add(train.Parked ? 1 : 0);
            }
        }
        h.Add(city.Census.Households);
        // The service routes: the aggregate, then each home's rider row. Modes and
        // levels are written as their bytes, service as its exact bits.
        var totals = city.ShopRoutes.Totals;
        h.Add(totals.HomeLots);
        h.Add(totals.Routed);
        h.Add(totals.Households);
        h.Add(totals.Served);
        h.Add(totals.CostSum);
        h.Add(totals.Crowded);
        h.Add(totals.Down);
        foreach (var rider in city.ShopRoutes.All)
        {
            h.Add(rider.Home);
            h.Add((byte)rider.Level);
            h.Add(rider.HomeAt);
            h.Add(rider.Shop);
            h.Add(rider.ShopAt);
            h.Add(rider.Cost);
            h.Add((byte)rider.Mode);
            h.Add(rider.Waited);
            h.Add(BitConverter.DoubleToInt64Bits(rider.Service));
            foreach (int at in rider.Route) h.Add(at);
        }
        // Schools, the same way: the aggregate, then each home's errand.
        var sTotals = city.SchoolRoutes.Totals;
        h.Add(sTotals.HomeLots);
        h.Add(sTotals.Routed);
        h.Add(sTotals.Students);
        h.Add(sTotals.Served);
        h.Add(sTotals.CostSum);
        h.Add(sTotals.Crowded);
        foreach (var rider in city.SchoolRoutes.All)
        {
            h.Add(rider.Home);
            h.Add(rider.HomeAt);
            h.Add(rider.School);
            h.Add(rider.SchoolAt);
            h.Add(rider.Cost);
            h.Add((byte)rider.Mode);
            h.Add(rider.Waited);
            h.Add(BitConverter.DoubleToInt64Bits(rider.Service));
            foreach (int at in rider.Route) h.Add(at);
        }
        // Clinics, the same way again: the aggregate, then each home's errand.
        var dTotals = city.ClinicRoutes.Totals;
        h.Add(dTotals.HomeLots);
        h.Add(dTotals.Routed);
        h.Add(dTotals.Residents);
        h.Add(dTotals.Served);
        h.Add(dTotals.CostSum);
        h.Add(dTotals.Crowded);
        h.Add(BitConverter.DoubleToInt64Bits(dTotals.Rating));
        foreach (var rider in city.ClinicRoutes.All)
        {
            h.Add(rider.Home);
            h.Add(rider.HomeAt);
            h.Add(rider.Clinic);
            h.Add(rider.ClinicAt);
            h.Add(rider.Cost);
            h.Add((byte)rider.Mode);
            h.Add(rider.Waited);
            h.Add(BitConverter.DoubleToInt64Bits(rider.Service));
            foreach (int at in rider.Route) h.Add(at);
        }
        // And freight: the aggregate, then each lot's route.
        var fTotals = city.Freight.Totals;
        h.Add(fTotals.Lots);
        h.Add(fTotals.Routed);
        h.Add(fTotals.Jobs);
        h.Add(fTotals.CostSum);
        foreach (var route in city.Freight.All)
        {
            h.Add(route.Lot);
            h.Add(route.LotAt);
            h.Add(route.Depot);
            h.Add(route.Shipped);
            h.Add(route.Cost);
            h.Add(route.Waited);
            foreach (int at in route.Route) h.Add(at);
        }
        h.Add(city.Brownout ? 1 : 0);
        h.Add(city.WaterShortage ? 1 : 0);
        h.Add(city.NegativeMonths);
        foreach (var budget in city.BudgetHistory)
        {
            h.Add(budget.Tick);
            AddStatement(ref h, budget);
        }
        foreach (var m in city.CensusHistory)
        {
            h.Add(m.Tick);
            AddCensus(ref h, m.Census);
        }
        // The running month too. Present-flag first, so "no month in flight"
        // cannot collide with a month whose fields all happen to be zero.
        h.Add(city.OpenStatement is null ? 0 : 1);
        if (city.OpenStatement is { } open) AddStatement(ref h, open);

        foreach (var b in city.Buildings.All)
        {
            h.Add(b.Id);
            h.Add((byte)b.Kind);
            h.Add(b.X);
            h.Add(b.Y);
            h.Add((byte)b.Facing);
            h.Add(b.Jobs);
            h.Add(b.Riders);
            h.Add(b.Covered);
            h.Add(b.Parked);
            h.Add(b.OvertimeKw);
            h.Add(b.OvertimeCycles);
        }
        foreach (var l in city.Lots.All)
        {
            h.Add(l.Id);
            h.Add((byte)l.Zone);
            h.Add(l.X);
            h.Add(l.Y);
            h.Add(l.W);
            h.Add(l.H);
            h.Add((byte)l.Facing);
            h.Add(l.Variant);
            h.Add((byte)l.Type);
            h.Add(l.Built);
            h.Add(l.Idle);
            h.Add(l.Short);
            h.Add(l.Fire);
            h.Add((byte)l.Vacated);
            // A null Left folds in nothing, the same as an empty one.
            foreach (int tile in l.Left ?? Array.Empty<int>()) h.Add(tile);
        }
        h.Add(city.Lots.NextHouseholdId);
        foreach (var hh in city.Lots.Households)
        {
            h.Add(hh.Id);
            h.Add(hh.Lot);
            h.Add(hh.Residents);
            h.Add(hh.Workers);
            h.Add(hh.Happiness);
            h.Add(hh.Unhappy);
            h.Add(hh.Settling);
            h.Add(hh.JoblessCycles);
            h.Add(hh.Seeker ? 1 : 0);
            h.Add((byte)hh.Level);
            h.Add(hh.Education);
            h.Add((byte)hh.Ceiling);
            h.Add(hh.MovedUp ? 1 : 0);
            // An unset job folds as -1, so it stays apart from job 0.
            h.Add(hh.Job1 ?? -1);
            h.Add(hh.Job2 ?? -1);
        }
        foreach (var ar in city.Arrivals)
        {
            h.Add(ar.Lot);
            h.Add(ar.LotAt);
            h.Add(ar.JobKey);
            h.Add(ar.JobAt);
            h.Add(ar.Residents);
            h.Add(ar.Workers);
            h.Add(ar.ReadyTick);
            h.Add(ar.Moving ? 1 : 0);
            // An absent Second or Mover writes zeros and Wealth.Low in its place, so every arrival
            // writes the same number of fields.
            h.Add(ar.Second?.Key ?? 0);
            h.Add(ar.Second?.JobAt ?? 0);
            h.Add(ar.Mover?.Id ?? 0);
            h.Add(ar.Mover?.Happiness ?? 0);
            h.Add(ar.Mover?.Unhappy ?? 0);
            h.Add(ar.Mover?.Settling ?? 0);
            h.Add(ar.Mover?.JoblessCycles ?? 0);
            // ?? binds tighter than ?:, so this reads (Mover?.Seeker ?? false) ? 1 : 0, and a
            // missing mover writes 0.
            h.Add(ar.Mover?.Seeker ?? false ? 1 : 0);
            h.Add(ar.Seeker ? 1 : 0);
            h.Add((byte)ar.Level);
            h.Add((byte)ar.JobLevel);
            h.Add((byte)(ar.Second?.Level ?? Wealth.Low));
            h.Add((byte)(ar.Mover?.Level ?? Wealth.Low));
        }

        // The neighbour cities and their spots.
        if (city.Map.Border is { } border)
        {
            h.Add(border.Band);
            foreach (var edge in border.Edges)
            {
                h.Add(edge.Neighbor ? 1 : 0);
                foreach (int spot in edge.Spots) h.Add(spot);
            }
        }

        // The import and export points.
        foreach (var point in city.Map.ExportPoints)
        {
            h.Add((byte)point.Kind);
            h.Add((byte)point.Mode);
            h.Add(point.X);
            h.Add(point.Y);
            h.Add((byte)point.In);
            h.Add(point.Length);
        }

        foreach (var layer in city.Map.Layers)
            foreach (byte b in layer.ToBytes()) h.AddByte(b);

        return h.Value;
    }

    /// <summary>One month's census row, as the history keeps it.</summary>
    private static void AddCensus(ref Fnv h, Census c)
    {
        h.Add(c.Population);
        h.Add(c.Households);
        h.Add(c.MidHouseholds);
        h.Add(c.Workers);
        h.Add(c.Employed);
        h.Add(c.Skilled);
        h.Add(c.Educated);
        h.Add(c.VacantHomes);
        h.Add(BitConverter.DoubleToInt64Bits(c.HomeRoom));
        h.Add(c.Jobs);
        h.Add(c.RetailMidJobs);
        h.Add(c.OfficeMidJobs);
        h.Add(c.VacantRetailJobs);
        h.Add(c.VacantManufacturingJobs);
        h.Add(c.VacantOfficeJobs);
    }

    /// <summary>The ledger a month was closed against, with its upkeep and capital
    /// rows; a missing row counts as zeros.</summary>
    private static void AddStatement(ref Fnv h, MonthlyBudget b)
    {
        h.Add(b.Net);
        h.Add(b.HousingTaxMid);
        h.Add(b.MiningTax);
        h.Add(b.FarmingTax);
        h.Add(b.ForestryTax);
        // A missing StartFunds folds as -1, which keeps it apart from a start of zero.
        h.Add(b.StartFunds ?? -1);
        // Always twenty upkeep and twenty capital values, interleaved. A missing array writes a
        // zero for each of its rows.
        for (int i = 0; i < 20; i++)
        {
            h.Add(b.Upkeep?[i] ?? 0);
            h.Add(b.Capital?[i] ?? 0);
        }
    }
}
