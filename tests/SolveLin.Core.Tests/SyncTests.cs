/*
 * Runs the sync engine against a locally started account server. It simulates two devices on one
 * account by giving each its own folder under the test root. Each test signs in to get a token,
 * opens a Library for account 1 and attaches a SyncEngine whose TokenProvider returns that token.
 * It then drives Sync, CheckRemote or ScheduleSoon and checks State, Error, LastSync and the
 * raised events. The cases cover records, files and deletions reaching the other device, a locally
 * edited record winning over an incoming one, the intake request counter, failure states,
 * debouncing and merging uuids that differ only in case.
 */
using System.Text.Json;
using SolveLin.Core.Billing;
using SolveLin.Core.Models;
using SolveLin.Core.Storage;
using SolveLin.Core.Sync;
using SolveLin.Core.Tools;
using Xunit;

namespace SolveLin.Core.Tests;

public class SyncTests : WithServer
{
    /// <summary>Switches to one device: its root and its preferences, where the cursor lives.</summary>
    private void On(string device)
    {
        // Each device gets its own subfolder, so two libraries opened with the same account id use
        // separate databases and files. Reload re-reads preferences from the new root, so the
        // other device's values do not stay in memory.
        AppPaths.Root = Directory.CreateDirectory(Path.Combine(Root, device)).FullName;
        Preferences.Reload();
    }

    [Fact]
    public async Task Two_libraries_of_one_account_converge()
    {
        // The token is obtained once and shared by both devices' engines, since they sign in to
        // the same account.
        var token = await SignedIn();
        On("a");
        using var a = new Library(LibraryId.Account(1));
        var syncA = new SyncEngine(a, 1) { TokenProvider = () => token };
        // Sample gives a client, a vehicle with two files and one job. The file added next copies
        // one of those onto the job, so device b later expects three files for the vehicle.
        var (client, job) = Sample(a);
        var jobFile = a.AddFile(a.PathOf(a.Files.First()), FileKind.Other, job: job);
        // The issued invoice's gross total of 49900 cents and its number are checked on device b
        // after the pull.
        var invoice = await IssuedInvoice(a, job);
        var receipt = Path.Combine(Root, "ticket.pdf");
        File.WriteAllText(receipt, "ticket de caisse");
        var expense = new Expense { Supplier = "Pièces SA", NetCents = 1000, VatCents = 210 };
        a.Add(expense);
        a.AttachReceipt(expense, receipt);
        a.Save();
        await syncA.Sync();
        // Idle with a null Error means the cycle finished cleanly. UploadedSha equal to Sha256 on
        // every file shows each blob was pushed.
        Assert.Equal((SyncState.Idle, null), (syncA.State, syncA.Error));
        Assert.All(a.Files, f => Assert.Equal(f.Sha256, f.UploadedSha));

        On("b");
        using var b = new Library(LibraryId.Account(1));
        var syncB = new SyncEngine(b, 1) { TokenProvider = () => token };
        var changed = 0;
        // DataChanged is counted to show that one pull raises one notification, not one per
        // record.
        syncB.DataChanged += () => changed++;
        await syncB.Sync();
        Assert.Equal((SyncState.Idle, 1), (syncB.State, changed));
        var vehicle = Assert.Single(b.VehiclesOf(b.Client(client.Uuid)!));
        Assert.Equal("WVWZZZAUZJW000000", vehicle.Vin);
        Assert.Equal(job.Uuid, Assert.Single(b.JobsOf(vehicle)).Uuid);
        Assert.Equal(3, b.AllFilesOf(vehicle).Count);
        // Hashing the bytes actually on b's disk proves the downloaded files match what a
        // recorded.
        Assert.All(b.Files, f => Assert.Equal(f.Sha256, Library.Sha256Of(b.PathOf(f))));
        Assert.Equal(jobFile.Uuid, Assert.Single(b.FilesOf(b.Job(job.Uuid)!)).Uuid);
        var copy = b.Document(invoice.Uuid)!;
        Assert.Equal((invoice.Number, "issued", 49900, client.Uuid), (copy.Number, copy.Status, copy.Totals.GrossCents, copy.ClientUuid));
        // The seller details from FillSeller travel with the library settings, not only the
        // records.
        Assert.Equal("Atelier Tuning SRL", b.Settings.Seller.DisplayName);
        Assert.Equal("ticket de caisse", File.ReadAllText(b.ReceiptFile(Assert.Single(b.Expenses))));
        Assert.NotNull(syncB.LastSync);

        // A deletion travels.
        On("a");
        // The deleted records leave tombstones. An empty PendingDeletions after the sync shows
        // that sending them clears them.
        a.Delete(a.Files.Single(f => f.Uuid == jobFile.Uuid));
        a.Delete(a.Expenses.Single());
        a.Save();
        await syncA.Sync();
        Assert.Empty(a.Db.PendingDeletions.Local);
        On("b");
        // The stored path is read before the sync because the file record is gone afterwards, and
        // the check needs that path.
        var stored = b.PathOf(b.Files.Single(f => f.Uuid == jobFile.Uuid));
        await syncB.Sync();
        // Three files become two, and the deleted file's blob is also removed from b's disk.
        Assert.Equal(2, b.Files.Count());
        Assert.False(File.Exists(stored));
        Assert.Empty(b.Expenses);

        // A record edited here since the last sync keeps its local version.
        var local = b.Client(client.Uuid)!;
        local.Notes = "modifié ici";
        // A server-shaped record for the same client with a different note is applied directly.
        // Apply returns false and keeps the local edit, because b changed the client after its
        // last sync.
        var remote = PayloadMapping.ToPayload(client);
        remote.Notes = "modifié ailleurs";
        // Serializing with ApiClient.Json gives the record the same JSON shape the engine reads
        // from the server.
        var record = JsonSerializer.SerializeToElement(new { type = "client", uuid = client.Uuid, data = remote }, SolveLin.Core.Api.ApiClient.Json);
        Assert.False(syncB.Apply([record]));
        Assert.Equal("modifié ici", local.Notes);
        // Syncing b and then a shows the kept local note is pushed and replaces the value held by
        // a's in-memory client.
        await syncB.Sync();
        On("a");
        await syncA.Sync();
        Assert.Equal("modifié ici", client.Notes);
    }

    [Fact]
    public async Task A_reopened_library_sends_nothing_unchanged_and_takes_the_other_devices_edits()
    {
        var token = await SignedIn();
        On("a");
        // Library a is disposed instead of being held with using. Device a later opens a fresh
        // instance from disk, with only the preferences kept in its folder.
        var a = new Library(LibraryId.Account(1));
        var (_, job) = Sample(a);
        job.Date = DateTime.Today.AddHours(9);
        var invoice = await IssuedInvoice(a, job);
        // A partial payment of 30000 on the 49900 invoice. Device b later pays the full 49900,
        // which makes it paid.
        BillingService.RecordPayment(invoice, 30000, DateTime.Today);
        a.Save();
        await new SyncEngine(a, 1) { TokenProvider = () => token }.Sync();
        a.Dispose();

        On("b");
        using var b = new Library(LibraryId.Account(1));
        var syncB = new SyncEngine(b, 1) { TokenProvider = () => token };
        await syncB.Sync();
        BillingService.RecordPayment(b.Document(invoice.Uuid)!, 49900, DateTime.Today);
        b.Job(job.Uuid)!.Notes = "vidange faite";
        b.Save();
        await syncB.Sync();

        On("a");
        using var reopened = new Library(LibraryId.Account(1));
        // The reopened library must pull both b's payment and b's job note.
        await new SyncEngine(reopened, 1) { TokenProvider = () => token }.Sync();
        var copy = reopened.Document(invoice.Uuid)!;
        Assert.Equal((49900, "paid", "vidange faite"), (copy.PaidCents, copy.Status, reopened.Job(job.Uuid)!.Notes));
        On("b");
        var changed = 0;
        syncB.DataChanged += () => changed++;
        // Device b sees no data change, so the reopened library's sync sent back nothing that b
        // did not already have.
        await syncB.Sync();
        Assert.Equal((0, "paid"), (changed, b.Document(invoice.Uuid)!.Status));
    }

    [Fact]
    public async Task Check_remote_runs_a_cycle_only_when_the_server_is_ahead_and_counts_requests()
    {
        var token = await SignedIn();
        using var library = new Library(LibraryId.Account(1));
        var engine = new SyncEngine(library, 1) { TokenProvider = () => token };
        // A first full sync sets LastSync. The first CheckRemote then finds the server not ahead,
        // so no state change and LastSync stays the same.
        SampleData.Create(library);
        await engine.Sync();
        var last = engine.LastSync;

        var states = 0;
        engine.StateChanged += () => states++;
        await engine.CheckRemote();
        Assert.Equal((0, last), (states, engine.LastSync));

        var requests = 0;
        engine.RequestsChanged += () => requests++;
        var intake = await Api.Intake(token);
        // An anonymous post to the intake URL creates one pending request. CheckRemote reports it
        // through PendingRequests and RequestsChanged without running a cycle, so states stays 0.
        await Http.PostAsync(intake.Url, JsonContent("{\"client\": {\"firstName\": \"Luc\"}}"));
        await engine.CheckRemote();
        Assert.Equal((1, 1, 0), (engine.PendingRequests, requests, states));

        // Accepting the request creates the client on the server, which puts the server ahead.
        // CheckRemote therefore runs a cycle, moves LastSync and brings in the new client.
        await Api.AcceptRequest(Assert.Single((await Api.Intake(token)).Requests).Id, token);
        await engine.CheckRemote();
        Assert.Equal(0, engine.PendingRequests);
        Assert.NotEqual(last, engine.LastSync);
        Assert.Contains(library.Clients, c => c.FirstName == "Luc");
    }

    private static StringContent JsonContent(string json) => new(json, System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public async Task A_refused_token_raises_Unauthorized_and_a_server_down_gives_Offline()
    {
        using var library = new Library(LibraryId.Account(1));
        // A token the server does not know. A fresh engine starts in the Unknown state.
        var token = "inconnu";
        var engine = new SyncEngine(library, 1) { TokenProvider = () => token };
        var unauthorized = 0;
        engine.Unauthorized += () => unauthorized++;
        Assert.Equal(SyncState.Unknown, engine.State);
        await engine.Sync();
        // A rejected token gives Failed with the session message and raises Unauthorized exactly
        // once.
        Assert.Equal((SyncState.Failed, "Session expirée", 1), (engine.State, engine.Error, unauthorized));

        ServerDown();
        await engine.Sync();
        Assert.Equal(SyncState.Offline, engine.State);
        // The TokenProvider lambda captures the local variable, so reassigning token after signing
        // in again changes what the engine sends.
        Environment.SetEnvironmentVariable("RALSARIO_SERVER", Url);
        token = await SignedIn();
        await engine.CheckRemote();
        Assert.Equal(SyncState.Idle, engine.State);
        ServerDown();
        await engine.CheckRemote();
        Assert.Equal(SyncState.Offline, engine.State);

        // With no token and the server still unreachable, the state stays Offline.
        engine.TokenProvider = () => null;
        await engine.Sync();
        Assert.Equal(SyncState.Offline, engine.State);
    }

    [Fact]
    public async Task A_burst_of_ScheduleSoon_calls_runs_one_cycle()
    {
        var token = await SignedIn();
        using var library = new Library(LibraryId.Account(1));
        var engine = new SyncEngine(library, 1) { TokenProvider = () => token };
        var cycles = 0;
        // Only transitions into Syncing are counted. Interlocked is used because the handler can
        // run off the test thread.
        engine.StateChanged += () => { if (engine.State == SyncState.Syncing) Interlocked.Increment(ref cycles); };

        var previous = SynchronizationContext.Current;
        // The ScheduleSoon calls happen under a plain SynchronizationContext, whose Post goes to
        // the thread pool. The previous context is restored even if a call throws.
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        try
        {
            for (var i = 0; i < 5; i++) engine.ScheduleSoon();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
        // Polls every 50 ms for at most 5 s until Idle. It then waits another 1.5 s so that a
        // second, delayed cycle would still be counted.
        for (var waited = 0; waited < 100 && engine.State != SyncState.Idle; waited++) await Task.Delay(50);
        await Task.Delay(1500);
        Assert.Equal((1, SyncState.Idle), (cycles, engine.State));
    }

    [Fact]
    public async Task Uuids_that_differ_in_case_become_one_record()
    {
        var token = await SignedIn();
        const string Upper = "AAAAAAAA-BBBB-4CCC-8DDD-EEEEEEEEEEEE";
        using (var library = new Library(LibraryId.Account(1)))
        {
            // Two clients share one uuid in different case: the lowercase one first, then the
            // uppercase one named Gardé. The vehicle and the document point at the lowercase form.
            library.Add(new Client { Uuid = Upper.ToLowerInvariant(), LastName = "Doublon" });
            library.Add(new Client { Uuid = Upper, LastName = "Gardé" });
            library.Add(new Vehicle { Uuid = "V1", ClientUuid = Upper.ToLowerInvariant(), Brand = "Audi" });
            library.Add(new BillingDocument { ClientUuid = Upper.ToLowerInvariant() });
            library.Save();
            // The sync runs inside the first using block, so the library is disposed before it is
            // reopened from disk.
            await new SyncEngine(library, 1) { TokenProvider = () => token }.Sync();
        }
        using (var library = new Library(LibraryId.Account(1)))
        {
            // After reopening, one client remains, the one added last. Both references now use its
            // uppercase uuid.
            Assert.Equal("Gardé", Assert.Single(library.Clients).LastName);
            Assert.Equal(Upper, library.Vehicle("V1")!.ClientUuid);
            Assert.Equal(Upper, Assert.Single(library.Documents).ClientUuid);
        }
    }
}
