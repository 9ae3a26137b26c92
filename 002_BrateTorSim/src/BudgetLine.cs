namespace BrateTor.Sim;

/// <summary>
/// One line of the ledger's upkeep and capital rows. The value indexes
/// <see cref="MonthlyBudget.Upkeep"/> and <see cref="MonthlyBudget.Capital"/>, so the order is
/// part of the save format: new lines go at the end.
/// </summary>
public enum BudgetLine
{
    Roads, Rail, Paths, Stations,
    PowerLines, PowerPlants, WaterTowers,
    Schools, Clinics, PoliceStations, FireStations,
    Parks, PlacesToPlay, TrailHeads,
    BrateTor, MayorsHouse,
    Zoning, Sites, Grading, Trees,
}

/// <summary>Which ledger line a price or an upkeep is booked to.</summary>
public static class BudgetLines
{
    /// <summary>How many lines a row holds.</summary>
    public const int Count = 20;

    /// <summary>
    /// The line a command's price is booked to as capital; null for a command that builds
    /// nothing. A placed building goes to its kind's line.
    /// </summary>
    public static BudgetLine? CapitalOf(Command command) => command switch
    {
        ZoneCmd or ZoneDiamondCmd or DezoneCmd => BudgetLine.Zoning,
        RoadCmd or StreetCmd or DirtRoadCmd => BudgetLine.Roads,
        TrailCmd or WalkwayCmd => BudgetLine.Paths,
        PowerLineCmd => BudgetLine.PowerLines,
        RailCmd => BudgetLine.Rail,
        PlaceCmd { Kind: var kind } => Of(kind),
        PlaceSiteCmd or SiteZoneCmd => BudgetLine.Sites,
        TerraformCmd => BudgetLine.Grading,
        PlantTreesCmd or ClearTreesCmd => BudgetLine.Trees,
        _ => null,
    };

    /// <summary>
    /// The line a building of this kind is carried on: parks and the quiet places under Parks,
    /// the courts, fields and pools under PlacesToPlay.
    /// </summary>
    public static BudgetLine? Of(BuildingKind kind) => kind switch
    {
        BuildingKind.BrateTor => BudgetLine.BrateTor,
        BuildingKind.MayorsHouse => BudgetLine.MayorsHouse,
        BuildingKind.CoalPlant => BudgetLine.PowerPlants,
        BuildingKind.WaterTower => BudgetLine.WaterTowers,
        BuildingKind.School => BudgetLine.Schools,
        BuildingKind.Clinic => BudgetLine.Clinics,
        BuildingKind.Police => BudgetLine.PoliceStations,
        BuildingKind.Fire => BudgetLine.FireStations,
        BuildingKind.Station or BuildingKind.Depot => BudgetLine.Stations,
        BuildingKind.TrailHead => BudgetLine.TrailHeads,
        >= BuildingKind.BasketballCourt and <= BuildingKind.SplashPad => BudgetLine.PlacesToPlay,
        BuildingKind.Park or BuildingKind.Olive or BuildingKind.Museum or BuildingKind.Garden
            or BuildingKind.ParkMedium or BuildingKind.ParkLarge or BuildingKind.Plaza
            or BuildingKind.Triangle or BuildingKind.DogPark => BudgetLine.Parks,
        _ => null,
    };
}
