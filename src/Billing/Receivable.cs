/*
 * Holds an unpaid invoice with its buyer, amount due in cents and days late, and sorts it into an
 * aging bucket.
 */
using SolveLin.Core.Models;

namespace SolveLin.Core.Billing;

/// <summary>Facture non soldée, en centimes (<see cref="PriceConverter"/>).</summary>
public record Receivable(BillingDocument Document, PartyInfo Buyer, int DueCents, int DaysLate)
{
    /// <summary>
    /// Arms are tried in order, so 45 days falls to "31 à 60 jours"; zero or negative days count as
    /// not yet due.
    /// </summary>
    public string Bucket => DaysLate switch
    {
        <= 0 => "Pas encore échue",
        <= 30 => "1 à 30 jours",
        <= 60 => "31 à 60 jours",
        <= 90 => "61 à 90 jours",
        _ => "Plus de 90 jours",
    };
}
