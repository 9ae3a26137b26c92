/*
 * Each reading goes through a Band method that sorts the raw value into an index by fixed cutoffs,
 * and a word method that picks that index from a matching word array, so each band count must
 * match its array's length. Desirability, crime and fire cover borrow the land value, pollution
 * and police cover scales.
 */
namespace BrateTor.Sim;

// The inspector quotes land value, the happiness score and the other tile readings as words.
public static partial class InspectWords
{
    public static int LandValueBand(byte value)
    {
        // Cutoffs 80, 130 and 190 give four bands; 150 lands in band 2, "High".
        if (value < 130) return value < 80 ? 0 : 1;
        return value < 190 ? 2 : 3;
    }

    public static string LandValue(byte value) =>
        new[] { "Low", "Medium", "High", "Very high" }[LandValueBand(value)];

    public static int ActivityBand(ushort value)
    {
        if (value < 300) return value < 50 ? 0 : 1;
        return value < 1500 ? 2 : 3;
    }

    public static string Activity(ushort value) =>
        new[] { "Quiet", "Some", "Busy", "Very busy" }[ActivityBand(value)];

    public static string Desirability(byte value) => LandValue(value);

    public static int HappinessBand(int value)
    {
        // Five bands at 20, 45, 65 and 85, so 50 reads "Getting by"; anything below 20, negatives
        // included, is band 0.
        if (value < 65) return value < 20 ? 0 : value < 45 ? 1 : 2;
        return value < 85 ? 3 : 4;
    }

    public static string Happiness(int value) =>
        new[] { "Miserable", "Unhappy", "Getting by", "Content", "Happy" }[HappinessBand(value)];

    public static string Crime(byte value) => Pollution(value);

    public static int CoverBand(byte value)
    {
        // Only an exact zero reads "None"; 1 to 84 is "Thin".
        if (value < 85) return value == 0 ? 0 : 1;
        return value < 170 ? 2 : 3;
    }

    public static string PoliceCover(byte value) =>
        new[] { "None", "Thin", "Fair", "Good" }[CoverBand(value)];

    public static string FireCover(byte value) => PoliceCover(value);

    public static int PollutionBand(byte value)
    {
        if (value < 50) return value == 0 ? 0 : 1;
        return value < 100 ? 2 : 3;
    }

    public static string Pollution(byte value) =>
        new[] { "None", "Low", "Medium", "High" }[PollutionBand(value)];
}
