using System.ComponentModel.DataAnnotations;

namespace SolveLin.Core.Models;

/// <summary>Client du garage — particulier ou entreprise.</summary>
public class Client
{
    [Key] public string Uuid { get; set; } = Ids.New();
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Company { get; set; } = "";

    /// <summary>Numéro d'entreprise belge (TVA ou BCE) — requis sur les factures BtoB, p. ex. BE0123.456.789.</summary>
    public string VatNumber { get; set; } = "";

    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Street { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "Belgique";
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string SyncedHash { get; set; } = "";

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string FullName
    {
        get
        {
            var n = $"{FirstName} {LastName}".Trim();
            // Fallback order: personal name, then company, then a placeholder, so the result is
            // never empty.
            return n.Length > 0 ? n : (Company.Length > 0 ? Company : "Nouveau client");
        }
    }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string Initials
    {
        get
        {
            var letters = string.Concat(new[] { FirstName, LastName }
                .Where(s => s.Length > 0).Select(s => s[0]));
            // Uses the first letters of the first and last names. Without them, it uses the first
            // character of FullName, which is never empty.
            return (letters.Length > 0 ? letters : FullName.Substring(0, 1)).ToUpperInvariant();
        }
    }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string FullAddress
    {
        // Empty parts are dropped. Trimming means a postal code without a city, or a city without
        // one, leaves no stray space.
        get => string.Join("\n", new[] { Street, (PostalCode + " " + City).Trim(), Country }.Where(s => s.Length > 0));
    }
}

/// <summary>Véhicule d'un client, avec ses calculateurs.</summary>
public class Vehicle
{
    [Key] public string Uuid { get; set; } = Ids.New();
    public string ClientUuid { get; set; }
    public string Brand { get; set; } = "";
    public string Model { get; set; } = "";
    public string Engine { get; set; } = "";

    /// <summary>Numéro d'identification du véhicule.</summary>
    public string Vin { get; set; } = "";
    public string Plate { get; set; } = "";
    public int? Year { get; set; }
    public int? Mileage { get; set; }
    public string Fuel { get; set; } = "Diesel";
    public string Gearbox { get; set; } = "Manuelle";

    /// <summary>Référence du calculateur moteur / boîte.</summary>
    public string Ecu { get; set; } = "";
    public string Tcu { get; set; } = "";

    /// <summary>Puissance et couple d'origine (usine).</summary>
    public int? StockHP { get; set; }
    public int? StockNm { get; set; }
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string SyncedHash { get; set; } = "";

    [System.ComponentModel.DataAnnotations.Schema.NotMapped] public string DisplayName
        => $"{Brand} {Model}".Trim() is { Length: > 0 } s ? s : "Nouveau véhicule";
}

/// <summary>Prestation : reprogrammation moteur, stage, options…</summary>
public class Job
{
    [Key] public string Uuid { get; set; } = Ids.New();
    public string VehicleUuid { get; set; }
    public DateTime Date { get; set; } = DateTime.UtcNow;
    public string Service { get; set; } = "Reprogrammation moteur";
    public string Stage { get; set; } = "Stage 1";
    /// <summary>
    /// Values match the JobStatus constants.
    /// </summary>
    public string Status { get; set; } = "Planifié"; // Planifié | En cours | Terminé | Annulé
    public string Tool { get; set; } = "—";
    public string ReadMethod { get; set; } = "OBD";

    /// <summary>Kilométrage relevé lors de cette prestation.</summary>
    public int? Mileage { get; set; }

    /// <summary>Prix facturé.</summary>
    public double? Price { get; set; }
    public bool Paid { get; set; }

    /// <summary>Puissance et couple après la prestation.</summary>
    public int? TunedHP { get; set; }
    public int? TunedNm { get; set; }
    public string Notes { get; set; } = "";
    public string SyncedHash { get; set; } = "";

    [System.ComponentModel.DataAnnotations.Schema.NotMapped] public string Title
        => Stage == "—" ? Service : $"{Service} · {Stage}";
}

/// <summary>Fichier lié à un véhicule et/ou une prestation, stocké dans le dossier client local.</summary>
public class TuneFile
{
    [Key] public string Uuid { get; set; } = Ids.New();
    public string VehicleUuid { get; set; }
    public string JobUuid { get; set; }

    /// <summary>Type de fichier : <see cref="FileKind"/>.</summary>
    public string Kind { get; set; } = FileKind.Original;
    public string OriginalName { get; set; } = "";

    /// <summary>Chemin relatif au dossier client du stockage.</summary>
    public string StoredPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
    public string Note { get; set; } = "";
    public string SyncedHash { get; set; } = "";

    /// <summary>Empreinte du fichier réellement envoyé.</summary>
    public string UploadedSha { get; set; } = "";

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string ParentUuid => VehicleUuid ?? JobUuid;
}

/// <summary>Suppression en attente de synchronisation.</summary>
public class PendingDeletion
{
    /// <summary>
    /// Int key named Id, which EF Core generates by convention. Kind and Uuid identify the deleted
    /// record.
    /// </summary>
    [Key] public int Id { get; set; }
    public string Kind { get; set; } = "";
    public string Uuid { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Catégories de dépenses, pour le livre des recettes et dépenses.
/// Correspondance avec les grilles de la déclaration TVA belge (indicatif).
/// </summary>
public static class ExpenseCategory
{
    public const string Goods = "goods", Services = "services", Investment = "investment";
    public static readonly string[] All = { Goods, Services, Investment };

    /// <summary>Libellé avec la grille de la déclaration TVA.</summary>
    public static string Label(string c) => c switch
    {
        Goods => "Marchandises, pièces (grille 81)",
        Investment => "Investissement : outil, véhicule… (grille 83)",
        _ => "Services et frais divers (grille 82)",
    };

    /// <summary>
    /// Same fallback as Label: anything unrecognised is shown as services.
    /// </summary>
    public static string Short(string c) => c switch
    {
        Goods => "Marchandises",
        Investment => "Investissement",
        _ => "Services / frais",
    };
}

/// <summary>Catalogue des prestations et outils fréquents — texte libre toléré.</summary>
public static class Catalog
{
    public static readonly string[] Services =
    {
        "Reprogrammation moteur", "Reprogrammation moteur (domicile)", "Pack All In", "Reprogrammation boîte automatique", "Suppression vitesse maximale",
        "Conversion E85 / Éthanol", "Diagnostic", "Retour origine", "Autre"
    };
    /// <summary>
    /// "—" is the value Job.Title treats as no stage.
    /// </summary>
    public static readonly string[] Stages = { "—", "Stage 1", "Stage 1+", "Stage 2", "Stage 2+", "Stage 3", "Sur mesure" };
    /// <summary>
    /// Tool and read-method lists start with "—", which matches the Job.Tool default.
    /// </summary>
    public static readonly string[] Tools = { "—", "KESS3", "K-TAG", "Autotuner", "Magic Motorsport Flex", "bFlash", "CMDFlash", "PCMFlash", "Autre" };
    public static readonly string[] ReadMethods = { "—", "OBD", "Bench", "Boot", "BDM" };
    public static readonly string[] Fuels = { "Essence", "Diesel", "Hybride", "E85", "GPL", "Électrique" };
    public static readonly string[] Gearboxes = { "Manuelle", "Automatique", "DSG / Double embrayage" };
}
