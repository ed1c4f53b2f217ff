using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolveLin.Core.Api;

/// <summary>Personnalisation de la façade Pro.</summary>
public class BrandingInfo
{
    /// <summary>
    /// Every branding field may be absent; null means the default look is kept.
    /// </summary>
    public string? AccentColor { get; set; }
    public string? Background { get; set; }
    public string? LogoSha256 { get; set; }
}

// Compte Pro tel que renvoyé par le serveur.
public class ProUser
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Company { get; set; } = "";

    /// <summary>Les rôles tels que définis côté serveur (ex. ["ROLE_ADMIN"]).</summary>
    public List<string> Roles { get; set; } = new();

    /// <summary>Numéro de TVA de l’atelier, reporté sur les factures et les devis.</summary>
    public string? VatNumber { get; set; }

    /// <summary>Téléphone de l’atelier, reporté sur les factures et les devis.</summary>
    public string? Phone { get; set; }

    /// <summary>Ville de l’atelier.</summary>
    public string? City { get; set; }

    /// <summary>Pays du compte.</summary>
    public string Country { get; set; } = "";

    /// <summary>Personnalisation de l’interface.</summary>
    public BrandingInfo? Branding { get; set; }

    /// <summary>
    /// Computed from the names, so it is never serialized. It is trimmed when one of the names is
    /// empty.
    /// </summary>
    [JsonIgnore]
    public string FullName => $"{FirstName} {LastName}".Trim();

    /// <summary>Initiales d’affichage — garde-fou si un champ manque.</summary>
    [JsonIgnore]
    public string Initials
    {
        get
        {
            // Empty names are skipped. "Anne" and "" give "A", and two empty names give "".
            var parts = new[] { FirstName, LastName }.Where(s => s.Length > 0).Select(s => s[0]);
            return string.Concat(parts).ToUpperInvariant();
        }
    }

    /// <summary>Correspond exactement à ROLE_ADMIN côté serveur — les rôles viennent du serveur,
    /// pas d’un réglage local : un atelier ne peut pas se promouvoir administrateur.</summary>
    [JsonIgnore]
    public bool IsAdmin => Roles.Contains("ROLE_ADMIN");
}

/// <summary>Une demande de diagnostic ou de reprogrammation reçue d’un particulier :
/// ses coordonnées, ses données véhicule (celles qui pré-remplissent la fiche d’intervention)
/// et son rendez-vous.</summary>
public class ClientRequest
{
    public int Id { get; set; }
    /// <summary>
    /// Kept as the string the server sent, without parsing.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public Dictionary<string, string> Client { get; set; } = new();
    public Dictionary<string, string> Vehicle { get; set; } = new();

    /// <summary>Rendez-vous souhaité par le client — vide s’il n’a pas choisi de créneau.</summary>
    public Dictionary<string, string>? Appointment { get; set; }

    /// <summary>Champ du rendez-vous, ou vide s’il n’y en a pas.</summary>
    public string A(string key) => Appointment?.GetValueOrDefault(key) ?? "";

    public string C(string key) => Client.GetValueOrDefault(key) ?? "";
    public string V(string key) => Vehicle.GetValueOrDefault(key) ?? "";

    /// <summary>Nom affiché en tête de la demande et dans l’en-tête de la fiche.</summary>
    public string Name
    {
        get
        {
            // Falls back from full name, to company, to "Client sans nom", so the header is never
            // empty.
            var full = $"{C("firstName")} {C("lastName")}".Trim();
            if (full.Length > 0) return full;
            return C("company").Length > 0 ? C("company") : "Client sans nom";
        }
    }

    /// <summary>La demande contient-elle des données véhicule (marque, modèle ou plaque) ?</summary>
    public bool HasVehicle => V("brand").Length > 0 || V("model").Length > 0 || V("plate").Length > 0;
}

/// <summary>Champs du formulaire d’inscription.</summary>
public class Registration
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Company { get; set; } = "";
    public string VatNumber { get; set; } = "";
    public string Phone { get; set; } = "";
    public string City { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>Réponse aux demandes de compte — en dev le serveur n’envoie pas de mail,
/// il renvoie le lien à suivre dans le champ <see cref="DevLink"/>.</summary>
public class AccountMessage
{
    public string Message { get; set; } = "";
    /// <summary>
    /// Null when the server sends no link.
    /// </summary>
    public string? DevLink { get; set; }
}
