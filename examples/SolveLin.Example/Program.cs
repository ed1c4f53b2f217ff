// Exemple : le démarrage rapide, une facture émise et payée, ses fichiers, puis, avec un compte,
// une synchronisation, l'import de la bibliothèque locale et une seconde synchronisation.
//   dotnet run --project examples/SolveLin.Example -- FOLDER [EMAIL PASSWORD]
using System.Text;
using SolveLin.Core.Api;
using SolveLin.Core.Billing;
using SolveLin.Core.Models;
using SolveLin.Core.Pdf;
using SolveLin.Core.Storage;
using SolveLin.Core.Sync;
using SolveLin.Core.Tools;

// Only one argument (the folder) or three (folder, e-mail, password) are accepted; any other count
// prints the usage to stderr and exits with code 2.
if (args.Length is not (1 or 3))
{
    Console.Error.WriteLine("usage: SolveLin.Example FOLDER [EMAIL PASSWORD]");
    return 2;
}
// CreateDirectory also succeeds when the folder already exists, and FullName makes the path
// absolute; AppPaths.Root is assigned before the first Library below is opened.
var folder = Directory.CreateDirectory(args[0]).FullName;
AppPaths.Root = folder;

// Writes the bytes into the output folder, replacing any file of that name, and prints the name so
// the run lists what it produced.
void Write(string name, byte[] data)
{
    File.WriteAllBytes(Path.Combine(folder, name), data);
    Console.WriteLine(name);
}

using (var library = new Library(LibraryId.Local))
{
    var client = SampleData.Create(library);
    client.VatNumber = "BE0123.456.749";
    var job = library.JobsOf(library.VehiclesOf(client)[0])[0];
    var invoice = BillingService.DraftFrom(library, job, "invoice");
    library.Settings.Seller = new PartyInfo
    {
        Name = "Jean Atelier", Company = "Atelier Tuning SRL", Street = "Rue du Moteur 5", PostalCode = "4000", City = "Liège",
        VatNumber = "BE0987.654.321", Iban = "BE68 5390 0754 7034", Bic = "GKCCBEBB", Email = "jean@atelier.be",
    };
    await BillingService.Validate(library, invoice, null);
    // Records one payment equal to the invoice's whole gross total in cents, dated today.
    BillingService.RecordPayment(invoice, invoice.Totals.GrossCents, DateTime.Today);
    library.Save();

    Write(DocumentPdf.DefaultName(library, invoice), DocumentPdf.Generate(library, invoice));
    Write(JobSheetPdf.DefaultName(library, job), JobSheetPdf.Generate(library, job));
    Write(PowerCurvePdf.DefaultName(library, job), PowerCurvePdf.Generate(library, job)!);
    Write(PeppolUbl.DefaultName(invoice), Encoding.UTF8.GetBytes(PeppolUbl.Make(library, invoice)));
    var period = AccountingPeriod.Current(PeriodKind.Year);
    var export = $"Export comptable {period.FileLabel}.zip";
    // The export is written straight to its path rather than through Write, so its name is printed
    // separately on the next line.
    AccountingExport.Write(library, period, Path.Combine(folder, export));
    Console.WriteLine(export);
}

// The account part runs only with three arguments and a non-empty RALSARIO_SERVER variable;
// without the variable the e-mail and password are ignored and the program still exits with 0.
if (args.Length == 3 && Environment.GetEnvironmentVariable("RALSARIO_SERVER") is { Length: > 0 })
{
    var auth = new AuthStore();
    await auth.Login(args[1], args[2]);
    var token = TokenStore.Read()!;
    using var account = new Library(LibraryId.Account(auth.User!.Id));
    var engine = new SyncEngine(account, auth.User.Id);
    // Synchronise d'abord : l'import ne remplit le vendeur que si le compte n'en a pas encore.
    await engine.Sync();
    var result = LocalImport.Import(account);
    foreach (var (key, last) in result.Counters)
    {
        // Counter keys have the form series|period: a key A|B gives series A and period B.
        var (series, period) = (key.Split('|')[0], key.Split('|')[1]);
        await new ApiClient().EnsureCounter(series, period, last, token);
    }
    Console.WriteLine($"Import : {result.Clients} client(s), {result.Documents} document(s)");
    await engine.Sync();
    // TrimEnd removes the trailing space when Error is null or empty.
    Console.WriteLine($"Synchronisation : {engine.State} {engine.Error}".TrimEnd());
}
return 0;
