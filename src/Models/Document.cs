using System.Text.Json.Serialization;

namespace SolveLin.Core.Models;

/// <summary>Classe d’un document : les trois n’ont pas le même rôle devant le fisc. Le devis n’est
/// pas une facture, et la note de crédit — dont la charge de TVA s’inverse — n’est jamais le simple
/// avoir « dans le signe » : c’est un document à part entière avec ses propres mentions obligatoires
/// (C. 2013/0009/093 §63bis).</summary>
public static class DocumentKind
{
    public const string Quote = "quote", Invoice = "invoice", Credit = "credit";

    /// <summary>
    /// Any kind that is not quote or credit is treated as an invoice here, in Plural and in
    /// DefaultPattern.
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        Quote => "Devis",
        Credit => "Note de crédit",
        _ => "Facture",
    };

    public static string Plural(string kind) => kind switch
    {
        Quote => "Devis",
        Credit => "Notes de crédit",
        _ => "Factures",
    };

    public static readonly string[] All = [Quote, Invoice, Credit];

    public static string DefaultPattern(string kind) => kind switch
    {
        Quote => "D{AAAA}-{N:4}",
        Credit => "NC{AAAA}-{N:4}",
        _ => "F{AAAA}-{N:4}",
    };
}

/// <summary>Cycle d’un document. Les libellés dépendent de la classe : un devis s’envoie, une
/// facture se paie, une note de crédit se rembourse.</summary>
public static class DocumentStatus
{
    public const string Draft = "draft", Issued = "issued", Accepted = "accepted", Refused = "refused",
        Invoiced = "invoiced", Paid = "paid", Credited = "credited";

    /// <summary>
    /// The order of arms matters. The kind-specific cases for Issued and Paid must come before
    /// their catch-all. An issued credit note reads "Émise", and an unknown status is shown as its
    /// raw code.
    /// </summary>
    public static string Label(string status, string kind) => (status, kind) switch
    {
        (Draft, _) => "Brouillon",
        (Issued, "quote") => "Envoyé",
        (Issued, "invoice") => "À payer",
        (Issued, _) => "Émise",
        (Accepted, _) => "Accepté",
        (Refused, _) => "Refusé",
        (Invoiced, _) => "Facturé",
        (Paid, "credit") => "Remboursée",
        (Paid, _) => "Payée",
        (Credited, _) => "Créditée",
        _ => status,
    };
}

/// <summary>Régime de TVA d’un document — c’est lui qui décide du taux, des mentions obligatoires et
/// de la case de la déclaration.</summary>
public static class VatMode
{
    public const string Standard = "standard", Franchise = "franchise",
        ReverseCharge = "reverseCharge", Export = "export";

    /// <summary>
    /// An unrecognised mode is labelled as Belgian VAT and has no mention.
    /// </summary>
    public static string Label(string mode) => mode switch
    {
        Franchise => "Franchise des petites entreprises",
        ReverseCharge => "Autoliquidation (client pro UE)",
        Export => "Exportation hors UE",
        _ => "TVA belge",
    };

    /// <summary>Mention imposée selon le régime — elles sont exactes et la plupart obligatoires.</summary>
    public static string? Mention(string mode) => mode switch
    {
        Franchise => "Régime particulier de franchise des petites entreprises — TVA non applicable.",
        ReverseCharge => "Autoliquidation — Article 196 de la directive 2006/112/CE. TVA due par le preneur.",
        Export => "Exonération de TVA — livraison/prestation hors Union européenne (art. 39 du Code TVA).",
        _ => null,
    };

    /// <summary>
    /// Only the exact Standard code charges VAT. Every other mode, including unrecognised strings,
    /// charges none.
    /// </summary>
    public static bool ChargesVat(string mode) => mode == Standard;

    public static readonly string[] All = [Standard, Franchise, ReverseCharge, Export];
}

/// <summary>Une ligne de document — porte le TAUX choisi, pas seulement un total : en Belgique deux
/// lignes d’une même facture peuvent déjà être à 6 % et 21 %.</summary>
public class DocumentLine
{
    public string Id { get; set; } = Ids.New();
    public string Description { get; set; } = "";
    public double Quantity { get; set; } = 1;
    public int UnitCents { get; set; }
    public double VatRate { get; set; } = 21;               // 6 · 12 · 21 · 0 — le taux de CETTE ligne
    public double DiscountPercent { get; set; }             // remise propre à la ligne, pas au document

    /// <summary>
    /// The discount applies before rounding to whole cents, half away from zero. For example, 2.5 ×
    /// 1999 cents with 10 % off is 4497.75, which gives 4498.
    /// </summary>
    [JsonIgnore] public int NetCents => (int)System.Math.Round(Quantity * UnitCents * (1 - DiscountPercent / 100d),
                                                               System.MidpointRounding.AwayFromZero);

    /// <summary>
    /// The copy gets a fresh Id from the initializer rather than the source line's Id.
    /// </summary>
    public DocumentLine Copy() => new()
    {
        Description = Description, Quantity = Quantity, UnitCents = UnitCents,
        VatRate = VatRate, DiscountPercent = DiscountPercent,
    };
}

/// <summary>Figé au moment où le document est émis — si le client modifie ou supprime sa fiche, le
/// document garde ses coordonnées (art. 4 §1 AR « n°1 »).</summary>
public class PartyInfo
{
    public string Name { get; set; } = "";
    public string Company { get; set; } = "";
    public string Street { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "Belgique";
    public string VatNumber { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
    public string Website { get; set; } = "";

    /// <summary>
    /// A company name, when set, takes precedence over the person's name.
    /// </summary>
    [JsonIgnore] public string DisplayName => Company.Length == 0 ? Name : Company;

    /// <summary>
    /// Trimming turns a missing postal code and city into an empty line, and empty lines are
    /// skipped.
    /// </summary>
    [JsonIgnore] public IEnumerable<string> AddressLines => new[]
    {
        Street, $"{PostalCode} {City}".Trim(), Country,
    }.Where(s => s.Length > 0);

    /// <summary>
    /// Either a company name or a VAT number is enough to count as a business.
    /// </summary>
    [JsonIgnore] public bool IsBusiness => Company.Length > 0 || VatNumber.Length > 0;

    /// <summary>
    /// IBAN, BIC and website are never taken from the client, so they stay empty.
    /// </summary>
    public static PartyInfo FromClient(Client c) => new()
    {
        Name = c.FullName, Company = c.Company, Street = c.Street, PostalCode = c.PostalCode,
        City = c.City, Country = c.Country, VatNumber = c.VatNumber, Email = c.Email, Phone = c.Phone,
    };

    /// <summary>
    /// A shallow clone is enough here because every member is an immutable string.
    /// </summary>
    public PartyInfo Copy() => (PartyInfo)MemberwiseClone();
}
