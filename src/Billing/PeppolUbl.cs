/*
 * Builds a Peppol UBL XML export of a validated invoice or credit note as one string. Make checks
 * the document, resolves the seller and buyer Peppol endpoints through Endpoint, then streams
 * elements into a private Xml writer. The writer emits elements strictly in call order, so the
 * order of the calls in Make, Party and TaxCategory is the order of the output. Amounts come in as
 * integer cents; quantities, rates and unit prices come in as doubles.
 */
using System.Text;
using SolveLin.Core.Models;
using SolveLin.Core.Storage;

namespace SolveLin.Core.Billing;

/// <summary>Export d’une facture au format Peppol BIS Billing 3.0 (UBL 2.1, profil EN16931).
/// Peppol est le réseau de la facturation électronique entre entreprises et administrations :
/// le fichier XML se transmet par un point d’accès (Digiteal, Babelway, EasyPeppol, …).
/// Rien ne transite vers l’extérieur automatiquement — c’est l’atelier qui envoie,
/// comme pour une facture papier par courriel.</summary>
public static class PeppolUbl
{
    /// <summary>Identifiants Peppol par pays (ICD), selon les numéros d’enregistrement.</summary>
    private static readonly Dictionary<string, string> VatSchemes = new()
    {
        ["BE"] = "0208", // entreprises belges : numéro d’entreprise sans le BE (0…)
        ["NL"] = "9944",
        ["FR"] = "9957",
        ["DE"] = "9930",
        ["LU"] = "9938",
        ["AT"] = "9914",
        ["ES"] = "9920",
        ["IT"] = "0211",
        ["PT"] = "9946",
        ["IE"] = "9935",
        ["DK"] = "0184",
        ["SE"] = "0007",
        ["FI"] = "0216",
        ["PL"] = "9945",
    };

    /// <summary>
    /// A null number falls back to "document", so a draft still gets a file name.
    /// </summary>
    public static string DefaultName(BillingDocument d) => (d.Number ?? "document") + " — Peppol UBL.xml";

    /// <summary>Le document en UBL (facture ou note de crédit).</summary>
    public static string Make(Library library, BillingDocument document)
    {
        // Quotes are rejected before any other check, so a quote never reaches the numbering or
        // seller checks below.
        if (document.Kind == "quote")
            throw new BillingException("Un devis ne s’envoie pas par Peppol.");
        // Number and issue date are bound here only if both are set; either one missing counts as
        // an unvalidated document.
        if (document.Number is not { } number || document.IssueDate is not { } issue)
            throw new BillingException("Validez d’abord le document.");
        if (document.Seller is not { } seller)
            throw new BillingException("Validez d’abord le document.");

        // The seller must resolve to a known endpoint; Endpoint returns null for short numbers or
        // unlisted country prefixes.
        var sellerEndpoint = Endpoint(seller.VatNumber)
            ?? throw new BillingException("Votre numéro de TVA doit être renseigné (BE0123456789) dans les réglages de facturation.");
        // The buyer's data comes from the document combined with the client record found by
        // ClientUuid.
        var buyer = document.BuyerInfo(library.Client(document.ClientUuid));
        // An empty VAT number and an unrecognised one get different messages; both stop the
        // export.
        var buyerEndpoint = Endpoint(buyer.VatNumber)
            ?? throw new BillingException(buyer.VatNumber.Length == 0
                ? "Le client n’a pas de numéro de TVA : Peppol concerne les clients professionnels."
                : $"Identifiant Peppol inconnu pour le numéro de TVA « {buyer.VatNumber} ».");

        // Every kind other than "credit" is written as an Invoice; quotes were already turned away
        // above.
        var creditNote = document.Kind == "credit";
        var type = creditNote ? "CreditNote" : "Invoice";
        var totals = document.Totals;
        var mode = document.VatModeValue;

        var x = new Xml();
        x.Raw("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // The root element name also sets the default namespace, for example …:Invoice-2 or
        // …:CreditNote-2.
        x.Open(type,
            ("xmlns", "urn:oasis:names:specification:ubl:schema:xsd:" + type + "-2"),
            ("xmlns:cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"),
            ("xmlns:cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"));
        x.Leaf("cbc:CustomizationID", "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:billing:3.0");
        x.Leaf("cbc:ProfileID", "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0");
        x.Leaf("cbc:ID", number);
        x.Leaf("cbc:IssueDate", Day(issue));
        // A due date is written only on invoices, never on credit notes.
        if (!creditNote && document.DueDate is { } due)
            x.Leaf("cbc:DueDate", Day(due));
        x.Leaf(creditNote ? "cbc:CreditNoteTypeCode" : "cbc:InvoiceTypeCode", creditNote ? "381" : "380");
        // The VAT mode mention and the free notes are joined with " — ", and empty parts are
        // dropped. When both are empty, no Note element is written.
        var notes = string.Join(" — ", new[] { VatMode.Mention(mode) ?? "", document.Notes }.Where(s => s.Length > 0));
        if (notes.Length > 0)
            x.Leaf("cbc:Note", notes);
        x.Leaf("cbc:DocumentCurrencyCode", "EUR");
        // With no vehicle label the document number is used; otherwise the label is cut to at most
        // 100 characters.
        x.Leaf("cbc:BuyerReference", document.VehicleLabel.Length == 0 ? number : document.VehicleLabel[..Math.Min(100, document.VehicleLabel.Length)]);
        // A credit note points back to its invoice only when a related number is set; the related
        // date is optional.
        if (creditNote && document.RelatedNumber is { } related)
        {
            x.Open("cac:BillingReference");
            x.Open("cac:InvoiceDocumentReference");
            x.Leaf("cbc:ID", related);
            if (document.RelatedDate is { } relatedDate)
                x.Leaf("cbc:IssueDate", Day(relatedDate));
            x.Close("cac:InvoiceDocumentReference");
            x.Close("cac:BillingReference");
        }

        Party(x, "cac:AccountingSupplierParty", seller, sellerEndpoint);
        Party(x, "cac:AccountingCustomerParty", buyer, buyerEndpoint);

        // Payment means appear only on invoices with an IBAN; spaces are removed, so "BE71 0961
        // 2345 6769" becomes "BE71096123456769".
        if (!creditNote && seller.Iban.Length > 0)
        {
            x.Open("cac:PaymentMeans");
            x.Leaf("cbc:PaymentMeansCode", "30"); // virement
            if (document.StructuredReference is { } structured)
                x.Leaf("cbc:PaymentID", structured);
            x.Open("cac:PayeeFinancialAccount");
            x.Leaf("cbc:ID", seller.Iban.Replace(" ", ""));
            if (seller.Bic.Length > 0)
            {
                x.Open("cac:FinancialInstitutionBranch");
                x.Leaf("cbc:ID", seller.Bic);
                x.Close("cac:FinancialInstitutionBranch");
            }
            x.Close("cac:PayeeFinancialAccount");
            x.Close("cac:PaymentMeans");
        }
        // The terms note reads PaymentTermsDays, but it is gated on DueDate being set.
        if (!creditNote && document.DueDate is not null)
        {
            x.Open("cac:PaymentTerms");
            x.Leaf("cbc:Note", $"Paiement à {document.PaymentTermsDays} jours");
            x.Close("cac:PaymentTerms");
        }

        // Ventilation de la TVA par taux.
        x.Open("cac:TaxTotal");
        // The total tax is written first, then one subtotal for each rate bucket in totals.Vat.
        x.Money("cbc:TaxAmount", totals.VatCents);
        foreach (var b in totals.Vat)
        {
            x.Open("cac:TaxSubtotal");
            x.Money("cbc:TaxableAmount", b.BaseCents);
            x.Money("cbc:TaxAmount", b.VatCents);
            // Only the breakdown carries the exemption reason; line-level categories pass
            // withReason false.
            TaxCategory(x, "cac:TaxCategory", b.Rate, mode, withReason: true);
            x.Close("cac:TaxSubtotal");
        }
        x.Close("cac:TaxTotal");

        // L’acompte reçu est sur la facture, pas sur la note de crédit.
        var prepaid = creditNote ? 0 : Math.Min(document.PaidCents, totals.GrossCents);
        x.Open("cac:LegalMonetaryTotal");
        x.Money("cbc:LineExtensionAmount", totals.NetCents);
        x.Money("cbc:TaxExclusiveAmount", totals.NetCents);
        x.Money("cbc:TaxInclusiveAmount", totals.GrossCents);
        if (prepaid > 0)
            x.Money("cbc:PrepaidAmount", prepaid);
        x.Money("cbc:PayableAmount", totals.GrossCents - prepaid);
        x.Close("cac:LegalMonetaryTotal");

        // Lines are numbered from 1 in document order.
        var lineNumber = 0;
        foreach (var line in document.Lines)
        {
            lineNumber++;
            var lineTag = creditNote ? "cac:CreditNoteLine" : "cac:InvoiceLine";
            x.Open(lineTag);
            x.Leaf("cbc:ID", lineNumber.ToString());
            // Every quantity uses the unit code C62, whatever the line describes.
            x.Leaf(creditNote ? "cbc:CreditedQuantity" : "cbc:InvoicedQuantity", Dec(line.Quantity), ("unitCode", "C62"));
            x.Money("cbc:LineExtensionAmount", line.NetCents);
            // Only the first line break splits. "Vidange\nHuile\nFiltre" gives the name "Vidange"
            // and the description "Huile\nFiltre".
            var parts = line.Description.Split('\n', 2);
            x.Open("cac:Item");
            if (parts.Length > 1)
                x.Leaf("cbc:Description", parts[1]);
            // An empty first line becomes "Prestation", and the name is cut to 200 characters.
            var name = parts[0].Length == 0 ? "Prestation" : parts[0];
            x.Leaf("cbc:Name", name[..Math.Min(200, name.Length)]);
            // The line rate is forced to 0 when VatMode.ChargesVat rejects the mode, so the line
            // category agrees with the breakdown.
            TaxCategory(x, "cac:ClassifiedTaxCategory", VatMode.ChargesVat(mode) ? line.VatRate : 0, mode, withReason: false);
            x.Close("cac:Item");
            x.Open("cac:Price");
            // The unit price is the net amount in euros divided by the quantity: 15000 cents over
            // 3 gives 50 → "50.0000". A zero quantity gives 0 and avoids a division by zero.
            var unit = line.Quantity == 0 ? 0 : line.NetCents / 100.0 / line.Quantity;
            x.Leaf("cbc:PriceAmount", unit.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture), ("currencyID", "EUR"));
            x.Close("cac:Price");
            x.Close(lineTag);
        }

        x.Close(type);
        return x.Text;
    }

    /// <summary>
    /// Writes one party block. The endpoint was resolved before any output started, so a missing
    /// identifier fails before anything is written.
    /// </summary>
    private static void Party(Xml x, string tag, PartyInfo info, (string Scheme, string Value) endpoint)
    {
        x.Open(tag);
        x.Open("cac:Party");
        x.Leaf("cbc:EndpointID", endpoint.Value, ("schemeID", endpoint.Scheme));
        x.Open("cac:PartyName");
        x.Leaf("cbc:Name", info.DisplayName);
        x.Close("cac:PartyName");
        x.Open("cac:PostalAddress");
        // Street, city and postal code are each left out when empty, but the country element is
        // always written.
        if (info.Street.Length > 0) x.Leaf("cbc:StreetName", info.Street);
        if (info.City.Length > 0) x.Leaf("cbc:CityName", info.City);
        if (info.PostalCode.Length > 0) x.Leaf("cbc:PostalZone", info.PostalCode);
        x.Open("cac:Country");
        x.Leaf("cbc:IdentificationCode", CountryCode(info));
        x.Close("cac:Country");
        x.Close("cac:PostalAddress");
        x.Open("cac:PartyTaxScheme");
        // The tax scheme holds the full normalized VAT number with its prefix, while the endpoint
        // may hold the prefix-free Belgian form.
        x.Leaf("cbc:CompanyID", NormalizedVat(info.VatNumber));
        x.Open("cac:TaxScheme");
        x.Leaf("cbc:ID", "VAT");
        x.Close("cac:TaxScheme");
        x.Close("cac:PartyTaxScheme");
        x.Open("cac:PartyLegalEntity");
        x.Leaf("cbc:RegistrationName", info.DisplayName);
        // A legal-entity CompanyID is added only for the Belgian scheme, and it reuses the
        // ten-digit enterprise number.
        if (endpoint.Scheme == "0208")
            x.Leaf("cbc:CompanyID", endpoint.Value, ("schemeID", "0208"));
        x.Close("cac:PartyLegalEntity");
        // The contact block is written only when a phone number or an email exists.
        if (info.Email.Length > 0 || info.Phone.Length > 0)
        {
            x.Open("cac:Contact");
            if (info.Phone.Length > 0) x.Leaf("cbc:Telephone", info.Phone);
            if (info.Email.Length > 0) x.Leaf("cbc:ElectronicMail", info.Email);
            x.Close("cac:Contact");
        }
        x.Close("cac:Party");
        x.Close(tag);
    }

    /// <summary>Catégorie de TVA : S (standard), Z (nul), AE (autoliquidation),
    /// G (export), E (franchise) — codes issus des listes UNTDID 5305.</summary>
    private static void TaxCategory(Xml x, string tag, double rate, string mode, bool withReason)
    {
        // The mode takes precedence over the rate: reverse charge, export and franchise ignore the
        // rate. Only the plain case chooses between S and Z from the rate.
        string id;
        string? reason;
        if (mode == "reverseCharge") { id = "AE"; reason = "Autoliquidation"; }
        else if (mode == "export") { id = "G"; reason = "Exportation hors Union européenne"; }
        else if (mode == "franchise") { id = "E"; reason = "Régime particulier de franchise des petites entreprises"; }
        else if (rate > 0) { id = "S"; reason = null; }
        else { id = "Z"; reason = null; }

        x.Open(tag);
        x.Leaf("cbc:ID", id);
        // The percent goes through Dec, so 21 is written as "21" and 5.5 as "5.50"; modes that do
        // not charge VAT write 0.
        x.Leaf("cbc:Percent", Dec(VatMode.ChargesVat(mode) ? rate : 0));
        if (withReason && reason is not null)
            x.Leaf("cbc:TaxExemptionReason", reason);
        x.Open("cac:TaxScheme");
        x.Leaf("cbc:ID", "VAT");
        x.Close("cac:TaxScheme");
        x.Close(tag);
    }

    /// <summary>TVA normalisée : majuscules et chiffres (BE0123456789), sans espaces
    /// ni séparateurs.</summary>
    public static string NormalizedVat(string vat)
        => new(vat.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Identifiant Peppol (ICD + valeur) d’un numéro de TVA, ou null s’il est inconnu.
    /// Pour une entreprise belge, le réseau attend le numéro d’entreprise — la TVA BE
    /// sans son préfixe pays, sur dix chiffres (« BE0123.456.789 » → « 0123456789 »).</summary>
    public static (string Scheme, string Value)? Endpoint(string vat)
    {
        // Uppercasing and keeping only letters and digits turns "be 0123.456.789" into
        // "BE0123456789".
        var normalized = NormalizedVat(vat);
        // Four characters or fewer cannot hold a two-letter prefix plus a number.
        if (normalized.Length <= 4)
            return null;
        var country = normalized[..2];
        if (!VatSchemes.TryGetValue(country, out var scheme))
            return null;
        if (country == "BE")
        {
            var enterprise = normalized[2..];
            // A nine-digit Belgian number gets a leading zero: "BE123456789" becomes "0123456789".
            // Any other length except ten is rejected.
            if (enterprise.Length == 9) enterprise = "0" + enterprise;
            return enterprise.Length == 10 ? (scheme, enterprise) : null;
        }
        // For other listed countries the value keeps its country prefix.
        return (scheme, normalized);
    }

    /// <summary>Pays du fournisseur/client pour l’adresse Peppol : préfixe de la TVA,
    /// à défaut le pays de la fiche.</summary>
    private static string CountryCode(PartyInfo info)
    {
        // A known VAT prefix beats the country field; an empty or unlisted VAT number falls
        // through to the name match.
        var normalized = NormalizedVat(info.VatNumber);
        var prefix = normalized.Length >= 2 ? normalized[..2] : "";
        if (VatSchemes.ContainsKey(prefix))
            return prefix;
        // Country names are matched case-insensitively against a short list; anything unmatched,
        // including an empty string, gives BE.
        return info.Country.ToLowerInvariant() switch
        {
            "france" => "FR",
            "luxembourg" => "LU",
            "pays-bas" or "nederland" => "NL",
            "allemagne" or "deutschland" => "DE",
            _ => "BE",
        };
    }

    /// <summary>
    /// UTC dates are converted to local time first, so a late-evening UTC time can move to the next
    /// calendar day.
    /// </summary>
    private static string Day(DateTime date) => (date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Décimal UBL : sans décimale inutile pour une valeur entière, sinon 2 décimales.</summary>
    private static string Dec(double value)
        => Math.Round(value) == value
            ? ((long)value).ToString()
            : value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Écriture XML avec indentation — les éléments sont dans l’ordre du schéma UBL.</summary>
    private sealed class Xml
    {
        /// <summary>
        /// One buffer and one depth counter hold the whole document; every Open must be matched by
        /// a Close with the same tag.
        /// </summary>
        private readonly StringBuilder _text = new();
        private int _depth;

        public string Text => _text.ToString();

        /// <summary>
        /// Raw writes a line as is, with no indentation or escaping, for the XML declaration.
        /// </summary>
        public void Raw(string line) => _text.Append(line).Append('\n');

        public void Open(string tag, params (string Key, string Value)[] attributes)
        {
            _text.Append(new string(' ', _depth * 2)).Append('<').Append(tag).Append(Attrs(attributes)).Append(">\n");
            // Depth goes up after the opening tag, so the children are indented two more spaces.
            _depth++;
        }

        public void Close(string tag)
        {
            // Depth goes down before writing, so the closing tag lines up with its opening tag.
            _depth--;
            _text.Append(new string(' ', _depth * 2)).Append("</").Append(tag).Append(">\n");
        }

        public void Leaf(string tag, string value, params (string Key, string Value)[] attributes)
            => _text.Append(new string(' ', _depth * 2)).Append('<').Append(tag).Append(Attrs(attributes))
                .Append('>').Append(Escape(value)).Append("</").Append(tag).Append(">\n");

        /// <summary>
        /// Cents are converted through decimal, which gives an exact "123.45" for 12345 with no
        /// floating-point rounding.
        /// </summary>
        public void Money(string tag, int cents) => Leaf(tag, (cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), ("currencyID", "EUR"));

        /// <summary>
        /// Attributes are sorted by key in ordinal order, so the output does not depend on the
        /// order they are passed in.
        /// </summary>
        private static string Attrs((string Key, string Value)[] attributes)
            => string.Concat(attributes.OrderBy(a => a.Key, StringComparer.Ordinal).Select(a => $" {a.Key}=\"{Escape(a.Value)}\""));

        /// <summary>
        /// SecurityElement.Escape replaces the XML special characters, and a null result becomes an
        /// empty string.
        /// </summary>
        private static string Escape(string value) => System.Security.SecurityElement.Escape(value) ?? "";
    }
}
