/*
 * Builds quotes, invoices and credit notes as drafts, validates them into numbered issued
 * documents, tracks payments and credits through a status, and writes the French e-mail and SMS
 * texts around them. DraftFrom, InvoiceFrom and CreditNoteFor all go through NewDraft, which adds
 * the draft to the library at once. Validate runs every refusal check first, then takes a counter
 * from the server or from local counters in settings. It then freezes parties and dates, updates
 * the linked quote or invoice and saves the library. RecordPayment and Validate both end in
 * RefreshStatus, which derives the status from paid and credited cents against the gross total;
 * the mail templates read the fields that validation froze.
 */
namespace SolveLin.Core.Billing;

using SolveLin.Core.Api;
using SolveLin.Core.Models;
using SolveLin.Core.Storage;

/// <summary>A billing rule that the document breaks.</summary>
public class BillingException : Exception
{
    public BillingException(string message) : base(message) { }

    /// <summary>
    /// Each of these is an expression-bodied property, so every read builds a fresh exception with
    /// the fixed French message.
    /// </summary>
    public static BillingException NotDraft =>
        new("Ce document est déjà validé.");
    public static BillingException NoLines =>
        new("Ajoutez au moins une ligne.");
    public static BillingException ZeroTotal =>
        new("Le total du document est nul.");
    public static BillingException NoBuyer =>
        new("Choisissez le client.");
    /// <summary>
    /// The field names are joined with ", " and closed with a period, so ["IBAN", "TVA"] gives
    /// "…facturation : IBAN, TVA."
    /// </summary>
    public static BillingException SellerIncomplete(
            IEnumerable<string> fields) =>
        new("Complétez d’abord vos coordonnées de facturation : " +
            string.Join(", ", fields) + ".");
    /// <summary>
    /// The available amount is in cents and is shown through Fmt.Money.
    /// </summary>
    public static BillingException CreditTooHigh(int available) =>
        new("Une note de crédit ne peut pas dépasser le montant restant " +
            "de la facture (" + Fmt.Money(available) + ").");
    public static BillingException InvoiceNotIssued =>
        new("La facture à créditer doit être validée.");
    /// <summary>
    /// Validate throws this only when the server call for the next number fails with a network-kind
    /// ApiException.
    /// </summary>
    public static BillingException NeedsConnection =>
        new("Connexion internet nécessaire : en mode en ligne, le numéro " +
            "est attribué par le serveur pour garantir une série continue " +
            "et sans doublon.");
}

/// <summary>Everything that is not layout or transport: documents, numbers
/// and payments.</summary>
public static class BillingService
{
    // -- Creating --

    public static BillingDocument NewDraft(Library library, string kind,
        Client? client)
    {
        // The draft takes the VAT mode and payment terms from settings at creation; Validate later
        // computes the due date from the document's own PaymentTermsDays.
        var settings = library.Settings;
        var document = new BillingDocument
        {
            Kind = kind,
            VatModeValue = settings.VatModeValue,
            PaymentTermsDays = settings.PaymentTermsDays,
            ClientUuid = client?.Uuid,
        };
        // The draft joins the library here, but nothing is saved; only Validate calls Save.
        library.Add(document);
        return document;
    }

    /// <summary>A document line from a job, priced with the quote rule:
    /// charged with VAT, the tuned price already includes it.</summary>
    public static DocumentLine LineFor(Library library, Job job,
        BillingSettings settings)
    {
        // Every line built here uses the default VAT rate from settings, whatever the job.
        var line = new DocumentLine { VatRate = settings.DefaultVatRate };
        var description = job.Title;
        var vehicle = library.VehicleOf(job);
        if (vehicle is not null)
        {
            // Empty parts are dropped before joining, so a vehicle without an engine text reads
            // "Name · PLATE" with no doubled separator.
            var details = new[]
            {
                vehicle.DisplayName, vehicle.Engine,
                vehicle.Plate.ToUpperInvariant(),
            }.Where(s => s.Length > 0);
            description += "\n" + string.Join(" · ", details);
        }
        line.Description = description;
        // Without a job price the line keeps its default unit price.
        if (job.Price is { } price)
        {
            // The job price is in currency units and includes VAT when VAT is charged, so it is
            // turned into cents and the VAT is divided out. For example, 500 at 21 % gives 50000 /
            // 1.21 = 41322.31, stored as 41322; without VAT it stays 50000. Midpoints round away
            // from zero.
            var cents = price * 100d;
            line.UnitCents = (int)Math.Round(
                VatMode.ChargesVat(settings.VatModeValue)
                    ? cents / (1d + settings.DefaultVatRate / 100d)
                    : cents,
                MidpointRounding.AwayFromZero);
        }
        return line;
    }

    /// <summary>A draft document born from an intervention.</summary>
    public static BillingDocument DraftFrom(Library library, Job job,
        string kind)
    {
        var settings = library.Settings;
        var vehicle = library.VehicleOf(job);
        // The client is found only through the job's vehicle; with no vehicle the draft has no
        // client, and Validate will then refuse it unless a Buyer is set.
        var document = NewDraft(library, kind,
            vehicle is not null ? library.ClientOf(vehicle) : null);
        document.Lines = new List<DocumentLine> { LineFor(library, job, settings) };
        document.ServiceDate = job.Date;
        document.VehicleLabel = VehicleLabel(vehicle);
        return document;
    }

    /// <summary>
    /// Unlike the line description in LineFor, this label carries the VIN rather than the engine;
    /// empty parts are skipped, and no vehicle gives "".
    /// </summary>
    public static string VehicleLabel(Vehicle? vehicle) =>
        vehicle is null ? "" : string.Join(" · ",
            new[] { vehicle.DisplayName, vehicle.Plate.ToUpperInvariant(),
                    vehicle.Vin }.Where(s => s.Length > 0));

    /// <summary>The invoice born from an accepted quote, lines copied.</summary>
    public static BillingDocument InvoiceFrom(Library library,
        BillingDocument quote)
    {
        // NewDraft sets the VAT mode from current settings; it is then overwritten with the
        // quote's, so the invoice prices its lines the way the quote did.
        var invoice = NewDraft(library, "invoice",
            library.Client(quote.ClientUuid));
        // The invoice gets a new list built from each line's Copy rather than the quote's own
        // list.
        invoice.Lines = quote.Lines.Select(l => l.Copy()).ToList();
        invoice.VatModeValue = quote.VatModeValue;
        invoice.VehicleLabel = quote.VehicleLabel;
        invoice.ServiceDate = quote.ServiceDate;
        invoice.Notes = quote.Notes;
        // Validate uses RelatedUuid on an invoice to find the quote and mark it "invoiced".
        invoice.RelatedUuid = quote.Uuid;
        invoice.RelatedNumber = quote.Number;
        invoice.RelatedDate = quote.IssueDate;
        return invoice;
    }

    /// <summary>The draft credit note of an issued invoice.</summary>
    public static BillingDocument CreditNoteFor(Library library,
        BillingDocument invoice)
    {
        // Unlike InvoiceFrom, this copies the invoice's frozen Buyer and leaves out the service
        // date and notes.
        var credit = NewDraft(library, "credit",
            library.Client(invoice.ClientUuid));
        // All lines are taken over, so the credit starts at the invoice's full gross. If part has
        // already been credited, Validate refuses it until the lines are reduced.
        credit.Lines = invoice.Lines.Select(l => l.Copy()).ToList();
        credit.VatModeValue = invoice.VatModeValue;
        credit.VehicleLabel = invoice.VehicleLabel;
        // Validate reads RelatedUuid to find the invoice, check the remaining amount and add this
        // credit to it.
        credit.RelatedUuid = invoice.Uuid;
        credit.RelatedNumber = invoice.Number;
        credit.RelatedDate = invoice.IssueDate;
        credit.Buyer = invoice.Buyer;
        return credit;
    }

    // -- Validating --

    /// <summary>Assigns the number and freezes the parties and the dates,
    /// then saves the library. With a token the counter is handed out by
    /// the server, and validation is refused without a connection; without
    /// a token, by the local counter.
    /// </summary>
    public static async Task Validate(Library library, BillingDocument document, string? token)
    {
        // All refusals come before a counter is taken, so a rejected draft consumes no number and
        // changes no counter.
        if (!document.IsDraft) throw BillingException.NotDraft;
        var settings = library.Settings;
        // The totals are read once and reused for the zero check, the credit limit and the
        // credited amount added to the invoice.
        var totals = document.Totals;
        if (document.Lines.Count == 0) throw BillingException.NoLines;
        if (totals.GrossCents == 0) throw BillingException.ZeroTotal;
        var client = library.Client(document.ClientUuid);
        // A buyer is needed either as a linked client or as a frozen Buyer, which a credit note
        // copies from its invoice.
        if (client is null && document.Buyer is null) throw BillingException.NoBuyer;
        var missing = settings.MissingSellerFields();
        if (missing.Count > 0) throw BillingException.SellerIncomplete(missing);

        BillingDocument? relatedInvoice = null;
        if (document.Kind == "credit")
        {
            relatedInvoice = library.Document(document.RelatedUuid);
            if (relatedInvoice is null || relatedInvoice.IsDraft)
                throw BillingException.InvoiceNotIssued;
            // Remaining amount = invoice gross minus what is already credited. With a gross of
            // 121000 and 21000 credited, 100000 remains: a credit of 100000 passes, 100001 is
            // refused.
            var available = relatedInvoice.Totals.GrossCents - relatedInvoice.CreditedCents;
            if (totals.GrossCents > available)
                throw BillingException.CreditTooHigh(available);
        }

        // Numbering.Problem returns a message for an unusable pattern, or null when the pattern
        // can be used.
        var pattern = settings.Pattern(document.Kind);
        if (Numbering.Problem(pattern) is { } problem)
            throw new BillingException(problem);
        var today = DateTime.Today;
        // The period comes from the pattern and today's date; counters are kept per kind and
        // period, so a new period starts again from the start value.
        var period = Numbering.Period(pattern, today);
        // The configured start is raised to at least 1.
        var start = Math.Max(1, settings.Start(document.Kind));
        int counter;
        // With a token there is no local fallback: a network failure becomes NeedsConnection, and
        // any other ApiException propagates unchanged.
        if (token is not null)
        {
            try
            {
                counter = await new ApiClient().NextNumber(
                    document.Kind, period, start, token);
            }
            catch (ApiException e) when (e.Kind == ApiErrorKind.Network)
            {
                throw BillingException.NeedsConnection;
            }
        }
        else
        {
            // The local counter is max(stored + 1, start), keyed "kind|period". A missing key with
            // start 100 gives 100; a stored 104 gives 105. The result is written back and the
            // dictionary reassigned to the settings property.
            var key = document.Kind + "|" + period;
            var counters = settings.LocalCounters;
            counter = Math.Max(counters.GetValueOrDefault(key) + 1, start);
            counters[key] = counter;
            settings.LocalCounters = counters;
        }

        // The number is formatted from the pattern, the counter and the local date; the issue date
        // is stored as the UTC form of today's local midnight.
        document.Counter = counter;
        document.Period = period;
        document.Number = Numbering.Format(pattern, counter, today);
        document.IssueDate = today.ToUniversalTime();
        // ??= keeps a Buyer already set, as on a credit note, and otherwise freezes the client's
        // data at issue time.
        document.Buyer ??= document.BuyerInfo(client);
        // The seller is frozen too; the mail templates prefer this copy over current settings.
        document.Seller = settings.Seller;
        // Quotes get a validity end from settings. Invoices get a due date from their own payment
        // terms and a structured reference built from the year and the counter. Credit notes get
        // neither.
        switch (document.Kind)
        {
            case "quote":
                document.ValidUntil = today.AddDays(
                    settings.QuoteValidityDays).ToUniversalTime();
                break;
            case "invoice":
                document.DueDate = today.AddDays(
                    document.PaymentTermsDays).ToUniversalTime();
                document.StructuredReference =
                    Numbering.StructuredReference(today.Year, counter);
                break;
        }
        document.Status = "issued";
        // An invoice born from a quote marks that quote "invoiced", which SetQuoteOutcome then
        // leaves untouched.
        if (document.Kind == "invoice" &&
            library.Document(document.RelatedUuid) is { Kind: "quote" } quote)
            quote.Status = "invoiced";
        // For a credit note, its gross is added to the invoice's credited cents and the invoice
        // status is recomputed, possibly to "credited".
        if (relatedInvoice is not null)
        {
            relatedInvoice.CreditedCents += totals.GrossCents;
            RefreshStatus(relatedInvoice);
        }
        // One Save at the end persists the document, the local counters and any change to the
        // linked quote or invoice.
        library.Save();
    }

    /// <summary>Records a payment state for an issued invoice.</summary>
    public static void RecordPayment(BillingDocument document, int cents, DateTime date)
    {
        // The amount replaces the paid state rather than adding to it; a negative amount is stored
        // as 0, and any amount of 0 or less clears the paid date.
        document.PaidCents = Math.Max(0, cents);
        document.PaidDate = cents > 0 ? date : null;
        RefreshStatus(document);
    }

    /// <summary>Recomputes the status of an issued invoice or credit note.</summary>
    public static void RefreshStatus(BillingDocument document)
    {
        // Drafts keep their status; only issued documents are recomputed.
        if (document.IsDraft) return;
        var total = document.Totals.GrossCents;
        switch (document.Kind)
        {
            case "invoice":
                // Credits are checked first, so a fully credited invoice reads "credited" even if
                // it was also paid. With a total of 1000, 600 paid and 400 credited gives "paid";
                // 500 paid and nothing credited gives "issued".
                if (document.CreditedCents >= total)
                    document.Status = "credited";
                else if (document.PaidCents + document.CreditedCents >= total)
                    document.Status = "paid";
                else
                    document.Status = "issued";
                break;
            case "credit":
                // A credit note is "paid" once its paid amount reaches its gross; other kinds,
                // such as quotes, keep their status here.
                document.Status = document.PaidCents >= total
                    ? "paid" : "issued";
                break;
        }
    }

    /// <summary>Marks an issued quote accepted or lost; an invoiced quote
    /// keeps its status.</summary>
    public static void SetQuoteOutcome(BillingDocument quote, string status)
    {
        // Only issued quotes that are not invoiced change; the status text itself is not checked.
        if (quote.Kind != "quote" || quote.IsDraft ||
            quote.Status == "invoiced") return;
        quote.Status = status;
    }
}

/// <summary>E-mail and SMS texts of the billing module, in the shop's
/// register.</summary>
public static class MailTemplates
{
    static string Greeting(PartyInfo buyer)
    {
        // The person's name is preferred, then the company; with neither the greeting is just
        // "Bonjour,".
        var name = buyer.Name.Length == 0 ? buyer.Company : buyer.Name;
        return name.Length == 0 ? "Bonjour," : "Bonjour " + name + ",";
    }

    /// <summary>
    /// Empty seller fields are skipped, so the signature has no blank lines.
    /// </summary>
    static string Signature(PartyInfo seller) => string.Join("\n", new[]
    {
        "Bien cordialement,", seller.Name, seller.Company, seller.Phone, seller.Website,
    }.Where(s => s.Length > 0));

    /// <summary>
    /// The BIC is appended in parentheses only when one is set.
    /// </summary>
    static string IbanLine(PartyInfo seller) =>
        "IBAN : " + seller.Iban + (seller.Bic.Length == 0 ? "" : " (BIC " + seller.Bic + ")");

    /// <summary>Subject and body for sending a quote, an invoice or a credit
    /// note; a quote message carries the accept link when one is given.
    /// </summary>
    public static (string Subject, string Body) Document(Library library,
        BillingDocument document, string? acceptUrl = null)
    {
        var settings = library.Settings;
        // An issued document uses its frozen seller; a draft, which has none, uses current
        // settings.
        var seller = document.Seller ?? settings.Seller;
        var buyer = document.BuyerInfo(library.Client(document.ClientUuid));
        // A draft has no number yet, so its texts carry an empty number.
        var number = document.Number ?? "";
        var total = Fmt.Money(document.Totals.GrossCents);
        var lines = new List<string> { Greeting(buyer), "" };
        switch (document.Kind)
        {
            case "quote":
                lines.Add($"Veuillez trouver ci-joint notre devis n° {number} " +
                    $"d’un montant de {total} TVAC" + (document.ValidUntil is { } valid
                        ? ", valable jusqu’au " + Fmt.Date(valid) : "") + ".");
                if (acceptUrl is not null)
                {
                    lines.Add("");
                    lines.Add("Vous pouvez le consulter et l’accepter en ligne, en un clic :");
                    lines.Add(acceptUrl);
                    lines.Add("");
                    lines.Add("Vous pouvez aussi simplement répondre à cet e-mail.");
                }
                else lines.Add("Pour l’accepter, il vous suffit de répondre à cet e-mail ou de nous renvoyer le devis signé.");
                break;
            case "invoice":
                lines.Add($"Veuillez trouver ci-joint notre facture n° {number} " +
                    $"d’un montant de {total} TVAC.");
                // Payment instructions appear only while something is still due; otherwise the
                // mail says the invoice is settled.
                if (document.DueCents > 0)
                {
                    lines.Add("");
                    lines.Add("Merci d’effectuer le paiement" +
                        (document.DueDate is { } due ? " avant le " + Fmt.Date(due) : "") + " :");
                    // IBAN and structured reference lines are each added only when present, so the
                    // instruction line can stand alone.
                    if (seller.Iban.Length > 0) lines.Add(IbanLine(seller));
                    if (document.StructuredReference is { } reference)
                        lines.Add("Communication : " + reference);
                }
                else lines.Add("Cette facture est réglée, merci pour votre confiance.");
                break;
            // Every kind other than quote and invoice is worded as a credit note.
            default:
                lines.Add($"Veuillez trouver ci-joint notre note de crédit n° {number} " +
                    $"d’un montant de {total} TVAC" +
                    (document.RelatedNumber is { } relatedNumber
                        ? ", relative à la facture " + relatedNumber : "") + ".");
                break;
        }
        lines.AddRange(new[] { "", "N’hésitez pas à nous contacter pour toute question.", "" });
        lines.Add(Signature(seller));
        return ($"{DocumentKind.Label(document.Kind)} {number} — {seller.DisplayName}",
            string.Join("\n", lines));
    }

    /// <summary>Subject and body of the gentle reminder, the second one, or
    /// the formal demand, for an invoice that the customer has not paid.
    /// </summary>
    public static (string Subject, string Body) Reminder(Library library,
        BillingDocument document, int level)
    {
        // Level 1 is the gentle reminder, 2 the second one, and any other value the formal demand;
        // ReminderLabel follows the same mapping.
        var seller = document.Seller ?? library.Settings.Seller;
        var number = document.Number ?? "";
        var due = Fmt.Money(document.DueCents);
        // Without a due date the texts read "échéance le " followed by nothing.
        var dueDate = document.DueDate is { } d ? Fmt.Date(d) : "";
        var lines = new List<string>
        {
            Greeting(document.BuyerInfo(library.Client(document.ClientUuid))), "",
        };
        string subject;
        switch (level)
        {
            case 1:
                subject = "Rappel — facture " + number;
                lines.Add($"Sauf erreur de notre part, la facture n° {number} " +
                    $"arrivée à échéance le {dueDate} n’a pas encore été réglée. " +
                    $"Le montant restant dû est de {due}.");
                lines.Add("Il s’agit peut-être d’un simple oubli : merci de bien vouloir procéder au " +
                    "paiement dans les meilleurs délais. Si le paiement a été effectué " +
                    "entre-temps, merci de ne pas tenir compte de ce message.");
                break;
            case 2:
                subject = "Second rappel — facture " + number;
                lines.Add($"Malgré notre précédent rappel, la facture n° {number} " +
                    $"(échéance le {dueDate}) reste impayée. Le montant restant dû est de {due}.");
                lines.Add("Nous vous remercions de régulariser cette situation sous 8 jours.");
                break;
            default:
                subject = "Mise en demeure — facture " + number;
                lines.Add($"Malgré nos rappels, la facture n° {number} (échéance le {dueDate}) reste " +
                    $"impayée à ce jour. Le montant restant dû est de {due}.");
                lines.Add("Par la présente, nous vous mettons en demeure de procéder au paiement " +
                    "dans un délai de 15 jours. À défaut, nous nous verrons contraints " +
                    "d’engager les démarches de recouvrement prévues par nos conditions " +
                    "et par la loi, frais à votre charge.");
                break;
        }
        lines.Add("");
        // Payment details follow the wording at every level, each only when present.
        if (seller.Iban.Length > 0) lines.Add(IbanLine(seller));
        if (document.StructuredReference is { } reference)
            lines.Add("Communication : " + reference);
        lines.AddRange(new[] { "", Signature(seller) });
        return (subject, string.Join("\n", lines));
    }

    /// <summary>Subject and body of the dyno curve message of an
    /// intervention.</summary>
    public static (string Subject, string Body) PowerCurve(Library library,
        Job job)
    {
        var vehicle = library.VehicleOf(job);
        // Without a vehicle or client, the greeting is built from an empty PartyInfo.
        var buyer = vehicle is not null && library.ClientOf(vehicle) is { } client
            ? PartyInfo.FromClient(client) : new PartyInfo();
        var name = vehicle?.DisplayName ?? "votre véhicule";
        var body = string.Join("\n", new[]
        {
            Greeting(buyer),
            "",
            $"Veuillez trouver ci-joint la courbe de puissance de votre {name} avant et après reprogrammation ({job.Title}).",
            "",
            "Bonne route !",
            "",
            Signature(library.Settings.Seller),
        });
        return ("Courbe de puissance — " + name, body);
    }

    /// <summary>The wording of the quick SMS suggestions from an
    /// intervention: ready, reminder, confirmation.</summary>
    public static string QuickMessage(Library library, Job job, string kind)
    {
        var vehicle = library.VehicleOf(job);
        var client = vehicle is not null ? library.ClientOf(vehicle) : null;
        var seller = library.Settings.Seller;
        // Without a shop name the texts sign off as "votre préparateur".
        var shop = seller.DisplayName.Length > 0 ? seller.DisplayName : "votre préparateur";
        // SMS greetings use only the client's first name, unlike the mail greetings.
        var hello = client is null || client.FirstName.Length == 0
            ? "Bonjour," : "Bonjour " + client.FirstName + ",";
        var what = vehicle is not null ? "votre " + vehicle.DisplayName : "votre véhicule";
        // The appointment time is converted to local time before being shown as HH:mm.
        var when = Fmt.Date(job.Date) + " à " + job.Date.ToLocalTime().ToString("HH:mm");
        switch (kind)
        {
            case "ready":
                return $"{hello} {what} est prêt ! Vous pouvez venir le récupérer " +
                    $"quand vous le souhaitez. — {shop}";
            case "reminder":
                return $"{hello} petit rappel : rendez-vous le {when} pour {what} " +
                    $"({job.Title}). À bientôt ! — {shop}";
            case "confirm":
                return $"{hello} votre rendez-vous du {when} pour {what} " +
                    $"({job.Title}) est confirmé. — {shop}";
        }
        // An unknown kind still returns a greeting signed by the shop.
        return hello + " — " + shop;
    }

    /// <summary>Subject and body of the e-mail sent with the workshop
    /// report. No power figure is invented: the stock baseline is kept only
    /// when it is known.</summary>
    public static (string Subject, string Body) JobReport(Library library,
        Job job, bool withCurve)
    {
        var vehicle = library.VehicleOf(job);
        var client = vehicle is not null ? library.ClientOf(vehicle) : null;
        var name = vehicle?.DisplayName ?? "votre véhicule";
        var lines = new List<string>
        {
            Greeting(client is not null ? PartyInfo.FromClient(client) : new PartyInfo()),
            "",
            $"L’intervention sur votre {name} est terminée ({job.Title}).",
            "",
        };
        // The power line appears only when the stock HP is known and above zero and a tuned HP
        // exists. Torque is added only when both torque values are present and the stock torque is
        // above zero.
        if (vehicle is { StockHP: int stockHp } && stockHp > 0 &&
            job.TunedHP is { } tunedHp)
        {
            lines.Add($"Puissance : {stockHp} → {tunedHp} ch" +
                (vehicle.StockNm is { } stockNm && stockNm > 0 && job.TunedNm is { } tunedNm
                    ? $" · Couple : {stockNm} → {tunedNm} Nm" : ""));
        }
        lines.Add(withCurve
            ? "Vous trouverez ci-joint la fiche d’intervention et la courbe de puissance avant / après."
            : "Vous trouverez ci-joint la fiche d’intervention.");
        lines.AddRange(new[]
        {
            "",
            "Le fichier d’origine de votre calculateur est archivé : un retour à l’origine reste possible à tout moment.",
            "",
            "Bonne route !",
            "",
            Signature(library.Settings.Seller),
        });
        return ("Votre " + name + " est prêt — rapport d’intervention",
            string.Join("\n", lines));
    }

    /// <summary>
    /// The levels match Reminder: 1 and 2 name the reminders, anything else the formal demand.
    /// </summary>
    public static string ReminderLabel(int level) => level switch
    {
        1 => "Rappel aimable",
        2 => "Second rappel",
        _ => "Mise en demeure",
    };
}
