using SolveLin.Core.Models;
using SolveLin.Core.Storage;

namespace SolveLin.Core.Tools;

/// <summary>
/// Jeu d'exemple pour le « Démarrage rapide » : un client, un véhicule, une intervention
/// et deux fichiers de tune (original + modifié) pour pouvoir tout essayer sans rien saisir.
/// </summary>
public static class SampleData
{
    /// <summary>Crée le jeu d'exemple et retourne le client créé.</summary>
    public static Client Create(Library library)
    {
        var client = new Client
        {
            FirstName = "Exemple", LastName = "Démo", Phone = "+32 470 00 00 00",
            Email = "demo@exemple.be", Street = "Rue de l'Exemple 1", PostalCode = "1000",
            City = "Bruxelles", Notes = "Client de démonstration — vous pouvez le supprimer.",
        };
        library.Add(client);

        var vehicle = new Vehicle
        {
            ClientUuid = client.Uuid, Brand = "Volkswagen", Model = "Golf 7 GTD", Engine = "2.0 TDI 184",
            Year = 2018, Plate = "1-ABC-123", Vin = "WVWZZZAUZJW000000", Fuel = "Diesel",
            Gearbox = "DSG / Double embrayage", Ecu = "Bosch EDC17C74", Tcu = "DQ250",
            Mileage = 98500, StockHP = 184, StockNm = 380,
        };
        library.Add(vehicle);

        library.Add(new Job
        {
            VehicleUuid = vehicle.Uuid, Service = "Pack All In", Stage = "Stage 1",
            Status = "Terminé", Tool = "KESS3", ReadMethod = "OBD", Mileage = 98500,
            Price = 499, Paid = true, TunedHP = 225, TunedNm = 450,
            Notes = "Lecture OBD OK. Logs avant/après conformes.",
        });

        // Deux fichiers factices et différents, écrits dans un dossier temporaire
        // supprimé une fois ajoutés à la bibliothèque.
        var scratch = Path.Combine(Path.GetTempPath(), Ids.New());
        Directory.CreateDirectory(scratch);
        try
        {
            // The buffer is filled with random bytes, so each demo set gets different file
            // contents and checksums.
            var original = new byte[2 * 1024 * 1024];
            Random.Shared.NextBytes(original);
            var originalPath = Path.Combine(scratch, "GolfGTD_EDC17C74_ori.bin");
            File.WriteAllBytes(originalPath, original);

            // Modifié = l'original + zones retouchées (écrites par plages), façon Stage 1.
            foreach (int start in new[] { 0x12400, 0x15A00, 0x81000, 0xAC000, 0x1F0200 })
            {
                // The upper bound is exclusive: each range is 96 to 512 bytes long.
                int len = Random.Shared.Next(96, 513);
                for (int i = 0; i < len; i++)
                    if (i % 3 != 0) original[start + i] = (byte)(original[start + i] + 7);
            }
            var modifiedPath = Path.Combine(scratch, "GolfGTD_EDC17C74_stage1.bin");
            // The original buffer is changed in place, so the original file has to be written
            // before these edits.
            File.WriteAllBytes(modifiedPath, original);

            library.AddFile(originalPath, "original", vehicle);
            library.AddFile(modifiedPath, "modified", vehicle);
        }
        finally
        {
            // A failed cleanup is ignored so it cannot hide an exception from the try block or
            // undo the files already added.
            try { Directory.Delete(scratch, true); } catch { }
        }

        // A single save at the end stores the client, vehicle, job and files together.
        library.Save();
        return client;
    }
}
