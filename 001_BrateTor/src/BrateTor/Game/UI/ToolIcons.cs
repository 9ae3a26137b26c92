using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using BrateTor.Game.Render;
using BrateTor.Sim;
using Picture = BrateTor.Game.Render.KeyPictures.Picture;
using TSim = BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// Svg icons, drawn from the game's own stroke paths (Lucide's, by path data) at the UI scale in use,
/// for the toolbar, the info panel, and the key. Buildings' pictures are drawn on their own model
/// (see <see cref="KeyPictures"/>).
/// </summary>
public static class ToolIcons
{
    // Paths, on a 24-unit canvas (Lucide).
    public const string Zones = "M4 4h7v7H4zM13 4h7v7h-7zM4 13h7v7H4zM13 13h7v7h-7z";
    public const string Bolt = "M13 3L5 14h6l-1 7l8-11h-6z";
    public const string Drop = "M12 3c3 4.5 6 7.5 6 11a6 6 0 0 1-12 0c0-3.5 3-6.5 6-11z";
    private const string WaterTower = "M6 9a6 3 0 0 1 12 0v3a6 3 0 0 1-12 0zM8 14l-2 7M16 14l2 7M10 15v6M14 15v6M7 18h10";
    public const string Office = "M6 21V4h9v17M15 9h4v12M3 21h18M9 7h3M9 11h3M9 15h3";
    public const string OfficePark = "M3 21h18M4 17V11h12v6M7 14h2M11 14h2M17 17h4M17 14h4";
    public const string Build = "M14.7 6.3a1 1 0 0 0 0 1.4l1.6 1.6a1 1 0 0 0 1.4 0l3.77-3.77a6 6 0 0 1-7.94 7.94l-6.91 6.91a2.12 2.12 0 0 1-3-3l6.91-6.91a6 6 0 0 1 7.94-7.94l-3.76 3.76z";
    public const string Reports = "M9 4H5v17h14V4h-4M9 3h6v3H9zM8 11h8M8 14h8M8 17h5";
    public const string Overlays = "M12 4l9 5l-9 5l-9-5zM3 14l9 5l9-5";
    public const string Menu = "M4 7h16M4 12h16M4 17h16";
    public const string Mail = "M3 6h18v12H3zM3 6l9 7l9-7";
    public const string Save = "M3 3h13l5 5v13H3zM7 3v5h8V3M7 21v-7h10v7";
    public const string Graphs = "M4 4v16h16M7 15l4-4l3 3l6-7";
    public const string Land = "M2 19l6-9l4 5l3-4l7 8zM8 10l2-3l2 3";
    public const string Resources = "M12 3l6 6l-6 12l-6-12zM6 9h12";
    public const string TurnLeft = "M3 12a9 9 0 1 0 9-9a9.75 9.75 0 0 0-6.74 2.74L3 8M3 3v5h5";
    public const string TurnRight = "M21 12a9 9 0 1 1-9-9c2.52 0 4.93 1 6.74 2.74L21 8M21 3v5h-5";
    public const string TopDown = "M4 4h16v16H4zM4 12h16M12 4v16";
    public const string Isometric = "M12 5l10 7l-10 7l-10-7zM7 8.5l10 7M17 8.5l-10 7";

    // The buildings' glyphs (by tool group), the fallbacks for one that has no picture.
    private const string Inspect = "M10.5 4a6.5 6.5 0 1 0 0 13a6.5 6.5 0 0 0 0-13M15.5 15.5L20 20";
    private const string Route = "M4 18a2 2 0 1 0 4 0a2 2 0 1 0-4 0M16 6a2 2 0 1 0 4 0a2 2 0 1 0-4 0M8 18h8a3 3 0 0 0 0-6H8a3 3 0 0 1 0-6h8";
    private const string Hall = "M3 20h18M5 20V10M9 20V10M15 20V10M19 20V10M3 10l9-6l9 6zM12 4V2";
    private const string Manor = "M3 20h18M5 20V11l7-5l7 5v9M9.5 20v-5h5v5M7.5 13h2M14.5 13h2M12 6V2.5h3.5v2H12";
    private const string Home = "M4 11l8-7l8 7M6 9.5V20h12V9.5M10 20v-6h4v6";
    private const string Store = "M4 9l1.5-5h13L20 9M4 9h16M5.5 9v11h13V9M9.5 20v-6h5v6";
    private const string Factory = "M3 20V10l6 4v-4l6 4V5h6v15zM7 17h2M12 17h2M17 17h1";
    private const string Dezone = "M5 5h14v14H5zM5 19L19 5";
    private const string Road = "M8 3L5 21M16 3l3 18M12 4v3M12 10.5v3M12 17v3";
    private const string Street = "M10 3L8.5 21M14 3l1.5 18M4 9v6M4 9h2.5M20 9v6M20 9h-2.5";
    private const string DirtRoad = "M9 3C7 9 10 14 7 21M15 3c2 6-1 11 2 18M11.5 6.5h1M12 11.5h1M11 16.5h1";
    private const string TrailHeadSign = "M10 21V4M5 4h10l3 2.5L15 9H5zM4 21h12";
    private const string Trail = "M6 21c1-4 7-5 6-9s-6-4-4-9M17.5 4l-3 5.5h6zM17.5 9.5v3";
    private const string Walkway = "M7 3v18M17 3v18M7 9h10M7 15h10M12 3v6M12 15v6";
    private const string Rail = "M9 3L7 21M15 3l2 18M6.5 6h11M6 10h12M5.5 14h13M5 18h14";
    private const string Station = "M3 20h18M5 20V11h14v9M3 11h18L19 7H5zM10 20v-5h4v5M7 14h1.5M15.5 14H17";
    private const string Depot = "M3 20h18M4 20V10l8-5l8 5v10M7.5 20v-7h9v7M7.5 16.5h9";
    private const string Plant = "M4 20l1.5-8h5L12 20zM13 20h7V9l-4 3V9l-3 3v8M7 8c0-2 2-2 2-4";
    private const string School = "M4 20V11l8-5l8 5v9zM2 12l10-6.5L22 12M10 20v-5h4v5M12 6V2.5h3.5V4.5H12";
    private const string Clinic = "M4 20V8h16v12zM9 8V5h6v3M12 11v6M9 14h6M2 20h20";
    private const string Police = "M12 3l7 3v5c0 5-3.5 8.5-7 10c-3.5-1.5-7-5-7-10V6zM12 8.5l1.2 2.4l2.6.4l-1.9 1.8l.5 2.6L12 14.5l-2.4 1.2l.5-2.6l-1.9-1.8l2.6-.4z";
    private const string Fire = "M12 2c1 4 6 6 6 12a6 6 0 0 1-12 0c0-3 1.5-5 3-6c0 2 1 3.5 2.5 4c-.5-3 .5-7 .5-10zM12 21a2.5 2.5 0 0 1-2.5-2.5c0-1.5 1-2.5 2.5-4c1.5 1.5 2.5 2.5 2.5 4A2.5 2.5 0 0 1 12 21";
    private const string Park = "M12 21v-6M12 15a5 5 0 0 0 5-5a5 5 0 0 0-10 0a5 5 0 0 0 5 5M6 21h12";
    private const string Trees = "M7 3L3 14h8zM7 14v7M16 6a4 4 0 1 0 0 8a4 4 0 1 0 0-8M16 14v7M2 21h20";
    private const string Court = "M12 3a9 9 0 1 0 0 18a9 9 0 1 0 0-18M3 12h18M12 3v18M6 5.2c2.5 3.5 2.5 10.1 0 13.6M18 5.2c-2.5 3.5-2.5 10.1 0 13.6";
    private const string Tennis = "M14.5 3a6 6 0 1 0 0 12a6 6 0 1 0 0-12M10.3 13.2L4 19.5L4.5 20l6.3-6.3M11.5 6.5h6M10 9h9M11.5 11.5h6";
    private const string Ballfield = "M12 21l-6-6l6-6l6 6zM3 11a13 13 0 0 1 18 0M11 15h2";
    private const string Plaza = "M3 5h18v14H3zM12 9a3 3 0 1 0 0 6a3 3 0 1 0 0-6M3 12h6M15 12h6M12 5v4M12 15v4";
    private const string Soccer = "M12 3a9 9 0 1 0 0 18a9 9 0 1 0 0-18M12 8l3.5 2.5l-1.3 4h-4.4l-1.3-4zM12 8V3.5M15.5 10.5l4.5-1.5M14.2 14.5l2.6 4M9.8 14.5l-2.6 4M8.5 10.5L4 9";
    private const string Football = "M4 20C4 11 11 4 20 4C20 13 13 20 4 20M9 15l6-6M10 11l3 3M12 9l3 3M8 13l3 3";
    private const string Skatepark = "M3 11c0 1.5 1 2 2.5 2h13c1.5 0 2.5-.5 2.5-2M7 15a1.5 1.5 0 1 0 0 3a1.5 1.5 0 1 0 0-3M17 15a1.5 1.5 0 1 0 0 3a1.5 1.5 0 1 0 0-3";
    private const string Rink = "M6 4v10h10l3 2v1H5M6 4h4v5M8 6h2M8 8h2M4 20h16";
    private const string Gym = "M3 10v4M6 7v10M18 7v10M21 10v4M6 12h12";
    private const string Pool = "M8 16V5a2 2 0 0 1 4 0M16 16V5a2 2 0 0 1 4 0M8 8h8M8 12h8M3 19c2 0 2-1.5 4.5-1.5S10 19 12 19s2-1.5 4.5-1.5S19 19 21 19";
    private const string SplashPad = "M12 14V6M12 6c-2 0-4 2-4 5M12 6c2 0 4 2 4 5M6 14c0-3-1-5-3-6M18 14c0-3 1-5 3-6M3 18h18";
    private const string Farmhouse = "M4 20h16M6 20V11L12 5l6 6v9M10 20v-5h4v5M9 11h6";
    private const string LumberCamp = "M5 18.5a2.5 2.5 0 1 0 5 0a2.5 2.5 0 1 0-5 0M8.5 18.5h3M13.5 18.5a2.5 2.5 0 1 0 5 0a2.5 2.5 0 1 0-5 0M4 20.5h16";
    private const string MineHead = "M12 3L5 20M12 3l7 17M7 14h10M3 20h18";
    private const string Claim = "M8.2 3v18M8.2 3.5H20l-3.6 4.25L20 12H8.2M3.5 21h10";
    private const string LandTile = "M12 6l8 4l-8 4l-8-4zM4 10v4l8 4l8-4v-4";
    private const string LandRect = "M4 5h16v14H4zM8 9h8v6H8z";
    private const string LandCircle = "M12 4a8 8 0 1 0 0 16a8 8 0 1 0 0-16M12 9a3 3 0 1 0 0 6a3 3 0 1 0 0-6";
    private const string Bulldoze = "M3 15V9h3V6h5l2 5v4zM3 18a2 2 0 0 1 2-2h7a2 2 0 0 1 0 4H5a2 2 0 0 1-2-2M16 9l2 1v6l3 3v1h-5";
    private const string Single = "M4 12l8-7l8 7M6 10.5V20h12V10.5M10 20v-5h4v5";
    private const string Multi = "M1.5 12.5l5-4.5l5 4.5M3 11.5V20h7v-8.5M12.5 12.5l5-4.5l5 4.5M14 11.5V20h7v-8.5M1 20h22";
    private const string WalkUp = "M5 20V8h14v12M3 20h18M5 8l1-2h12l1 2M8 11h2M14 11h2M8 14.5h2M14 14.5h2M11 20v-3h2v3";
    private const string MidRise = "M6 20V4h12v16M3 20h18M9 7h2M13 7h2M9 10h2M13 10h2M9 13h2M13 13h2M11 20v-3h2v3";
    private const string HighRise = "M8 20V2h8v18M3 20h18M10 5h1M13 5h1M10 8h1M13 8h1M10 11h1M13 11h1M10 14h1M13 14h1M11 20v-3h2v3";
    private const string Tower = "M9 20V7l3-3l3 3v13M12 4V1M7 20v-6h2M17 20v-6h-2M3 20h18M11 9h2M11 12h2M11 15h2";
    private const string Neighborhood = "M5 20V10h14v10M4 10l1.5-4h13L20 10M3 20h18M10 20v-5h4v5";
    private const string Community = "M2 20V10h20v10M2 10l1-3h18l1 3M9 10v10M15 10v10M4 16h3M17 16h3M1 20h22";
    private const string Regional = "M2 20V9l10-5l10 5v11M2 9h20M9 20v-5h6v5M5 13h2M17 13h2M1 20h22";
    private const string Shed = "M3 20v-7l5-3v3l5-3v3l5-3v10zM8 20v-3h3v3M1 20h22";
    private const string Works = "M3 20V11l4 3v-3l4 3v-3l4 3V3h2v17M18 20V6h2v14M1 20h22";
    private const string Lawn = "M3 19h18M5 19l-1.5-8M8 19l1-10M11 19l-1-7M13.5 19l1.5-9M16.5 19l-1-7M19 19l1.5-8";
    private const string Grove = "M8 4a4 4 0 1 0 0 8a4 4 0 1 0 0-8M8 12v8M17 6a3.5 3.5 0 1 0 0 7a3.5 3.5 0 1 0 0-7M17 13v7M2 20h20M11 17h3";
    private const string Fountain = "M3 16h18M5 16a7 3 0 0 0 14 0M12 16V6M12 6c-3 0-5 2-5 6M12 6c3 0 5 2 5 6";
    private const string Playground = "M3 20L7 4l4 16M7 4h13M20 4v16M14.5 4v10M17.5 4v10M13.5 14h5";
    private const string Pine = "M12 2l-5 8h3l-4 6h12l-4-6h3zM12 16v5";
    private const string Oak = "M12 3a7 6 0 1 0 0 12a7 6 0 1 0 0-12M12 15v6M9 21h6";
    private const string Birch = "M12 2c3 0 4 4 4 7s-2 5-4 5s-4-2-4-5s1-7 4-7M12 14v7M11.4 17.5h1.2";
    private const string Poplar = "M12 2c2 3 2.5 6 2.5 9s-1 5-2.5 6c-1.5-1-2.5-3-2.5-6s.5-6 2.5-9M12 17v4";
    private const string Palm = "M11 21c0-5 1-9 4-12M15 9c-2-2-5-2-7 0M15 9c1-2 4-3 6-2M15 9c-1-3-3-5-6-5M15 9c2-1 4 0 5 3";
    public const string ClearTrees = "M10 4a5 5 0 1 0 0 10a5 5 0 1 0 0-10M10 14v6M4 4l16 16";
    private const string ParkSmall = "M8 8h8v8H8z";
    private const string ParkMedium = "M5 5h14v14H5zM12 5v14M5 12h14";
    private const string ParkLarge = "M3 3h18v18H3zM9 3v18M15 3v18M3 9h18M3 15h18";

    /// <summary>
    /// The building's glyph, drawn on its kind of zone, at its density.
    /// </summary>
    public static string OfDensity(Zone zone, Density density) => zone switch
    {
        Zone.Housing => density switch
        {
            Density.Single => Single,
            Density.Multi => Multi,
            Density.WalkUp => WalkUp,
            Density.MidRise => MidRise,
            Density.HighRise => HighRise,
            _ => Tower,
        },
        Zone.Retail => density switch
        {
            Density.Single => Neighborhood,
            Density.Multi => Community,
            _ => Regional,
        },
        Zone.Office => density switch
        {
            Density.Single => OfficePark,
            Density.Multi => Office,
            Density.WalkUp => MidRise,
            Density.MidRise => HighRise,
            _ => Tower,
        },
        _ => density switch
        {
            Density.Single => Shed,
            Density.Multi => Factory,
            _ => Works,
        },
    };

    /// <summary>
    /// The park, drawn on its look.
    /// </summary>
    public static string OfLook(ParkLook look) => look switch
    {
        ParkLook.Lawn => Lawn,
        ParkLook.Grove => Grove,
        ParkLook.Fountain => Fountain,
        _ => Playground,
    };

    /// <summary>
    /// A park's size, as its glyph.
    /// </summary>
    public static string OfParkSize(ParkSize size) => size switch
    {
        ParkSize.Small => ParkSmall,
        ParkSize.Medium => ParkMedium,
        _ => ParkLarge,
    };

    /// <summary>
    /// A tree's kind, as its glyph (the trees' glyph for any other).
    /// </summary>
    public static string OfSpecies(Species species) => species switch
    {
        Species.Pine => Pine,
        Species.Oak => Oak,
        Species.Birch => Birch,
        Species.Poplar => Poplar,
        Species.Palm => Palm,
        _ => Trees,
    };

    /// <summary>
    /// The trees' density, as dots.
    /// </summary>
    public static string OfTreeDensity(TreeDensity density) => Dots(density switch
    {
        TreeDensity.Sparse =>
        [
            (7, 8), (17, 10), (11, 17),
        ],
        TreeDensity.Medium =>
        [
            (5, 6), (12, 5), (19, 7), (8, 12), (16, 13), (6, 19), (13, 18), (19, 19),
        ],
        _ =>
        [
            (4, 4), (9, 4), (14, 4), (19, 5),
            (6, 9), (11, 9), (16, 9), (20, 10),
            (4, 14), (9, 14), (14, 14), (19, 15),
            (6, 19), (11, 19), (16, 19), (20, 20),
        ],
    });

    /// <summary>
    /// The brush of the size, as a disc, for an icon.
    /// </summary>
    public static string Brush(int radius)
    {
        // The disc's radius grows 1.7 units per step from 2.5, so 0 gives 2.5 and 3 gives 7.6. Up
        // to 5 (r = 11) the disc stays inside the 24-unit canvas. The path starts at the left edge
        // and closes with two half-arcs, and the short stroke at the centre marks the middle.
        // Invariant formatting keeps the decimal point a dot in every culture, as path data needs.
        var r = 2.5f + radius * 1.7f;
        return FormattableString.Invariant($"M{12 - r} 12a{r} {r} 0 1 0 {2 * r} 0a{r} {r} 0 1 0 {-2 * r} 0M11.9 12h.2");
    }

    /// <summary>
    /// Each dot is a circle of radius 1 around its point, drawn as two half-arcs from one unit left
    /// of it; (7, 8) starts at "M6 8".
    /// </summary>
    private static string Dots((int X, int Y)[] dots) =>
        string.Concat(dots.Select(d => $"M{d.X - 1} {d.Y}a1 1 0 1 0 2 0a1 1 0 1 0-2 0"));

    /// <summary>
    /// The tool's glyph.
    /// </summary>
    public static string Of(Tool tool) => tool switch
    {
        Tool.Inspect => Inspect,
        Tool.ShowRoute => Route,
        Tool.BrateTor => Hall,
        Tool.MayorsHouse => Manor,
        Tool.Housing => Home,
        Tool.Retail => Store,
        Tool.Production => Factory,
        Tool.Office => Office,
        Tool.Dezone => Dezone,
        Tool.Road => Road,
        Tool.Street => Street,
        Tool.DirtRoad => DirtRoad,
        Tool.Trail => Trail,
        Tool.TrailHead => TrailHeadSign,
        Tool.Walkway => Walkway,
        Tool.Rail => Rail,
        Tool.Station => Station,
        Tool.Depot => Depot,
        Tool.CoalPlant => Plant,
        Tool.WaterTower => WaterTower,
        Tool.Park => Park,
        Tool.Trees => Trees,
        Tool.Court => Court,
        Tool.Tennis => Tennis,
        Tool.Ballfield => Ballfield,
        Tool.Plaza => Plaza,
        Tool.Soccer => Soccer,
        Tool.Football => Football,
        Tool.Skatepark => Skatepark,
        Tool.Rink => Rink,
        Tool.Gym => Gym,
        Tool.Pool => Pool,
        Tool.SplashPad => SplashPad,
        Tool.School => School,
        Tool.Clinic => Clinic,
        Tool.Police => Police,
        Tool.Fire => Fire,
        Tool.Farmhouse => Farmhouse,
        Tool.LumberCamp => LumberCamp,
        Tool.MineHead => MineHead,
        Tool.SiteZone => Claim,
        Tool.LandTile => LandTile,
        Tool.LandRect => LandRect,
        Tool.LandCircle => LandCircle,
        Tool.Bulldoze => Bulldoze,
        _ => "",
    };

    /// <summary>
    /// The picture, drawn on the building's model at the panel's size, its roofs and details
    /// lit as in the world, or, <c>null</c> if the tool has none. The setting is the tool's,
    /// the park's look and size, or the trees' kind.
    /// </summary>
    public static ImageTexture? Picture(Tool tool, int setting = 0) => Picture(tool, setting, 50);

    /// <summary>
    /// The picture, at that side.
    /// </summary>
    public static ImageTexture? PictureAt(Tool tool, int setting, int side) => Picture(tool, setting, side);

    /// <summary>
    /// The picture, at the size of a row of the list.
    /// </summary>
    public static ImageTexture? ListPicture(Tool tool, int setting = 0) => Picture(tool, setting, 24);

    #region Drawing

    /// <summary>
    /// Keyed by the setting after SettingOf, and it keeps null for a tool that has no picture, so
    /// such a tool is looked up once. Only the public methods touch it; the background tasks share
    /// only the concurrent dictionaries.
    /// </summary>
    private static readonly Dictionary<(Tool Tool, int Setting, int Side), ImageTexture> Pictures = [];

    // The drawn pictures, dimmed where a building cannot be afforded or placed.
    public static readonly Color PictureDimmed = new(1, 1, 1, 0.6f);
    /// <summary>
    /// Keyed by the texture object itself, so each cached picture gets one gray copy.
    /// </summary>
    private static readonly Dictionary<ImageTexture, ImageTexture> GrayedPictures = new(ReferenceEqualityComparer.Instance);

    // The pictures, each drawn once by whichever thread asks first, and how many are being
    // drawn in the background.
    private static readonly ConcurrentDictionary<(Tool Tool, int Setting, int Side), Lazy<Picture?>> Drawings = [];
    /// <summary>
    /// Changed by the background tasks, so it is only changed with Interlocked and read with
    /// Volatile.
    /// </summary>
    private static int _pending;

    // The densities' buildings, drawn the same way.
    private static readonly ConcurrentDictionary<(TSim.Zone Zone, TSim.Density Density, int Side), Lazy<Picture?>> DensityDrawings = [];

    /// <summary>
    /// The pictures being drawn on.
    /// </summary>
    public static int Pending => Volatile.Read(in _pending);

    // Whether it has been drawn already; if not, queues it to be drawn in the background.
    private static bool IsDrawn<T>(ConcurrentDictionary<T, Lazy<Picture?>> drawings, T key, Func<T, Picture?> draw)
    {
        // A picture still being drawn reports false without waiting for it.
        if (drawings.TryGetValue(key, out var lazy))
        {
            return lazy.IsValueCreated;
        }

        lazy = new Lazy<Picture?>(() => draw(key));
        // Another thread added its own first. Ours is dropped unrun and no task is started, so
        // each key is drawn at most once.
        if (!drawings.TryAdd(key, lazy))
        {
            return drawings[key].IsValueCreated;
        }

        // Counted before the task starts, so Pending is never zero while a drawing is queued.
        Interlocked.Increment(ref _pending);
        Task.Run(() =>
        {
            try
            {
                // Lazy's default mode lets one thread run the drawing. A foreground Drawing on the
                // same key waits for it rather than drawing again. If the drawing throws, the Lazy
                // keeps the exception: IsValueCreated stays false and every later Value rethrows
                // it.
                _ = lazy.Value;
            }
            finally
            {
                // In finally so that a failed drawing still leaves the count.
                Interlocked.Decrement(ref _pending);
            }
        });
        return false;
    }

    /// <summary>
    /// Blocks the caller until drawn, waiting on a background drawing of the same key if one is
    /// running.
    /// </summary>
    private static Picture? Drawing((Tool Tool, int Setting, int Side) key) =>
        Drawings.GetOrAdd(key, k => new Lazy<Picture?>(() => Draw(k.Tool, k.Setting, k.Side))).Value;

    // Which setting a tool's picture is taken at: a tool without settings uses none, and an
    // unspecified one is the default, so that a tool's picture is made once.
    private static int SettingOf(Tool tool, int setting)
    {
        // A setting the tools have not is the default.
        if (tool == Tool.Park && Tools.ParkOf(setting) == null)
        {
            return 1;
        }

        if (tool == Tool.Trees && !Tools.Settings(Tool.Trees).Contains(setting))
        {
            return 6;
        }

        // Every other tool collapses to 0, so Picture(tool, 5) and Picture(tool) share one cache
        // entry and one drawing.
        return tool is Tool.Park or Tool.Trees ? setting : 0;
    }

    // A tile joins the ones beside it, so that a stretch of it reads continuous.
    private static Image? TilePicture(Tool tool, int side)
    {
        // The road's tile, laid along the middle row of a three-by-three patch of grass.
        Vector2I? road = tool switch
        {
            Tool.Road => TileAtlas.Road(30),
            Tool.Street => TileAtlas.Street(10),
            Tool.DirtRoad => TileAtlas.Dirt(10),
            _ => null,
        };
        // Any other tool has no stretch, and its picture stays null.
        if (road == null && tool != Tool.Trail && tool != Tool.Rail && tool != Tool.Walkway)
        {
            return null;
        }

        // Three 32-pixel tiles a side make 96 pixels; the icon is cut from the middle, so a side
        // may not exceed 96.
        var tile = 32;
        var size = 3 * tile;
        // The first look of plain ground, the same in every icon.
        var ground = TileAtlas.GroundTile(TSim.Ground.Plain, 0);
        var picture = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        for (var i = 0; i < 9; i++)
        {
            var frame = ground;
            // i / 3 == 1 is the middle row, i = 3, 4 and 5.
            if (road != null && i / 3 == 1)
            {
                frame = road.Value;
            }

            var tileImage = TileAtlas.Picture(ground, frame);
            // Converted first, since BlitRect needs both images in the same format.
            tileImage.Convert(Image.Format.Rgba8);
            // Tile i goes to column i % 3 and row i / 3; i = 5 lands at (64, 32).
            picture.BlitRect(tileImage, new Rect2I(0, 0, tile, tile), new Vector2I(i % 3 * tile, i / 3 * tile));
        }

        var middle = size / 2f;

        // The rail, painted as the world paints its bed and its top, laid along the middle row.
        if (tool == Tool.Rail)
        {
            // The track art is 48 pixels a side. Shifting it 8 back centres it on a 32-pixel tile:
            // its middle at 24 meets the tile's at 16.
            var plan = new TrackArt.Key(68, 0, false, false, -1);
            foreach (var pass in new[] { TrackArt.Pass.Bed, TrackArt.Pass.Top })
            {
                var lit = TrackArt.Paint(plan, pass);
                for (var column = 0; column < 3; column++)
                {
                    for (var y = 0; y < 48; y++)
                    {
                        for (var x = 0; x < 48; x++)
                        {
                            // Column 0 starts at -8 and column 2 ends at 103, so x is clipped. y
                            // runs from 24 to 71 and always fits.
                            var px = column * tile + x - 8;
                            var py = tile + y - 8;
                            var i = (y * 48 + x) * 4;
                            // A fully clear pixel is skipped; the rest blend over the ground by
                            // their alpha.
                            if (px < 0 || px >= size || lit[i + 3] == 0)
                            {
                                continue;
                            }

                            var litColor = Color.Color8(lit[i], lit[i + 1], lit[i + 2]);
                            picture.SetPixel(px, py, picture.GetPixel(px, py).Lerp(litColor, lit[i + 3] / 255f));
                        }
                    }
                }
            }
        }

        // A body and a ribbon, the same waves, only narrower.
        if (tool == Tool.Trail)
        {
            // A 1.5-pixel wave with one period per 32-pixel tile, so the line meets itself at
            // every tile's join. The 0.5 samples the pixel's centre.
            float At(int x) => middle + 1.5f * MathF.Sin((x + 0.5f) / tile * MathF.Tau);
            // The edge is stroked first and one pixel wider, so half a pixel of it shows on each
            // side of the ribbon.
            Stroke(At, 4, PathLayer.TrailEdgeColor);
            Stroke(At, 3, PathLayer.TrailColor);
        }

        // A pavement along the middle row.
        if (tool == Tool.Walkway)
        {
            // An outer edging and an inner pavement, with a joint across it every eight pixels.
            Stroke(_ => middle, 18, PathLayer.EdgingColor);
            // Laid over the 18-pixel edging, leaving one pixel of it each side.
            Stroke(_ => middle, 16, PathLayer.PaverColor);
            // tile / 2 % 8 is 0, so the joints fall on x = 0, 8, … 88 and meet the same pattern
            // across every tile.
            for (var x = tile / 2 % 8; x < size; x += 8)
            {
                // With middle at 48, rows 40 to 55 are the paver's 16 pixels.
                for (var y = (int)(middle - 8); y < middle + 8; y++)
                {
                    picture.SetPixel(x, y, PathLayer.JointColor);
                }
            }
        }

        // The square is centred: side 50 starts at 23, side 24 at 36.
        var left = (size - side) / 2;
        var icon = picture.GetRegion(new Rect2I(left, left, side, side));
        // Rgba8 data is four bytes a pixel, the layout the picture's corners are rounded in and
        // the image is rebuilt from.
        var pixels = new Picture(icon.GetData(), side, side);
        KeyPictures.RoundCorners(pixels);
        return Image.CreateFromData(side, side, false, Image.Format.Rgba8, pixels.Pixels);

        // A stroke of the width along the line, its edges smoothed, over the whole picture.
        void Stroke(Func<int, float> centerAt, float width, Color color)
        {
            for (var x = 0; x < size; x++)
            {
                for (var y = 0; y < size; y++)
                {
                    // Coverage falls from 1 to 0 over the pixel whose centre sits at the stroke's
                    // edge. For width 4 on a line at 48, rows 46 to 49 are fully covered and 45
                    // and 50 not at all. The colour's alpha scales it, and it is laid opaque at
                    // that coverage.
                    var coverage = Math.Clamp(width / 2 - Math.Abs(y + 0.5f - centerAt(x)) + 0.5f, 0, 1) * color.A;
                    if (coverage > 0)
                    {
                        picture.SetPixel(x, y, picture.GetPixel(x, y).Lerp(color with { A = 1 }, coverage));
                    }
                }
            }
        }
    }

    // The park of the setting, its size and look, drawn on its model.
    private static Picture ParkPicture(int setting, int side)
    {
        // A setting the tools have not draws the small park of look 1.
        var (size, look) = Tools.ParkOf(setting) ?? (ParkSize.Small, 1);
        // The look's number is read as the look of the park's own size. The medium and large
        // models are two and three times the small one's 16 a side.
        var model = size switch
        {
            ParkSize.Medium => LotModels.MediumPark(16 * 2, 16 * 2, (MediumParkLook)look),
            ParkSize.Large => LotModels.LargePark(16 * 3, 16 * 3, (LargeParkLook)look),
            _ => LotModels.Park(16, 16, (ParkLook)look),
        };
        return KeyPictures.Park(model, side);
    }

    // The tool's picture, drawn and kept for the key: of a building, the model it is
    // placed on, or the place it makes, or none if it has none.
    private static Picture? Draw(Tool tool, int setting, int side) => tool switch
    {
        Tool.Park => ParkPicture(setting, side),
        Tool.Trees => KeyPictures.Trees((Species)setting, side),
        Tool.Farmhouse => KeyPictures.OfSite(TSim.SiteKind.Farmhouse, side),
        Tool.LumberCamp => KeyPictures.OfSite(TSim.SiteKind.LumberCamp, side),
        Tool.MineHead => KeyPictures.OfSite(TSim.SiteKind.MineHead, side),
        Tool.Bulldoze => KeyPictures.Bulldozer(side),
        _ when Tools.PlaceKind(tool) is var kind && kind != BuildingKind.None => KeyPictures.Of(kind, side),
        _ => null,
    };

    /// <summary>
    /// Draws, in the background, the pictures of every tool's settings and of every zone's
    /// densities, so that a menu does not stall when it first shows them.
    /// </summary>
    public static void DrawAhead()
    {
        // The keys to draw on the way, from the tools' menus and sliders.
        var keys = Tools.Groups.SelectMany(g => g.Members).Distinct()
            .Where(t => !IsTile(t))
            .SelectMany(t => (t == Tool.Park ? Tools.Settings(t) : [0]).Select(s => (t, SettingOf(t, s), 24)))
            .ToArray();
        // Tile tools are skipped; Picture draws them on the spot. Only the park is drawn at all
        // its settings, and the rest at the one SettingOf gives. The keys are normalised and at
        // 24, as ListPicture asks, so they meet the same cache entries.
        var densities = Tools.Groups.SelectMany(g => g.Members)
            .Where(Tools.IsZoneTool).Select(Tools.ZoneOf)
            .SelectMany(z => Tools.DensitiesOf(z).Select(d => (z, d.Item1, 24)))
            .ToArray();

        // Run off the caller's thread, since Parallel.ForEach blocks until all are done. The tools
        // are drawn before the densities. These drawings are not counted in Pending.
        _ = Task.Run(() =>
        {
            Parallel.ForEach(keys, k => Drawing(k));
            Parallel.ForEach(densities, k => DensityDrawing(k));
        });
    }

    /// <summary>
    /// The picture of the tool at that side, drawn now rather than soon, or the stretch of
    /// road or trail for a tool that lays one.
    /// </summary>
    private static ImageTexture? Picture(Tool tool, int setting, int side)
    {
        // Normalised first so that every unspecified setting finds the same entry.
        setting = SettingOf(tool, setting);
        if (Pictures.TryGetValue((tool, setting, side), out var texture))
        {
            return texture;
        }

        Picture picture;
        // Drawn now if it is not yet, waiting on a background drawing of it if one is running.
        if (Drawing((tool, setting, side)) is { } made)
        {
            picture = made;
        }
        else if (TilePicture(tool, side) is { } stretch)
        {
            // A stretch is drawn here, on the caller's thread, never in the background.
            return Pictures[(tool, setting, side)] = ImageTexture.CreateFromImage(stretch);
        }
        else
        {
            // Kept as null so that a tool with neither is not tried again.
            return Pictures[(tool, setting, side)] = null;
        }

        // The picture's pixels are Rgba8, four bytes each.
        return Pictures[(tool, setting, side)] = ImageTexture.CreateFromImage(
            Image.CreateFromData(picture.Width, picture.Height, false, Image.Format.Rgba8, picture.Pixels));
    }

    /// <summary>
    /// The tool's picture at that side, if it has been drawn, else null, with the drawing
    /// queued in the background.
    /// </summary>
    public static ImageTexture? PictureSoon(Tool tool, int setting, int side)
    {
        setting = SettingOf(tool, setting);
        // A tile tool is never queued and is drawn at once. The key and the drawing match
        // Drawing's, so either path fills the same Lazy, and a drawn one is returned without
        // waiting.
        return !Pictures.ContainsKey((tool, setting, side)) && !IsTile(tool) && !IsDrawn(Drawings, (tool, setting, side), k => Draw(k.Item1, k.Item2, k.Item3))
            ? null
            : Picture(tool, setting, side);
    }

    /// <summary>
    /// The density's building at that side, if it has been drawn, else queues it to be.
    /// </summary>
    public static ImageTexture? DensityPictureSoon(TSim.Zone zone, TSim.Density density, int side) =>
        !DensityPictures.ContainsKey((zone, density, side))
        && !IsDrawn(DensityDrawings, (zone, density, side), k => KeyPictures.OfDensity(k.Item1, k.Item2, k.Item3))
            ? null
            : DensityPicture(zone, density, side);

    /// <summary>
    /// Whether the tool lays a stretch of road, trail, rail or walkway, drawn as tiles.
    /// </summary>
    public static bool IsTile(Tool tool) => tool is Tool.Road or Tool.Street or Tool.DirtRoad or Tool.Trail or Tool.Rail or Tool.Walkway;

    #endregion

    private static readonly Dictionary<(string Path, int Size), ImageTexture> Drawn = [];
    private static readonly Dictionary<(Tool Lead, int Size), ImageTexture> Badges = [];
    private static readonly Dictionary<(string Path, string Color, int Size), ImageTexture> KeyBadges = [];
    private static readonly Dictionary<(string Path, string Color, int Size), ImageTexture> Signs = [];

    // The densities' pictures, as textures.
    private static readonly Dictionary<(TSim.Zone Zone, TSim.Density Density, int Side), ImageTexture> DensityPictures = [];

    /// <summary>
    /// The sign of the tool's group, in white on a disc of the group's colour, or <c>null</c>
    /// for a tool of no group.
    /// </summary>
    public static ImageTexture? Badge(Tool tool, int size)
    {
        // Keyed by the group's lead, so every tool of a group shares one badge at a size.
        var group = Tools.GroupOf(tool);
        if (group == null)
        {
            return null;
        }

        if (Badges.TryGetValue((group.Lead, size), out var cached))
        {
            return cached;
        }

        var image = new Image();
        // The canvas is 24 units, so size 48 rasters at twice. The group's sign goes in as SVG
        // markup, filled white. The disc's radius of 11.5 leaves half a unit at the edge.
        image.LoadSvgFromString(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\">" +
            $"<circle cx=\"12\" cy=\"12\" r=\"11.5\" fill=\"#{group.Color}\"/>" +
            $"<g fill=\"#fff\">{group.Sign}</g></svg>", size / 24f);
        cached = ImageTexture.CreateFromImage(image);
        Badges[(group.Lead, size)] = cached;
        return cached;
    }

    /// <summary>
    /// A path's glyph, in white on a disc of the colour.
    /// </summary>
    public static ImageTexture? KeyBadge(string path, string color, int size)
    {
        if (KeyBadges.TryGetValue((path, color, size), out var cached))
        {
            return cached;
        }

        var image = new Image();
        // The glyph is scaled to 15.6 units and moved 4.2 in, so its middle lands on the disc's at
        // 12. Its 2.4 stroke shows about 1.56 units wide.
        image.LoadSvgFromString(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\">" +
            $"<circle cx=\"12\" cy=\"12\" r=\"11.5\" fill=\"#{color}\"/>" +
            $"<g transform=\"translate(4.2 4.2) scale(0.65)\" fill=\"none\" stroke=\"#fff\" stroke-width=\"2.4\" " +
            $"stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"{path}\"/></g></svg>", size / 24f);
        cached = ImageTexture.CreateFromImage(image);
        KeyBadges[(path, color, size)] = cached;
        return cached;
    }

    /// <summary>
    /// A tool's sign on its own, stroked in the colour, for the rows and the key where the tool's
    /// colour is its label's rather than the badge's own disc.
    /// </summary>
    public static ImageTexture? Sign(string path, Color color, int size)
    {
        // Without alpha, so colours that differ only in alpha share one sign. The same hex string
        // is the key and the SVG's stroke.
        var hue = color.ToHtml(false);
        if (Signs.TryGetValue((path, hue, size), out var cached))
        {
            return cached;
        }

        var image = new Image();
        image.LoadSvgFromString(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" " +
            $"stroke=\"#{hue}\" stroke-width=\"3\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" +
            $"<path d=\"{path}\"/></svg>", size / 24f);
        cached = ImageTexture.CreateFromImage(image);
        Signs[(path, hue, size)] = cached;
        return cached;
    }

    /// <summary>
    /// The building of the zone at the density, drawn at that side, or <c>null</c> if it has none.
    /// </summary>
    public static ImageTexture DensityPicture(TSim.Zone zone, TSim.Density density, int side)
    {
        // A density without a building is kept as null, and returned as null though the type says
        // otherwise.
        if (DensityPictures.TryGetValue((zone, density, side), out var texture))
        {
            return texture;
        }

        // Drawn now, waiting on a background drawing of the same key if one is running.
        Picture? picture = DensityDrawing((zone, density, side));
        return DensityPictures[(zone, density, side)] = picture == null
            ? null!
            : ImageTexture.CreateFromImage(
                Image.CreateFromData(picture.Value.Width, picture.Value.Height, false, Image.Format.Rgba8, picture.Value.Pixels));
    }

    // The density's picture, drawn once, by whichever thread asks first.
    private static Picture? DensityDrawing((TSim.Zone Zone, TSim.Density Density, int Side) key) =>
        DensityDrawings.GetOrAdd(key, k => new Lazy<Picture?>(() => KeyPictures.OfDensity(k.Zone, k.Density, k.Side))).Value;

    /// <summary>
    /// The picture in gray, made once for each picture.
    /// </summary>
    public static ImageTexture Grayed(ImageTexture picture)
    {
        if (GrayedPictures.TryGetValue(picture, out var texture))
        {
            return texture;
        }

        var gray = picture.GetImage();
        // GetPixel and SetPixel need an uncompressed image. Rgba8 keeps the alpha the gray copy
        // carries over.
        gray.Decompress();
        gray.Convert(Image.Format.Rgba8);
        for (var y = 0; y < gray.GetHeight(); y++)
        {
            for (var x = 0; x < gray.GetWidth(); x++)
            {
                var pixel = gray.GetPixel(x, y);
                // The usual luma weights: pure red gives 0.299, pure green 0.587. Alpha is kept as
                // it was.
                var luma = 0.299f * pixel.R + 0.587f * pixel.G + 0.114f * pixel.B;
                gray.SetPixel(x, y, new Color(luma, luma, luma, pixel.A));
            }
        }

        return GrayedPictures[picture] = ImageTexture.CreateFromImage(gray);
    }

    /// <summary>
    /// The icon's path, stroked in white on a 24-unit canvas and rastered at the size.
    /// </summary>
    public static ImageTexture Texture(string path, int size)
    {
        if (Drawn.TryGetValue((path, size), out var cached))
        {
            return cached;
        }

        // The icon, fed to Godot's own rasteriser, a stroked path on a 24-unit canvas, as Lucide
        // and the game's own art have them.
        var image = new Image();
        // Strokes 1.7 units wide on the 24-unit canvas, scaled by size / 24, so size 36 rasters at
        // 1.5. The path goes into the attribute as it stands.
        image.LoadSvgFromString(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" " +
            $"fill=\"none\" stroke=\"#fff\" stroke-width=\"1.7\" stroke-linecap=\"round\" " +
            $"stroke-linejoin=\"round\"><path d=\"{path}\"/></svg>", size / 24f);
        cached = ImageTexture.CreateFromImage(image);
        Drawn[(path, size)] = cached;
        return cached;
    }
}
