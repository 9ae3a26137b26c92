/*
 * Holds one saved city simulation as an immutable record: format and name, the random generator
 * seed and state, the tick, map size, finances, population, buildings, routes, named byte layers
 * and running totals.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

/// <summary>
/// Positional parameters become init-only properties and constructor arguments, so their order
/// matters to positional construction and deconstruction. Every parameter after Founded has a
/// default (null, zero, false or the type's default), so callers may omit them, and readers must
/// handle those nullable members being null. Record equality compares arrays and dictionaries by
/// reference, so two saves whose arrays hold equal contents are still unequal.
/// </summary>
public sealed record SaveFile(
    int Format,
    string Version,
    string Name,
    uint Seed,
    uint[] RngState,
    int Tick,
    int Width,
    int Height,
    long Funds,
    int[] TaxRates,
    double[] Demand,
    Census Census,
    bool Brownout,
    int NegativeMonths,
    MonthlyBudget[] BudgetHistory,
    Building[] Buildings,
    Lot[] Lots,
    Household[] Households,
    int NextHouseholdId,
    Commute Commute,
    CommuteGroup[] Groups,
    int NextGroupId,
    ExportPoint[] ExportPoints,
    Dictionary<string, byte[]> Layers,
    double[] SectorDemand,
    bool Founded,
    Arrival[]? Arrivals = null,
    MonthlyBudget? OpenStatement = null,
    double RebuildCredit = 0,
    long RebuildsStarted = 0,
    ShopRoute[]? ShopRoutes = null,
    ShoppingTotals Shopping = default,
    Flow Flow = default,
    MapBorder? Border = null,
    FreightRoute[]? FreightRoutes = null,
    FreightTotals FreightTotals = default,
    SchoolRoute[]? SchoolRoutes = null,
    SchoolTotals Schooling = default,
    ClinicRoute[]? ClinicRoutes = null,
    ClinicTotals Health = default,
    int[]? SectorJobs = null,
    int[]? SectorRoom = null,
    double IndustryShort = 0,
    double? Market = null,
    FireTotals Fires = default,
    Dictionary<int, int>? FireReach = null,
    bool WaterShortage = false,
    double ShopRiseCredit = 0,
    long ShopRisesStarted = 0,
    int? PeakPopulation = null,
    Flow[]? FlowMarks = null,
    string[]? Milestones = null,
    string[]? MailRead = null,
    int[]? MilestoneTicks = null,
    bool DevTouched = false,
    NewsLetter[]? News = null,
    double OfficeRebuildCredit = 0,
    long OfficeRebuildsStarted = 0,
    FireEngine[]? FireEngines = null,
    MonthlyCensus[]? CensusHistory = null);
