namespace SolveLin.Core.Models;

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
