using System.Globalization;
using SolveLin.Core.Models;

namespace SolveLin.Core.Billing;

/// <summary>Période comptable : un mode (mois, trimestre ou année) et le premier jour de la période.</summary>
public readonly record struct AccountingPeriod(PeriodKind Kind, DateTime Start)
{
    /// <summary>Le nom long d’un mode.</summary>
    public static string KindLabel(PeriodKind kind) => kind switch
    {
        PeriodKind.Month => "Mois",
        PeriodKind.Quarter => "Trimestre",
        _ => "Année",
    };

    /// <summary>Période contenant aujourd’hui ; un mode inconnu retombe sur l’année.</summary>
    public static AccountingPeriod Current(PeriodKind kind) => new(kind, StartOfPeriod(kind, DateTime.Today));

    /// <summary>
    /// Month spans 1, quarter 3 and any other kind 12, matching the fallback to a year in KindLabel
    /// and StartOfPeriod.
    /// </summary>
    private int Months => Kind switch
    {
        PeriodKind.Month => 1,
        PeriodKind.Quarter => 3,
        _ => 12,
    };

    /// <summary>
    /// Exclusive bound: a March quarter starting 1 January ends on 1 April, so Contains tests d
    /// &lt; End.
    /// </summary>
    public DateTime End => Start.AddMonths(Months);

    /// <summary>
    /// A negative step goes back, e.g. Shifted(-1) on the quarter starting 1 April gives the one
    /// starting 1 January.
    /// </summary>
    public AccountingPeriod Shifted(int step) => new(Kind, Start.AddMonths(Months * step));

    /// <summary>
    /// The quarter number comes from the start month: (7 - 1) / 3 + 1 gives T3 for a start in July.
    /// </summary>
    public string Label => Kind switch
    {
        PeriodKind.Month => Fmt.Culture.TextInfo.ToTitleCase(Start.ToString("MMMM yyyy", Fmt.Culture)),
        PeriodKind.Quarter => $"T{(Start.Month - 1) / 3 + 1} {Start.Year}",
        _ => $"{Start.Year}",
    };

    /// <summary>Repère stable pour nommer un fichier, contrairement à <see cref="Label"/> qui dépend de la culture.</summary>
    public string FileLabel => Kind switch
    {
        PeriodKind.Month => $"{Start.Year:D4}-{Start.Month:D2}",
        PeriodKind.Quarter => $"{Start.Year}-T{(Start.Month - 1) / 3 + 1}",
        _ => $"{Start.Year}",
    };

    public bool Contains(DateTime date)
    {
        // UTC dates are converted to local time so they compare against Start, which is a local
        // date; other kinds are compared as given.
        var d = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;

        return d >= Start && d < End;
    }

    /// <summary>Premier jour de la période contenant <paramref name="date"/>.</summary>
    public static DateTime StartOfPeriod(PeriodKind kind, DateTime date) => kind switch
    {
        PeriodKind.Month => new DateTime(date.Year, date.Month, 1),
        PeriodKind.Quarter => new DateTime(date.Year, ((date.Month - 1) / 3) * 3 + 1, 1),
        _ => new DateTime(date.Year, 1, 1),
    };
}
