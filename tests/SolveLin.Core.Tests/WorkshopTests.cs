/*
 * Tests Library behaviour without a server, each in its own temp root. It covers persistence
 * across reopening, cascading deletes and tombstones, refusal to delete issued documents, the
 * quick-start sample, binary comparison with HexDiff, power curves and their SVG chart, fr-BE
 * formatting and parsing, the preferences file, and the library folder layout.
 */
using SolveLin.Core.Models;
using SolveLin.Core.Storage;
using SolveLin.Core.Tools;
using Xunit;

namespace SolveLin.Core.Tests;

public class WorkshopTests : TempRoot
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Records_survive_reopening_and_deletes_cascade_with_tombstones_only_in_an_account_library(bool account)
    {
        // The theory runs once for account 7 and once for the local library. Only the account case
        // should record tombstones.
        var id = account ? LibraryId.Account(7) : LibraryId.Local;
        var receipt = Path.Combine(Root, "ticket.pdf");
        File.WriteAllText(receipt, "ticket");
        string clientUuid;
        var saved = 0;
        using (var library = new Library(id))
        {
            library.Saved += () => saved++;
            var client = SampleData.Create(library);
            clientUuid = client.Uuid;
            var job = library.Jobs.Single();
            // The receipt is attached to the job. The vehicle already has two sample files, which
            // makes three in total.
            library.AddFile(receipt, FileKind.Other, job: job);
            var expense = new Expense { Supplier = "Pièces SA", NetCents = 1000, VatCents = 210 };
            library.Add(expense);
            library.AttachReceipt(expense, receipt);
            library.Save();
        }
        Assert.True(saved > 0);
        Assert.True(AppPaths.LibraryExists(id));

        using (var library = new Library(id))
        {
            var client = library.Client(clientUuid)!;
            var vehicle = Assert.Single(library.VehiclesOf(client));
            var job = Assert.Single(library.JobsOf(vehicle));
            Assert.Same(vehicle, library.Vehicle(vehicle.Uuid));
            Assert.Same(job, library.Job(job.Uuid));
            // FilesOf counts only the vehicle's own two files. AllFilesOf adds the job's file,
            // giving 3.
            Assert.Equal(2, library.FilesOf(vehicle).Count);
            Assert.Single(library.FilesOf(job));
            Assert.Equal(3, library.AllFilesOf(vehicle).Count);
            var expense = Assert.Single(library.Expenses);
            Assert.Equal("ticket", File.ReadAllText(library.ReceiptFile(expense)));

            // Backup returns a folder holding the database and a Files tree laid out by each
            // file's StoredPath.
            var backup = library.Backup(Path.Combine(Root, "backups"));
            Assert.True(File.Exists(Path.Combine(backup, "Solvelin.db")));
            Assert.True(File.Exists(Path.Combine(backup, "Files", library.FilesOf(job)[0].StoredPath)));

            // Paths are collected before deleting, because the records and their paths are gone
            // afterwards.
            var stored = library.AllFilesOf(vehicle).Select(library.PathOf).ToList();
            library.RemoveReceipt(expense);
            Assert.False(expense.HasReceipt);
            library.Delete(expense);
            // Deleting the client returns true and cascades to the vehicle, the job and all three
            // files, removing their blobs on save.
            Assert.True(library.Delete(client));
            library.Save();
            Assert.All(stored, path => Assert.False(File.Exists(path)));
        }

        using (var library = new Library(id))
        {
            Assert.Empty(library.Clients);
            Assert.Empty(library.Vehicles);
            Assert.Empty(library.Jobs);
            Assert.Empty(library.Files);
            Assert.Empty(library.Expenses);
            var tombstones = library.Db.PendingDeletions.Local.Select(d => d.Kind).OrderBy(k => k).ToList();
            // Sorted tombstone kinds: one client, one expense, three files, one job and one
            // vehicle. A local library keeps none.
            Assert.Equal(account ? new[] { "client", "expense", "file", "file", "file", "job", "vehicle" } : [], tombstones);
        }
    }

    [Fact]
    public async Task An_issued_document_and_its_client_are_refused_while_drafts_go()
    {
        using var library = new Library(LibraryId.Account(3));
        var (client, job) = Sample(library);
        var invoice = await IssuedInvoice(library, job);
        // A draft quote with one line of 1000 cents at 21% VAT.
        var quote = Draft(library, "quote", client, (1000, 21));

        Assert.False(library.Delete(invoice));
        // The client is refused too because an issued invoice refers to it. The draft quote goes
        // and leaves a single "document" tombstone.
        Assert.False(library.Delete(client));
        Assert.True(library.Delete(quote));
        library.Save();
        Assert.Same(client, library.Client(client.Uuid));
        Assert.Same(invoice, library.Document(invoice.Uuid));
        Assert.Null(library.Document(quote.Uuid));
        Assert.Equal("document", Assert.Single(library.Db.PendingDeletions.Local).Kind);
    }

    [Fact]
    public void Quick_start_puts_a_client_vehicle_job_and_two_2_MiB_files_in_the_library()
    {
        using var library = new Library(LibraryId.Local);
        var client = SampleData.Create(library);

        var vehicle = Assert.Single(library.VehiclesOf(client));
        var job = Assert.Single(library.JobsOf(vehicle));
        Assert.Equal(225, job.TunedHP);
        var files = library.FilesOf(vehicle);
        // The ordering puts Original first, so exactly one Original and one Modified file must
        // exist.
        Assert.Equal(new[] { FileKind.Original, FileKind.Modified }, files.Select(f => f.Kind).OrderByDescending(k => k == FileKind.Original));
        Assert.All(files, f =>
        {
            // Each sample file is 2 MiB, its hash matches its bytes, and the two contents differ.
            Assert.Equal(2 * 1024 * 1024, f.Size);
            Assert.Equal(f.Sha256, Library.Sha256Of(library.PathOf(f)));
        });
        Assert.NotEqual(files[0].Sha256, files[1].Sha256);
    }

    [Fact]
    public async Task Binary_compare_finds_the_regions_between_the_sample_files()
    {
        using var library = new Library(LibraryId.Local);
        var vehicle = library.VehiclesOf(SampleData.Create(library)).Single();
        var files = library.FilesOf(vehicle);
        var original = library.PathOf(files.Single(f => f.Kind == FileKind.Original));
        var modified = library.PathOf(files.Single(f => f.Kind == FileKind.Modified));

        var diff = (await HexDiff.CompareAsync(original, modified))!;
        Assert.True(diff.SameSize);
        Assert.Equal(5, diff.RegionCount);
        // Offsets are masked to a 256-byte boundary, so only the block in which each region starts
        // is checked.
        Assert.Equal(new[] { 0x12400, 0x15A00, 0x81000, 0xAC000, 0x1F0200 }, diff.Regions.Select(r => r.Offset & ~0xFF));
        Assert.Equal(diff.ChangedBytes, diff.Regions.Sum(r => r.ChangedBytes));
        // The Before preview is capped at PreviewLength bytes, and is shorter only for shorter
        // regions.
        Assert.All(diff.Regions, r => Assert.Equal(Math.Min(r.Length, DiffRegion.PreviewLength), r.Before.Length));

        // A missing file gives null. Inputs of different size give SameSize false and no regions.
        Assert.Null(HexDiff.Compare(original, Path.Combine(Root, "missing.bin")));
        var other = HexDiff.Compare(new byte[10], new byte[12]);
        Assert.False(other.SameSize);
        Assert.Empty(other.Regions);
    }

    [Fact]
    public void Changes_at_most_16_bytes_apart_share_a_region()
    {
        var a = new byte[100];
        var b = (byte[])a.Clone();
        // Changes at 10 and 26 are 16 apart and merge into one region: offset 10, length 17, 2
        // changed bytes. Changes at 60 and 77 are 17 apart and stay separate.
        b[10] = b[26] = b[60] = b[77] = 1;
        var diff = HexDiff.Compare(a, b);
        Assert.Equal(new[] { (10, 17, 2), (60, 1, 1), (77, 1, 1) }, diff.Regions.Select(r => (r.Offset, r.Length, r.ChangedBytes)));
        Assert.True(HexDiff.Compare(a, (byte[])a.Clone()).Identical);
    }

    [Fact]
    public void Power_curve_peaks_equal_the_entered_figures_and_the_chart_covers_them()
    {
        using var library = new Library(LibraryId.Local);
        var vehicle = library.VehiclesOf(SampleData.Create(library)).Single();
        var job = library.JobsOf(vehicle).Single();

        var curve = PowerCurve.For(library, job)!;
        var stock = PowerCurve.Peaks(curve.Stock);
        var tuned = PowerCurve.Peaks(curve.Tuned);
        // Peaks rounded to six decimals equal the entered 184 HP and 380 Nm stock and 225 HP and
        // 450 Nm tuned, giving gains of 41 and 70.
        Assert.Equal((184.0, 380.0), (Math.Round(stock.PowerHP, 6), Math.Round(stock.TorqueNm, 6)));
        Assert.Equal((225.0, 450.0), (Math.Round(tuned.PowerHP, 6), Math.Round(tuned.TorqueNm, 6)));
        Assert.True(stock.PowerRpm > stock.TorqueRpm);
        Assert.Equal((41, 70), (curve.GainHP, curve.GainNm));

        var chart = new CurveChartModel(curve);
        // The chart's power scale reaches at least 6% above the tuned peak, and the top torque
        // label covers 450 Nm.
        Assert.True(chart.PowerHigh >= 225 * 1.06);
        Assert.True(chart.TorqueLabel(CurveChartModel.Divisions) >= 450);
        Assert.Equal(1400, chart.RpmTicks().First());
        Assert.Equal(4400, chart.RpmMax);
        var svg = chart.Svg(500, 300, "#000000", "#EE5A0E", "#D1D1D1", null);
        Assert.StartsWith("<svg", svg);
        // Four path elements are expected in the SVG.
        Assert.Equal(4, svg.Split("<path").Length - 1);

        // A missing tuned torque, zero stock power or a null job each give no curve.
        job.TunedNm = null;
        Assert.Null(PowerCurve.For(library, job));
        job.TunedNm = 450;
        vehicle.StockHP = 0;
        Assert.Null(PowerCurve.For(library, job));
        Assert.Null(PowerCurve.For(library, null));
    }

    [Fact]
    public void Formats_read_back_what_they_write_in_fr_BE()
    {
        Assert.Equal(123456, Fmt.ParseCents(Fmt.Money(123456)));
        Assert.Equal(-3002, Fmt.ParseCents(Fmt.Money(-3002)));
        Assert.Equal(3002, Fmt.ParseCents("30.02"));
        // A value with thousands dots and a decimal comma is rejected. So is a 12-digit value or a
        // blank string.
        Assert.Null(Fmt.ParseCents("1.234,56"));
        Assert.Null(Fmt.ParseCents("123456789012"));
        Assert.Null(Fmt.ParseCents(" "));
        Assert.Equal(21.5, Fmt.ParseDouble(Fmt.Rate(21.5)));
        Assert.Equal(1234567, Fmt.ParseInt(Fmt.Number(1234567)));
        // The minus sign is not kept, so "-5" reads as 5.
        Assert.Equal(5, Fmt.ParseInt("-5"));
        Assert.Null(Fmt.ParseInt("abc"));
        Assert.Equal("12,5", Fmt.Decimal(12.5));
        Assert.Equal("05/03/2026", Fmt.ShortDate(new DateTime(2026, 3, 5)));
        Assert.Equal("5 mars 2026", Fmt.Date(new DateTime(2026, 3, 5)));
        Assert.Equal("—", Fmt.Date((DateTime?)null));
        Assert.Equal("999 octets", Fmt.Bytes(999));
        // Sizes use 1000-based units: 1500 gives 1,5 Ko, and 2097152 bytes gives 2,097 rounded to
        // 2,1 Mo.
        Assert.Equal("1,5 Ko", Fmt.Bytes(1500));
        Assert.Equal("2,1 Mo", Fmt.Bytes(2 * 1024 * 1024));
    }

    [Fact]
    public void Preferences_survive_reload_and_null_removes_a_key()
    {
        Preferences.Set("a.text", "bonjour");
        Preferences.Set("a.count", 42);
        Preferences.Set("a.when", new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        Preferences.Reload();
        Assert.Equal("bonjour", Preferences.GetString("a.text"));
        Assert.Equal(42, Preferences.GetInt("a.count"));
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), Preferences.Get<DateTime?>("a.when"));

        // Setting null removes the key from the file itself, just as Remove does.
        Preferences.Set<string>("a.text", null);
        Preferences.Remove("a.count");
        Preferences.Reload();
        Assert.Null(Preferences.GetString("a.text"));
        Assert.Equal(0, Preferences.GetInt("a.count"));
        Assert.DoesNotContain("a.text", File.ReadAllText(AppPaths.PreferencesFile));

        // An unreadable preferences file reloads as empty, with no exception.
        File.WriteAllText(AppPaths.PreferencesFile, "not json");
        Preferences.Reload();
        Assert.Null(Preferences.GetString("a.when"));
    }

    [Fact]
    public void Each_library_has_its_own_folder_under_the_root()
    {
        Assert.Equal(Path.Combine("Comptes", "7"), LibraryId.Account(7).FolderName);
        Assert.True(LibraryId.Local.IsLocal);
        Assert.False(AppPaths.LibraryExists(LibraryId.Account(7)));
        // Nothing is created on disk until a library is opened. Opening and disposing an account
        // library creates its folder and database. The local library stays absent.
        Assert.False(Directory.Exists(Path.Combine(Root, "Comptes")));
        using (new Library(LibraryId.Account(7))) { }
        Assert.True(AppPaths.LibraryExists(LibraryId.Account(7)));
        Assert.Equal(Path.Combine(Root, "Comptes", "7", "Solvelin.db"), AppPaths.Database(LibraryId.Account(7)));
        Assert.False(AppPaths.LibraryExists(LibraryId.Local));
    }
}
