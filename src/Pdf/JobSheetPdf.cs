/*
 * Builds an A4 intervention sheet as PDF bytes with QuestPDF, and proposes a file name for it.
 * Both public methods get the vehicle from the job and the client from that vehicle, so a job
 * without a vehicle also has no client. Generate stacks a header, client and vehicle blocks, the
 * service block, two power panels, file traceability and optional notes, then adds a signature
 * footer. These are drawn through the private Block, Pair, PairText and Power helpers. The shared
 * branding decides whether the header and footer show the logo and company name or the built-in
 * wordmark and slogan.
 */
using SolveLin.Core.Models;
using SolveLin.Core.Storage;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SolveLin.Core.Pdf;

/// <summary>
/// Fiche d'intervention (chip-tuning) : logo entreprise (ou marque) en en-tête, bloc client,
/// bloc véhicule, prestation, tableau de puissance et traçabilité des fichiers avec SHA-256.
/// </summary>
public static class JobSheetPdf
{
    /// <summary>Nom de fichier suggéré pour l'enregistrement, ex. <c>RALSARIO+ Nom Plaque 2030-05-30.pdf</c>.</summary>
    public static string DefaultName(Library library, Job job)
    {
        var vehicle = library.VehicleOf(job);
        var client = vehicle is null ? null : library.ClientOf(vehicle);
        // UTC dates are converted to local time so the name carries the local day; Local and
        // Unspecified dates are formatted as they stand.
        var shown = job.Date.Kind == DateTimeKind.Utc ? job.Date.ToLocalTime() : job.Date;

        string[] parts = { "RALSARIO+", client?.LastName ?? "", vehicle?.Plate ?? "", shown.ToString("yyyy-MM-dd") };
        // Empty parts are dropped so a missing client or plate does not leave double spaces, e.g.
        // no client gives "RALSARIO+ AB123CD 2030-05-30.pdf".
        return string.Join(" ", parts.Where(s => s.Length > 0)) + ".pdf";
    }

    /// <summary>
    /// Returns the finished PDF as a byte array produced by GeneratePdf; the caller decides where
    /// to store it.
    /// </summary>
    public static byte[] Generate(Library library, Job job)
    {
        // Called on every generation, before any layout is described.
        PdfKit.Configure();

        var vehicle = library.VehicleOf(job);
        var client = vehicle is null ? null : library.ClientOf(vehicle);
        var brand = Branding.Shared;

        // Fichiers de l'intervention (origine puis modifiés) ; à défaut, ceux du véhicule.
        var attached = library.FilesOf(job).Where(f => f.Kind == FileKind.Original).Concat(library.FilesOf(job).Where(f => f.Kind == FileKind.Modified)).ToList();
        // The vehicle's files are used only when the job has none and a vehicle exists; with no
        // vehicle the empty job list is kept. Either way, files of any kind other than original or
        // modified are left out.
        var files = attached.Count > 0 || vehicle is null
            ? attached
            : library.FilesOf(vehicle).Where(f => f.Kind == FileKind.Original).Concat(library.FilesOf(vehicle).Where(f => f.Kind == FileKind.Modified)).ToList();

        // The layout lambdas capture vehicle, client, brand and files from the locals above, so
        // those values are fixed before composition starts.
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                // QuestPDF measures in points by default, so this is a half-inch margin on every
                // side.
                page.Margin(36);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(PdfKit.BaseStyle.FontSize(9.5f).FontColor("#141414"));

                page.Content().Column(col =>
                {
                    col.Spacing(18);
                    col.Item().Column(head =>
                    {
                        head.Item().Row(r =>
                        {
                            r.RelativeItem().Column(c =>
                            {
                                c.Spacing(3);
                                // With a logo, the image is capped at 170 by 48 and scaled to fit
                                // that box, and the company name appears only when set; without
                                // one, the wordmark and two fixed lines take its place.
                                if (PdfKit.HasLogo)
                                {
                                    c.Item().MaxWidth(170).MaxHeight(48).Image(brand.Logo).FitArea();
                                    if (!string.IsNullOrEmpty(brand.CompanyName))
                                        c.Item().Text(brand.CompanyName!).FontSize(9).SemiBold().FontColor(PdfKit.Grey);
                                }
                                else
                                {
                                    c.Item().Element(e => PdfKit.Wordmark(e, 26, "#141414"));
                                    c.Item().Text("Reprogrammation moteur sur mesure").FontSize(9).FontColor(PdfKit.Grey);
                                    c.Item().Text("www.solvelin.example").FontSize(9).SemiBold().FontColor(PdfKit.Accent);
                                }
                            });
                            r.AutoItem().AlignRight().Column(c =>
                            {
                                c.Spacing(2);
                                c.Item().AlignRight().Text("FICHE D'INTERVENTION").FontSize(14).Black().Italic();
                                c.Item().AlignRight().Text(Fmt.Date(job.Date, true)).FontSize(10).FontColor(PdfKit.Grey);
                                // The invariant culture keeps the uppercase status the same
                                // whatever the machine's culture is.
                                c.Item().AlignRight().Text(job.Status.ToUpperInvariant()).FontSize(8).ExtraBold().FontColor(PdfKit.Accent);
                            });
                        });
                        // A 3-point accent bar, 18 points under the header row, separates the
                        // header from the body.
                        head.Item().PaddingTop(18).Height(3).Background(PdfKit.Accent);
                    });

                    col.Item().Row(r =>
                    {
                        r.Spacing(16);
                        // Both blocks are relative items of equal weight, so client and vehicle
                        // share the width evenly.
                        r.RelativeItem().Element(c => Block(c, "Client", b =>
                        {
                            // Without a client, the block still draws, showing only its title.
                            if (client is null) return;
                            b.Item().Text(client.FullName).FontSize(11).Bold();
                            // Each optional client field prints only when non-empty, so a client
                            // with only a name shows a single bold line.
                            if (client.Company.Length > 0) b.Item().Text(client.Company);
                            if (client.FullAddress.Length > 0) b.Item().Text(client.FullAddress);
                            if (client.Phone.Length > 0) b.Item().Text(client.Phone);
                            if (client.Email.Length > 0) b.Item().Text(client.Email);
                            if (client.VatNumber.Length > 0) b.Item().Text($"TVA : {client.VatNumber}");
                        }));
                        r.RelativeItem().Element(c => Block(c, "Véhicule", b =>
                        {
                            if (vehicle is null) return;
                            b.Item().Text(vehicle.DisplayName).FontSize(11).Bold();
                            // Pair hides empty values, so only known vehicle details get a row; a
                            // null Year becomes "" and is hidden too.
                            Pair(b, "Motorisation", vehicle.Engine);
                            Pair(b, "Année", vehicle.Year?.ToString() ?? "");
                            Pair(b, "Plaque", vehicle.Plate.ToUpperInvariant());
                            Pair(b, "VIN", vehicle.Vin);
                            Pair(b, "Calculateur", vehicle.Ecu);
                            // Mileage comes from the job, not the vehicle; for example 123456
                            // prints as Fmt.Number's rendering followed by " km", and null hides
                            // the row.
                            Pair(b, "Kilométrage", job.Mileage is { } km ? $"{Fmt.Number(km)} km" : "");
                        }));
                    });

                    col.Item().Element(c => Block(c, "Prestation", b =>
                    {
                        b.Item().Row(r =>
                        {
                            r.RelativeItem().Text(job.Title).FontSize(12).Bold();
                            // A job without a price shows no amount here and also no payment line
                            // below.
                            if (job.Price is { } price) r.AutoItem().Text(Fmt.Euro(price)).FontSize(14).Black();
                        });
                        b.Item().Row(r =>
                        {
                            r.Spacing(16);
                            // The em dash serves as the "no value" marker for Tool and ReadMethod,
                            // and a row equal to it is skipped.
                            if (job.Tool != "—") r.AutoItem().Element(e => PairText(e, "Outil", job.Tool));
                            if (job.ReadMethod != "—") r.AutoItem().Element(e => PairText(e, "Lecture", job.ReadMethod));
                            if (job.Price is not null) r.AutoItem().Element(e => PairText(e, "Paiement", job.Paid ? "Réglé" : "À régler"));
                        });
                    }));

                    col.Item().Row(r =>
                    {
                        r.Spacing(12);
                        // Stock figures come from the vehicle and tuned figures from the job; with
                        // no vehicle, stock is null and shows as a dash.
                        r.RelativeItem().Element(c => Power(c, "Puissance", "ch", vehicle?.StockHP, job.TunedHP));
                        r.RelativeItem().Element(c => Power(c, "Couple", "Nm", vehicle?.StockNm, job.TunedNm));
                    });

                    col.Item().Element(c => Block(c, "Traçabilité des fichiers", b =>
                    {
                        // Even when the list is empty, the archive note below is still printed.
                        if (files.Count == 0) b.Item().Text("Aucun fichier enregistré").FontColor(PdfKit.Grey);
                        foreach (var file in files)
                        {
                            b.Item().Column(fc =>
                            {
                                fc.Item().Row(r =>
                                {
                                    // The fixed 34-point badge column matches the left padding of
                                    // the hash line, so each hash lines up under its file name.
                                    r.ConstantItem(34).Text(FileKind.Badge(file.Kind)).FontSize(7).ExtraBold().FontColor(file.Kind == FileKind.Modified ? PdfKit.Accent : PdfKit.Grey);
                                    r.RelativeItem().Text(file.OriginalName).FontSize(9).SemiBold();
                                    r.AutoItem().Text(Fmt.Bytes(file.Size)).FontSize(8).FontColor(PdfKit.Grey);
                                });
                                // The font list gives monospace fallbacks, so the hash digits keep
                                // an even width whichever font is installed.
                                fc.Item().PaddingLeft(34).Text($"SHA-256 {file.Sha256}").FontSize(6.5f).FontColor(PdfKit.Grey).FontFamily("Consolas", "Menlo", "Courier New");
                            });
                        }
                        b.Item().PaddingTop(2).Text("Le fichier d'origine est archivé et permet un retour à l'origine à tout moment.").FontSize(8).Italic().FontColor(PdfKit.Grey);
                    }));

                    // An empty Notes string leaves out the remarks block entirely.
                    if (job.Notes.Length > 0)
                    {
                        col.Item().Element(c => Block(c, "Remarques", b => b.Item().Text(job.Notes)));
                    }
                });

                page.Footer().Row(r =>
                {
                    r.RelativeItem().Column(c =>
                    {
                        c.Item().Text("Signature client").FontSize(8).FontColor(PdfKit.Grey);
                        c.Item().PaddingTop(30).Width(180).LineHorizontal(1).LineColor(PdfKit.Line);
                    });
                    // With a logo, the footer shows the company name, or nothing if it is null;
                    // otherwise it shows the fixed slogan.
                    r.AutoItem().AlignBottom().Text(PdfKit.HasLogo ? (brand.CompanyName ?? "") : "Votre moteur mérite un préparateur, pas un amateur.").FontSize(8).ExtraBold().Italic().FontColor(PdfKit.Accent);
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Draws a bordered, padded column with the uppercased title in the accent colour, then lets
    /// the caller append rows; if the content adds nothing, only the title remains.
    /// </summary>
    private static void Block(IContainer container, string title, Action<ColumnDescriptor> content)
    {
        container.Border(1).BorderColor("#E0E0E0").Padding(10).Column(c =>
        {
            c.Spacing(4);
            c.Item().Text(title.ToUpperInvariant()).FontSize(8).ExtraBold().Italic().FontColor(PdfKit.Accent);
            content(c);
        });
    }

    /// <summary>
    /// Skipping empty values here is what lets the vehicle block list only the details that are
    /// filled in.
    /// </summary>
    private static void Pair(ColumnDescriptor c, string label, string value)
    {
        if (value.Length > 0) c.Item().Element(e => PairText(e, label, value));
    }

    /// <summary>
    /// Writes the grey label, a space and the semi-bold value as spans of one text line.
    /// </summary>
    private static void PairText(IContainer c, string label, string value) =>
        c.Text(t =>
        {
            t.Span(label + " ").FontColor(PdfKit.Grey);
            t.Span(value).SemiBold();
        });

    /// <summary>
    /// Shows stock then tuned with the unit, using a dash for a missing value; for example stock
    /// 150 and tuned 190 give "150 → 190 ch" and a gain of "+40 ch".
    /// </summary>
    private static void Power(IContainer container, string title, string unit, int? stock, int? tuned)
    {
        container.Background(PdfKit.Soft).Padding(10).Column(c =>
        {
            c.Spacing(4);
            c.Item().Text(title.ToUpperInvariant()).FontSize(8).ExtraBold().FontColor(PdfKit.Grey);
            c.Item().Row(r =>
            {
                r.AutoItem().AlignBottom().Text(t =>
                {
                    t.Span($"{stock?.ToString() ?? "—"}").FontSize(14).Bold().FontColor(PdfKit.Grey);
                    t.Span("  →  ").FontColor(PdfKit.Grey);
                    t.Span($"{tuned?.ToString() ?? "—"}").FontSize(20).Black().Italic();
                    t.Span(" " + unit).FontColor(PdfKit.Grey);
                });
                // This empty relative item takes up the free width, which pushes the gain to the
                // right edge.
                r.RelativeItem();
                // The gain is shown only when there is a positive stock value and a tuned value; a
                // tuned figure below stock prints its own sign, e.g. stock 150, tuned 140 gives
                // "-10".
                if (stock is > 0 && tuned is { } t)
                    r.AutoItem().AlignBottom().Text($"{t - stock:+0;-0} {unit}").FontSize(12).Black().Italic().FontColor(PdfKit.Accent);
            });
        });
    }
}
