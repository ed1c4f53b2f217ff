/*
 * Maps stored file-kind strings to display texts: a section label, a short badge and a hint. Any
 * value other than original, modified or photo, including null, falls through to the "other" texts
 * in each of the three switches.
 */
namespace SolveLin.Core.Models;

/// <summary>Types de fichiers visibles dans chaque dossier.</summary>
public static class FileKind
{
    /// <summary>
    /// These strings are what TuneFile.Kind stores; Original is its default.
    /// </summary>
    public const string Original = "original", Modified = "modified", Other = "other", Photo = "photo";

    public static string Label(string kind) => kind switch
    {
        Original => "Fichier d'origine",
        Modified => "Fichier tuned (modifié)",
        Photo => "Photos",
        _ => "Autres fichiers",
    };

    /// <summary>Libellé court du badge.</summary>
    public static string Badge(string kind) => kind switch
    {
        Original => "AVANT",
        Modified => "APRÈS",
        Photo => "PHOTO",
        _ => "AUTRE",
    };

    public static string Hint(string kind) => kind switch
    {
        Original => "Lecture brute du calculateur (stock)",
        Modified => "Fichier reprogrammé à écrire",
        Photo => "Photos du véhicule",
        _ => "Logs, dyno, photos, factures…",
    };
}
