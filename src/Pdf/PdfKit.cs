using System.IO;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SolveLin.Core.Pdf;

/// <summary>
/// Shared look for every PDF: one palette, the wordmark and the base text style.
///
/// The accent colour and logo come from Branding.Shared (the Branding for the
/// current tenant), so a tenant's PDFs carry its own letterhead.
/// </summary>
internal static class PdfKit
{
    public const string Ink  = "#1A1A1A";
    public const string Grey = "#737373";
    public const string Line = "#DBDBDB";
    public const string Soft = "#F6F6F6";

    private static bool _configured;
    private static byte[] _defaultLogo;

    public static void Configure()
    {
        // Later calls are no-ops, so callers may invoke this before every render.
        if (_configured) return;
        QuestPDF.Settings.License = LicenseType.Community;
        // With this off, QuestPDF draws text whose glyphs are missing from the fonts instead of
        // throwing while the document is generated.
        QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;
        _configured = true;
    }

    // --- tenant-aware brand values ---

    /// <summary>The current tenant's accent colour.</summary>
    public static string Accent => SolveLin.Core.Branding.Shared.Accent;

    /// <summary>True when the current tenant has its own logo.</summary>
    public static bool HasLogo =>
        SolveLin.Core.Branding.Shared.Logo is { Length: > 0 };

    /// <summary>
    /// The fonts are tried in order, so machines without Segoe UI fall back to Arial, then
    /// Helvetica.
    /// </summary>
    public static TextStyle BaseStyle =>
        TextStyle.Default.FontFamily("Segoe UI", "Arial", "Helvetica Neue", "Helvetica")
                 .FontColor(Ink);

    /// <summary>The default wordmark PNG — resolved once from Core's embedded resources.</summary>
    public static byte[] DefaultLogo
    {
        get
        {
            // The first read is cached for the process, so every later call returns the same
            // array.
            if (_defaultLogo is not null) return _defaultLogo;
            // The manifest name must match exactly; if the resource is absent the stream is null
            // and CopyTo throws rather than returning an empty logo.
            using var s = typeof(PdfKit).Assembly.GetManifestResourceStream("logo.png")!;
            using var m = new MemoryStream(); s.CopyTo(m);
            return _defaultLogo = m.ToArray();
        }
    }

    /// <summary>Brand wordmark; `color` is the ink colour of the name, the "+" uses the accent.</summary>
    public static void Wordmark(IContainer container, float size, string color = Ink)
    {
        container.Text(t =>
        {
            t.Span("RALSARIO").Italic().Black().FontSize(size).FontColor(color);
            // Accent is read on each call, so the "+" follows the current tenant.
            t.Span("+").Italic().Black().FontSize(size).FontColor(Accent);
        });
    }

    /// <summary>One-decimal figure in Belgian French format (35,5).</summary>
    public static string Dec1(double v) => v.ToString("0.0", Fmt.Culture);
}
