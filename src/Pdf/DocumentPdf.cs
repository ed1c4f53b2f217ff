/*
 * Builds the default file name and the A4 PDF bytes for a billing document, which may be a quote,
 * a credit note or an invoice, using QuestPDF. Generate first collects its inputs: the seller, the
 * buyer resolved through the library's client, the footer, the totals, whether VAT is charged, and
 * a title chosen from the kind. It then describes one page layout inside a single Document.Create
 * call and renders it with GeneratePdf. The content column stacks, in order, the parties,
 * references, line table, totals, mentions, payment box, notes and footer text. The private
 * helpers DateLine, TotalLine and Party draw the repeated pieces.
 */
using SolveLin.Core.Billing;
using SolveLin.Core.Models;
using SolveLin.Core.Storage;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SolveLin.Core.Pdf;

public static class DocumentPdf
{
    /// <summary>Nom par défaut <c>N° — Client.pdf</c>.</summary>
    public static string DefaultName(BillingDocument d, Client? client = null)
    {
        // BuyerInfo receives the optional client, which may be null, and its DisplayName becomes
        // the second part of the name.
        var buyer = d.BuyerInfo(client).DisplayName;
        // Empty parts are filtered out so no dangling separator remains. Number "F-12" with buyer
        // "Dupont" gives "F-12 — Dupont.pdf". An unnumbered document whose buyer name is empty
        // gives the kind label followed by " brouillon.pdf".
        return string.Join(" — ", new[] { d.Number ?? DocumentKind.Label(d.Kind) + " brouillon", buyer }
            .Where(s => s.Length > 0)) + ".pdf";
    }

    /// <summary>
    /// Looks the client up in the library by the document's ClientUuid, then delegates to the
    /// overload above.
    /// </summary>
    public static string DefaultName(Library library, BillingDocument d) =>
        DefaultName(d, library.Client(d.ClientUuid));

    /// <summary>Le PDF d'un document — A4, mentions obligatoires.</summary>
    public static byte[] Generate(Library library, BillingDocument d)
    {
        // Runs before any QuestPDF layout is described.
        PdfKit.Configure();
        var settings = library.Settings;
        // A seller stored on the document takes precedence; the library settings' seller is used
        // only when it is null.
        var seller = d.Seller ?? settings.Seller;
        var buyer = d.BuyerInfo(library.Client(d.ClientUuid));
        // Quotes use their own footer text. Every other kind takes the general footer, which is
        // later left out for credit notes.
        var footer = d.Kind == "quote" ? settings.QuoteFooter : settings.Footer;
        var totals = d.Totals;
        // When charges is false, each line shows "—" as its rate and the totals print a single VAT
        // line of zero instead of the per-rate breakdown.
        var charges = VatMode.ChargesVat(d.VatModeValue);
        // Any kind other than "quote" or "credit" is titled as an invoice.
        var title = d.Kind switch
        {
            "quote" => "DEVIS",
            "credit" => "NOTE DE CRÉDIT",
            _ => "FACTURE",
        };

        // A single page definition. QuestPDF flows the content onto as many pages as needed and
        // repeats the header and footer on each one.
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginHorizontal(40);
                page.MarginVertical(34);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(PdfKit.BaseStyle.FontSize(9));

                page.Header().PaddingBottom(18).Row(row =>
                {
                    row.RelativeItem().AlignLeft().Element(c =>
                    {
                        // HasLogo guards the null-forgiving access to Branding.Shared.Logo.
                        // Without a logo, a text wordmark at size 24 is drawn instead.
                        if (PdfKit.HasLogo)
                            c.MaxWidth(180).MaxHeight(56).Image(Branding.Shared.Logo!).FitArea();
                        else PdfKit.Wordmark(c, 24);
                    });
                    row.AutoItem().AlignRight().Column(col =>
                    {
                        col.Spacing(3);
                        col.Item().AlignRight().Text(title).FontSize(20).Black().Italic()
                            .FontColor(PdfKit.Accent);
                        // The font list gives monospace fallbacks; an unnumbered document shows
                        // BROUILLON in place of a number.
                        col.Item().AlignRight().Text(d.Number ?? "BROUILLON").FontSize(11).Bold()
                            .FontFamily("Consolas", "Menlo", "Courier New");
                        // A document with no issue date shows the current date, so a draft's date
                        // changes each time it is regenerated.
                        DateLine(col, "Date", d.IssueDate ?? DateTime.Now);
                        // The due date appears only on invoices and the validity date only on
                        // quotes; the service date appears on any kind that has one.
                        if (d.Kind == "invoice" && d.DueDate.HasValue) DateLine(col, "Échéance", d.DueDate.Value);
                        if (d.Kind == "quote" && d.ValidUntil.HasValue) DateLine(col, "Valable jusqu’au", d.ValidUntil.Value);
                        if (d.ServiceDate.HasValue) DateLine(col, "Prestation", d.ServiceDate.Value);
                        col.Item().AlignRight().Text(text =>
                        {
                            text.DefaultTextStyle(s => s.FontSize(8).FontColor(PdfKit.Grey));
                            // Page number and total are filled in by QuestPDF at render time, so
                            // each repeated header shows its own page.
                            text.Span("Page "); text.CurrentPageNumber(); text.Span("/"); text.TotalPages();
                        });
                    });
                });

                page.Content().Column(col =>
                {
                    col.Item().PaddingBottom(14).Row(row =>
                    {
                        row.Spacing(20);
                        row.RelativeItem().Element(c => Party(c, seller, "ÉMETTEUR", false));
                        // Only the buyer block is boxed, and on credit notes its heading names the
                        // credited client.
                        row.RelativeItem().Element(c => Party(c, buyer,
                            d.Kind == "credit" ? "CLIENT CRÉDITÉ" : "CLIENT", true));
                    });

                    // This block appears only when there is a vehicle label or a related number.
                    if (d.VehicleLabel.Length > 0 || d.RelatedNumber != null)
                        col.Item().PaddingBottom(12).Column(refs =>
                        {
                            refs.Spacing(3);
                            if (d.VehicleLabel.Length > 0)
                                refs.Item().Text("Véhicule : " + d.VehicleLabel).SemiBold();
                            // For a credit note, RelatedNumber "F-12" with a RelatedDate gives
                            // "Note de crédit relative à la facture F-12 du <date>.", and without
                            // a date just "…F-12.". On other kinds the number is presented as the
                            // quote being followed.
                            if (d.RelatedNumber is { } rel)
                                refs.Item().Text(d.Kind == "credit"
                                    ? $"Note de crédit relative à la facture {rel}" +
                                      (d.RelatedDate is { } rd ? $" du {Fmt.Date(rd)}" : "") + "."
                                    : $"Suivant notre devis {rel}.").SemiBold();
                        });

                    col.Item().Table(table =>
                    {
                        // One flexible description column plus five fixed widths, in the same
                        // order as the header labels: quantity, unit price, discount, VAT and net
                        // total.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn();
                            c.ConstantColumn(40); c.ConstantColumn(74); c.ConstantColumn(44);
                            c.ConstantColumn(40); c.ConstantColumn(80);
                        });
                        // The table header repeats on each page when the table breaks across
                        // pages.
                        table.Header(h =>
                        {
                            static IContainer Head(IContainer x) => x.Background(PdfKit.Ink).PaddingVertical(6).PaddingHorizontal(4);
                            h.Cell().Element(Head).PaddingLeft(4).Text("DESCRIPTION").FontSize(7.5f).ExtraBold().FontColor(Colors.White);
                            foreach (var label in new[] { "QTÉ", "PU HTVA", "REMISE", "TVA" })
                                h.Cell().Element(Head).AlignRight().Text(label).FontSize(7.5f).ExtraBold().FontColor(Colors.White);
                            h.Cell().Element(Head).PaddingRight(4).AlignRight().Text("TOTAL HTVA").FontSize(7.5f).ExtraBold().FontColor(Colors.White);
                        });
                        // Each line fills exactly six cells in the column order. QuestPDF places
                        // cells left to right and wraps, so adding or dropping a cell here without
                        // changing ColumnsDefinition shifts every following row.
                        static IContainer Cell(IContainer x) => x.BorderBottom(0.5f).BorderColor(PdfKit.Line).PaddingVertical(6).PaddingHorizontal(4);
                        foreach (var line in d.Lines)
                        {
                            table.Cell().Element(Cell).PaddingLeft(4).Text(line.Description).FontSize(8.5f);
                            table.Cell().Element(Cell).AlignRight().Text(Fmt.Decimal(line.Quantity)).FontSize(8.5f);
                            table.Cell().Element(Cell).AlignRight().Text(Fmt.Money(line.UnitCents)).FontSize(8.5f);
                            // A zero discount leaves the cell blank rather than printing a zero
                            // rate.
                            table.Cell().Element(Cell).AlignRight().Text(line.DiscountPercent == 0 ? "" : Fmt.Rate(line.DiscountPercent)).FontSize(8.5f);
                            table.Cell().Element(Cell).AlignRight().Text(charges ? Fmt.Rate(line.VatRate) : "—").FontSize(8.5f);
                            // The net amount comes from the line as is; nothing here recomputes it
                            // from quantity, price or discount.
                            table.Cell().Element(Cell).PaddingRight(4).AlignRight().Text(Fmt.Money(line.NetCents)).FontSize(8.5f).SemiBold();
                        }
                    });

                    // ShowEntire keeps the totals block from being split across two pages.
                    col.Item().PaddingTop(12).ShowEntire().AlignRight().Width(250).Column(t =>
                    {
                        t.Spacing(4);
                        TotalLine(t, "Total HTVA", Fmt.Money(totals.NetCents));
                        // Each VAT slice prints its rate, its taxable base and the VAT amount.
                        if (charges)
                            foreach (var slice in totals.Vat)
                                TotalLine(t, $"TVA {Fmt.Rate(slice.Rate)} sur {Fmt.Money(slice.BaseCents)}", Fmt.Money(slice.VatCents));
                        else TotalLine(t, "TVA", Fmt.Money(0));
                        t.Item().LineHorizontal(1).LineColor(PdfKit.Ink);
                        t.Item().Row(r =>
                        {
                            r.RelativeItem().AlignRight().AlignMiddle().Text(d.Kind == "credit" ? "TOTAL CRÉDITÉ TVAC" : "TOTAL TVAC").FontSize(10).ExtraBold();
                            r.ConstantItem(100).AlignRight().Text(Fmt.Money(totals.GrossCents)).FontSize(14).Black().FontColor(PdfKit.Accent);
                        });
                    });

                    col.Item().PaddingTop(10).Column(m =>
                    {
                        m.Spacing(3);
                        // Only a non-null mention returned by VatMode for this VAT mode is
                        // printed.
                        if (VatMode.Mention(d.VatModeValue) is { } mention)
                            m.Item().Text(mention).FontSize(8).SemiBold();
                        // The VAT reversal notice is printed only on credit notes that charge VAT.
                        if (d.Kind == "credit" && charges)
                            m.Item().Text("TVA à reverser à l’État dans la mesure où elle a été initialement déduite.").FontSize(8).SemiBold();
                        if (d.Kind == "quote")
                        {
                            // Without ValidUntil, the text states a 30-day validity; no date is
                            // computed. A blank signature line follows.
                            m.Item().Text("Devis valable " + (d.ValidUntil is { } until ? "jusqu’au " + Fmt.Date(until) : "30 jours") +
                                ". Bon pour accord (date et signature) :").FontSize(8.5f);
                            m.Item().PaddingTop(26).Width(200).LineHorizontal(0.8f).LineColor(PdfKit.Line);
                        }
                    });

                    // The payment box is drawn only for invoices and is kept whole on one page.
                    if (d.Kind == "invoice")
                        col.Item().PaddingTop(12).ShowEntire().Background(PdfKit.Soft).Padding(10)
                            .Row(r =>
                            {
                                r.RelativeItem().Column(p =>
                                {
                                    p.Spacing(3);
                                    p.Item().Text("PAIEMENT").FontSize(7.5f).ExtraBold().FontColor(PdfKit.Accent);
                                    p.Item().Text("À régler " + (d.DueDate is { } due ? "avant le " + Fmt.Date(due) : "à réception") + " par virement :");
                                    // The BIC is appended only when present, and only inside the
                                    // IBAN line, which itself needs an IBAN.
                                    if (seller.Iban.Length > 0) p.Item().Text("IBAN : " + seller.Iban + (seller.Bic.Length == 0 ? "" : "  ·  BIC : " + seller.Bic)).SemiBold();
                                    if (d.StructuredReference is { } reference) p.Item().Text("Communication : " + reference).FontSize(9.5f).Bold().FontFamily("Consolas", "Menlo", "Courier New");
                                });
                                // The QR column is added only when PaymentQr.Svg returns something
                                // for this document.
                                if (PaymentQr.Svg(d) is { } qr)
                                    r.ConstantItem(96).AlignMiddle().Column(q =>
                                    {
                                        q.Item().Width(86).Height(86).AlignCenter().Svg(qr);
                                        q.Item().AlignCenter().Text("Scannez pour payer").FontSize(6.5f).FontColor(PdfKit.Grey);
                                    });
                                // A rotated "PAYÉE" stamp is added when the status is exactly
                                // "paid".
                                if (d.Status == "paid")
                                    r.AutoItem().AlignMiddle().Rotate(-8).Border(2).BorderColor("#1A9A4D")
                                        .PaddingHorizontal(10).PaddingVertical(4)
                                        .Text("PAYÉE").FontSize(18).Black().FontColor("#1A9A4D");
                            });

                    if (d.Notes.Length > 0)
                        col.Item().PaddingTop(10).Text(d.Notes).FontSize(8.5f);
                    // Credit notes never print the footer, even when a general footer is set.
                    if (footer.Length > 0 && d.Kind != "credit")
                        col.Item().PaddingTop(14).Text(footer).FontSize(7).FontColor(PdfKit.Grey);
                });

                // The page footer joins the seller's non-empty fields with " · ". The address
                // lines are first joined with commas, so an empty address list disappears
                // entirely.
                page.Footer().Column(f =>
                {
                    f.Spacing(4);
                    f.Item().LineHorizontal(1.2f).LineColor(PdfKit.Accent);
                    var parts = new[] { seller.DisplayName, string.Join(", ", seller.AddressLines),
                        seller.VatNumber.Length == 0 ? "" : "TVA " + seller.VatNumber,
                        seller.Iban.Length == 0 ? "" : "IBAN " + seller.Iban, seller.Email, seller.Phone }
                        .Where(s => s.Length > 0);
                    f.Item().AlignCenter().Text(string.Join(" · ", parts)).FontSize(7).FontColor(PdfKit.Grey);
                });

                // Watermark brouillon — une facture sans n° n'a pas de force légale.
                if (d.IsDraft)
                    page.Foreground().AlignCenter().AlignMiddle().Rotate(-35)
                        .Text("BROUILLON — SANS VALEUR").FontSize(54).Black().FontColor("#1FFF0000");
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Prints one right-aligned header row, with a grey label and the date in short format.
    /// </summary>
    private static void DateLine(ColumnDescriptor col, string label, DateTime date) =>
        col.Item().AlignRight().Text(text =>
        {
            text.Span(label + " : ").FontSize(9).FontColor(PdfKit.Grey);
            text.Span(Fmt.ShortDate(date)).FontSize(9);
        });

    /// <summary>
    /// The value column is fixed at 100, the same width as the amount in the TOTAL TVAC row, so all
    /// amounts line up.
    /// </summary>
    private static void TotalLine(ColumnDescriptor col, string label, string value) =>
        col.Item().Row(r =>
        {
            r.RelativeItem().AlignRight().Text(label).FontSize(9).FontColor(PdfKit.Grey);
            r.ConstantItem(100).AlignRight().Text(value).FontSize(9.5f).SemiBold();
        });

    /// <summary>
    /// Renders one party block: a heading, the display name, and then only the fields that are
    /// non-empty.
    /// </summary>
    private static void Party(IContainer container, PartyInfo party, string title, bool boxed)
    {
        if (boxed)
            container = container.Background(PdfKit.Soft).Padding(10);
        container.Column(c =>
        {
            c.Spacing(2);
            c.Item().PaddingBottom(2).Text(title).FontSize(7.5f).ExtraBold().FontColor(PdfKit.Accent);
            // An empty display name is shown as a dash so the block never starts blank.
            c.Item().Text(party.DisplayName.Length == 0 ? "—" : party.DisplayName).FontSize(10.5f).Bold();
            // The person's name is added under the display name only when the party has both a
            // company and a name.
            if (party.Company.Length > 0 && party.Name.Length > 0) c.Item().Text(party.Name);
            foreach (var line in party.AddressLines) c.Item().Text(line);
            if (party.VatNumber.Length > 0) c.Item().Text("TVA : " + party.VatNumber).SemiBold();
            if (party.Email.Length > 0) c.Item().Text(party.Email).FontSize(8.5f).FontColor(PdfKit.Grey);
            if (party.Phone.Length > 0) c.Item().Text(party.Phone).FontSize(8.5f).FontColor(PdfKit.Grey);
        });
    }
}
