/*
 * Builds a one-page A4 PDF that compares a job's stock and tuned power curves, or returns null
 * when PowerCurve.For yields no curve for the job. Generate reaches the vehicle and its client
 * through the Library and draws the chart as SVG from a CurveChartModel. It then lays out vehicle
 * details and peak figures through the private helpers Info, Peaks and Percent. Branding.Shared
 * and PdfKit.HasLogo together decide whether the header, centre mark, logo handed to the chart and
 * footer use the company's logo and name or the built-in defaults. DefaultName proposes a matching
 * file name.
 */
using SolveLin.Core.Models;
using SolveLin.Core.Storage;
using SolveLin.Core.Tools;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SolveLin.Core.Pdf;

/// <summary>Document unique : un PDF de courbe porte toujours sur un seul dossier.</summary>
public static class PowerCurvePdf
{
    /// <summary>
    /// Only non-empty parts are joined, so missing vehicle fields leave no double spaces: with no
    /// brand, model "M", plate "P" and stage "Stage 1", the result is "Courbe M P Stage 1.pdf".
    /// </summary>
    public static string DefaultName(Library library, Job job)
    {
        var v = library.VehicleOf(job);
        // "—" marks a job without a stage. It is dropped from the name here, and in the tuned
        // block it becomes the generic title REPROGRAMMATION.
        var stage = job.Stage == "—" ? "" : job.Stage;
        return string.Join(" ", new[] { "Courbe", v?.Brand ?? "", v?.Model ?? "", v?.Plate ?? "", stage }
                   .Where(s => s.Length > 0)) + ".pdf";
    }

    public static byte[]? Generate(Library library, Job job)
    {
        var curve = PowerCurve.For(library, job);
        // With no curve there is nothing to draw, so the caller gets null instead of a PDF.
        if (curve is null) return null;

        PdfKit.Configure();
        var vehicle = library.VehicleOf(job);
        // The client is found only through the vehicle, so a job without a vehicle shows neither,
        // and Info prints "—" for the vehicle fields.
        var client = vehicle is null ? null : library.ClientOf(vehicle);

        var model = new CurveChartModel(curve);
        var brand = Branding.Shared;
        // With a logo, both the header tagline and the footer carry the uppercased company name. A
        // null name becomes an empty string, which makes the footer leave out its centre text.
        var tagline = PdfKit.HasLogo ? (brand.CompanyName ?? "").ToUpperInvariant() : "VOTRE MOTEUR MÉRITE UN PRÉPARATEUR.";
        var footer  = PdfKit.HasLogo ? (brand.CompanyName ?? "").ToUpperInvariant() : "SOLVELIN.EXAMPLE";
        // Sets the text colour on the accent-coloured tuned header band, chosen by the branding
        // flag so the title stays readable.
        var onAccent = brand.OnAccentIsBlack ? Colors.Black : Colors.White;

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginHorizontal(40);
                page.MarginVertical(34);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(PdfKit.BaseStyle.FontSize(9));

                page.Content().Column(col =>
                {
                    // ---- bandeau d’en-tête
                    col.Item().PaddingBottom(26).Row(r =>
                    {
                        r.AutoItem().Width(3).Height(22).Background(PdfKit.Accent);
                        r.AutoItem().PaddingLeft(8).Column(c =>
                        {
                            c.Item().Text("C O U R B E S").FontSize(8).Medium().FontColor(PdfKit.Grey);
                            c.Item().Text("DE PUISSANCE").FontSize(9).Black().LetterSpacing(0.1f);
                        });
                        r.RelativeItem().AlignRight().AlignMiddle()
                            .Text(tagline).FontSize(9).ExtraBold().Italic().LetterSpacing(0.1f);
                    });

                    col.Item().PaddingBottom(18).AlignCenter().Element(c =>
                    {
                        // The logo is limited to 220×54 points and scaled to fit that area.
                        // Without a logo, the PdfKit wordmark is drawn at size 34 instead.
                        if (PdfKit.HasLogo)
                            c.MaxWidth(220).MaxHeight(54).Image(brand.Logo!).FitArea();
                        else PdfKit.Wordmark(c, 34);
                    });
                    // The SVG callback receives the size actually allotted (440 points high, the
                    // padded column width), so the chart is drawn to that exact box.
                    col.Item().PaddingBottom(26).PaddingHorizontal(6).Height(440)
                        .Svg(size => model.Svg(size.Width, size.Height, PdfKit.Ink, PdfKit.Accent, "#D1D1D1",
                                               PdfKit.HasLogo ? brand.Logo : PdfKit.DefaultLogo));

                    // ---- identification
                    col.Item().PaddingBottom(14).Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Spacing(2);
                            Info(c, "Marque", vehicle?.Brand);
                            Info(c, "Modèle", vehicle?.Model);
                            Info(c, "Motorisation", vehicle?.Engine);
                            Info(c, "Calculateur", vehicle?.Ecu);
                        });
                        r.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Spacing(2);
                            var plate = vehicle?.Plate;
                            // The plate row appears only when the plate is non-empty. It is
                            // uppercased, unlike the left-hand fields, which always print and fall
                            // back to "—".
                            if (plate is { Length: > 0 }) Info(c, "Plaque", plate.ToUpperInvariant(), true);
                            if (client is not null) Info(c, "Client", client.FullName, true);
                            Info(c, "Date", Fmt.Date(job.Date), true);
                            Info(c, "Carburant", vehicle?.Fuel, true);
                        });
                    });

                    // ---- chiffres : origine / après / gain
                    col.Item().Row(r =>
                    {
                        r.Spacing(14);
                        r.RelativeItem().Element(c => Peaks(c, "ORIGINE", PdfKit.Ink, Colors.White, PowerCurve.Peaks(curve.Stock)));
                        r.RelativeItem().Element(c => Peaks(c, job.Stage == "—" ? "REPROGRAMMATION" : $"REPROG · {job.Stage.ToUpperInvariant()}",
                                                            PdfKit.Accent, onAccent, PowerCurve.Peaks(curve.Tuned)));
                        r.ConstantItem(104).Column(c =>
                        {
                            c.Spacing(4);
                            c.Item().Text("GAIN").FontSize(8).ExtraBold().FontColor(PdfKit.Grey);
                            c.Item().Text($"+{curve.GainHP} ch").FontSize(18).Italic().Black().FontColor(PdfKit.Accent);
                            c.Item().Text($"+{curve.GainNm} Nm").FontSize(14).Italic().Black().FontColor(PdfKit.Accent);
                            // Relative gains for power and torque, each left empty by Percent when
                            // its stock value is not positive.
                            c.Item().Text(Percent(curve.GainHP, curve.StockHP) + " · " + Percent(curve.GainNm, curve.StockNm))
                                .FontSize(7.5f).SemiBold().FontColor(PdfKit.Grey);
                        });
                    });
                });

                page.Footer().Column(f =>
                {
                    f.Item().PaddingBottom(10).Text("Courbes indicatives, établies à partir des puissances et " +
                            "couples maximums d’origine et après reprogrammation. Elles illustrent le gain obtenu " +
                            "et ne remplacent pas un relevé sur banc de puissance.")
                        .FontSize(7).Italic().FontColor(PdfKit.Grey);
                    f.Item().Row(r =>
                    {
                        // filet vermeil, nom en pied, filet vermeil — le sceau SolveLin
                        r.RelativeItem().AlignMiddle().LineHorizontal(1.5f).LineColor(PdfKit.Accent);
                        // When there is no footer text, the two accent rules simply meet, because
                        // both are relative items sharing the width.
                        if (footer.Length > 0)
                            r.AutoItem().PaddingHorizontal(8).Text(footer).FontSize(8).ExtraBold().LetterSpacing(0.2f);
                        r.RelativeItem().AlignMiddle().LineHorizontal(1.5f).LineColor(PdfKit.Accent);
                    });
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Prints one "label : value" line in bold, substituting "—" for null or empty values. Setting
    /// right aligns it for the right-hand column.
    /// </summary>
    private static void Info(ColumnDescriptor c, string label, string? value, bool right = false)
    {
        var row = c.Item();
        if (right) row = row.AlignRight();
        row.Text(t =>
        {
            t.Span(label + " : ").FontColor(PdfKit.Grey);
            t.Span(string.IsNullOrEmpty(value) ? "—" : value!).Bold();
        });
    }

    /// <summary>
    /// A coloured title band over a soft panel giving peak power and torque with their rpm. The
    /// font list gives monospace fallbacks so the figures line up.
    /// </summary>
    private static void Peaks(IContainer container, string title, string color, string onColor, CurvePeaks? peaks)
    {
        container.Column(c =>
        {
            c.Item().Background(color).PaddingHorizontal(8).PaddingVertical(5)
                .Text(title).FontSize(8).ExtraBold().FontColor(onColor);
            c.Item().Background(PdfKit.Soft).Padding(8).Column(p =>
            {
                p.Spacing(3);
                p.Item().Text($"Pmax : {PdfKit.Dec1(peaks.PowerHP)} ch @ {peaks.PowerRpm} tr/mn")
                    .FontSize(8.5f).Medium().FontFamily("Consolas", "Menlo", "Courier New");
                p.Item().Text($"Cmax : {PdfKit.Dec1(peaks.TorqueNm)} Nm @ {peaks.TorqueRpm} tr/mn")
                    .FontSize(8.5f).Medium().FontFamily("Consolas", "Menlo", "Courier New");
            });
        });
    }

    /// <summary>
    /// Rounds half away from zero: gain 45 on basis 150 gives "+30 %", and gain 1 on basis 8 (12.5)
    /// gives "+13 %". A basis of zero or less returns "" so no division happens.
    /// </summary>
    private static string Percent(int gain, int basis) =>
        basis <= 0 ? "" : $"+{(int)System.Math.Round((double)gain / basis * 100, MidpointRounding.AwayFromZero)} %";
}
