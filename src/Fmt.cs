/*
 * Turns amounts, rates, counts, dates and byte sizes into fr-BE display strings, and parses
 * user-typed numbers back. Parsing strips currency signs and space variants and maps every comma
 * to a dot before reading the text with the invariant culture, so both "30,02" and "30.02" are
 * accepted.
 */
using System.Globalization;

namespace SolveLin.Core;

/// <summary>
/// Formatage fr-BE partagé : dates, montants en euros, pourcentages, nombres
/// et tailles.
/// </summary>
public static class Fmt
{
    public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("fr-BE");

    /// <summary>
    /// Dividing by the decimal 100m keeps the cents, so 3002 becomes 30.02 before currency
    /// formatting rather than the 30 that integer division would give.
    /// </summary>
    public static string Money(int cents) => (cents / 100m).ToString("C", Culture);

    public static string Euro(double value) => ((decimal)value).ToString("C", Culture);

    public static string Rate(double rate) => rate.ToString("0.#", Culture) + " %";

    public static string Number(int value) => value.ToString("N0", Culture);

    public static string Decimal(double value) => value.ToString("0.##", Culture);

    /// <summary>Date en heure locale — une date UTC est convertie avant affichage.</summary>
    public static string Date(DateTime date, bool time = false)
    {
        var local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
        // Unspecified and Local kinds are formatted as they are, with no conversion.
        return local.ToString(time ? "d MMM yyyy HH:mm" : "d MMM yyyy", Culture);
    }

    public static string Date(DateTime? date) => date is { } d ? Date(d) : "—";

    public static string ShortDate(DateTime? date)
    {
        if (date is not { } d) return "—";
        var local = d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;
        return local.ToString("dd/MM/yyyy", Culture);
    }

    public static string Bytes(long value)
    {
        string[] units = ["octets", "Ko", "Mo", "Go", "To"];
        double v = value;
        int i = 0;
        // Units step by 1000, not 1024. For example, 1500 gives 1.5 and "1,5 Ko", while 12345678
        // gives 12.3 and "12 Mo" because values of 10 or more drop the decimal. Values below 1000,
        // including negative ones, stay in octets.
        while (v >= 1000 && i < units.Length - 1) { v /= 1000; i++; }
        return i == 0 ? $"{value} octets" : v.ToString(v < 10 ? "0.#" : "0", Culture) + " " + units[i];
    }

    /// <summary>Aujourd'hui à minuit local, converti en UTC.</summary>
    public static DateTime TodayUtc => DateTime.Today.ToUniversalTime();

    /// <summary>« 30,02 € » ou « 30.02 » → 3002 ; null si vide ou invalide.</summary>
    public static int? ParseCents(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Because every comma becomes a dot, text with both separators, such as "1.234,56", ends
        // up with two dots and is rejected.
        var cleaned = text.Replace("€", "").Replace(" ", "").Replace("\u00A0", "")
            .Replace("\u202F", "").Replace(',', '.').Trim();
        // An amount beyond what whole cents hold in an int is invalid too.
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            && Math.Abs(v) <= int.MaxValue / 100m
            ? (int)Math.Round(v * 100m, MidpointRounding.AwayFromZero)
            : null;
    }

    public static double? ParseDouble(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var cleaned = text.Replace("€", "").Replace("%", "").Replace(" ", "").Replace("\u00A0", "")
            .Replace("\u202F", "").Replace(',', '.').Trim();
        return double.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    public static int? ParseInt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the first nine digits are kept, so the result always fits in an int. Signs and
        // other characters are dropped, so "-12a3" gives 123, and text with no digits gives null.
        var digits = new string(text.Where(char.IsDigit).Take(9).ToArray());
        return int.TryParse(digits, out var v) ? v : null;
    }
}
