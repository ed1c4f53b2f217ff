namespace SolveLin.Core.Billing;

/// <summary>Grilles de la déclaration TVA, en centimes.</summary>
public class VatGrids
{
    /// <summary>Une ligne de grille : code, libellé, montant.</summary>
    public IEnumerable<(string Code, string Label, int Cents)> Rows =>
    [
        ("00", "Opérations soumises à un régime particulier / taux 0 %", Grid00),
        ("01", "Opérations à 6 % (base)", Grid01),
        ("02", "Opérations à 12 % (base)", Grid02),
        ("03", "Opérations à 21 % (base)", Grid03),
        ("44", "Services intracommunautaires — autoliquidation (base)", Grid44),
        ("47", "Autres opérations exemptées — exportations (base)", Grid47),
        ("49", "Notes de crédit émises (base)", Grid49),
        ("81", "Achats de marchandises, matières premières (base)", Grid81),
        ("82", "Achats de services et biens divers (base)", Grid82),
        ("83", "Achats de biens d’investissement (base)", Grid83),
        ("85", "Notes de crédit reçues (base)", Grid85),
        ("54", "TVA due sur les opérations des grilles 01, 02 et 03", Grid54),
        ("63", "TVA à reverser mentionnée sur les notes de crédit reçues", Grid63),
        ("59", "TVA déductible", Grid59),
        ("64", "TVA à récupérer mentionnée sur les notes de crédit émises", Grid64),
    ];

    /// <summary>Total TVA due, ligne 54 puis ligne 63.</summary>
    public int Due => Grid54 + Grid63;

    /// <summary>Total TVA déductible, ligne 59 puis ligne 64.</summary>
    public int Deductible => Grid59 + Grid64;

    /// <summary>Solde, positif en montant dû.</summary>
    public int Balance => Due - Deductible;

    /// <summary>Ligne 71 : ce qui reste à verser.</summary>
    public int Grid71 => Math.Max(0, Balance);

    /// <summary>Ligne 72 : le crédit.</summary>
    public int Grid72 => Math.Max(0, -Balance);

    /// <summary>TVA due, ligne 54 moins ligne 64.</summary>
    public int VatDue => Grid54 - Grid64;

    /// <summary>
    /// Every grid is a plain mutable field in cents, with no check that it is non-negative.
    /// </summary>
    public int Grid00;
    public int Grid01;
    public int Grid02;
    public int Grid03;
    public int Grid44;
    public int Grid47;
    /// <summary>
    /// Grid 49 feeds only Rows and no total, like the other base grids.
    /// </summary>
    public int Grid49;
    public int Grid54;
    public int Grid64;
    /// <summary>
    /// Franchise appears neither in Rows nor in any total.
    /// </summary>
    public int Franchise;
    public int Grid81;
    public int Grid82;
    public int Grid83;
    public int Grid85;
    public int Grid59;
    public int Grid63;
}
