using System.Text.RegularExpressions;

namespace SolveLin.Core.Models;

/// <summary>
/// Numérotation paramétrable des documents, au choix de l'utilisateur.
/// Jetons acceptés dans le format :
///   {AAAA} {AA} {MM} : année / mois de la date du document
///   {N} : compteur sans zéros devant
///   {N:4} : compteur sur 4 chiffres avec zéros (ainsi que {N:2}… {N:6}), pour un tri humain.
/// </summary>
public static class Numbering
{
    private static readonly Regex CounterToken = new(@"\{N:(\d)\}");

    public static string Format(string pattern, int value, DateTime date)
    {
        // Year and month come from the given date. For example, March 2026 gives "2026", "26" and
        // "03".
        var s = pattern
            .Replace("{AAAA}", date.Year.ToString("D4"))
            .Replace("{AA}", (date.Year % 100).ToString("D2"))
            .Replace("{MM}", date.Month.ToString("D2"));

        // Only the first {N:d} token is padded, and its width is a single digit. Wider values are
        // not truncated. For example, 7 in "F{AAAA}-{N:4}" for 2026 gives "F2026-0007", but 12345
        // stays "12345".
        var m = CounterToken.Match(s);
        if (m.Success)
        {
            var width = int.Parse(m.Groups[1].Value);
            s = s[..m.Index] + value.ToString("D" + width) + s[(m.Index + m.Length)..];
        }

        // Every remaining plain {N} gets the unpadded counter, in invariant culture.
        return s.Replace("{N}", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Période de remise à zéro du compteur, dérivée du format :
    /// mois si {MM}, année si {AAAA}/{AA}, sinon un compteur unique continu.
    /// </summary>
    public static string Period(string pattern, DateTime date)
    {
        // A pattern with a month token resets its counter monthly, for example "2026-03", even
        // when it also has a year token.
        if (pattern.Contains("{MM}")) return $"{date.Year:D4}-{date.Month:D2}";
        if (pattern.Contains("{AAAA}") || pattern.Contains("{AA}")) return date.Year.ToString();
        return "all";
    }

    /// <summary>Message d'erreur si le format n'est pas exploitable, sinon null.</summary>
    public static string Problem(string pattern)
    {
        // The counter check runs first. The 30-character limit counts the token text itself.
        if (!Regex.IsMatch(pattern, @"\{N(:\d)?\}")) return "Le format doit contenir le compteur {N} (ou {N:4} pour 4 chiffres).";
        if (pattern.Length > 30) return "Format trop long (30 caractères maximum).";
        if (pattern.Contains("{MM}") && !pattern.Contains("{AAAA}") && !pattern.Contains("{AA}"))
            return "Avec {MM}, ajoutez aussi l’année ({AAAA} ou {AA}).";
        return null;
    }

    /// <summary>
    /// Communication structurée belge 12 chiffres (+++xxx/xxxx/xxxxx+++), contrôle Mod 97.
    /// Two digits reserved for the year, the rest a running counter.
    /// </summary>
    public static string StructuredReference(int year, int counter)
    {
        // Two year digits are followed by eight counter digits, so the counter wraps after
        // 99,999,999. Example: year 2026 and counter 7 give 2600000007, and 2600000007 mod 97 is
        // 76, giving +++260/0000/00776+++.
        var digits = (ulong)(year % 100) * 100_000_000UL + (ulong)(counter % 100_000_000);
        var check = digits % 97UL;
        // A remainder of 0 is written as 97, so the check digits are always 01 to 97.
        if (check == 0) check = 97;
        var s = digits.ToString("D10") + check.ToString("D2");
        return $"+++{s[..3]}/{s[3..7]}/{s[7..]}+++";
    }
}
