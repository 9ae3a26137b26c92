using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateTor.Sim;

/// <summary>
/// Every knob the simulation tunes — one record the whole tree reads as
/// <c>sim.Tuning</c>. Variants are built as shifted copies with <c>with</c>.
/// Immutable: swap the property (<c>sim.Tuning = ...</c>) to change the rules mid-run.
/// </summary>
public sealed partial record Tuning
{
    // ---- Residential turnover.
    public int TurnoverCycles { get; init; } = 12;
    public double TurnoverLeave { get; init; } = 0.05;
    public int ShopTurnoverCycles { get; init; } = 6;
    public int FactoryTurnoverCycles { get; init; } = 12;
    public int OfficeTurnoverCycles { get; init; } = 18;

    /// <summary>Per-cycle move cap: a share of the zone's jobs, with a floor.</summary>
    public double MoveCapShare { get; init; } = 3.0 / 9;
    public double MoveCapMin { get; init; } = 3;

    // ---- Homeless seekers, and what a job costs.
    public double SeekerShare { get; init; } = 10.0 / 36;
    public double SeekerUnemployment { get; init; } = 16.0 / 36;
    public double SeekerHappiness { get; init; } = 8.0 / 36;
    public bool SeekersNeedWork { get; init; } = true;
    public double SeekersPerCycle { get; init; } = 1.2;

    // ---- Home building pace.
    public bool SupplyLed { get; init; } = true;
    public double HomePace { get; init; } = 3;
    public double HomePaceGrowth { get; init; } = 4;
    public double HomePaceJoblessSpan { get; init; } = 16.0 / 36;
    public double HomeBarMonths { get; init; } = 0.5;
    public double JobLead { get; init; } = 0.04;
    public double GoodsMidShare { get; init; } = 0.5;
    public double RetailMidShare { get; init; } = 0.2;
    /// <summary>
    /// With no initializer here, the constructor sets it to 140.
    /// </summary>
    public int MidPlaceMin { get; init; }
    public double MidEmptyOutput { get; init; } = 0.4;
    public double MidDesirability { get; init; } = 1;

    // ---- The desirability field.
    public double[] NoiseStrength { get; init; } = [1, 0.6, 0.36, 0.216, 0.1296, 0.07776];
    public int[] NoiseRange { get; init; } = [6, 5, 4, 4, 3, 3];
    public double NoiseMid { get; init; } = 0.2;

    public double DesirabilityPark { get; init; } = 0.08;
    public double ParkMid { get; init; } = 0.2;

    /// <summary>
    /// Seven entries, one per housing density. As with every array here, a with-copy shares the
    /// instance, and record equality compares arrays by reference, not by contents.
    /// </summary>
    public double[] HomeTraffic { get; init; } = [1, 0.5, 0, -1, -2, -4, -7, -12, -18, -30, -50];
    public double HomeVolumeLoud { get; init; } = 12;
    public double RetailDesirabilityWeight { get; init; } = 0.5;
    public double RetailPollution { get; init; } = 12.5;
    /// <summary>
    /// Two entries: the low weight at 0 and the mid weight at 1.
    /// </summary>
    public double[] RetailNoise { get; init; } = [2, 1, 0, -2, -4, -7, -11, -16, -22, -30, -30]; // capped at −30
    public double RetailPassing { get; init; } = 0.3;
    public double RetailVolumeFull { get; init; } = 0.012;
    public double RetailJam { get; init; } = 30;
    public double RetailCustomers { get; init; } = 0.2;
    public double RetailCustomersFull { get; init; } = 0.025;
    public int RetailCatchment { get; init; } = 6;
    public double RetailMidLowShare { get; init; } = 0.2;
    public double RetailPlaza { get; init; } = 0.12;
    /// <summary>
    /// Three entries, one per road kind after None: 10, -30 and -50.
    /// </summary>
    public double[] RetailFrontage { get; init; } = [1, 0.5, 0];

    // ---- Schools.
    public int SchoolJobs { get; init; } = 90;
    /// <summary>
    /// 4 against SchoolJobs' 20. Clinics use 2 against 10.
    /// </summary>
    public int SchoolStartJobs { get; init; } = 36;
    public double StudentsPerJob { get; init; } = 0.6;
    /// <summary>The school's jobs are paid as upkeep (they are city staff).</summary>
    public long SchoolJobUpkeep { get; init; } = 3200;
    public int SchoolReach { get; init; } = 80;
    public double SchoolTripWeight { get; init; } = 0.04;
    public double SchoolCrowdedWeight { get; init; } = 0.02;
    public int SchoolSwitchTiles { get; init; } = 6;
    public int SchoolGraceStart { get; init; } = 12;
    public int SchoolGraceFull { get; init; } = 36;
    public double DesirabilityNoSchool { get; init; } = 0.05;
    public double HappinessNoSchool { get; init; } = 8.0 / 36;
    public double HappinessNoSchoolMid { get; init; } = 0.2;
    public int EducationFull { get; init; } = 24;
    public double SchoolMidShare { get; init; } = 0.2;
    public int MoveUpSearches { get; init; } = 3;

    // ---- Clinics: the schools' mirror.
    public int ClinicJobs { get; init; } = 90;
    public int ClinicStartJobs { get; init; } = 36;
    public double PatientsPerJob { get; init; } = 0.5;
    public long ClinicJobUpkeep { get; init; } = 3500;

    /// <summary>
    /// 1.1, which is smaller than CivicJobsFall's 1.15.
    /// </summary>
    public double CivicJobsRise { get; init; } = 5.0 / 36;
    public double CivicJobsFall { get; init; } = 3.0 / 36;
    public int ClinicReach { get; init; } = 80;
    public double ClinicTripWeight { get; init; } = 0.04;
    public double ClinicCrowdedWeight { get; init; } = 0.02;
    public int ClinicSwitchTiles { get; init; } = 6;
    public int ClinicGraceStart { get; init; } = 12;
    public int ClinicGraceFull { get; init; } = 36;
    public double DesirabilityNoClinic { get; init; } = 0.05;
    public double HappinessNoClinic { get; init; } = 8.0 / 36;
    public double HappinessNoClinicMid { get; init; } = 0.2;

    // ---- Police.
    public int PoliceJobs { get; init; } = 45;
    public int PoliceStartJobs { get; init; } = 18;
    public long PoliceJobUpkeep { get; init; } = 2000;
    public double PolicePerJob { get; init; } = 2;
    public int PoliceReach { get; init; } = 15;

    // ---- Crime.
    /// <summary>Vacant office spaces' per-tile crime.</summary>
    public double CrimeVacant { get; init; } = 10;
    public int CrimeVacantRange { get; init; } = 6;
    public double CrimeJobless { get; init; } = 5;
    public double CrimeRetail { get; init; } = 8;
    public double PoliceSuppress { get; init; } = 3;
    public int PoliceGraceStart { get; init; } = 12;
    public int PoliceGraceFull { get; init; } = 36;
    public double DesirabilityCrime { get; init; } = 1;
    public double CrimeMid { get; init; } = 0.2;
    public double HappinessCrime { get; init; } = 8.0 / 36;

    // ---- Fire.
    public int FireJobs { get; init; } = 18;
    public int FireStartJobs { get; init; } = 12;
    public long FireJobUpkeep { get; init; } = 900;
    public double FirePerJob { get; init; } = 5;
    public int FireReach { get; init; } = 20;
    /// <summary>
    /// 1/240, about 0.0042.
    /// </summary>
    public double FireOutbreak { get; init; } = 0.00001;
    public double FireWeightR { get; init; } = 1;
    public double FireWeightM { get; init; } = 2;
    public double FireDensity { get; init; } = 0.15;
    public double FireSpread { get; init; } = 0.2;
    public int FireSpreadMax { get; init; } = 3;
    public int FireSpreadAfter { get; init; } = 260;
    public int FireBurnTicks { get; init; } = 132;
    public int FireEngineCrew { get; init; } = 2;
    public double FireEngineSpeed { get; init; } = 1.3;
    public int FireEngineWork { get; init; } = 4;
    public int RubbleCycles { get; init; } = 10;
    public int FireGraceStart { get; init; } = 12;
    public int FireGraceFull { get; init; } = 36;

    public int RoadCapacity { get; init; } = 225;
    public int StreetCapacity { get; init; } = 225;
    /// <summary>
    /// 150, below StreetCapacity's 400 and RoadCapacity's 1500.
    /// </summary>
    public int DirtCapacity { get; init; } = 150;
    public double StreetRouteCost { get; init; } = 2;
    /// <summary>
    /// 1.5, above StreetRouteCost's 1.2.
    /// </summary>
    public double DirtRouteCost { get; init; } = 4;
    public double WalkCost { get; init; } = 2;
    public double WalkDirtCost { get; init; } = 3;
    public double WalkTrailCost { get; init; } = 1;
    public double TrailPull { get; init; } = 2;
    public int TrailRange { get; init; } = 4;
    public double TrailheadTrailPull { get; init; } = 1;
    public int TrailheadTrailRange { get; init; } = 12;
    /// <summary>
    /// 12 on each tile a trailhead serves.
    /// </summary>
    public double TrailheadHikers { get; init; } = 10.0 / 36;

    public int WalkMax { get; init; } = 180;
    public double CrossingDelay { get; init; } = 1;
    public int RailBendGap { get; init; } = 4;
    public int RailRampGap { get; init; } = 10;
    public double RailRouteCost { get; init; } = 3;
    public double BoardCost { get; init; } = 15;
    public double DriveFixed { get; init; } = 24;
    public double DriveShareMiddle { get; init; } = 0.6;
    public int StationCapacity { get; init; } = 90;
    public double StationCrowding { get; init; } = 0.8;
    public int TrackCapacity { get; init; } = 270;
    public double ParkCost { get; init; } = 8;
    public int StationParking { get; init; } = 60;
    public double RematchGain { get; init; } = 10;
    public double RematchMin { get; init; } = 25;
    public double DepotHaul { get; init; } = 4;
    public double RailHaul { get; init; } = 0.45;

    // ---- Commute congestion.
    public double CongestionDelay { get; init; } = 4;
    public double CongestionPower { get; init; } = 2;
    /// <summary>Longest town drive a commuter takes.</summary>
    public int CommuteMax { get; init; } = 360;
    /// <summary>
    /// 0.5: each cycle closes half the gap to the new count.
    /// </summary>
    public double TrafficSmoothing { get; init; } = 14.0 / 36;
    public int GroupSize { get; init; } = 45;

    /// <summary>Total-commute slack that prompts a reroute.</summary>
    public double RerouteThreshold { get; init; } = 0.12;
    public int RerouteWait { get; init; } = 2;
    public int RerouteRecheck { get; init; } = 36;

    // ---- The natural world.
    public double GenWaterShare { get; init; } = 0.2;
    public int GenMinLake { get; init; } = 600;
    public int GenRiverWidth { get; init; } = 5;
    public double GenForestShare { get; init; } = 0.6;
    public double GenFertileShare { get; init; } = 0.85;
    public int GenFertilePatch { get; init; } = 8;
    public double GenFertileLowland { get; init; } = 2;
    public int GenDepositsMin { get; init; } = 2;
    public int GenDepositsMax { get; init; } = 5;
    public int GenDepositsRadius { get; init; } = 24;
    public double GenMeadowShare { get; init; } = 0.2;
    public double GenDryGrassShare { get; init; } = 0.8;
}
