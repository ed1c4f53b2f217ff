/*
 * Opens an Entity Framework Core context over one SQLite file whose path is passed to the
 * constructor, and exposes a set for each stored entity type. Every DateTime passes through a
 * converter when written and when read, so values read back are always marked UTC. Upgrade adds
 * the Expenses table with raw SQL, and Library calls it right after EnsureCreated.
 */
using SolveLin.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace SolveLin.Core.Storage;

public class AppDb(string path) : DbContext
{
    public DbSet<Client>      Clients      => Set<Client>();
    public DbSet<Vehicle>     Vehicles     => Set<Vehicle>();
    public DbSet<Job>         Jobs         => Set<Job>();
    public DbSet<TuneFile>    Files        => Set<TuneFile>();
    public DbSet<BillingDocument> Documents => Set<BillingDocument>();
    public DbSet<BillingSettings> BillingSettings => Set<BillingSettings>();
    public DbSet<PendingDeletion> PendingDeletions => Set<PendingDeletion>();
    public DbSet<Expense> Expenses => Set<Expense>();

    /// <summary>
    /// EnsureCreated builds no tables when the database file already exists, so a database made
    /// without Expenses gets the table here. IF NOT EXISTS turns the call into a no-op when
    /// EnsureCreated or an earlier run has already made the table.
    /// </summary>
    public void Upgrade() => Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""Expenses"" (
            ""Uuid"" TEXT NOT NULL CONSTRAINT ""PK_Expenses"" PRIMARY KEY,
            ""SyncedHash"" TEXT NOT NULL DEFAULT '', ""Date"" TEXT NOT NULL, ""Supplier"" TEXT NOT NULL DEFAULT '',
            ""SupplierVat"" TEXT NOT NULL DEFAULT '', ""Reference"" TEXT NOT NULL DEFAULT '', ""Description"" TEXT NOT NULL DEFAULT '',
            ""Category"" TEXT NOT NULL DEFAULT 'services', ""IsCredit"" INTEGER NOT NULL DEFAULT 0, ""NetCents"" INTEGER NOT NULL DEFAULT 0,
            ""VatRate"" REAL NOT NULL DEFAULT 21, ""VatCents"" INTEGER NOT NULL DEFAULT 0, ""DeductiblePercent"" REAL NOT NULL DEFAULT 100,
            ""Paid"" INTEGER NOT NULL DEFAULT 1, ""PaidDate"" TEXT NULL, ""ReceiptName"" TEXT NOT NULL DEFAULT '',
            ""ReceiptSha256"" TEXT NOT NULL DEFAULT '', ""ReceiptSize"" INTEGER NOT NULL DEFAULT 0, ""UploadedSha"" TEXT NOT NULL DEFAULT '',
            ""CreatedAt"" TEXT NOT NULL)");

    protected override void OnConfiguring(DbContextOptionsBuilder options)
        => options.UseSqlite($"Data Source={path}");

    // SQLite perd le genre d'un DateTime : toutes les
    // dates sont stockées en UTC et rendues UTC quel que soit le fuseau machine.
    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
    {
        // Example: a Local 14:00 on a UTC+2 machine is stored as 12:00 and read back as 12:00 UTC.
        // An Unspecified 14:00 is stored unchanged and comes back as 14:00 UTC, so callers must
        // already hold UTC in that case.
        builder.Properties<DateTime>().HaveConversion<UtcConverter>();
        builder.Properties<DateTime?>().HaveConversion<NullableUtcConverter>();
    }

    private sealed class UtcConverter() : ValueConverter<DateTime, DateTime>(
        v => v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : v,
        v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    private sealed class NullableUtcConverter() : ValueConverter<DateTime?, DateTime?>(
        v => v.HasValue && v.Value.Kind == DateTimeKind.Local ? v.Value.ToUniversalTime() : v,
        v => v.HasValue ? DateTime.SpecifyKind(v.Value, DateTimeKind.Utc) : v);

    protected override void OnModelCreating(ModelBuilder model)
    {
        // Indexes the uuid columns that link vehicles to clients, jobs and files to vehicles or
        // jobs, and documents to clients.
        model.Entity<Vehicle>().HasIndex(v => v.ClientUuid);
        model.Entity<Job>().HasIndex(j => j.VehicleUuid);
        model.Entity<TuneFile>().HasIndex(f => f.VehicleUuid);
        model.Entity<TuneFile>().HasIndex(f => f.JobUuid);
        model.Entity<BillingDocument>().HasIndex(d => d.ClientUuid);
    }
}
