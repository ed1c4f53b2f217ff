/*
 * Exercises billing over a local Library: drafts built from a job or a quote, totals per VAT rate,
 * numbering patterns and their counters, the rules that Validate enforces, credit notes, and
 * payments and statuses. It also covers the outputs made from issued documents: the EPC payment
 * QR, Peppol UBL XML and French mail texts. Each test gets its own Library, opened in the
 * constructor under the root that TempRoot prepares and closed before the base class's Dispose
 * runs. The Sample, Draft and IssuedInvoice helpers of the base class supply a client, a job
 * priced 499.00 with 21 % VAT, and issued invoices for that job, so most of the figures below
 * follow from that price.
 */
using System.Xml.Linq;
using SolveLin.Core.Billing;
using SolveLin.Core.Models;
using SolveLin.Core.Storage;
using Xunit;

namespace SolveLin.Core.Tests;

public class BillingTests : TempRoot
{
    /// <summary>
    /// xUnit builds a new instance for each test, so no documents or counters carry over from one
    /// test to another.
    /// </summary>
    private readonly Library _library;

    // Opened once the base class has set the test's root.
    public BillingTests() => _library = new Library(LibraryId.Local);

    public override void Dispose()
    {
        // The library is closed first because it was opened under the base class's root.
        _library.Dispose();
        base.Dispose();
    }

    [Fact]
    public void Drafts_take_the_VAT_out_of_the_job_price_and_total_by_rate()
    {
        var (client, job) = Sample(_library);
        var invoice = BillingService.DraftFrom(_library, job, "invoice");
        var line = Assert.Single(invoice.Lines);
        Assert.Equal("Pack All In · Stage 1\nVolkswagen Golf 7 GTD · 2.0 TDI 184 · 1-ABC-123", line.Description);
        // The job price of 49900 includes VAT: 49900 / 1.21 = 41239.67, which rounds to 41240 net,
        // and the VAT is the rest, 8660.
        Assert.Equal(41240, line.UnitCents);
        Assert.Equal((41240, 8660, 49900), (invoice.Totals.NetCents, invoice.Totals.VatCents, invoice.Totals.GrossCents));
        Assert.Equal("Volkswagen Golf 7 GTD · 1-ABC-123 · WVWZZZAUZJW000000", invoice.VehicleLabel);
        Assert.Equal(client.Uuid, invoice.ClientUuid);
        Assert.True(invoice.IsDraft);

        var quote = Draft(_library, "quote", client, (1005, 21), (50, 21), (1000, 6), (999, 0));
        quote.Lines = quote.Lines.Append(new DocumentLine { Quantity = 2.5, UnitCents = 1999, DiscountPercent = 10, VatRate = 6 }).ToList();
        var totals = quote.Totals;
        // At 21 % the net is 1005 + 50 = 1055, and 221.55 rounds to 222 VAT. At 6 % the net is
        // 1000 + 2.5 × 1999 × 0.9 = 1000 + 4497.75 → 5498, with 330 VAT. The 0 % line keeps 999.
        Assert.Equal(new[] { new VatBreakdown(21, 1055, 222), new VatBreakdown(6, 5498, 330), new VatBreakdown(0, 999, 0) }, totals.Vat);
        // Net 7552 plus VAT 222 + 330.
        Assert.Equal(7552 + 552, totals.GrossCents);
        // Under reverse charge, the same lines fall into one 0 % group with no VAT.
        Assert.Equal(new[] { new VatBreakdown(0, 7552, 0) }, new DocumentTotals(quote.Lines, VatMode.ReverseCharge).Vat);

        var fromQuote = BillingService.InvoiceFrom(_library, quote);
        Assert.Equal(quote.Lines.Select(l => (l.Description, l.UnitCents, l.VatRate)), fromQuote.Lines.Select(l => (l.Description, l.UnitCents, l.VatRate)));
        Assert.Equal(quote.Uuid, fromQuote.RelatedUuid);
        Assert.Equal("invoice", fromQuote.Kind);

        _library.Settings.VatModeValue = VatMode.Franchise;
        // In franchise mode no VAT is taken out, so the line keeps the full job price.
        Assert.Equal(49900, BillingService.LineFor(_library, job, _library.Settings).UnitCents);
    }

    [Fact]
    public async Task Issuing_numbers_by_pattern_and_period_from_the_local_counters()
    {
        var (client, job) = Sample(_library);
        var today = DateTime.Today;
        var first = await IssuedInvoice(_library, job);
        var second = await IssuedInvoice(_library, job);
        // The default invoice pattern numbers by year, starting at 1 and padded to four digits.
        Assert.Equal($"F{today.Year}-0001", first.Number);
        Assert.Equal($"F{today.Year}-0002", second.Number);
        Assert.Equal((2, today.Year.ToString()), (second.Counter!.Value, second.Period));
        Assert.Equal(Numbering.StructuredReference(today.Year, 2), second.StructuredReference);
        // Invoices fall due 15 days after the day they are issued, and the seller and buyer
        // parties are set on them at that point.
        Assert.Equal(today.AddDays(15).ToUniversalTime(), second.DueDate);
        Assert.Equal("issued", second.Status);
        Assert.Equal("Atelier Tuning SRL", second.Seller.DisplayName);
        Assert.Equal("BE0123.456.749", second.Buyer.VatNumber);

        // With month tokens the counter runs per month, stored under "quote|yyyy-MM", and
        // QuoteStart 40 sets where it begins.
        _library.Settings.QuotePattern = "D{AA}{MM}-{N:3}";
        _library.Settings.QuoteStart = 40;
        var quote = Draft(_library, "quote", client, (1000, 21));
        await BillingService.Validate(_library, quote, null);
        Assert.Equal($"D{today:yy}{today:MM}-040", quote.Number);
        Assert.Equal(today.AddDays(30).ToUniversalTime(), quote.ValidUntil);
        Assert.Equal(40, _library.Settings.LocalCounters[$"quote|{today:yyyy-MM}"]);

        _library.Settings.QuoteStart = 1;
        var next = Draft(_library, "quote", client, (1000, 21));
        await BillingService.Validate(_library, next, null);
        // Lowering QuoteStart afterwards does not restart the sequence: the next quote takes 41,
        // after the stored 40.
        Assert.EndsWith("-041", next.Number);

        var invoice = BillingService.InvoiceFrom(_library, quote);
        await BillingService.Validate(_library, invoice, null);
        // Issuing an invoice made from a quote marks the quote invoiced, and a later outcome no
        // longer changes it.
        Assert.Equal("invoiced", quote.Status);
        BillingService.SetQuoteOutcome(quote, "refused");
        Assert.Equal("invoiced", quote.Status);
    }

    [Fact]
    public void Patterns_give_the_number_and_the_period_of_their_tokens()
    {
        var march = new DateTime(2026, 3, 9);
        // {N:4} pads the counter to four digits.
        Assert.Equal("F2026-0007", Numbering.Format("F{AAAA}-{N:4}", 7, march));
        // A width smaller than the number, or no width at all, keeps every digit, and {AA} gives
        // two digits of the year.
        Assert.Equal("26/03-12345-12345", Numbering.Format("{AA}/{MM}-{N:2}-{N}", 12345, march));
        // The period follows the finest date token: a month gives "yyyy-MM", with a four-digit
        // year even from {AA}; a year alone gives "yyyy"; and no date token gives "all".
        Assert.Equal("2026-03", Numbering.Period("{AA}{MM}{N}", march));
        Assert.Equal("2026", Numbering.Period("F{AAAA}{N}", march));
        Assert.Equal("all", Numbering.Period("F{N:5}", march));
        Assert.Null(Numbering.Problem("F{AAAA}-{N:4}"));
        // Problem returns a message for a pattern without {N}, for a month without a year, and for
        // the last pattern, although it has every token.
        Assert.NotNull(Numbering.Problem("F{AAAA}"));
        Assert.NotNull(Numbering.Problem("F{MM}-{N}"));
        Assert.NotNull(Numbering.Problem("FACTURE-NUMERO-{AAAA}-{MM}-{N:4}"));
    }

    [Fact]
    public void Structured_references_carry_their_mod_97_check_digits()
    {
        // Year 26 and counter 00000007 form 2600000007, and 2600000007 mod 97 = 76, which becomes
        // the last two digits: 260/0000/007 + 76.
        Assert.Equal("+++260/0000/00776+++", Numbering.StructuredReference(2026, 7));
        // A remainder of 0 is written 97.
        var zero = Enumerable.Range(1, 200).First(n => (2600000000UL + (ulong)n) % 97 == 0);
        Assert.Equal($"+++260/0000/{zero:D3}97+++", Numbering.StructuredReference(2026, zero));
        // Two digits of the year, eight of the counter.
        Assert.Equal(Numbering.StructuredReference(2026, 7), Numbering.StructuredReference(2126, 100_000_007));
    }

    [Fact]
    public async Task Every_billing_rule_refuses_and_leaves_a_draft_without_a_number()
    {
        var (client, job) = Sample(_library);
        // Refused also checks that the counters are unchanged, so a refused draft uses up no
        // number.
        async Task Refused(BillingDocument document, string message, string? token = null)
        {
            var counters = _library.Settings.LocalCountersJson;
            var e = await Assert.ThrowsAsync<BillingException>(() => BillingService.Validate(_library, document, token));
            Assert.Equal(message, e.Message);
            Assert.True(document.IsDraft);
            Assert.Equal("draft", document.Status);
            Assert.Null(document.Counter);
            Assert.Equal(counters, _library.Settings.LocalCountersJson);
        }

        var issued = await IssuedInvoice(_library, job);
        // A document that is already issued cannot be validated again.
        await Assert.ThrowsAsync<BillingException>(() => BillingService.Validate(_library, issued, null));
        await Refused(Draft(_library, "invoice", client), BillingException.NoLines.Message);
        // Lines of +1000 and −1000 add up to a zero total, which is refused.
        await Refused(Draft(_library, "invoice", client, (1000, 21), (-1000, 21)), BillingException.ZeroTotal.Message);
        await Refused(Draft(_library, "invoice", null, (1000, 21)), BillingException.NoBuyer.Message);

        var credit = Draft(_library, "credit", client, (1000, 21));
        // A credit note needs an issued invoice: first none is linked, then a draft one is.
        await Refused(credit, BillingException.InvoiceNotIssued.Message);
        credit.RelatedUuid = Draft(_library, "invoice", client, (1000, 21)).Uuid;
        await Refused(credit, BillingException.InvoiceNotIssued.Message);
        credit.RelatedUuid = issued.Uuid;
        credit.Lines = [new DocumentLine { UnitCents = 50000, VatRate = 21 }];
        // 50000 net at 21 % is 60500, above the invoice's 49900, which is the amount the message
        // quotes.
        await Refused(credit, BillingException.CreditTooHigh(49900).Message);

        _library.Settings.InvoicePattern = "F-{AAAA}";
        await Refused(Draft(_library, "invoice", client, (1000, 21)), Numbering.Problem("F-{AAAA}")!);
        _library.Settings.InvoicePattern = "F{AAAA}-{N:4}";

        // Given a token, validation goes through the server, and at this address it gets no
        // answer, so the draft is refused with NeedsConnection.
        Environment.SetEnvironmentVariable("RALSARIO_SERVER", "http://127.0.0.1:9");
        await Refused(Draft(_library, "invoice", client, (1000, 21)), BillingException.NeedsConnection.Message, "token");

        var seller = _library.Settings.Seller;
        seller.City = "";
        seller.Iban = "";
        _library.Settings.Seller = seller;
        // Missing seller fields are named in French, here the address and the IBAN.
        await Refused(Draft(_library, "invoice", client, (1000, 21)), BillingException.SellerIncomplete(["adresse", "IBAN"]).Message);
    }

    [Fact]
    public async Task Credit_notes_are_capped_at_what_is_left_of_the_invoice_and_settle_it()
    {
        var (client, job) = Sample(_library);
        var invoice = await IssuedInvoice(_library, job);

        var first = BillingService.CreditNoteFor(_library, invoice);
        Assert.Equal(invoice.Uuid, first.RelatedUuid);
        Assert.Equal(invoice.Number, first.RelatedNumber);
        Assert.Equal("BE0123.456.749", first.Buyer.VatNumber);
        first.Lines = [new DocumentLine { UnitCents = 10000, VatRate = 21 }];
        await BillingService.Validate(_library, first, null);
        Assert.Equal($"NC{DateTime.Today.Year}-0001", first.Number);
        // A credit note of 10000 net is 12100 with VAT; it leaves 49900 − 12100 = 37800 due, and
        // the invoice stays issued.
        Assert.Equal((12100, "issued", 37800), (invoice.CreditedCents, invoice.Status, invoice.DueCents));

        // RecordPayment sets the amount paid so far, here all that is due, so the invoice becomes
        // paid.
        BillingService.RecordPayment(invoice, 37800, DateTime.Today);
        Assert.Equal("paid", invoice.Status);
        Assert.Equal(0, invoice.DueCents);

        var rest = BillingService.CreditNoteFor(_library, invoice);
        // A credit note for the rest is refused while it exceeds 37800, which is what the first
        // note left, whatever has been paid.
        var e = await Assert.ThrowsAsync<BillingException>(() => BillingService.Validate(_library, rest, null));
        Assert.Equal(BillingException.CreditTooHigh(37800).Message, e.Message);
        // 31240 net × 1.21 = 37800.4, which rounds to 37800, so the credits reach the full 49900
        // and the invoice becomes credited.
        rest.Lines = [new DocumentLine { UnitCents = 31240, VatRate = 21 }];
        await BillingService.Validate(_library, rest, null);
        Assert.Equal(("credited", 49900), (invoice.Status, invoice.CreditedCents));
        // Recording 0 clears the payment date but leaves a credited invoice credited.
        BillingService.RecordPayment(invoice, 0, DateTime.Today);
        Assert.Equal("credited", invoice.Status);
        Assert.Null(invoice.PaidDate);
    }

    [Fact]
    public async Task Payments_and_outcomes_set_the_statuses_the_rules_give()
    {
        var (client, job) = Sample(_library);
        var invoice = await IssuedInvoice(_library, job);
        Assert.False(invoice.IsOverdue);

        // A payment replaces the amount paid rather than adding to it: 20000 leaves 29900 due;
        // 60000 pays in full, with the amount due floored at 0; and −5 counts as 0, so the invoice
        // is issued again with 49900 due.
        BillingService.RecordPayment(invoice, 20000, DateTime.Today);
        Assert.Equal(("issued", 29900), (invoice.Status, invoice.DueCents));
        BillingService.RecordPayment(invoice, 60000, DateTime.Today);
        Assert.Equal(("paid", 0), (invoice.Status, invoice.DueCents));
        BillingService.RecordPayment(invoice, -5, DateTime.Today);
        Assert.Equal(("issued", 0, 49900), (invoice.Status, invoice.PaidCents, invoice.DueCents));

        // An unpaid invoice whose due date has passed is overdue.
        invoice.DueDate = DateTime.Today.AddDays(-1).ToUniversalTime();
        Assert.True(invoice.IsOverdue);

        // A full credit note settles the invoice, so it is no longer overdue; the credit note
        // itself can then be marked paid.
        var credit = BillingService.CreditNoteFor(_library, invoice);
        await BillingService.Validate(_library, credit, null);
        BillingService.RecordPayment(credit, 49900, DateTime.Today);
        Assert.Equal("paid", credit.Status);
        Assert.False(invoice.IsOverdue);

        var quote = Draft(_library, "quote", client, (1000, 21));
        // An outcome on a draft quote is ignored; once the quote is issued, the outcome sets its
        // status, and on an invoice it does nothing.
        BillingService.SetQuoteOutcome(quote, "accepted");
        Assert.Equal("draft", quote.Status);
        await BillingService.Validate(_library, quote, null);
        BillingService.SetQuoteOutcome(quote, "accepted");
        Assert.Equal("accepted", quote.Status);
        BillingService.SetQuoteOutcome(invoice, "accepted");
        Assert.Equal("credited", invoice.Status);
    }

    [Fact]
    public async Task Payment_QR_holds_the_EPC_transfer_of_an_unpaid_issued_invoice()
    {
        var (client, job) = Sample(_library);
        var seller = _library.Settings.Seller;
        seller.Company = "Renard Performance & Préparation";
        _library.Settings.Seller = seller;
        var draft = BillingService.DraftFrom(_library, job, "invoice");
        // A draft has no payment QR.
        Assert.Null(PaymentQr.Payload(draft));
        var invoice = await IssuedInvoice(_library, job);
        // After 99.00 has been paid, the QR asks for the 400.00 still due.
        BillingService.RecordPayment(invoice, 9900, DateTime.Today);

        var payload = PaymentQr.Payload(invoice);
        // In order, the lines are the service tag, the version, character set 1 (UTF-8), the SCT
        // transfer, the BIC, the beneficiary name with its accent and ampersand kept as they are,
        // the IBAN, the amount, two empty fields and the structured reference.
        Assert.Equal(string.Join("\n", "BCD", "002", "1", "SCT", "GKCCBEBB", "Renard Performance & Préparation",
            "BE68539007547034", "EUR400.00", "", "", invoice.StructuredReference), payload);
        Assert.Contains("<svg", PaymentQr.Svg(invoice));
        // Read back as a reader that follows the declared character set (1, UTF-8) does.
        using var image = SkiaSharp.SKBitmap.Decode(PaymentQr.Png(payload));
        // The code is black and white, so the red channel alone serves as the gray level;
        // PureBarcode tells ZXing that the image holds nothing but the code.
        var gray = image.Pixels.Select(p => p.Red).ToArray();
        var reader = new ZXing.BarcodeReaderGeneric { Options = { CharacterSet = "UTF-8", PureBarcode = true } };
        Assert.Equal(payload, reader.Decode(new ZXing.RGBLuminanceSource(gray, image.Width, image.Height,
            ZXing.RGBLuminanceSource.BitmapFormat.Gray8))?.Text);

        BillingService.RecordPayment(invoice, 49900, DateTime.Today);
        // A fully paid invoice gets neither a payload nor an SVG, and neither does a quote.
        Assert.Null(PaymentQr.Payload(invoice));
        Assert.Null(PaymentQr.Svg(invoice));
        var quote = Draft(_library, "quote", client, (1000, 21));
        await BillingService.Validate(_library, quote, null);
        Assert.Null(PaymentQr.Payload(quote));
    }

    [Fact]
    public async Task Peppol_UBL_of_an_invoice_and_of_its_credit_note()
    {
        var (client, job) = Sample(_library);
        var invoice = await IssuedInvoice(_library, job);
        XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        var xml = XDocument.Parse(PeppolUbl.Make(_library, invoice));
        Assert.Equal("Invoice", xml.Root!.Name.LocalName);
        Assert.Equal(invoice.Number, xml.Root.Element(cbc + "ID")!.Value);
        // 380 is the UBL type code for a commercial invoice.
        Assert.Equal("380", xml.Root.Element(cbc + "InvoiceTypeCode")!.Value);
        // The endpoints come as the seller's and then the buyer's, each a Belgian number without
        // its BE prefix.
        Assert.Equal(new[] { "0987654321", "0123456749" }, xml.Descendants(cbc + "EndpointID").Select(e => e.Value));
        // Amounts are written with two decimals and a dot.
        Assert.Equal("499.00", xml.Descendants(cbc + "PayableAmount").Single().Value);
        Assert.Equal(invoice.StructuredReference, xml.Descendants(cbc + "PaymentID").Single().Value);
        // The last Name is the item name: the first line of the job's description, without the
        // vehicle line.
        Assert.Equal("Pack All In · Stage 1", xml.Descendants(cbc + "Name").Last().Value);
        Assert.Equal($"{invoice.Number} — Peppol UBL.xml", PeppolUbl.DefaultName(invoice));

        var credit = BillingService.CreditNoteFor(_library, invoice);
        credit.VatModeValue = VatMode.ReverseCharge;
        await BillingService.Validate(_library, credit, null);
        var note = XDocument.Parse(PeppolUbl.Make(_library, credit));
        Assert.Equal("CreditNote", note.Root!.Name.LocalName);
        Assert.Equal(invoice.Number, note.Descendants(cbc + "ID").First(e => e.Parent!.Name.LocalName == "InvoiceDocumentReference").Value);
        // A reverse-charge credit note refers back to the invoice number, uses tax category AE and
        // carries no payment means.
        Assert.Equal("AE", note.Descendants(cbc + "ID").First(e => e.Parent!.Name.LocalName == "TaxCategory").Value);
        Assert.Empty(note.Descendants(cbc + "PaymentMeansCode"));
    }

    [Fact]
    public async Task Peppol_refuses_quotes_drafts_and_buyers_without_a_known_VAT_number()
    {
        var (client, job) = Sample(_library);
        var draft = BillingService.DraftFrom(_library, job, "invoice");
        // Make refuses drafts and quotes; for an invoice it needs a buyer VAT number from a known
        // country, quoting the number when the country is unknown, and it needs a seller VAT
        // number.
        Assert.Equal("Validez d’abord le document.", Assert.Throws<BillingException>(() => PeppolUbl.Make(_library, draft)).Message);
        var quote = Draft(_library, "quote", client, (1000, 21));
        await BillingService.Validate(_library, quote, null);
        Assert.Throws<BillingException>(() => PeppolUbl.Make(_library, quote));

        var invoice = await IssuedInvoice(_library, job);
        invoice.Buyer = new PartyInfo { Name = "Particulier" };
        Assert.Contains("pas de numéro de TVA", Assert.Throws<BillingException>(() => PeppolUbl.Make(_library, invoice)).Message);
        invoice.Buyer = new PartyInfo { Name = "Ailleurs", VatNumber = "XX123456789" };
        Assert.Contains("XX123456789", Assert.Throws<BillingException>(() => PeppolUbl.Make(_library, invoice)).Message);
        invoice.Seller = new PartyInfo { Name = "Sans TVA" };
        Assert.Contains("Votre numéro de TVA", Assert.Throws<BillingException>(() => PeppolUbl.Make(_library, invoice)).Message);
    }

    [Fact]
    public void Peppol_endpoints_follow_the_country_of_the_VAT_number()
    {
        // Normalising drops spaces and dots and upper-cases the country prefix.
        Assert.Equal("BE0123456789", PeppolUbl.NormalizedVat("be 0123.456.789"));
        // Belgian numbers use scheme 0208 with ten digits; a nine-digit number gets a leading 0,
        // and too few digits give null.
        Assert.Equal(("0208", "0123456789"), PeppolUbl.Endpoint("BE 123.456.789"));
        Assert.Equal(("0208", "0123456789"), PeppolUbl.Endpoint("BE0123.456.789"));
        Assert.Null(PeppolUbl.Endpoint("BE 12.345"));
        // A French number uses scheme 9957 and keeps its normalised form, prefix included; a
        // country without a scheme gives null.
        Assert.Equal(("9957", "FR12345678901"), PeppolUbl.Endpoint("FR 12 345 678 901"));
        Assert.Null(PeppolUbl.Endpoint("US123456789"));
        Assert.Null(PeppolUbl.Endpoint("BE1"));
    }

    [Fact]
    public async Task Messages_are_filled_from_the_documents_and_records()
    {
        var (client, job) = Sample(_library);
        var invoice = await IssuedInvoice(_library, job);

        // Subject and body are French, filled in from the invoice number, the seller, the buyer's
        // full name, the gross amount, the IBAN grouped by four with its BIC, and the structured
        // reference.
        var (subject, body) = MailTemplates.Document(_library, invoice);
        Assert.Equal($"Facture {invoice.Number} — Atelier Tuning SRL", subject);
        Assert.StartsWith("Bonjour Exemple Démo,", body);
        Assert.Contains($"facture n° {invoice.Number} d’un montant de {Fmt.Money(49900)} TVAC", body);
        Assert.Contains("IBAN : BE68 5390 0754 7034 (BIC GKCCBEBB)", body);
        Assert.Contains("Communication : " + invoice.StructuredReference, body);
        BillingService.RecordPayment(invoice, 49900, DateTime.Today);
        // Once the invoice is paid, the text says so; a quote's body carries the link it is given,
        // and a credit note's body names its invoice.
        Assert.Contains("Cette facture est réglée", MailTemplates.Document(_library, invoice).Body);

        var quote = Draft(_library, "quote", client, (1000, 21));
        Assert.Contains("https://lien/devis", MailTemplates.Document(_library, quote, "https://lien/devis").Body);
        var credit = BillingService.CreditNoteFor(_library, invoice);
        Assert.Contains("relative à la facture " + invoice.Number, MailTemplates.Document(_library, credit).Body);

        BillingService.RecordPayment(invoice, 9900, DateTime.Today);
        // With the paid amount set to 99.00, 400.00 remains, and the second reminder quotes it;
        // level 0 gives the formal-notice subject, and levels 1 to 3 are labelled from the
        // friendly reminder to the formal notice.
        Assert.Equal("Rappel — facture " + invoice.Number, MailTemplates.Reminder(_library, invoice, 1).Subject);
        Assert.Contains($"Le montant restant dû est de {Fmt.Money(40000)}.", MailTemplates.Reminder(_library, invoice, 2).Body);
        Assert.StartsWith("Mise en demeure", MailTemplates.Reminder(_library, invoice, 0).Subject);
        Assert.Equal(new[] { "Rappel aimable", "Second rappel", "Mise en demeure" }, new[] { 1, 2, 3 }.Select(MailTemplates.ReminderLabel));

        Assert.Equal("Courbe de puissance — Volkswagen Golf 7 GTD", MailTemplates.PowerCurve(_library, job).Subject);
        // Quick messages greet the client by first name and are signed with the seller's name; an
        // unknown kind leaves only the greeting and the signature.
        Assert.Equal("Bonjour Exemple, votre Volkswagen Golf 7 GTD est prêt ! Vous pouvez venir le récupérer quand vous le souhaitez. — Atelier Tuning SRL",
            MailTemplates.QuickMessage(_library, job, "ready"));
        Assert.Contains($"rendez-vous le {Fmt.Date(job.Date)} à ", MailTemplates.QuickMessage(_library, job, "reminder"));
        Assert.Equal("Bonjour Exemple, — Atelier Tuning SRL", MailTemplates.QuickMessage(_library, job, "autre"));

        var report = MailTemplates.JobReport(_library, job, true).Body;
        // The job report gives power and torque before and after; with true, it also mentions the
        // before-and-after power curve, and without a stock power the power line is left out.
        Assert.Contains("Puissance : 184 → 225 ch · Couple : 380 → 450 Nm", report);
        Assert.Contains("courbe de puissance avant / après", report);
        _library.VehicleOf(job)!.StockHP = null;
        Assert.DoesNotContain("Puissance :", MailTemplates.JobReport(_library, job, false).Body);
    }
}
