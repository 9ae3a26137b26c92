namespace BrateTor.Sim;

/// <summary>
/// What is moving a cohort's happiness toward the day's target. Positive terms are payoffs,
/// negative terms are griefs.
///
/// The companion <see cref="Reasons"/> list exists because the worst failure of a
/// happiness readout is being unable to say why it is what it is. "Home 38" with nothing
/// underneath reads as the game lying; this is the difference between being believed and
/// being ignored.
/// </summary>
public readonly record struct Mood(
    double Base,
    double Desirability,
    double Commute,
    double NoShop,
    double Jobless,
    double NoPower,
    double SecondJobless = 0,
    double NoSchool = 0,
    double NoClinic = 0,
    double ShopSpan = 0,
    double SchoolSpan = 0,
    double ClinicSpan = 0,
    double Crime = 0,
    double NoWater = 0,
    double ShopDown = 0,
    bool TwoTrips = false)
{
    /// <summary>
    /// Today's target — the number happiness eases toward. Clamped to the 0–100 scale the
    /// citizens carry; a pathological stack of grievances cannot push it past the bottom.
    /// </summary>
    public double Target =>
        Math.Clamp(Base + Desirability + Commute + NoShop + Jobless + NoPower + SecondJobless
                + NoSchool + NoClinic + Crime + NoWater + ShopDown,
            0, 100);

    /// <summary>The reasons, worst first. Only terms that actually happened show up.</summary>
    public IEnumerable<(string Key, double Effect)> Reasons()
    {
        (string Key, double Effect)[] all =
        [
            ("no job", Jobless),
            ("no power", NoPower),
            ("no water", NoWater),
            ("short of work", SecondJobless),
            ("no shop", NoShop),
            ("shopping down", ShopDown),
            ("no school", NoSchool),
            ("no clinic", NoClinic),
            ("crime", Crime),
            ("long commute", Commute),
            ("poor home", Desirability),
        ];

        // Only griefs of at least half a point are listed, so payoffs never appear. Ascending
        // order puts the most negative first. Ties keep the array order above, because LINQ
        // ordering is stable.
        return all.Where(r => r.Effect <= -0.5).OrderBy(r => r.Effect);
    }

    /// <summary>
    /// The same answer grouped the way the player reasons about it — "the school is 9
    /// years off," not "school −5.01, clinic −4.97, blight −2.2" as three rows to add up.
    /// Half of each span term goes into its category and is taken back out of the base, so
    /// the grouped terms still sum to <see cref="Target"/>. The commute side is grouped too:
    /// the two-trip correction is on the need side, beside the commute it is a reaction to.
    /// </summary>
    /// <remarks>
    /// This is the reasons; <see cref="Reasons"/> still exists for callers that want the
    /// raw list.
    /// </remarks>
    public CentredMood Centred(Tuning t)
    {
        // Limiting neutral to 0–1.5 caps its square at 2.25, so each trip's correction is at most
        // 2.25 × HappinessCommute.
        double neutral = Math.Clamp(t.HappinessCommuteNeutral, 0, 1.5);
        // A jobless household makes no trips, so it gets no correction. Otherwise it counts one
        // trip, or two when TwoTrips is set.
        int tripsFelt = Jobless == 0 ? (TwoTrips ? 2 : 1) : 0;
        // For example, HappinessCommute 4 with neutral 0.5 and two trips gives 4 × 0.25 × 2 = 2.
        double tripEffect = t.HappinessCommute * neutral * neutral * tripsFelt;

        (MoodTerm, double)[] terms =
        [
            (MoodTerm.Desirability, Desirability),
            (MoodTerm.Commute, Commute + tripEffect),
            (MoodTerm.Shop, NoShop + ShopDown + ShopSpan / 2),
            (MoodTerm.Job, Jobless),
            (MoodTerm.Power, NoPower),
            (MoodTerm.Water, NoWater),
            (MoodTerm.SecondJob, SecondJobless),
            (MoodTerm.School, NoSchool + SchoolSpan / 2),
            (MoodTerm.Clinic, NoClinic + ClinicSpan / 2),
            (MoodTerm.Crime, Crime),
        ];

        // Everything added to the terms beyond Mood's own fields is taken out of the base here.
        // That keeps Base plus the terms equal to the sum Target clamps. For example, SchoolSpan
        // 10 puts 5 into School and takes 5 from the base.
        return new CentredMood(Base - (tripEffect + (ShopSpan + SchoolSpan + ClinicSpan) / 2), terms);
    }
}

/// <summary>
/// One household's mood for the day, with the home it lives in. Its <see cref="Mood"/>
/// carries both answers: <see cref="Mood.Reasons"/> as a list, and
/// <see cref="Mood.Centred"/> as numbers against zero, which the eye can place.
/// </summary>
public readonly record struct HouseholdMood(Lot Home, Household Household, Mood Mood);
