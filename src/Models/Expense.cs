using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolveLin.Core.Models;

/// <summary>
/// Une dépense, pour le livre des recettes et dépenses et la déduction de la TVA payée
/// sur les achats.
/// </summary>
public class Expense
{
    [Key] public string Uuid { get; set; } = Ids.New();
    public string SyncedHash { get; set; } = "";

    /// <summary>
    /// This is local midnight converted to UTC, so east of UTC the stored UTC date is the previous
    /// day.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today.ToUniversalTime();
    public string Supplier { get; set; } = "";
    public string SupplierVat { get; set; } = "";

    /// <summary>Numéro de facture du fournisseur. Vide s'il n'y en a pas.</summary>
    public string Reference { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary><see cref="ExpenseCategory"/>.</summary>
    public string Category { get; set; } = "services";

    public int NetCents { get; set; }

    /// <summary>Taux en pourcents. 0 s'il n'y a pas de TVA.</summary>
    public double VatRate { get; set; } = 21.0;
    /// <summary>
    /// Stored separately from the rate and not recomputed here. VatFor gives the computed default.
    /// </summary>
    public int VatCents { get; set; }

    /// <summary>Pourcentage de la TVA payée réellement déductible.</summary>
    public double DeductiblePercent { get; set; } = 100.0;

    /// <summary>Payée ou non : une facture peut rester à payer.</summary>
    public bool Paid { get; set; } = true;
    public DateTime? PaidDate { get; set; }

    // --- Justificatif importé (scan PDF, photo de ticket).
    public string ReceiptName { get; set; } = "";
    public string ReceiptSha256 { get; set; } = "";

    /// <summary>Empreinte du fichier réellement envoyé.</summary>
    public string UploadedSha { get; set; } = "";
    public long ReceiptSize { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [NotMapped] public int GrossCents => NetCents + VatCents;

    /// <summary>La part de TVA déductible.</summary>
    [NotMapped] public int DeductibleVatCents => (int)Math.Round(VatCents * DeductiblePercent / 100.0, MidpointRounding.AwayFromZero);

    /// <summary>-1 pour un avoir du fournisseur : il réduit vos frais et votre déduction.</summary>
    [NotMapped] public int Sign => IsCredit ? -1 : 1;

    /// <summary>Vrai si c'est un avoir du fournisseur.</summary>
    public bool IsCredit { get; set; }

    /// <summary>
    /// A receipt counts as present only once its hash is set, whatever its name is.
    /// </summary>
    [NotMapped] public bool HasReceipt => ReceiptSha256.Length > 0;

    /// <summary>Où le fichier vit : ex: depenses/&lt;uuid-dépense&gt;/facture.pdf.</summary>
    [NotMapped]
    public string ReceiptPath => "depenses/" + Uuid + "/" + ReceiptName;

    /// <summary>
    /// Example: 1005 cents at 21 % gives 211.05, which rounds to 211.
    /// </summary>
    public static int VatFor(int netCents, double rate)
        => (int)Math.Round(netCents * rate / 100.0, MidpointRounding.AwayFromZero);
}
