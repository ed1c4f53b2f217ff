/*
 * Holds the organisation's visual identity in one shared mutable instance, filled from the local
 * cache folder by LoadLocal, from the server response by Apply, and from the settings panel by
 * Save or SaveLocalOnly. Apply, Save and SaveLocalOnly persist the result through SaveLocal, which
 * writes branding.json and, when bytes are given, logo.png. They then raise Changed so listeners
 * can repaint. Folder must be set before any disk access, because while it is null the cache paths
 * are null and loading or saving does nothing. The colour helpers at the end turn hex strings into
 * RGB and luminance for the text-contrast choice.
 */
using System.Text.Json;
using SolveLin.Core.Api;
using SolveLin.Core.Sync;

namespace SolveLin.Core;

/// <summary>
/// Ambiance visuelle d'une organisation : couleurs de fond, de surface et de
/// surface haute.
/// </summary>
public record BackgroundMood(string Id, string Label, (byte, byte, byte) Background, (byte, byte, byte) Surface, (byte, byte, byte) SurfaceHigh)
{
    public static readonly BackgroundMood Noir = new("noir", "Noir", (10, 10, 10), (22, 23, 25), (32, 33, 36));

    public static readonly BackgroundMood[] All =
    [
        Noir,
        new("anthracite", "Anthracite", (24, 26, 30), (36, 39, 44), (48, 51, 57)),
        new("nuit", "Bleu nuit", (9, 13, 24), (18, 25, 42), (28, 37, 58)),
        new("foret", "Vert forêt", (9, 17, 13), (18, 30, 24), (28, 42, 34)),
        new("bordeaux", "Bordeaux", (20, 9, 12), (34, 18, 22), (47, 27, 32)),
    ];

    /// <summary>
    /// A null or unknown id matches no entry and falls back to Noir, so a stale cache or server
    /// value still yields a usable mood.
    /// </summary>
    public static BackgroundMood From(string id) => All.FirstOrDefault(m => m.Id == id) ?? Noir;
}

/// <summary>
/// Identité visuelle de l'organisation : cache local + mise à jour depuis
/// l'API. <see cref="Shared"/> est l'instance partagée.
/// </summary>
public class Branding
{
    /// <summary>
    /// Callers share this single instance; nothing guards concurrent access to its properties.
    /// </summary>
    public static Branding Shared { get; } = new();

    public const string DefaultAccentHex = "#EE5A0E";

    public string? AccentHex { get; set; }
    public BackgroundMood Background { get; set; } = BackgroundMood.Noir;
    public byte[]? Logo { get; set; }
    /// <summary>
    /// LogoSha is the SHA-256 of the logo bytes and is what Apply compares against the server's
    /// hash to decide whether to download again.
    /// </summary>
    public string? LogoSha { get; private set; }
    public string? CompanyName { get; set; }
    public string? Folder { get; set; }

    public event Action? Changed;

    /// <summary>Couleur accent effective, défaut RALSARIO+.</summary>
    public string Accent => AccentHex ?? DefaultAccentHex;
    /// <summary>true si l'organisation a posé quelque chose → repaint global.</summary>
    public bool IsCustomized => AccentHex != null || Background != BackgroundMood.Noir || Logo != null;

    /// <summary>Texte sur bouton plein accent : blanc ou noir (contraste WCAG).</summary>
    public bool OnAccentIsBlack
    {
        get
        {
            // Black text is chosen when the contrast against black exceeds 1.7 times the contrast
            // against white. For example, with l = 0.5, contrast with black is 0.55/0.05 = 11 and
            // the threshold is 1.05/0.55*1.7 ≈ 3.25, so the text is black.
            if (AccentHex == null) return false;
            var l = Luminance(AccentHex);
            var contrast = (l + 0.05) / 0.05;
            return contrast > 1.05 / (l + 0.05) * 1.7;
        }
    }

    /// <summary>Diffuse le repaint global.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// The snapshot keeps the same Logo array reference rather than a copy, so Restore brings back
    /// exactly what was held at Take.
    /// </summary>
    public Snapshot Take() => new(AccentHex, Background, Logo, LogoSha);

    public void Restore(Snapshot s)
    {
        AccentHex = s.AccentHex;
        Background = s.Background;
        Logo = s.Logo;
        LogoSha = s.LogoSha;
        NotifyChanged();
    }

    /// <summary>« Utiliser les couleurs RALSARIO+ » — retour au défaut.</summary>
    public void Reset()
    {
        AccentHex = null;
        Background = BackgroundMood.Noir;
        Logo = null;
        LogoSha = null;
        NotifyChanged();
    }

    /// <summary>
    /// Both paths are null until Folder is set, which makes LoadLocal and SaveLocal no-ops.
    /// </summary>
    private string? CachePath => Folder == null ? null : Path.Combine(Folder, "branding.json");
    private string? LogoPath => Folder == null ? null : Path.Combine(Folder, "logo.png");

    public void LoadLocal()
    {
        try
        {
            // Returning here also skips NotifyChanged, so a missing cache raises no repaint.
            if (CachePath == null || !File.Exists(CachePath)) return;
            var json = JsonSerializer.Deserialize<Cache>(File.ReadAllText(CachePath));
            if (json == null) return;
            AccentHex = json.AccentHex;
            Background = BackgroundMood.From(json.Background);
            LogoSha = json.LogoSha;
            // The logo file is read only when the cache records a hash, so an orphan logo.png left
            // without a hash is ignored.
            Logo = json.LogoSha != null && LogoPath != null && File.Exists(LogoPath) ? File.ReadAllBytes(LogoPath) : null;
        }
        catch { }
        // This is reached after a successful load, or after an exception that may have left some
        // properties already updated.
        NotifyChanged();
    }

    public void SaveLocal(byte[]? logoData)
    {
        // Unlike LoadLocal, write failures here are not caught and reach the caller.
        if (CachePath == null || LogoPath == null) return;
        var cache = new Cache { AccentHex = AccentHex, Background = Background.Id, LogoSha = LogoSha };
        File.WriteAllText(CachePath, JsonSerializer.Serialize(cache));
        // Passing null keeps an existing logo file unless the hash was cleared, in which case the
        // file is removed to match.
        if (logoData != null) File.WriteAllBytes(LogoPath, logoData);
        else if (LogoSha == null && File.Exists(LogoPath)) File.Delete(LogoPath);
    }

    /// <summary>Applique le branding reçu de l'API : couleurs d'abord, logo
    /// seulement si son empreinte diffère du cache.</summary>
    public async Task Apply(BrandingInfo? info, string? token)
    {
        if (info == null) return;
        AccentHex = info.AccentColor;
        Background = BackgroundMood.From(info.Background);
        byte[]? logoData = null;
        // Colours are always overwritten, but the logo is touched only when the server hash
        // differs from the cached one.
        if (info.LogoSha256 != LogoSha)
        {
            var sha = info.LogoSha256;
            // A hash without a token leaves the current logo in place, since nothing can be
            // downloaded.
            if (sha != null && token != null)
            {
                try
                {
                    var data = await new ApiClient().DownloadLogo(token);
                    // Downloaded bytes are kept only if their SHA-256 matches the advertised hash.
                    // On a mismatch or an ApiException, the old logo and hash remain.
                    if (SyncCoding.Sha256(data) == sha) { Logo = data; LogoSha = sha; logoData = data; }
                }
                catch (ApiException) { }
            }
            else if (info.LogoSha256 == null) { Logo = null; LogoSha = null; }
        }
        // logoData is non-null only after a verified download, so the cache rewrites logo.png only
        // in that case.
        SaveLocal(logoData);
        NotifyChanged();
    }

    /// <summary>Sauvegarde vers l'api : PUT (couleurs+fond) puis logo si changé.</summary>
    public async Task Save(byte[]? newLogo, bool removeLogo, string token)
    {
        var api = new ApiClient();
        var info = await api.UpdateBranding(AccentHex, Background.Id, token);
        // The upload or delete response replaces the PUT response, so LogoSha below reflects the
        // final server state.
        if (newLogo != null) info = await api.UploadLogo(newLogo, token);
        else if (removeLogo) info = await api.DeleteLogo(token);
        // If any API call throws, execution stops before this point and neither the hash nor the
        // cache is updated.
        LogoSha = info.LogoSha256;
        SaveLocal(newLogo);
        NotifyChanged();
    }

    /// <summary>Mode hors-ligne du volet : pas d'api, juste le cache + repaint.</summary>
    public void SaveLocalOnly(byte[]? newLogo, bool removeLogo)
    {
        // The hash is computed locally here, so a later Apply can compare it with the server's
        // hash.
        if (newLogo != null) LogoSha = SyncCoding.Sha256(newLogo);
        else if (removeLogo) LogoSha = null;
        SaveLocal(newLogo);
        NotifyChanged();
    }

    public static readonly (string Name, string Hex)[] Swatches =
    [
        ("Orange RALSARIO+", DefaultAccentHex),
        ("Rouge", "#E5383B"),
        ("Jaune", "#F5B700"),
        ("Vert", "#2BB673"),
        ("Bleu", "#2F80ED"),
        ("Turquoise", "#00B8D9"),
        ("Violet", "#8E5CF7"),
        ("Rose", "#F2459B"),
    ];

    public record Snapshot(string? AccentHex, BackgroundMood Background, byte[]? Logo, string? LogoSha);

    private sealed class Cache
    {
        public string? AccentHex { get; set; }
        /// <summary>
        /// Defaults to the Noir id when the JSON omits the field.
        /// </summary>
        public string Background { get; set; } = "noir";
        public string? LogoSha { get; set; }
    }

    public static (byte r, byte g, byte b) Rgb(string hex)
    {
        var s = hex.TrimStart('#');
        // Anything other than exactly six hex digits after the '#' falls back to the same value as
        // DefaultAccentHex.
        if (s.Length != 6 || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var v))
            v = 0xEE5A0E;
        // Each cast keeps the low byte. For example, 0x2F80ED gives r = 0x2F = 47, g = 0x80 = 128
        // and b = 0xED = 237.
        return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    public static string Hex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";

    /// <summary>Luminance perçue d'un hex #RRGGBB (0 = noir, 1 = blanc).</summary>
    public static double Luminance(string hex)
    {
        static double Channel(byte v)
        {
            var s = v / 255d;
            // This is sRGB linearisation: below the threshold the channel is linear, and above it
            // a 2.4 power curve applies.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        var (r, g, b) = Rgb(hex);
        // Green is weighted most heavily, so a pure green reads much brighter than a pure blue of
        // the same byte value.
        return 0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);
    }
}
