/*
 * Renders invoices, quotes, credit notes, job sheets and power curves to PDF and reads the text
 * back with PdfPig to check what each page shows. It then builds a yearly accounting export and
 * inspects its ZIP entries and CSV contents. Each test works on one local library, opened per test
 * instance and filled by the base class's helpers. The export test's figures chain together: an
 * issued invoice, a partial credit note, a draft that must stay out, and an expense with a
 * receipt.
 */
using System.IO.Compression;
using SolveLin.Core.Billing;
using SolveLin.Core.Models;
using SolveLin.Core.Pdf;
using SolveLin.Core.Storage;
using UglyToad.PdfPig;
using Xunit;

namespace SolveLin.Core.Tests;

public class PdfTests : TempRoot
{
    private readonly Library _library;

    // Opened once the base class has set the test's root.
    public PdfTests() => _library = new Library(LibraryId.Local);

    /// <summary>
    /// Closes the library before running the base cleanup, the reverse of construction order.
    /// </summary>
    public override void Dispose()
    {
        _library.Dispose();
        base.Dispose();
    }

    /// <summary>The text of each page, read back from the PDF.</summary>
    private static List<string> Pages(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // The extracted text loses the layout's spacing, which is why some expected strings join a
        // label and a value with no space.
        return document.GetPages().Select(p => p.Text).ToList();
    }

    [Fact]
    public async Task An_issued_invoice_shows_its_number_client_total_IBAN_and_reference()
    {
        var (client, job) = Sample(_library);
        var invoice = await IssuedInvoice(_library, job);

        var text = Assert.Single(Pages(DocumentPdf.Generate(_library, invoice)));
        Assert.Contains("FACTURE", text);
        Assert.Contains(invoice.Number, text);
        Assert.Contains("Exemple Démo", text);
        // The total is 49900 cents, formatted by Fmt.Money and matched directly after its label.
        Assert.Contains("TOTAL TVAC" + Fmt.Money(49900), text);
        Assert.Contains("IBAN : BE68 5390 0754 7034", text);
        Assert.Contains("Communication : " + invoice.StructuredReference, text);
        Assert.Contains("Scannez pour payer", text);
        Assert.Contains("Page 1/1", text);
        // The draft mention, checked in the quote test, must not appear on an issued invoice.
        Assert.DoesNotContain("BROUILLON", text);
        Assert.Equal($"{invoice.Number} — Exemple Démo.pdf", DocumentPdf.DefaultName(_library, invoice));
    }

    [Fact]
    public async Task Quotes_credit_notes_and_drafts_carry_their_own_mentions()
    {
        var (client, job) = Sample(_library);
        var draft = BillingService.DraftFrom(_library, job, "quote");
        var text = Assert.Single(Pages(DocumentPdf.Generate(_library, draft)));
        Assert.Contains("DEVIS", text);
        Assert.Contains("BROUILLON — SANS VALEUR", text);
        Assert.Contains("Bon pour accord", text);
        Assert.DoesNotContain("PAIEMENT", text);
        // A draft has no number yet, so its default name is built from the kind and the client
        // through the overload that takes the client.
        Assert.Equal("Devis brouillon — Exemple Démo.pdf", DocumentPdf.DefaultName(draft, client));

        var invoice = await IssuedInvoice(_library, job);
        var credit = BillingService.CreditNoteFor(_library, invoice);
        await BillingService.Validate(_library, credit, null);
        text = Assert.Single(Pages(DocumentPdf.Generate(_library, credit)));
        Assert.Contains("NOTE DE CRÉDIT", text);
        Assert.Contains($"Note de crédit relative à la facture {invoice.Number}", text);
        Assert.Contains("TOTAL CRÉDITÉ TVAC", text);
        // A credit note carries no payment QR block.
        Assert.DoesNotContain("Scannez pour payer", text);
    }

    [Fact]
    public async Task A_long_invoice_runs_over_pages_that_repeat_the_header()
    {
        var (client, job) = Sample(_library);
        // Sixty lines of 1000 cents at 21 % are enough to overflow one page.
        var invoice = Draft(_library, "invoice", client, Enumerable.Range(0, 60).Select(_ => (1000, 21.0)).ToArray());
        await BillingService.Validate(_library, invoice, null);

        var pages = Pages(DocumentPdf.Generate(_library, invoice));
        Assert.True(pages.Count >= 2);
        for (var i = 0; i < pages.Count; i++)
        {
            Assert.Contains($"Page {i + 1}/{pages.Count}", pages[i]);
            Assert.Contains("DESCRIPTION", pages[i]);
            Assert.Contains(invoice.Number, pages[i]);
        }
        Assert.Contains("TOTAL TVAC", pages[^1]);
        // Split minus one counts the occurrences of Prestation on a page. The total over all pages
        // must be 60, one per line, so a line lost or repeated at a page break fails.
        Assert.Equal(60, pages.Sum(p => p.Split("Prestation").Length - 1));
    }

    [Fact]
    public void The_job_sheet_shows_client_vehicle_job_power_and_file_hashes()
    {
        var (client, job) = Sample(_library);
        var vehicle = _library.VehicleOf(job)!;

        var text = Assert.Single(Pages(JobSheetPdf.Generate(_library, job)));
        Assert.Contains("FICHE D'INTERVENTION", text);
        Assert.Contains("Exemple Démo", text);
        Assert.Contains("Volkswagen Golf 7 GTD", text);
        Assert.Contains("Plaque 1-ABC-123", text);
        Assert.Contains("Pack All In · Stage 1", text);
        Assert.Contains("184  →  225 ch", text);
        foreach (var file in _library.FilesOf(vehicle))
            Assert.Contains("SHA-256 " + file.Sha256, text);
        Assert.Equal($"RALSARIO+ Démo 1-ABC-123 {job.Date.ToLocalTime():yyyy-MM-dd}.pdf", JobSheetPdf.DefaultName(_library, job));
    }

    [Fact]
    public void The_power_curve_PDF_shows_the_chart_and_the_peaks()
    {
        var (client, job) = Sample(_library);
        var pdf = PowerCurvePdf.Generate(_library, job)!;

        var text = Assert.Single(Pages(pdf));
        Assert.Contains("Pmax : 225,0 ch", text);
        Assert.Contains("Cmax : 380,0 Nm", text);
        // +41 ch is the gain from stock 184 to tuned 225, the same figures the job sheet prints.
        Assert.Contains("+41 ch", text);
        // The chart's own labels come from the SVG.
        Assert.Contains("Vitesse moteur (tr/mn)", text);
        Assert.Equal("Courbe Volkswagen Golf 7 GTD 1-ABC-123 Stage 1.pdf", PowerCurvePdf.DefaultName(_library, job));
        job.TunedHP = null;
        // Without a tuned power there is no curve to draw, so Generate returns null.
        Assert.Null(PowerCurvePdf.Generate(_library, job));
    }

    [Fact]
    public async Task The_accounting_export_holds_journals_VAT_summary_PDFs_UBL_and_receipts()
    {
        var (client, job) = Sample(_library);
        var invoice = await IssuedInvoice(_library, job);
        // Marks the whole 49900 cents as paid before the credit note is made.
        BillingService.RecordPayment(invoice, 49900, DateTime.Today);
        var credit = BillingService.CreditNoteFor(_library, invoice);
        // Replaces the credit note's lines with one 10000-cent line at 21 %, so it credits 100,00
        // of base and 21,00 of VAT.
        credit.Lines = [new DocumentLine { UnitCents = 10000, VatRate = 21 }];
        await BillingService.Validate(_library, credit, null);
        // This draft must stay out of the journals, so the PDF and UBL folders hold only two files
        // each: the invoice and the credit note.
        Draft(_library, "invoice", client, (1000, 21));
        var receipt = Path.Combine(Root, "facture.pdf");
        File.WriteAllText(receipt, "reçu");
        var expense = new Expense { Supplier = "Pièces SA", Reference = "A-12", NetCents = 10000, VatCents = 2100, Category = "goods" };
        _library.Add(expense);
        _library.AttachReceipt(expense, receipt);
        _library.Save();

        var period = AccountingPeriod.Current(PeriodKind.Year);
        var zip = Path.Combine(Root, "export.zip");
        AccountingExport.Write(_library, period, zip);

        using var archive = ZipFile.OpenRead(zip);
        var root = $"Export comptable {DateTime.Today.Year}/";
        var names = archive.Entries.Select(e => e.FullName).ToList();
        foreach (var name in new[] { "Journal des ventes", "Journal des achats", "Encaissements", "Récapitulatif TVA" })
            Assert.Contains($"{root}{name} {period.FileLabel}.csv", names);
        Assert.Contains(names, n => n.StartsWith(root + "Balance âgée clients au "));
        Assert.Contains($"{root}Listing annuel clients assujettis {DateTime.Today.Year}.csv", names);
        Assert.Equal(2, names.Count(n => n.StartsWith(root + "PDF/") && n.EndsWith(".pdf")));
        Assert.Equal(2, names.Count(n => n.StartsWith(root + "Peppol UBL/") && n.EndsWith(".xml")));
        var stored = Assert.Single(archive.Entries, e => e.FullName.StartsWith(root + "Achats/"));
        Assert.Equal($"{root}Achats/{expense.Date.ToLocalTime():yyyy-MM-dd} Pièces SA A-12.pdf", stored.FullName);

        string Csv(string name)
        {
            using var reader = new StreamReader(archive.GetEntry(root + name + " " + period.FileLabel + ".csv")!.Open());
            return reader.ReadToEnd();
        }
        var sales = Csv("Journal des ventes");
        Assert.Contains($"{invoice.Number};Exemple Démo;BE0123.456.749;TVA belge;412,40;86,60;", sales);
        // Totals net the credit note against the invoice: base 412,40 − 100,00 = 312,40, VAT 86,60
        // − 21,00 = 65,60, and 312,40 + 65,60 = 378,00 over the two issued documents.
        Assert.Contains(";TOTAL;2 document(s);;;;;;;;;;;312,40;65,60;378,00", sales);
        var vat = Csv("Récapitulatif TVA");
        Assert.Contains("03;Opérations à 21 % (base);412,40", vat);
        Assert.Contains("49;Notes de crédit émises (base);100,00", vat);
        Assert.Contains("81;Achats de marchandises, matières premières (base);100,00", vat);
        // Tax due is sales VAT less the credit note's VAT and the purchase VAT: 86,60 − 21,00 −
        // 21,00 = 44,60.
        Assert.Contains("71;Taxe due à l’État;44,60", vat);
    }
}
