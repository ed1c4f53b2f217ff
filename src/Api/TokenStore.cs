using System.Security.Cryptography;
using System.Text;
using SolveLin.Core.Storage;

namespace SolveLin.Core.Api;

/// <summary>
/// Jeton de session. Sous Windows il est chiffré pour l'utilisateur courant via
/// DPAPI (<see cref="ProtectedData"/>) : le fichier <c>session.bin</c> ne peut
/// être lu qu'avec le même compte Windows. Ailleurs il est enregistré en clair.
/// </summary>
public static class TokenStore
{
    /// <summary>
    /// The entropy must stay byte-for-byte identical between Save and Read; changing it makes
    /// existing session files unreadable, and Read then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RALSARIO+ espace pro");

    private static string FilePath => Path.Combine(AppPaths.Root, "session.bin");

    public static string? Read()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            var raw = File.ReadAllBytes(FilePath);
            // The same OS test chooses the format on both sides, so a file is decrypted only on
            // the platform that encrypted it.
            var data = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser)
                : raw;
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            // Fichier illisible ou clé DPAPI perdue : on repart sur la connexion.
            return null;
        }
    }

    /// <summary>
    /// Save overwrites any earlier session. It does not catch errors, so a write or encryption
    /// failure reaches the caller.
    /// </summary>
    public static void Save(string token)
    {
        var data = Encoding.UTF8.GetBytes(token);
        var raw = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser)
            : data;
        File.WriteAllBytes(FilePath, raw);
    }

    public static void Delete()
    {
        // Errors are ignored so that clearing a session never fails.
        try { File.Delete(FilePath); } catch { /* déjà absent */ }
    }
}
