namespace BrateTor.Sim;

/// <summary>The city's own staffed buildings: schools, clinics, police and fire stations.
/// Their posts follow the load they carry, the way plant crews follow the power load
/// (<see cref="Plants.Staff"/>).</summary>
public static class CivicServices
{
    /// <summary>True for a job slot at a school, clinic, police or fire station.</summary>
    public static bool IsServiceSlot(BuildingTable buildings, int slot)
        => Schools.IsSchoolSlot(buildings, slot) || Clinics.IsClinicSlot(buildings, slot) || Responders.IsSlot(buildings, slot);

    /// <summary>Sets each civic building's posts from its load: students at a school, residents
    /// routed to a clinic, the head count a police or fire station covers. A building hires up to
    /// CivicJobsRise times the posts the load needs, keeps a crew up to CivicJobsFall times it,
    /// never drops below its kind's start jobs and never passes its kind's most jobs.</summary>
    public static void Staff(LotTable lots, BuildingTable buildings, SchoolRouteTable schools, ClinicRouteTable clinics, Tuning t)
    {
        Dictionary<ushort, int> students = Schools.Students(lots, schools);
        Dictionary<ushort, int> patients = Clinics.Patients(lots, clinics);
        foreach (Building b in buildings.All)
        {
            if (Schools.IsSchool(b)) b.Jobs = Posts(b.Jobs, students.GetValueOrDefault(b.Id), t.StudentsPerJob, t.SchoolStartJobs, t.SchoolJobs, t);
            else if (Clinics.IsClinic(b)) b.Jobs = Posts(b.Jobs, patients.GetValueOrDefault(b.Id), t.PatientsPerJob, t.ClinicStartJobs, t.ClinicJobs, t);
            else if (Police.IsPolice(b)) b.Jobs = Posts(b.Jobs, b.Covered, t.PolicePerJob, t.PoliceStartJobs, t.PoliceJobs, t);
            else if (Fire.IsFire(b)) b.Jobs = Posts(b.Jobs, b.Covered, t.FirePerJob, t.FireStartJobs, t.FireJobs, t);
        }
    }

    private static int Posts(int jobs, int load, double perJob, int start, int most, Tuning t)
    {
        // With the per-job setting off, nothing drives the posts and they stay as they are.
        if (perJob <= 0) return jobs;
        double wanted = load / perJob;
        int want = (int)Math.Ceiling(wanted * t.CivicJobsRise);
        int floor = (int)Math.Ceiling(wanted * t.CivicJobsFall);
        // A crew above floor is cut to floor, never below want. With want 11, floor 12 and 20
        // jobs, the crew becomes 12; with 5 jobs it grows to 11.
        int kept = Math.Max(want, Math.Min(jobs, floor));
        // The start jobs are the lower bound, but the kind's most jobs win if smaller.
        return Math.Min(Math.Max(kept, start), most);
    }
}
