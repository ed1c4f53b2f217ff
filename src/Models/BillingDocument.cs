using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolveLin.Core.Models;

/// <summary>Ventilation de la TVA pour un taux donné.</summary>
/// <param name="Rate">Taux de TVA en pourcents</param>
public record VatBreakdown(double Rate, int BaseCents, int VatCents);

/// <summary>Calcul des totaux à partir des lignes.</summary>
public class DocumentTotals
{
    public int NetCents { get; }
    public IReadOnlyList<VatBreakdown> Vat { get; }
    /// <summary>
    /// Each rate's VAT is rounded on its own before summing, so this can differ by a cent from
    /// rounding the VAT of the whole document once.
    /// </summary>
    public int VatCents => Vat.Sum(v => v.VatCents);
    public int GrossCents => NetCents + VatCents;

    public DocumentTotals(IEnumerable<DocumentLine> lines, string vatMode)
    {
        var list = lines.ToList();
        NetCents = list.Sum(l => l.NetCents);
        var charges = VatMode.ChargesVat(vatMode);
        // When the VAT mode does not charge VAT, every line falls into a single 0 % group, so the
        // breakdown has one row whose VAT is 0.
        Vat = list.GroupBy(l => charges ? l.VatRate : 0.0)
            .OrderByDescending(g => g.Key)
            .Select(g =>
            {
                var baseCents = g.Sum(l => l.NetCents);
                // VAT is computed on the group's summed base, not per line. Example: a 1005-cent
                // base at 21 % gives 211.05, so 211. A base of 50 at 21 % gives 10.5, so 11, and
                // -50 gives -11.
                var vat = (int)Math.Round(baseCents * g.Key / 100.0, MidpointRounding.AwayFromZero);
                return new VatBreakdown(g.Key, baseCents, vat);
            })
            .ToList();
    }
}

/// <summary>Un document de facturation : devis, facture ou note de crédit.</summary>
public class BillingDocument
{
    [Key] public string Uuid { get; set; } = Ids.New();
    public string SyncedHash { get; set; } = "";
    public string ClientUuid { get; set; }

    /// <summary>quote / invoice / credit — voir <see cref="DocumentKind"/>.</summary>
    public string Kind { get; set; } = "invoice";

    /// <summary>draft / accepted / refused / issued / paid / overdue / cancelled / credited</summary>
    public string Status { get; set; } = "draft";

    /// <summary>Numéro légal, attribué à l'émission (null tant que c'est un brouillon).</summary>
    public string Number { get; set; }

    /// <summary>Valeur du compteur utilisée.</summary>
    public int? Counter { get; set; }

    /// <summary>Période de remise à zéro du compteur (ex: 2026-01, 2026, ou "all").</summary>
    public string Period { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? IssueDate { get; set; }
    public DateTime? DueDate { get; set; }
    public DateTime? ValidUntil { get; set; }
    public DateTime? ServiceDate { get; set; }

    // --- Paiement
    public int PaidCents { get; set; }
    public DateTime? PaidDate { get; set; }
    public DateTime? SentAt { get; set; }

    // --- Crédit
    /// <summary>Montant déduit du solde par les notes de crédit.</summary>
    public int CreditedCents { get; set; }

    public int ReminderCount { get; set; }
    public DateTime? LastReminderAt { get; set; }

    // --- JSON stockés en colonne
    public string LinesJson { get; set; } = "[]";
    public string BuyerJson { get; set; }
    public string SellerJson { get; set; }

    [NotMapped]
    public List<DocumentLine> Lines
    {
        // Every read deserializes a fresh list, so editing the returned list changes nothing until
        // it is assigned back. A stored JSON null reads as an empty list.
        get => JsonSerializer.Deserialize<List<DocumentLine>>(LinesJson, JsonColumn.Options) ?? new();
        set => LinesJson = JsonSerializer.Serialize(value, JsonColumn.Options);
    }
    [NotMapped]
    public PartyInfo Buyer
    {
        // A null column means no buyer snapshot was stored, and BuyerInfo then falls back to the
        // client record.
        get => BuyerJson == null ? null : JsonSerializer.Deserialize<PartyInfo>(BuyerJson, JsonColumn.Options);
        set => BuyerJson = value == null ? null : JsonSerializer.Serialize(value, JsonColumn.Options);
    }
    [NotMapped]
    public PartyInfo Seller
    {
        get => SellerJson == null ? null : JsonSerializer.Deserialize<PartyInfo>(SellerJson, JsonColumn.Options);
        set => SellerJson = value == null ? null : JsonSerializer.Serialize(value, JsonColumn.Options);
    }

    public string VatModeValue { get; set; } = "standard";
    public int PaymentTermsDays { get; set; } = 15;
    public string Notes { get; set; } = "";
    public string InternalNote { get; set; } = "";
    public string VehicleLabel { get; set; } = "";

    // --- Référence structurée belge (communication structurée +++ xxx/xxxx/xxxxx +++) ---
    public string StructuredReference { get; set; }

    // --- Référence mutuelle pour l'avoir (facture: l'avoir; avoir: la facture) ---
    public string RelatedUuid { get; set; }
    /// <summary>Numéro du document lié, dénormalisé pour l'affichage sans le rouvrir.</summary>
    public string RelatedNumber { get; set; }
    public DateTime? RelatedDate { get; set; }

    /// <summary>
    /// Draft state depends only on whether a number was assigned, not on Status.
    /// </summary>
    [NotMapped] public bool IsDraft => Number == null;

    [NotMapped]
    public DocumentTotals Totals => new(Lines, VatModeValue);

    /// <summary>Reste à payer après acomptes et avoirs, jamais négatif.</summary>
    [NotMapped]
    public int DueCents => Math.Max(0, Totals.GrossCents - CreditedCents - PaidCents);

    [NotMapped]
    public string Title => Number ?? DocumentKind.Label(Kind) + " (brouillon)";

    [NotMapped]
    public bool IsOverdue => Kind == "invoice" && Status == "issued"
        && (DueDate ?? DateTime.MaxValue).ToLocalTime().Date < DateTime.Today;

    /// <summary>
    /// A stored buyer snapshot always wins over the current client data. With no snapshot and no
    /// client, an empty PartyInfo is returned.
    /// </summary>
    public PartyInfo BuyerInfo(Client client)
    {
        if (Buyer != null) return Buyer;
        return client != null ? PartyInfo.FromClient(client) : new PartyInfo();
    }
}

/// <summary>Paramètres de facturation, un seul enregistrement.</summary>
public class BillingSettings
{
    [Key] public string Uuid { get; set; } = Ids.New();
    public string SyncedHash { get; set; } = "";
    public string SellerJson { get; set; } = "{}";

    [NotMapped]
    public PartyInfo Seller
    {
        // Never returns null. A JSON null yields an empty PartyInfo.
        get => JsonSerializer.Deserialize<PartyInfo>(SellerJson, JsonColumn.Options) ?? new PartyInfo();
        set => SellerJson = JsonSerializer.Serialize(value, JsonColumn.Options);
    }

    public string VatModeValue { get; set; } = "standard";
    public double DefaultVatRate { get; set; } = 21.0;
    public int PaymentTermsDays { get; set; } = 15;
    public int QuoteValidityDays { get; set; } = 30;

    // --- Numérotation : format avec {AAAA} {AA} {MM} {N:4}
    public string QuotePattern { get; set; } = "D{AAAA}-{N:4}";
    public string InvoicePattern { get; set; } = "F{AAAA}-{N:4}";
    public string CreditPattern { get; set; } = "NC{AAAA}-{N:4}";
    public int QuoteStart { get; set; } = 1;
    public int InvoiceStart { get; set; } = 1;
    public int CreditStart { get; set; } = 1;

    public string Footer { get; set; } = "Paiement à l’échéance indiquée. En cas de retard, des intérêts de retard au taux légal pourront être appliqués de plein droit.";
    public string QuoteFooter { get; set; } = "Devis gratuit et sans engagement. Prix établis sur la base des informations fournies ; tout travail supplémentaire fera l’objet d’un accord préalable.";

    /// <summary>
    /// Compteurs déjà atteints sur ce poste, par type de document.
    /// </summary>
    public string LocalCountersJson { get; set; } = "{}";

    [NotMapped]
    public Dictionary<string, int> LocalCounters
    {
        // Keyed by document kind. Each read returns a new dictionary, so changes must be assigned
        // back.
        get => JsonSerializer.Deserialize<Dictionary<string, int>>(LocalCountersJson, JsonColumn.Options) ?? new();
        set => LocalCountersJson = JsonSerializer.Serialize(value, JsonColumn.Options);
    }

    /// <summary>
    /// Any kind other than "quote" or "credit", including null, uses the invoice pattern.
    /// </summary>
    public string Pattern(string kind) => kind switch
    {
        "quote" => QuotePattern,
        "credit" => CreditPattern,
        _ => InvoicePattern,
    };

    /// <summary>
    /// Same fallback as Pattern: any unknown kind counts as an invoice.
    /// </summary>
    public int Start(string kind) => kind switch
    {
        "quote" => QuoteStart,
        "credit" => CreditStart,
        _ => InvoiceStart,
    };

    /// <summary>
    /// An empty list means the seller profile is complete. A missing street or a missing city both
    /// give the single "adresse" entry. These checks assume the PartyInfo strings are non-null.
    /// </summary>
    public List<string> MissingSellerFields()
    {
        var p = Seller;
        var missing = new List<string>();
        if (p.DisplayName.Length == 0) missing.Add("raison sociale");
        if (p.Street.Length == 0 || p.City.Length == 0) missing.Add("adresse");
        if (p.VatNumber.Length == 0) missing.Add("numéro de TVA / d’entreprise");
        if (p.Iban.Length == 0) missing.Add("IBAN");
        return missing;
    }

    /// <summary>
    /// UUID déterministe du profil lié à un compte : tous les postes de ce compte visent le même
    /// enregistrement. Sans compte, un UUID aléatoire.
    /// </summary>
    public static string ProfileUuid(int? accountId)
        => accountId is int id ? $"B111111A-0000-4000-8000-{id:X12}" : Ids.New();
}
