/*
 * Checks the move of a local library into an account library. The local library gets two clients,
 * three issued invoices, a credit note, a vehicle file and an expense receipt, and the target
 * already holds one of those invoice numbers. The import must copy clients, documents, counters,
 * seller details and files, and skip the clashing document. The client tied to that document stays
 * local with its files. A second pass checks that a client already in the target is neither
 * counted nor stripped, and that importing the local library into itself moves nothing.
 */
using SolveLin.Core.Billing;
using SolveLin.Core.Models;
using SolveLin.Core.Storage;
using SolveLin.Core.Tools;
using Xunit;

namespace SolveLin.Core.Tests;

public class LocalImportTests : TempRoot
{
    [Fact]
    public async Task The_local_library_moves_into_the_account_library()
    {
        Assert.Equal(0, LocalImport.PendingClients());
        var year = DateTime.Today.Year;
        string kept, moved, skipped;
        List<string> keptFiles, movedFiles;
        using (var local = new Library(LibraryId.Local))
        {
            var (client, job) = Sample(local);
            var other = new Client { LastName = "Reste" };
            local.Add(other);
            var first = await IssuedInvoice(local, job);
            // Its number is later added to the target, so this issued invoice for the second
            // client is the one the import has to skip.
            var clash = Draft(local, "invoice", other, (1000, 21));
            await BillingService.Validate(local, clash, null);
            var third = await IssuedInvoice(local, job);
            var credit = BillingService.CreditNoteFor(local, first);
            await BillingService.Validate(local, credit, null);
            var otherVehicle = new Vehicle { ClientUuid = other.Uuid, Brand = "Seat" };
            local.Add(otherVehicle);
            var receipt = Path.Combine(Root, "ticket.pdf");
            File.WriteAllText(receipt, "ticket");
            local.AddFile(receipt, FileKind.Other, otherVehicle);
            var expense = new Expense { Supplier = "Pièces SA", NetCents = 500 };
            local.Add(expense);
            local.AttachReceipt(expense, receipt);
            local.Save();
            (kept, moved, skipped) = (other.Uuid, client.Uuid, clash.Number);
            // Files on the second client's vehicle must still be on disk after the import, and
            // every other local file must be gone.
            keptFiles = local.AllFilesOf(otherVehicle).Select(local.PathOf).ToList();
            movedFiles = local.Files.Select(local.PathOf).Except(keptFiles).ToList();
        }
        Assert.Equal(2, LocalImport.PendingClients());

        using var target = new Library(LibraryId.Account(1));
        // Puts the clash invoice's number into the account library so the import meets a
        // duplicate.
        target.Add(new BillingDocument { Number = skipped, Kind = "invoice", Status = "issued" });
        target.Save();
        var result = LocalImport.Import(target);

        Assert.Equal((2, 3), (result.Clients, result.Documents));
        Assert.Equal(new[] { skipped }, result.SkippedDocuments);
        // Three invoices were issued locally, the skipped one included, so the year's invoice
        // counter carries over as 3 and the credit counter as 1.
        Assert.Equal(new Dictionary<string, int> { [$"invoice|{year}"] = 3, [$"credit|{year}"] = 1 }, result.Counters);
        Assert.Equal("Atelier Tuning SRL", target.Settings.Seller.DisplayName);
        var imported = target.Client(moved)!;
        var vehicle = Assert.Single(target.VehiclesOf(imported));
        Assert.Single(target.JobsOf(vehicle));
        Assert.Equal(3, target.Files.Count());
        // Each moved file must arrive intact: its recorded hash matches a fresh hash of the copy
        // on disk.
        Assert.All(target.Files, f => Assert.Equal(f.Sha256, Library.Sha256Of(target.PathOf(f))));
        Assert.Equal(3, target.DocumentsOf(imported).Count);
        Assert.Equal("ticket", File.ReadAllText(target.ReceiptFile(Assert.Single(target.Expenses))));
        Assert.NotNull(target.Client(kept));

        // The client whose issued document stayed behind stays local, with its files.
        Assert.Equal(1, LocalImport.PendingClients());
        using (var local = new Library(LibraryId.Local))
        {
            Assert.Equal(kept, Assert.Single(local.Clients).Uuid);
            Assert.Equal(skipped, Assert.Single(local.Documents).Number);
            Assert.Empty(local.Expenses);
        }
        Assert.All(keptFiles, path => Assert.True(File.Exists(path)));
        Assert.All(movedFiles, path => Assert.False(File.Exists(path)));

        // A local client that the account library already holds is left alone, with its vehicle.
        var twin = new Client { LastName = "Jumeau" };
        using (var local = new Library(LibraryId.Local))
        {
            local.Add(twin);
            local.Add(new Vehicle { ClientUuid = twin.Uuid, Brand = "Audi" });
            local.Save();
        }
        target.Add(new Client { Uuid = twin.Uuid, LastName = "Jumeau" });
        target.Save();
        var again = LocalImport.Import(target);
        // The twin already exists in the target under the same Uuid, so nothing is imported, while
        // the clash invoice still left locally is reported as skipped again.
        Assert.Equal((0, 0), (again.Clients, again.Documents));
        Assert.Equal(new[] { skipped }, again.SkippedDocuments);
        using var itself = new Library(LibraryId.Local);
        Assert.Single(itself.VehiclesOf(itself.Client(twin.Uuid)!));
        Assert.Equal(0, LocalImport.Import(itself).Clients);
    }
}
