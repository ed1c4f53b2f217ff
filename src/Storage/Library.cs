/*
 * Owns one library: its context, its folder and a Files folder for copied documents. The
 * constructor creates or upgrades the schema and then loads every table into the change tracker,
 * and all queries below read those in-memory Local views rather than the database. Add and the
 * Delete methods only change tracked state and, for account libraries, queue deletions. Rows reach
 * disk through Save, SaveQuietly, Backup, Dispose or the first read of Settings. File copies and
 * file deletions happen at once.
 */
using SolveLin.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace SolveLin.Core.Storage;

// Une bibliothèque est un dossier indépendant qui embarque sa base et ses fichiers.
// Pour la partager, l'envoyer ou l'archiver, il suffit de copier le dossier : AppPaths.Root peut
// pointer ailleurs (disque externe, OneDrive) sans rien changer d'autre.
public sealed class Library : IDisposable
{
    public LibraryId Id { get; }

    public AppDb Db { get; }
    public string Folder { get; }
    public string FilesFolder { get; }

    public event Action? Saved;

    public Library(LibraryId id)
    {
        Id = id;
        Folder = AppPaths.LibraryFolder(id);
        FilesFolder = AppPaths.FilesFolder(id);
        Db = new AppDb(AppPaths.Database(id));
        // Upgrade runs after EnsureCreated. On a new file the whole schema already exists, so
        // Upgrade only matters for older files.
        Db.Database.EnsureCreated();
        Db.Upgrade();
        // Loading every set here fills the Local collections that each accessor and lookup below
        // reads. Rows written to the file by anything else after this point are not seen.
        Db.Clients.Load();
        Db.Vehicles.Load();
        Db.Jobs.Load();
        Db.Files.Load();
        Db.Documents.Load();
        Db.BillingSettings.Load();
        Db.PendingDeletions.Load();
        Db.Expenses.Load();
    }

    public IEnumerable<Client> Clients => Db.Clients.Local;
    public IEnumerable<Vehicle> Vehicles => Db.Vehicles.Local;
    public IEnumerable<Job> Jobs => Db.Jobs.Local;
    public IEnumerable<TuneFile> Files => Db.Files.Local;
    public IEnumerable<BillingDocument> Documents => Db.Documents.Local;
    public IEnumerable<Expense> Expenses => Db.Expenses.Local;

    public string ReceiptFile(Expense e) => Path.Combine(FilesFolder, e.ReceiptPath.Replace('/', Path.DirectorySeparatorChar));

    public void AttachReceipt(Expense e, string source)
    {
        // Any earlier receipt is dropped first, so an expense holds at most one. The copy
        // overwrites a file already at the target path. UploadedSha is reset, so it no longer
        // equals the new hash.
        RemoveReceipt(e);
        e.ReceiptName = Path.GetFileName(source);
        var path = ReceiptFile(e);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(source, path, true);
        e.ReceiptSha256 = Sha256Of(path);
        e.ReceiptSize = new FileInfo(path).Length;
        e.UploadedSha = "";
    }

    public void RemoveReceipt(Expense e)
    {
        // Returns early when there is nothing to clear. A failure to delete the folder is ignored,
        // and the fields are cleared anyway.
        if (!e.HasReceipt && e.ReceiptName.Length == 0) return;
        try { Directory.Delete(Path.Combine(FilesFolder, "depenses", e.Uuid), true); } catch { }
        e.ReceiptName = ""; e.ReceiptSha256 = ""; e.ReceiptSize = 0; e.UploadedSha = "";
    }

    public void Delete(Expense e)
    {
        Tombstone("expense", e.Uuid);
        RemoveReceipt(e);
        Db.Expenses.Remove(e);
    }

    /// <summary>
    /// A null uuid yields null without scanning. Otherwise the result is the first tracked match,
    /// or null.
    /// </summary>
    public Client? Client(string? uuid) => uuid is null ? null : Db.Clients.Local.FirstOrDefault(c => c.Uuid == uuid);
    public Vehicle? Vehicle(string? uuid) => uuid is null ? null : Db.Vehicles.Local.FirstOrDefault(v => v.Uuid == uuid);
    public Job? Job(string? uuid) => uuid is null ? null : Db.Jobs.Local.FirstOrDefault(j => j.Uuid == uuid);
    public BillingDocument? Document(string? uuid) => uuid is null ? null : Db.Documents.Local.FirstOrDefault(d => d.Uuid == uuid);

    /// <summary>
    /// Vehicles are listed newest first and jobs by most recent date first. Files are listed in the
    /// order they were added.
    /// </summary>
    public List<Vehicle> VehiclesOf(Client c) => Vehicles.Where(v => v.ClientUuid == c.Uuid).OrderByDescending(v => v.CreatedAt).ToList();
    public List<Job> JobsOf(Vehicle v) => Jobs.Where(j => j.VehicleUuid == v.Uuid).OrderByDescending(j => j.Date).ToList();
    public List<TuneFile> FilesOf(Vehicle v) => Files.Where(f => f.VehicleUuid == v.Uuid).OrderBy(f => f.AddedAt).ToList();
    public List<TuneFile> FilesOf(Job j) => Files.Where(f => f.JobUuid == j.Uuid).OrderBy(f => f.AddedAt).ToList();

    // Tous les fichiers liés au véhicule, y compris ceux attachés à ses dossiers.
    public List<TuneFile> AllFilesOf(Vehicle v) => FilesOf(v).Concat(JobsOf(v).SelectMany(FilesOf)).ToList();

    public List<BillingDocument> DocumentsOf(Client c) => Documents.Where(d => d.ClientUuid == c.Uuid).ToList();

    public Client? ClientOf(Vehicle v) => Client(v.ClientUuid);
    public Vehicle? VehicleOf(Job j) => Vehicle(j.VehicleUuid);

    public bool HasIssuedDocuments(Client c) => Documents.Any(d => d.ClientUuid == c.Uuid && !d.IsDraft);

    /// <summary>
    /// A file linked to a job rather than a vehicle is resolved through that job's vehicle. The
    /// result is null when neither link leads to a tracked row.
    /// </summary>
    public Vehicle? VehicleOf(TuneFile f) => f.VehicleUuid != null ? Vehicle(f.VehicleUuid) : Job(f.JobUuid) is { } j ? VehicleOf(j) : null;

    public BillingSettings Settings
    {
        get
        {
            // The first stored profile is used. When none exists, one is created with a uuid
            // derived from the account number (null for the local library) and saved at once,
            // which raises Saved.
            var s = Db.BillingSettings.Local.FirstOrDefault();
            if (s != null) return s;
            s = new BillingSettings { Uuid = BillingSettings.ProfileUuid(Id.AccountId) };
            Db.BillingSettings.Add(s);
            Save();
            return s;
        }
    }

    public void Add(object entity) => Db.Add(entity);

    public void Save()
    {
        // Saved fires only when there were changes to write. SaveQuietly writes the same way but
        // never raises it.
        if (!Db.ChangeTracker.HasChanges()) return;
        Db.SaveChanges();
        Saved?.Invoke();
    }

    public void SaveQuietly()
    {
        if (Db.ChangeTracker.HasChanges()) Db.SaveChanges();
    }

    public void Delete(TuneFile file)
    {
        Tombstone("file", file.Uuid);
        RemoveStoredFile(file);
        Db.Files.Remove(file);
    }

    public void Delete(Job job)
    {
        Tombstone("job", job.Uuid);
        foreach (var f in FilesOf(job)) Delete(f);
        Db.Jobs.Remove(job);
    }

    public void Delete(Vehicle vehicle)
    {
        // A vehicle's own files go first, then each of its jobs, and each job removes its own
        // files, so no file row is left pointing at a removed parent.
        Tombstone("vehicle", vehicle.Uuid);
        foreach (var f in FilesOf(vehicle)) Delete(f);
        foreach (var j in JobsOf(vehicle)) Delete(j);
        Db.Vehicles.Remove(vehicle);
    }

    public bool Delete(BillingDocument document)
    {
        // Only drafts can be deleted. An issued document returns false and stays.
        if (!document.IsDraft) return false;
        Tombstone("document", document.Uuid);
        Db.Documents.Remove(document);
        return true;
    }

    public bool Delete(Client client)
    {
        // A client with any issued document is refused and nothing changes. Otherwise its drafts,
        // its vehicles and everything under them are removed with it.
        if (HasIssuedDocuments(client)) return false;
        foreach (var d in DocumentsOf(client)) Delete(d);
        Tombstone("client", client.Uuid);
        foreach (var v in VehiclesOf(client)) Delete(v);
        Db.Clients.Remove(client);
        return true;
    }

    // La suppression est rejouée sur le serveur lors de la prochaine synchro.
    private void Tombstone(string kind, string uuid)
    {
        // A local library has no server on which to replay deletions, so no record is queued.
        if (Id.IsLocal) return;
        Db.PendingDeletions.Add(new PendingDeletion { Kind = kind, Uuid = uuid });
    }

    public string PathOf(TuneFile file) => Path.Combine(FilesFolder, file.StoredPath.Replace('/', Path.DirectorySeparatorChar));

    public TuneFile AddFile(string source, string kind, Vehicle? vehicle = null, Job? job = null)
    {
        // Each file gets its own folder named by a new uuid, so two sources with the same name
        // never collide and File.Copy needs no overwrite. Example: uuid abc and source map.bin
        // give StoredPath abc/map.bin, which PathOf turns back into a platform path.
        var uuid = Ids.New();
        var name = Path.GetFileName(source);
        var dir = Path.Combine(FilesFolder, uuid);
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, name);
        File.Copy(source, dest);

        // When both a vehicle and a job are given, only the vehicle link is kept, so a file has at
        // most one owner.
        var file = new TuneFile
        {
            Uuid = uuid,
            Kind = kind,
            OriginalName = name,
            StoredPath = uuid + "/" + name,
            Size = new FileInfo(dest).Length,
            Sha256 = Sha256Of(dest),
            VehicleUuid = vehicle?.Uuid,
            JobUuid = vehicle is null ? job?.Uuid : null,
        };
        Db.Files.Add(file);
        return file;
    }

    public void RemoveStoredFile(TuneFile file)
    {
        if (file.StoredPath.Length == 0) return;
        var dir = Path.GetDirectoryName(PathOf(file));
        // Deletes the file's whole containing folder, but skips it when that folder resolves to
        // FilesFolder itself, as with a StoredPath that has no subfolder, so the other stored
        // files are not wiped. Trailing separators are trimmed so both forms compare equal.
        if (dir is null || Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) == Path.GetFullPath(FilesFolder).TrimEnd(Path.DirectorySeparatorChar)) return;
        try { Directory.Delete(dir, true); } catch { }
    }

    public static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        // Returns lowercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static string Sha256Of(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();

    // Copie la base (après un checkpoint WAL) et les fichiers dans un dossier daté.
    public string Backup(string targetFolder)
    {
        // Pending changes are written first, and the checkpoint folds the log into the main
        // database file, so the copied file holds them.
        SaveQuietly();
        // The folder is named with the machine's local time, to the minute.
        var dest = Path.Combine(targetFolder, $"RALSARIO+ Sauvegarde {DateTime.Now:yyyy-MM-dd HH'h'mm}");
        Db.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(FULL);");
        CopyDirectory(Folder, dest);
        return dest;
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            // A file that throws IOException, whether it is locked or already in the target from a
            // backup taken in the same minute, is skipped and the copy goes on.
            try { File.Copy(file, Path.Combine(target, Path.GetFileName(file))); }
            catch (IOException) { /* verrou transitoire */ }
        }
        foreach (var dir in Directory.GetDirectories(source)) CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
    }

    public void Dispose()
    {
        // Pending changes are written without raising Saved before the context is released.
        SaveQuietly();
        Db.Dispose();
    }
}
