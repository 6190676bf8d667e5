using System.Globalization;

namespace MaintenanceMachine.Core.Formatting;

/// <summary>
/// A size in bytes as people read it: "340 MB", "4.2 GB". One formatter for every screen, so the
/// cleanup, drive and repair pages never show the same size two ways.
/// </summary>
public static class ByteSize
{
    private static readonly string[] Units = { "KB", "MB", "GB", "TB", "PB" };

    /// <summary>
    /// Counted in 1,024s, as Windows counts them. One decimal below 10 of a unit, where it
    /// still tells sizes apart; whole numbers above.
    /// </summary>
    public static string Format(long bytes)
    {
        // Anything under 1,024, including a negative count, is shown in bytes.
        if (bytes < 1024)
            return Plural.Count(bytes, "byte");

        double value = bytes;
        int unit = -1;
        // Division stops at PB, so anything larger shows as a big PB number. unit starts at -1 so
        // the first division lands on KB.
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // For example, 1,536 bytes gives "1.5 KB" and 15,360 bytes gives "15 KB". "0.#" drops a
        // trailing .0.
        return value.ToString(value < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + Units[unit];
    }
}
