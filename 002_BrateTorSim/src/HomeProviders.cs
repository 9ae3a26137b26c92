namespace BrateTor.Sim;

/// <summary>A school's students, its room, its staff and its non-residential jobs.</summary>
public readonly record struct SchoolFacts(int Students, int Room, int Staff, int Jobs);

/// <summary>A clinic's patients, its room, its staff and its non-residential jobs.</summary>
public readonly record struct ClinicFacts(int Patients, int Room, int Staff, int Jobs);

/// <summary>A police station's coverage, its room, its staff and its non-residential jobs.</summary>
public readonly record struct PoliceFacts(int Covered, int Room, int Staff, int Jobs);
