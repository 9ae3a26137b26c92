using System.Collections.Generic;

namespace BrateTor.Game.Host;

/// <summary>What one snapshot changed in the <see cref="Mirror"/>: flags for the rosters and
/// figures it carried, and for each plane the indices of the tiles whose value changed.</summary>
/// <remarks>A full snapshot sets <see cref="Full"/> and leaves the plane lists empty: every
/// tile counts as changed then.</remarks>
public sealed class MirrorChanges
{
    /// <summary>The map was replaced whole.</summary>
    public bool Full { get; set; }
    public bool Development { get; set; }
    public bool Routes { get; set; }
    public bool Commutes { get; set; }
    public bool Facts { get; set; }
    public bool JobReach { get; set; }
    /// <summary>The building roster was carried.</summary>
    public bool Buildings { get; set; }
    /// <summary>The lot table was carried.</summary>
    public bool Lots { get; set; }

    // --- Changed tile indices, one list a plane, in ascending order. ---
    public List<int> Terrain { get; } = new();
    public List<int> Resource { get; } = new();
    public List<int> Reserve { get; } = new();
    public List<int> ReserveCap { get; } = new();
    public List<int> TreeKind { get; } = new();
    public List<int> TreeCap { get; } = new();
    public List<int> Trees { get; } = new();
    public List<int> Zone { get; } = new();
    public List<int> Density { get; } = new();
    public List<int> ZoneFacing { get; } = new();
    public List<int> Network { get; } = new();
    public List<int> Rail { get; } = new();
    public List<int> Deck { get; } = new();
    public List<int> Path { get; } = new();
    public List<int> Building { get; } = new();
    public List<int> Lot { get; } = new();
    public List<int> Built { get; } = new();
    public List<int> Settle { get; } = new();
    public List<int> Activity { get; } = new();
    public List<int> Residents { get; } = new();
    public List<int> Vacant { get; } = new();
    public List<int> Powered { get; } = new();
    public List<int> Watered { get; } = new();
    public List<int> RoadAccess { get; } = new();
    public List<int> Pollution { get; } = new();
    public List<int> LandValue { get; } = new();
    public List<int> Desirability { get; } = new();
    public List<int> DesirabilityMid { get; } = new();
    public List<int> RetailDesirability { get; } = new();
    public List<int> RetailDesirabilityMid { get; } = new();
    public List<int> OfficeDesirability { get; } = new();
    public List<int> Noise { get; } = new();
    public List<int> PoliceCover { get; } = new();
    public List<int> Crime { get; } = new();
    public List<int> FireCover { get; } = new();
    public List<int> Burning { get; } = new();
    public List<int> Rubble { get; } = new();
    public List<int> Traffic { get; } = new();
    public List<int> Volume { get; } = new();
    public List<int> Foot { get; } = new();
    public List<int> RailLoad { get; } = new();
    public List<int> Elevation { get; } = new();
    public List<int> Sector { get; } = new();
    public List<int> Claim { get; } = new();
    public List<int> SiteZone { get; } = new();
    public List<int> Ground { get; } = new();
}
