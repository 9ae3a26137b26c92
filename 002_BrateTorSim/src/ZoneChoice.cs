namespace BrateTor.Sim;

/// <summary>How a zone's footprint is to be chosen.</summary>
/// <param name="Diamond">Turned so the street faces a corner: the bounds are over U, V.</param>
public readonly record struct ZoneChoice(bool Diamond, ZoneAim Aim, int Frontage, int Best = 0, int Good = 0);
