namespace SolveLin.Core.Api;

/// <summary>Erreur métier ou réseau lors d’un appel à l'API.
/// <see cref="Fields"/> contient les erreurs de validation champ → message.</summary>
public class ApiException : Exception
{
    public ApiErrorKind Kind { get; }
    public Dictionary<string, string> Fields { get; }

    public ApiException(ApiErrorKind kind, string? message = null, Dictionary<string, string>? fields = null)
        : base(message ?? DefaultMessage(kind))
    {
        Kind = kind;
        // Fields is never null, so callers can read it without checking.
        Fields = fields ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// Used only when no message is given; unlisted kinds get the generic server error.
    /// </summary>
    private static string DefaultMessage(ApiErrorKind kind) => kind switch
    {
        ApiErrorKind.Network => "Serveur injoignable. Vérifiez votre connexion internet.",
        ApiErrorKind.InvalidResponse => "Réponse inattendue du serveur.",
        ApiErrorKind.Unauthorized => "Session expirée, reconnectez-vous.",
        _ => "Erreur du serveur.",
    };
}
