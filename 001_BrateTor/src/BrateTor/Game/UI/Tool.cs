/*
 * Declares one enumeration whose named values are grouped under the comments below; no member has
 * an explicit number.
 */
namespace BrateTor.Game.UI
{
    /// <summary>
    /// Members are numbered by declaration order, so inserting or reordering one shifts the integer
    /// value of every later member.
    /// </summary>
    public enum Tool
    {
        /// <summary>
        /// As the first member, None equals zero and is the value a default Tool holds.
        /// </summary>
        None,
        Inspect,
        ShowRoute,

        // Buildings
        BrateTor,
        MayorsHouse,
        Housing,
        Retail,
        Production,

        // Demolition
        Dezone,

        // Roads
        Road,
        Street,
        DirtRoad,

        // Pedestrian paths
        Trail,
        TrailHead,
        Walkway,

        // Rail
        Rail,
        Station,
        Depot,
        CoalPlant,
        WaterTower,

        // Parks
        Park,
        Court,
        Tennis,
        Ballfield,
        Plaza,
        Soccer,
        Football,
        Skatepark,
        Rink,
        Gym,
        Pool,
        SplashPad,
        Trees,

        // Civic
        School,
        Clinic,
        Police,
        Fire,

        // Resource structures
        Farmhouse,
        LumberCamp,
        MineHead,

        // Site preparation
        SiteZone,

        // Land formation vs. bulldoze
        LandTile,
        LandRect,
        LandCircle,
        Bulldoze,

        // Offices
        Office,
    }
}
