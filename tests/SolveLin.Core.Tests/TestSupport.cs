/*
 * Base classes for the core tests. TempRoot gives every test its own folder under the temp
 * directory and resets process-wide state: AppPaths.Root, Preferences, Branding and the
 * RALSARIO_SERVER variable. WithServer also starts the EspacePro server on a loopback port, points
 * that variable at it, and offers sign-up and sign-in helpers. The static helpers build a sample
 * library, issue invoices and build drafts. Test parallelization is turned off because all of this
 * state is static and shared.
 */
using Microsoft.Data.Sqlite;
using SolveLin.Core.Billing;
using SolveLin.Core.Models;
using SolveLin.Core.Storage;
using SolveLin.Core.Tools;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SolveLin.Core.Tests;

/// <summary>Each test in its own AppPaths.Root, with the process-wide state reset.</summary>
public abstract class TempRoot : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder name without
    /// dashes.
    /// </summary>
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "solvelin-" + Guid.NewGuid().ToString("N"));

    protected TempRoot()
    {
        Directory.CreateDirectory(Root);
        AppPaths.Root = Root;
        Preferences.Reload();
        Branding.Shared.Reset();
        // After Reset, Folder and CompanyName are also set to null explicitly.
        Branding.Shared.Folder = Branding.Shared.CompanyName = null;
        // Clearing the variable stops a test without a server from reaching a URL set by an
        // earlier test.
        Environment.SetEnvironmentVariable("RALSARIO_SERVER", null);
    }

    public virtual void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make the
        // recursive delete fail. Delete errors are ignored so cleanup never fails a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch { }
    }

    /// <summary>The seller's billing details that issuing needs.</summary>
    protected static void FillSeller(Library library)
    {
        library.Settings.Seller = new PartyInfo
        {
            Name = "Jean Atelier", Company = "Atelier Tuning SRL", Street = "Rue du Moteur 5", PostalCode = "4000",
            City = "Liège", VatNumber = "BE0987.654.321", Iban = "BE68 5390 0754 7034", Bic = "GKCCBEBB",
        };
        library.Save();
    }

    /// <summary>The quick-start sample with a business client and a complete seller.</summary>
    protected static (Client Client, Job Job) Sample(Library library)
    {
        var client = SampleData.Create(library);
        client.VatNumber = "BE0123.456.749";
        FillSeller(library);
        // Single requires exactly one job, so Sample expects a library that holds only the sample
        // data.
        return (client, library.Jobs.Single());
    }

    protected static async Task<BillingDocument> IssuedInvoice(Library library, Job job)
    {
        var invoice = BillingService.DraftFrom(library, job, "invoice");
        // Validating the draft issues it. The null third argument is passed as the tests use it.
        await BillingService.Validate(library, invoice, null);
        return invoice;
    }

    protected static BillingDocument Draft(Library library, string kind, Client client, params (int Cents, double Rate)[] lines)
    {
        var document = BillingService.NewDraft(library, kind, client);
        // Each tuple becomes one line with a fixed description, a unit price in cents and a VAT
        // rate.
        document.Lines = lines.Select(l => new DocumentLine { Description = "Prestation", UnitCents = l.Cents, VatRate = l.Rate }).ToList();
        return document;
    }
}

/// <summary>A test with the account server stand-in running on a free loopback port.</summary>
public abstract class WithServer : TempRoot
{
    protected readonly Microsoft.AspNetCore.Builder.WebApplication Server;
    protected readonly string Url;
    protected readonly Api.ApiClient Api = new();
    protected static readonly HttpClient Http = new();

    protected WithServer()
    {
        // Port 0 lets the system pick a free port. Urls.Single then reads the address actually
        // bound after start. The outbox lives under Root, so Dispose removes it.
        Server = EspacePro.Server.Build(["--urls", "http://127.0.0.1:0", "--Outbox", Path.Combine(Root, "outbox")]);
        // Constructors cannot await, so the start is waited on synchronously.
        Server.StartAsync().GetAwaiter().GetResult();
        Url = Server.Urls.Single();
        Environment.SetEnvironmentVariable("RALSARIO_SERVER", Url);
    }

    public override void Dispose()
    {
        Server.StopAsync().GetAwaiter().GetResult();
        base.Dispose();
    }

    /// <summary>Registers an account and follows its verification link.</summary>
    protected async Task Register(string email, string password = "motdepasse", bool verify = true)
    {
        var message = await Api.Register(new Api.Registration
        {
            FirstName = "Jean", LastName = "Atelier", Company = "Atelier Tuning SRL", Email = email, Password = password,
        });
        // The registration reply carries a DevLink. Following it verifies the account, and
        // EnsureSuccessStatusCode throws if that fails.
        if (verify) (await Http.GetAsync(message.DevLink)).EnsureSuccessStatusCode();
    }

    protected async Task<string> SignedIn(string email = "jean@atelier.be")
    {
        await Register(email);
        // Signs in with the default password used by Register and returns only the token.
        return (await Api.Login(email, "motdepasse", "test")).token;
    }

    /// <summary>Points the library at a loopback port where nothing listens.</summary>
    protected static void ServerDown() => Environment.SetEnvironmentVariable("RALSARIO_SERVER", "http://127.0.0.1:9");
}
