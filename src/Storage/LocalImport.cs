using SolveLin.Core.Models;
using SolveLin.Core.Sync;
using Microsoft.EntityFrameworkCore;

namespace SolveLin.Core.Storage;

/// <summary>Import of the local library into the connected one.</summary>
public static class LocalImport
{
    /// <summary>How many clients are waiting in the local library.</summary>
    public static int PendingClients()
    {
        // Without a local library there is nothing to import, and opening a database at that path
        // could create an empty one.
        if (!AppPaths.LibraryExists(LibraryId.Local))
            return 0;
        var path = AppPaths.Database(LibraryId.Local);

        using var db = new AppDb(path);
        // Any failure to read the table, such as a schema the local database lacks, counts as no
        // pending clients.
        try { return db.Clients.Count(); } catch { return 0; }
    }

    /// <summary>Result of an import.</summary>
    public class Result
    {
        public int Clients { get; set; }
        public int Documents { get; set; }
        public List<string> SkippedDocuments { get; } = new();
        /// <summary>
        /// Keyed by document kind and period as "Kind|Period"; each value is the highest counter
        /// among moved documents of that key.
        /// </summary>
        public Dictionary<string, int> Counters { get; } = new();
    }

    /// <summary>Moves everything from the local library into <paramref name="target"/>. Anything whose
    /// uuid already exists there is left alone; documents whose number is already taken there are
    /// skipped. Clients with issued documents stay in the local library.</summary>
    public static Result Import(Library target)
    {
        var result = new Result();
        // Importing the local library into itself would copy every record onto its own uuid, so it
        // returns an empty result.
        if (!AppPaths.LibraryExists(LibraryId.Local) || target.Id.IsLocal)
            return result;

        var local = new Library(LibraryId.Local);
        try
        {
            // Uuids of every record type share one set, so a child is skipped when its own uuid
            // exists in the target, even if its parent was copied.
            var known = target.Clients.Select(c => c.Uuid)
                .Concat(target.Vehicles.Select(v => v.Uuid))
                .Concat(target.Jobs.Select(j => j.Uuid))
                .Concat(target.Files.Select(f => f.Uuid))
                .Concat(target.Documents.Select(d => d.Uuid))
                .ToHashSet();
            var copied = new List<string>();

            foreach (var client in local.Clients.ToList().Where(c => !known.Contains(c.Uuid)))
            {
                var clone = new Client { Uuid = client.Uuid };
                PayloadMapping.Apply(clone, PayloadMapping.ToPayload(client));
                target.Add(clone);
                result.Clients++;

                // Vehicles of a client that already exists in the target are never visited, since
                // the whole client subtree is skipped.
                foreach (var vehicle in local.VehiclesOf(client).Where(v => !known.Contains(v.Uuid)))
                {
                    var v = new Vehicle { Uuid = vehicle.Uuid, ClientUuid = clone.Uuid };
                    PayloadMapping.Apply(v, PayloadMapping.ToPayload(vehicle));
                    target.Add(v);

                    foreach (var file in local.FilesOf(vehicle).Where(f => !known.Contains(f.Uuid)))
                    {
                        var copy = Copy(local, target, file, copied);
                        // Copy returns null when the local file is missing on disk; such a file
                        // gets no target record.
                        if (copy != null) copy.VehicleUuid = v.Uuid;
                    }
                    foreach (var job in local.JobsOf(vehicle).Where(j => !known.Contains(j.Uuid)))
                    {
                        var j = new Job { Uuid = job.Uuid, VehicleUuid = v.Uuid };
                        PayloadMapping.Apply(j, PayloadMapping.ToPayload(job));
                        target.Add(j);
                        foreach (var file in local.FilesOf(job).Where(f => !known.Contains(f.Uuid)))
                        {
                            var copy = Copy(local, target, file, copied);
                            if (copy != null) copy.JobUuid = j.Uuid;
                        }
                    }
                }
            }

            // Issuer details.
            var settings = target.Settings;
            // Issuer details are only filled in when the target has none, so existing seller
            // settings are never overwritten.
            if (settings.Seller.DisplayName.Length == 0)
            {
                var mine = local.Db.BillingSettings.Local.FirstOrDefault();
                if (mine != null) PayloadMapping.Apply(settings, PayloadMapping.ToPayload(mine));
            }

            // A document without a number can never clash and is always moved.
            var usedNumbers = target.Documents.Where(d => d.Number != null).Select(d => d.Number!).ToHashSet();
            var movedDocuments = new List<BillingDocument>();
            foreach (var document in local.Documents.ToList().Where(d => !known.Contains(d.Uuid)))
            {
                var number = document.Number;
                if (number != null && usedNumbers.Contains(number))
                {
                    result.SkippedDocuments.Add(number);
                }
                else
                {
                    var clone = new BillingDocument { Uuid = document.Uuid };
                    PayloadMapping.Apply(clone, PayloadMapping.ToPayload(document));
                    // The client link is kept only if that client exists in the target; otherwise
                    // it becomes null.
                    clone.ClientUuid = target.Client(document.ClientUuid)?.Uuid;
                    target.Add(clone);
                    movedDocuments.Add(document);
                    result.Documents++;
                    if (document.Counter is { } counter && document.Period is { } period)
                    {
                        var key = document.Kind + "|" + period;
                        result.Counters[key] = Math.Max(result.Counters.GetValueOrDefault(key), counter);
                    }
                }
            }

            // Expenses (a receipt travels with them).
            var movedExpenses = new List<Expense>();
            foreach (var expense in local.Expenses.ToList().Where(x => !known.Contains(x.Uuid)))
            {
                var clone = new Expense { Uuid = expense.Uuid };
                PayloadMapping.Apply(clone, PayloadMapping.ToPayload(expense));
                if (expense.HasReceipt && File.Exists(local.ReceiptFile(expense)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target.ReceiptFile(clone))!);
                    File.Copy(local.ReceiptFile(expense), target.ReceiptFile(clone), true);
                }
                target.Add(clone);
                movedExpenses.Add(expense);
            }
            // Nothing is removed locally until the target has saved, so a failed save leaves the
            // local data intact.
            target.Save();

            // Moved expenses and documents are removed locally, as are copied clients without issued
            // documents.
            foreach (var expense in movedExpenses)
            {
                local.RemoveReceipt(expense);
                local.Db.Expenses.Remove(expense);
            }
            foreach (var document in movedDocuments)
                local.Db.Documents.Remove(document);
            // Clients with issued documents stay, together with their vehicles, jobs and files,
            // even when copies were made; so do clients that the target already held, which were
            // not copied.
            foreach (var client in local.Clients.ToList().Where(c => !known.Contains(c.Uuid) && !local.HasIssuedDocuments(c)))
            {
                foreach (var vehicle in local.VehiclesOf(client))
                {
                    foreach (var job in local.JobsOf(vehicle))
                    {
                        local.Db.Files.RemoveRange(local.FilesOf(job));
                        local.Db.Jobs.Remove(job);
                    }
                    local.Db.Files.RemoveRange(local.FilesOf(vehicle));
                    local.Db.Vehicles.Remove(vehicle);
                }
                foreach (var document in local.DocumentsOf(client)) local.Db.Documents.Remove(document);
                local.Db.Clients.Remove(client);
            }
            local.SaveQuietly();

            // Source folders are deleted only after the local database is saved, and only for
            // records that left it; a failure leaves stray files rather than records pointing at
            // missing files.
            foreach (var file in copied.Where(path => !local.Files.Any(f => local.PathOf(f) == path)))
            {
                try { Directory.Delete(Path.GetDirectoryName(file)!, true); } catch { }
            }
            return result;
        }
        finally
        {
            local.Dispose();
        }
    }

    private static TuneFile? Copy(Library local, Library target, TuneFile file, List<string> copied)
    {
        var source = local.PathOf(file);
        if (!File.Exists(source)) return null;
        var name = Path.GetFileName(source);
        var folder = Path.Combine(target.FilesFolder, file.Uuid);
        Directory.CreateDirectory(folder);
        var destination = Path.Combine(folder, name);
        // An existing destination is kept, so a repeated import never overwrites a file already
        // stored in the target.
        if (!File.Exists(destination)) File.Copy(source, destination);
        // The source path is recorded even when the copy was skipped, so its folder is still
        // removed after import once its record has left the local library.
        copied.Add(source);

        var clone = new TuneFile
        {
            Uuid = file.Uuid,
            Kind = file.Kind,
            OriginalName = file.OriginalName,
            StoredPath = file.Uuid + "/" + name,
            Size = file.Size,
            Sha256 = file.Sha256,
            AddedAt = file.AddedAt,
            Note = file.Note,
        };
        target.Add(clone);
        return clone;
    }
}
