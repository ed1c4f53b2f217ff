/*
 * Keeps one account's local library in step with a server: clients, vehicles, jobs, tune files,
 * the billing profile, documents and expenses. Each cycle in Sync runs in this order: it merges
 * ids that differ only by case (once per engine), pushes changed records in batches, uploads
 * pending binaries, pulls all server pages since a stored cursor, applies them parents first, and
 * downloads binaries still missing on disk. Each record's SyncedHash links the two directions:
 * Collect skips records whose hash still matches it, and Apply keeps the local version when the
 * current hash no longer matches it. CheckRemote and ScheduleSoon decide when a full cycle runs.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using SolveLin.Core.Api;
using SolveLin.Core.Models;
using SolveLin.Core.Storage;

namespace SolveLin.Core.Sync;

public class SyncEngine
{
    /// <summary>
    /// Number of outgoing records posted per request in Push. For 450 pending records the loop
    /// sends batches of 200, 200 and 50.
    /// </summary>
    private const int BatchSize = 200;

    // Ordre d’application imposé par le serveur.
    private static readonly Dictionary<string, int> Order = new()
    {
        ["client"] = 0, ["vehicle"] = 1, ["job"] = 2, ["file"] = 3,
        ["profile"] = 4, ["document"] = 5, ["expense"] = 6
    };

    /// <summary>
    /// One HTTP client per engine, used by every request the cycle makes.
    /// </summary>
    private readonly ApiClient _api = new();
    private readonly Library _library;
    /// <summary>
    /// Used as part of each Preferences key written here (cursor and last sync time), so several
    /// accounts on one device keep separate progress.
    /// </summary>
    private readonly int _accountId;
    // Le jeton est lu à chaque cycle, jamais capturé au démarrage.
    public Func<string?> TokenProvider { get; set; } = TokenStore.Read;

    /// <summary>
    /// Changed only through SetState, which also replaces Error and raises StateChanged. Starts as
    /// Unknown, is Syncing during a cycle, and ends as Idle, Offline or Failed.
    /// </summary>
    public SyncState State { get; private set; } = SyncState.Unknown;
    public string? Error { get; private set; }
    /// <summary>
    /// Updated only at the end of a cycle in which no step threw.
    /// </summary>
    public DateTime? LastSync { get; private set; }
    public event Action? StateChanged;
    /// <summary>
    /// Raised at the end of a successful cycle, after the switch to Idle, and only when Apply or a
    /// download reported a change.
    /// </summary>
    public event Action? DataChanged;
    // Le serveur a refusé le jeton.
    public event Action? Unauthorized;
    // Nombre de demandes d’impression que le client n’a pas encore
    // téléchargées, tel que l’a compté le dernier relevé.
    public int PendingRequests { get; private set; }
    /// <summary>
    /// Raised only by CheckRemote, and only when the count read from the head response differs from
    /// the stored one.
    /// </summary>
    public event Action? RequestsChanged;

    public SyncEngine(Library library, int accountId)
    {
        _library = library;
        _accountId = accountId;
        // Reads back the time saved by the last successful cycle for this account, so it survives
        // restarts.
        LastSync = Preferences.Get<DateTime?>($"sync.last.{accountId}");
    }

    // Curseur serveur : dernière révision téléchargée.
    private long Cursor
    {
        // Both accessors go straight to Preferences, so the cursor persists across restarts. Pull
        // writes it only after Apply returns. A pull that fails leaves it unchanged, and the same
        // range is fetched again on the next cycle.
        get => Preferences.Get<long>($"sync.cursor.{_accountId}");
        set => Preferences.Set($"sync.cursor.{_accountId}", value);
    }

    // Vérification périodique légère : une seule lecture, et un cycle
    // complet seulement si le serveur a avancé.
    public async Task CheckRemote()
    {
        // Does nothing while a cycle is running, and makes no request when the provider returns no
        // token.
        if (_running || TokenProvider() is not { } token)
            return;

        // One GET with a 10-second timeout answers two questions: how many print requests are
        // pending, and whether the server cursor has moved past the local one.
        try
        {
            // Les demandes d’impression voyagent avec le relevé de tête.
            using var head = JsonDocument.Parse(await _api.Raw(
                "/api/app/sync/head", HttpMethod.Get, null, "application/json",
                null, token, TimeSpan.FromSeconds(10)));
            // The count changes only when "requests" is an integer. A missing or malformed field
            // keeps the previous value and raises nothing.
            if (head.RootElement.TryGetProperty("requests", out var requests)
                && requests.TryGetInt32(out var pending) && pending != PendingRequests)
            {
                PendingRequests = pending;
                RequestsChanged?.Invoke();
            }

            // Example: local cursor 42 and server cursor 42 means there is nothing new, so the
            // check ends here. A server cursor of 45, or a missing or non-integer cursor, falls
            // through to a full Sync.
            if (head.RootElement.TryGetProperty("cursor", out var cursorEl)
                && cursorEl.TryGetInt64(out var serverCursor)
                && serverCursor <= Cursor)
            {
                // Le serveur répond : on sort d’un état « hors ligne ».
                if (State == SyncState.Offline)
                    SetState(SyncState.Idle);
                return;
            }
        }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.Network)
        {
            // The state is set only on the first failure, so repeated failing checks do not raise
            // StateChanged again. No Sync is attempted in this case.
            if (State != SyncState.Offline) SetState(SyncState.Offline);
            return;
        }
        catch
        {
        }

        // Reached when the server has moved on, or when the head request failed for any reason
        // other than the network (server error, unreadable JSON, refused token). A full cycle then
        // runs and reports its own state or raises Unauthorized.
        await Sync();
    }

    CancellationTokenSource? _debounce;

    // Relance différée : une rafale de modifications (saisie en cours)
    // ne déclenche qu'un seul cycle.
    public void ScheduleSoon()
    {
        // Each call cancels the previous pending delay. Calls at 0 s, 0.4 s and 0.8 s therefore
        // end in a single Sync about 1.8 s after the first. The continuation uses the caller's
        // SynchronizationContext, which FromCurrentSynchronizationContext requires to exist, so
        // call this from a thread that has one. Sync then runs on that context.
        _debounce?.Cancel();
        // The new source is stored before the delay starts, so the next call cancels exactly this
        // delay.
        var cts = _debounce = new CancellationTokenSource();
        Task.Delay(TimeSpan.FromSeconds(1), cts.Token)
            .ContinueWith(async t => { if (!t.IsCanceled) await Sync(); },
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    // Réentrance : si une synchronisation tourne déjà, on la marque
    // à rejouer une fois finie.
    private volatile bool _running;
    /// <summary>
    /// Set when Sync is called while a cycle is running. The running cycle clears it at its end and
    /// starts one more, so any number of calls during a cycle become a single follow-up.
    /// </summary>
    private volatile bool _rerun;
    /// <summary>
    /// The merge runs at most once per engine instance. If it throws, the flag stays false and the
    /// next cycle tries again.
    /// </summary>
    private bool _checkedIds;
    /// <summary>
    /// Order matters: the metadata push comes before the binary uploads because those need the
    /// SyncedHash that the push commits. The pull comes before the downloads because those need the
    /// StoredPath and hashes that Apply writes. Both success and every caught failure end with a
    /// save and with _running cleared.
    /// </summary>
    public async Task Sync()
    {
        // Example: a ScheduleSoon that fires during a cycle only sets _rerun. When the cycle ends
        // it runs once more and picks up edits made in the meantime.
        if (_running) { _rerun = true; return; }
        // Without a token the state is left as it is.
        if (TokenProvider() is not { } token) return;  // hors ligne, rien à faire
        _running = true;
        // Syncing is raised before any work starts. Each path below replaces it: Idle on success,
        // or Failed or Offline from a catch.
        SetState(SyncState.Syncing);
        try
        {
            if (!_checkedIds)
            {
                FixDuplicateIds();
                _checkedIds = true;
            }
            await Push(token);
            await UploadFiles(token);
            await UploadReceipts(token);
            var changed = await Pull(token);
            // Saves the applied server changes before the downloads, so a long or failing download
            // does not lose them.
            _library.SaveQuietly();
            // Un « || » couperait l'évaluation au premier vrai et
            // sauterait le téléchargement suivant.
            changed |= await DownloadFiles(token);
            changed |= await DownloadReceipts(token);
            // LastSync and Idle are reached only when no step above threw.
            LastSync = DateTime.UtcNow;
            Preferences.Set($"sync.last.{_accountId}", LastSync);
            SetState(SyncState.Idle);
            if (changed) DataChanged?.Invoke();
        }
        // Le jeton est refusé : on prévient l’appelant pour qu’il ramène
        // l’utilisateur à la connexion.
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.Unauthorized) { SetState(SyncState.Failed, "Session expirée"); Unauthorized?.Invoke(); }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.Network) { SetState(SyncState.Offline); }
        catch (Exception ex) { SetState(SyncState.Failed, ex.Message); }
        // Runs after success and after any caught failure. It keeps whatever was committed or
        // applied before the error, such as batches Push already had accepted.
        _library.SaveQuietly();
        _running = false;
        // The follow-up cycle is awaited inline, so the caller's task completes only after it too
        // has finished.
        if (_rerun) { _rerun = false; await Sync(); }
    }

    private void SetState(SyncState state, string? error = null)
    {
        State = state;
        // Error is cleared when none is given, so a later Idle hides the previous failure message.
        Error = error;
        StateChanged?.Invoke();
    }

    // Un seul enregistrement par identifiant : des uuids qui ne diffèrent que par la casse sont
    // le même enregistrement deux fois. The one in the upper-case form that Ids gives is kept
    // (else the first), the references to the others point at it, and the others leave the base.
    private void FixDuplicateIds()
    {
        // Each set is merged first. Then references are rewritten: vehicles to clients, jobs to
        // vehicles, files to vehicles and jobs, documents to clients and to related documents. The
        // maps returned for files and expenses are discarded because nothing here points at those
        // by uuid.
        var db = _library.Db;
        var clients = Merge(db.Clients, c => c.Uuid);
        var vehicles = Merge(db.Vehicles, v => v.Uuid);
        var jobs = Merge(db.Jobs, j => j.Uuid);
        Merge(db.Files, f => f.Uuid);
        var documents = Merge(db.Documents, d => d.Uuid);
        Merge(db.Expenses, x => x.Uuid);
        // The lookup is case-sensitive on the exact dropped spelling. A uuid not in the map, or
        // null, is returned unchanged.
        static string? Kept(Dictionary<string, string> merged, string? uuid)
            => uuid is not null && merged.TryGetValue(uuid, out var kept) ? kept : uuid;
        foreach (var v in _library.Vehicles) v.ClientUuid = Kept(clients, v.ClientUuid);
        foreach (var j in _library.Jobs) j.VehicleUuid = Kept(vehicles, j.VehicleUuid);
        foreach (var f in _library.Files)
        {
            f.VehicleUuid = Kept(vehicles, f.VehicleUuid);
            f.JobUuid = Kept(jobs, f.JobUuid);
        }
        foreach (var d in _library.Documents)
        {
            d.ClientUuid = Kept(clients, d.ClientUuid);
            d.RelatedUuid = Kept(documents, d.RelatedUuid);
        }
    }

    /// <summary>Removes the case duplicates of one kind; returns each dropped uuid → the kept one.</summary>
    private static Dictionary<string, string> Merge<T>(DbSet<T> set, Func<T, string> uuid) where T : class
    {
        // Works on set.Local, the entities already tracked in memory, not on a database query.
        // Example: tracked uuids "ab12" and "AB12" fall into one group. "AB12" equals its
        // upper-case form and is kept, so the map gets "ab12" → "AB12" and the "ab12" entity is
        // removed.
        var merged = new Dictionary<string, string>();
        // ToList copies Local, so the removals inside the loop do not alter the collection being
        // enumerated. Groups of one are skipped.
        foreach (var group in set.Local.ToList().GroupBy(uuid, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
        {
            // When no member is fully upper-case, as with "aB12" and "Ab12", the first one in
            // Local order is kept.
            var kept = group.FirstOrDefault(x => uuid(x) == uuid(x).ToUpperInvariant()) ?? group.First();
            foreach (var other in group.Where(x => !ReferenceEquals(x, kept)))
            {
                merged[uuid(other)] = uuid(kept);
                set.Remove(other);
            }
        }
        return merged;
    }

    // --- envoi ---------------------------------------------------------

    // Une paire record + effet une fois acquitté.
    private sealed record Outgoing(JsonObject Record, Action Commit);

    /// <summary>
    /// Items are queued as deletions first, then clients, vehicles, jobs, files, the profile,
    /// documents and expenses. The server therefore receives each parent in the same batch as its
    /// children or an earlier one. Records whose hash already matches SyncedHash are never queued.
    /// </summary>
    private async Task Push(string token)
    {
        // Les enregistrements partent par lots successifs, et l’état local
        // n’est noté qu’une fois le lot accepté : interrompue en plein
        // milieu, la suite repartira au prochain cycle.
        var items = new List<Outgoing>();

        // Suppressions d’abord.
        var db = _library.Db;
        // Each pending deletion becomes a tombstone record. Its Commit removes the pending row, so
        // a deletion is sent again every cycle until a batch containing it is accepted.
        foreach (var deletion in db.PendingDeletions.Local.ToList())
        {
            items.Add(new Outgoing(new JsonObject
            {
                ["type"] = deletion.Kind,
                ["uuid"] = deletion.Uuid,
                ["deleted"] = true
            }, () => db.PendingDeletions.Remove(deletion)));
        }

        foreach (var c in _library.Clients.ToList())
            Collect(items, "client", c.Uuid, null, PayloadMapping.ToPayload(c), c.SyncedHash,
                h => c.SyncedHash = h);

        foreach (var v in _library.Vehicles.ToList())
        {
            // A vehicle whose client is not in the library is held back. Its hash is not
            // committed, so it is considered again every cycle.
            if (_library.Client(v.ClientUuid) is null) continue;
            Collect(items, "vehicle", v.Uuid, v.ClientUuid, PayloadMapping.ToPayload(v),
                v.SyncedHash, h => v.SyncedHash = h);
        }

        foreach (var j in _library.Jobs.ToList())
        {
            // Same rule one level down: a job is sent only while its vehicle exists locally.
            if (_library.Vehicle(j.VehicleUuid) is null) continue;
            Collect(items, "job", j.Uuid, j.VehicleUuid, PayloadMapping.ToPayload(j),
                j.SyncedHash, h => j.SyncedHash = h);
        }

        // Métadonnées d’abord, fichiers binaires ensuite.
        foreach (var f in _library.Files.ToList())
        {
            // A file with no parent is not sent. Its hash stays unchanged, so it also stays out of
            // UploadFiles.
            if (f.ParentUuid is null) continue;
            Collect(items, "file", f.Uuid, f.ParentUuid, PayloadMapping.ToPayload(f),
                f.SyncedHash, h => f.SyncedHash = h);
        }

        foreach (var s in db.BillingSettings.Local.ToList())
            Collect(items, "profile", s.Uuid, null, PayloadMapping.ToPayload(s),
                s.SyncedHash, h => s.SyncedHash = h);

        foreach (var d in _library.Documents.ToList())
        {
            // On ne rattache qu’à un client local encore présent.
            var clientUuid = _library.Client(d.ClientUuid)?.Uuid;
            // The parent is passed to the hash. A document whose client disappears can therefore
            // differ from its synced hash and be sent again with a null parent.
            Collect(items, "document", d.Uuid, clientUuid, PayloadMapping.ToPayload(d),
                d.SyncedHash, h => d.SyncedHash = h);
        }

        foreach (var x in _library.Expenses.ToList())
            Collect(items, "expense", x.Uuid, null, PayloadMapping.ToPayload(x),
                x.SyncedHash, h => x.SyncedHash = h);

        // Example with 450 items: start takes the values 0, 200 and 400, and the last batch holds
        // 50.
        var start = 0;
        while (start < items.Count)
        {
            var batch = items.Skip(start).Take(BatchSize).ToList();
            var records = new JsonArray(batch.Select(i => (JsonNode?)i.Record).ToArray());
            var body = JsonSerializer.SerializeToUtf8Bytes(new JsonObject { ["records"] = records });
            // Each batch has a one-minute timeout. If the post throws, nothing in this batch is
            // committed and the exception ends the cycle. Earlier batches stay committed.
            await _api.Raw("/api/app/sync", HttpMethod.Post, body, "application/json", null,
                token, TimeSpan.FromMinutes(1));
            // L’état local n’est marqué qu’une fois le lot accepté.
            foreach (var item in batch)
                item.Commit();
            // Saving after each batch persists the committed hashes and the removed deletions even
            // if a later batch fails.
            _library.SaveQuietly();
            records.Clear();
            start += BatchSize;
        }
    }

    /// <summary>
    /// Hashes the encoded payload together with its parent and queues the record only when that
    /// hash differs from the synced one. Commit captures the hash computed here. What gets recorded
    /// is therefore the hash of what was sent, so an edit made while the batch is in flight still
    /// differs and goes out on the next cycle.
    /// </summary>
    private static void Collect<T>(List<Outgoing> items, string type, string uuid, string? parent,
        T payload, string synced, Action<string> commit)
    {
        var bytes = SyncCoding.Encode(payload);
        var hash = SyncCoding.Hash(parent, bytes);
        if (hash == synced) return;
        items.Add(new Outgoing(new JsonObject
        {
            ["type"] = type,
            ["uuid"] = uuid,
            ["parentUuid"] = parent,
            ["data"] = JsonNode.Parse(bytes)
        }, () => commit(hash)));
    }

    /// <summary>
    /// Sends binaries whose content hash differs from the last uploaded one. Only files whose
    /// metadata has been accepted at least once (non-empty SyncedHash) qualify, which Push may have
    /// just done in this same cycle. Server and network errors are swallowed per file, so the other
    /// files still go out and the failed one stays pending because UploadedSha is unchanged. A
    /// refused token is not caught here and ends the cycle.
    /// </summary>
    private async Task UploadFiles(string token)
    {
        foreach (var file in _library.Files.Where(
                     f => f.UploadedSha != f.Sha256 && f.SyncedHash != "").ToList())
        {
            var path = _library.PathOf(file);
            if (!File.Exists(path)) continue;
            // The whole file is read into memory and sent in one PUT with a 3-minute timeout. The
            // header carries the hash the content should have.
            var bytes = await File.ReadAllBytesAsync(path);
            try
            {
                await _api.Raw($"/api/app/files/{file.Uuid}", HttpMethod.Put, bytes,
                    "application/octet-stream",
                    new Dictionary<string, string> { ["X-Content-SHA256"] = file.Sha256 },
                    token, TimeSpan.FromMinutes(3));
                // Marked and saved per file, so a failure on a later file does not cause this one
                // to be sent again.
                file.UploadedSha = file.Sha256;
                _library.SaveQuietly();
            }
            catch (ApiException ex) when (ex.Kind is ApiErrorKind.Server or ApiErrorKind.Network)
            {
            }
        }
    }

    // Même envoi pour les justificatifs de dépense.
    private async Task UploadReceipts(string token)
    {
        // Same conditions as UploadFiles plus HasReceipt. The receipt goes to the files endpoint
        // under the expense's own uuid.
        foreach (var expense in _library.Expenses.Where(
                     x => x.HasReceipt && x.UploadedSha != x.ReceiptSha256
                          && x.SyncedHash != "").ToList())
        {
            var path = _library.ReceiptFile(expense);
            if (!File.Exists(path)) continue;
            try
            {
                await _api.Raw($"/api/app/files/{expense.Uuid}", HttpMethod.Put,
                    await File.ReadAllBytesAsync(path), "application/octet-stream",
                    new Dictionary<string, string> { ["X-Content-SHA256"] = expense.ReceiptSha256 },
                    token, TimeSpan.FromMinutes(3));
                expense.UploadedSha = expense.ReceiptSha256;
                _library.SaveQuietly();
            }
            catch (ApiException ex) when (ex.Kind is ApiErrorKind.Server or ApiErrorKind.Network)
            {
            }
        }
    }

    /// <summary>
    /// Fetches receipts the expense says it has but which are missing on disk. A body whose SHA-256
    /// differs from ReceiptSha256 is dropped and fetched again next cycle. Server errors skip one
    /// receipt. Network and token errors are not caught here and end the cycle. UploadedSha is not
    /// saved here: the save at the end of Sync persists it.
    /// </summary>
    private async Task<bool> DownloadReceipts(string token)
    {
        var changed = false;
        foreach (var expense in _library.Expenses.Where(
                     x => x.HasReceipt && !File.Exists(_library.ReceiptFile(x))).ToList())
        {
            try
            {
                var bytes = await _api.Raw($"/api/app/files/{expense.Uuid}", HttpMethod.Get,
                    null, "application/json", null, token, TimeSpan.FromMinutes(3));
                if (SyncCoding.Sha256(bytes) != expense.ReceiptSha256) continue;
                var path = _library.ReceiptFile(expense);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Written to ".part" and then moved, like the tune files below, so a cut write
                // leaves no receipt at the path that the check above trusts.
                await File.WriteAllBytesAsync(path + ".part", bytes);
                File.Move(path + ".part", path, overwrite: true);
                // même bytes que côté serveur : l’envoi n’est pas à refaire
                expense.UploadedSha = expense.ReceiptSha256;
                changed = true;
            }
            catch (ApiException ex) when (ex.Kind == ApiErrorKind.Server)
            {
            }
        }
        return changed;
    }

    /// <summary>
    /// Selects files that have a StoredPath but no file at that path, including those Apply has
    /// just pointed at a new path. Hash checking and error handling match DownloadReceipts.
    /// </summary>
    private async Task<bool> DownloadFiles(string token)
    {
        var changed = false;
        foreach (var file in _library.Files.Where(
                     f => f.StoredPath.Length > 0 && !File.Exists(_library.PathOf(f))).ToList())
        {
            try
            {
                var bytes = await _api.Raw($"/api/app/files/{file.Uuid}", HttpMethod.Get,
                    null, "application/json", null, token, TimeSpan.FromMinutes(3));
                if (SyncCoding.Sha256(bytes) != file.Sha256) continue;   // réessai au prochain cycle
                var path = _library.PathOf(file);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path + ".part", bytes);
                // The target appears only through this move, so an interrupted write leaves the
                // path missing and the filter above picks the file up again next cycle.
                File.Move(path + ".part", path, overwrite: true);
                changed = true;
            }
            catch (ApiException ex) when (ex.Kind == ApiErrorKind.Server)
            {
            }
        }
        return changed;
    }

    // --- réception -----------------------------------------------------

    private async Task<bool> Pull(string token)
    {
        // Fetches page after page from the local cursor and collects every record before applying
        // any. The sort below therefore covers all pages together.
        var records = new List<JsonElement>();
        var next = Cursor;
        bool hasMore;
        do
        {
            using var doc = JsonDocument.Parse(await _api.Raw($"/api/app/sync?since={next}",
                HttpMethod.Get, null, "application/json", null, token, TimeSpan.FromMinutes(1)));
            // Each page's document is disposed at the end of its iteration by the using
            // declaration. That is why the elements are cloned before they are kept.
            if (doc.RootElement.TryGetProperty("records", out var recs) && recs.ValueKind == JsonValueKind.Array)
                records.AddRange(recs.EnumerateArray().Select(e => e.Clone()));
            // A missing or non-numeric cursor keeps the previous value, so such a page does not
            // move the cursor.
            if (doc.RootElement.TryGetProperty("cursor", out var cur) && cur.ValueKind == JsonValueKind.Number
                && cur.TryGetInt64(out var value))
                next = value;
            // Only a literal JSON true fetches another page. A missing, false or other value ends
            // the loop.
            hasMore = doc.RootElement.TryGetProperty("hasMore", out var more) && more.ValueKind == JsonValueKind.True;
        }
        while (hasMore);

        // Records are sorted by the type rank in Order, with unknown types at 9 (after every
        // listed type), then by revision, with 0 when it is missing. A client from a later page is
        // thus applied before its vehicle from an earlier page, and Apply finds the parent.
        // OrderBy is stable, so ties keep arrival order.
        records = [.. records.OrderBy(r => Order.GetValueOrDefault(Str(r, "type") ?? "", 9))
                   .ThenBy(r => r.TryGetProperty("revision", out var rv) && rv.ValueKind == JsonValueKind.Number
                       ? rv.GetInt64() : 0)];

        // The cursor is stored only after Apply returns. If Apply throws, the next cycle fetches
        // the same range again.
        var changed = Apply(records);
        Cursor = next;
        return changed;
    }

    /// <summary>
    /// Returns null for a missing or non-string value, so for example a numeric uuid counts as
    /// absent and its record is skipped.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ---------------------------------------------------------------- //
    // Application des changements reçus (Pull) : un seul enregistrement //
    // par identifiant, jamais de doublon.                               //
    // ---------------------------------------------------------------- //
    public bool Apply(IReadOnlyList<JsonElement> records)
    {
        // The indexes are built once from the current library. Entities created below are added to
        // them, so later records in the same list find them as parents. Returns true when any
        // record was added or removed, or when its synced hash changed.
        var db = _library.Db;
        var clients = Index(_library.Clients, c => c.Uuid);
        var vehicles = Index(_library.Vehicles, v => v.Uuid);
        var jobs = Index(_library.Jobs, j => j.Uuid);
        var files = Index(_library.Files, f => f.Uuid);
        var documents = Index(_library.Documents, d => d.Uuid);
        // Only the first tracked billing settings object is used. Every profile record updates
        // that one.
        var settings = db.BillingSettings.Local.FirstOrDefault();
        // Snapshot taken once, so deletions queued during Apply are not seen.
        var pendingDeletions = db.PendingDeletions.Local.Select(p => p.Uuid).ToHashSet();
        var changed = false;

        foreach (var record in records)
        {
            var type = Str(record, "type");
            var uuid = Str(record, "uuid");
            // Une suppression locale encore à envoyer l’emporte sur ce qui arrive.
            if (type is null || uuid is null || pendingDeletions.Contains(uuid)) continue;
            // Only a literal JSON true marks a deletion.
            var deleted = record.TryGetProperty("deleted", out var del) && del.ValueKind == JsonValueKind.True;
            var parent = Str(record, "parentUuid");
            record.TryGetProperty("data", out var data);

            // Un enregistrement modifié localement depuis le dernier envoi
            // (IsDirty) garde sa version locale : elle partira au prochain cycle.
            switch (type)
            {
                case "client":
                {
                    if (deleted)
                    {
                        // A deletion for an unknown client is ignored. Each of its vehicles is
                        // removed first, together with that vehicle's files and jobs (and the
                        // jobs' files), from both the database and the indexes.
                        if (!clients.Remove(uuid, out var gone)) continue;
                        changed = true;
                        foreach (var v in _library.VehiclesOf(gone))
                            DeleteVehicleLocally(v, vehicles, jobs, files);
                        db.Clients.Remove(gone);
                        continue;
                    }
                    var payload = SyncCoding.Decode<ClientPayload>(data);
                    if (payload is null) continue;
                    if (!clients.TryGetValue(uuid, out var client))
                    {
                        client = new Client { Uuid = uuid };
                        db.Clients.Add(client);
                        clients[uuid] = client;
                    }
                    // IsDirty is false when SyncedHash is empty, so a record that has never been
                    // synced takes the server version. Otherwise, a current hash that differs from
                    // SyncedHash keeps the local edits.
                    if (IsDirty(client.SyncedHash, null, PayloadMapping.ToPayload(client))) continue;
                    PayloadMapping.Apply(client, payload);
                    var before = client.SyncedHash;
                    // Stores the hash of the merged state as the synced one, which is what Collect
                    // and IsDirty compare against. The before/after test leaves changed false when
                    // an identical record arrives again.
                    client.SyncedHash = SyncCoding.Hash(null, PayloadMapping.ToPayload(client));
                    changed |= before != client.SyncedHash;
                    continue;
                }
                case "vehicle":
                {
                    if (deleted)
                    {
                        if (!vehicles.TryGetValue(uuid, out var gone)) continue;
                        DeleteVehicleLocally(gone, vehicles, jobs, files);
                        changed = true;
                        continue;
                    }
                    // A vehicle with no parent, or with a client unknown both locally and earlier
                    // in this list, is skipped. The cursor still moves past it afterwards.
                    if (parent is null || !clients.ContainsKey(parent)) continue;
                    var payload = SyncCoding.Decode<VehiclePayload>(data);
                    if (payload is null) continue;
                    if (!vehicles.TryGetValue(uuid, out var vehicle))
                    {
                        vehicle = new Vehicle { Uuid = uuid };
                        db.Vehicles.Add(vehicle);
                        vehicles[uuid] = vehicle;
                    }
                    // The current parent is part of the hash, so moving a vehicle locally to
                    // another client counts as a local change.
                    if (IsDirty(vehicle.SyncedHash, vehicle.ClientUuid, PayloadMapping.ToPayload(vehicle))) continue;
                    PayloadMapping.Apply(vehicle, payload);
                    // The parent comes from the record envelope, not from the payload.
                    vehicle.ClientUuid = parent;
                    var before = vehicle.SyncedHash;
                    vehicle.SyncedHash = SyncCoding.Hash(parent, PayloadMapping.ToPayload(vehicle));
                    changed |= before != vehicle.SyncedHash;
                    continue;
                }
                case "job":
                {
                    if (deleted)
                    {
                        if (!jobs.TryGetValue(uuid, out var gone)) continue;
                        DeleteJobLocally(gone, jobs, files);
                        changed = true;
                        continue;
                    }
                    if (parent is null || !vehicles.ContainsKey(parent)) continue;
                    var payload = SyncCoding.Decode<JobPayload>(data);
                    if (payload is null) continue;
                    if (!jobs.TryGetValue(uuid, out var job))
                    {
                        job = new Job { Uuid = uuid };
                        db.Jobs.Add(job);
                        jobs[uuid] = job;
                    }
                    if (IsDirty(job.SyncedHash, job.VehicleUuid, PayloadMapping.ToPayload(job))) continue;
                    PayloadMapping.Apply(job, payload);
                    job.VehicleUuid = parent;
                    var before = job.SyncedHash;
                    job.SyncedHash = SyncCoding.Hash(parent, PayloadMapping.ToPayload(job));
                    changed |= before != job.SyncedHash;
                    continue;
                }
                case "file":
                {
                    if (deleted)
                    {
                        if (!files.Remove(uuid, out var gone)) continue;
                        changed = true;
                        _library.RemoveStoredFile(gone);
                        db.Files.Remove(gone);
                        continue;
                    }
                    // The uuid becomes a folder name in StoredPath, so anything that is not a
                    // single path segment is refused.
                    if (parent is null || !IsSingleSegment(uuid)) continue;
                    var payload = SyncCoding.Decode<TuneFilePayload>(data);
                    if (payload is null) continue;
                    // ParentKind chooses which index is checked. For example, ParentKind "job"
                    // with a parent known only as a vehicle means the record is skipped.
                    var onVehicle = payload.ParentKind == "vehicle" && vehicles.ContainsKey(parent);
                    var onJob = payload.ParentKind == "job" && jobs.ContainsKey(parent);
                    if (!onVehicle && !onJob) continue;
                    if (!files.TryGetValue(uuid, out var file))
                    {
                        // Kind and OriginalName are set only when the file is created here.
                        file = new TuneFile { Uuid = uuid, Kind = "other", OriginalName = payload.OriginalName };
                        db.Files.Add(file);
                        files[uuid] = file;
                    }
                    if (IsDirty(file.SyncedHash, file.ParentUuid, PayloadMapping.ToPayload(file))) continue;
                    // Contenu changé : l’ancien binaire part, le nouveau sera téléchargé.
                    if (file.Sha256 != payload.Sha256 || file.StoredPath.Length == 0)
                    {
                        if (file.StoredPath.Length > 0)
                            _library.RemoveStoredFile(file);
                        // Example: uuid "f1" with OriginalName "a:b.bin" gives StoredPath
                        // "f1/a_b.bin". The file is not on disk yet, so DownloadFiles fetches it
                        // later in this cycle.
                        file.StoredPath = uuid + "/" + SafeName(payload.OriginalName);
                    }
                    PayloadMapping.Apply(file, payload);
                    // Takes the server's hash, so UploadFiles does not send back content the
                    // server already has.
                    file.UploadedSha = payload.Sha256;
                    // Exactly one of the two parent fields is set, according to ParentKind.
                    file.VehicleUuid = onVehicle ? parent : null;
                    file.JobUuid = onJob ? parent : null;
                    var before = file.SyncedHash;
                    file.SyncedHash = SyncCoding.Hash(parent, PayloadMapping.ToPayload(file));
                    changed |= before != file.SyncedHash;
                    continue;
                }
                case "profile":
                {
                    // Profile deletions are ignored. The local profile is kept.
                    if (deleted) continue;
                    var payload = SyncCoding.Decode<BillingProfilePayload>(data);
                    if (payload is null) continue;
                    if (settings is null)
                    {
                        settings = new BillingSettings { Uuid = uuid };
                        db.BillingSettings.Add(settings);
                    }
                    if (IsDirty(settings.SyncedHash, null, PayloadMapping.ToPayload(settings))) continue;
                    // Le profil prend l’identifiant du serveur ; les compteurs locaux suivent.
                    if (settings.Uuid != uuid)
                    {
                        // Only the local counters are carried over to the replacement. Everything
                        // else comes from the payload just below.
                        var replacement = new BillingSettings { Uuid = uuid, LocalCountersJson = settings.LocalCountersJson };
                        db.BillingSettings.Remove(settings);
                        db.BillingSettings.Add(replacement);
                        settings = replacement;
                    }
                    PayloadMapping.Apply(settings, payload);
                    var before = settings.SyncedHash;
                    settings.SyncedHash = SyncCoding.Hash(null, PayloadMapping.ToPayload(settings));
                    changed |= before != settings.SyncedHash;
                    continue;
                }
                case "document":
                {
                    if (deleted)
                    {
                        // Seuls les brouillons disparaissent ; un document émis reste.
                        if (!documents.Remove(uuid, out var gone) || !gone.IsDraft) continue;
                        db.Documents.Remove(gone);
                        changed = true;
                        continue;
                    }
                    var payload = SyncCoding.Decode<DocumentPayload>(data);
                    if (payload is null) continue;
                    if (!documents.TryGetValue(uuid, out var document))
                    {
                        document = new BillingDocument { Uuid = uuid };
                        db.Documents.Add(document);
                        documents[uuid] = document;
                    }
                    // The dirty check uses the client only while it still exists, which matches
                    // how Push hashed the document.
                    var clientUuid = _library.Client(document.ClientUuid)?.Uuid;
                    if (IsDirty(document.SyncedHash, clientUuid, PayloadMapping.ToPayload(document))) continue;
                    PayloadMapping.Apply(document, payload);
                    // The parent is kept only if the client index knows it. Otherwise it is null,
                    // and the hash is computed with that null.
                    document.ClientUuid = parent is not null && clients.ContainsKey(parent) ? parent : null;
                    var before = document.SyncedHash;
                    document.SyncedHash = SyncCoding.Hash(document.ClientUuid, PayloadMapping.ToPayload(document));
                    changed |= before != document.SyncedHash;
                    continue;
                }
                case "expense":
                {
                    var expenses = Index(_library.Expenses, e => e.Uuid);
                    if (deleted)
                    {
                        // Removes the receipt and the row. An unknown uuid is ignored.
                        if (expenses.TryGetValue(uuid, out var gone))
                        {
                            _library.RemoveReceipt(gone);
                            db.Expenses.Remove(gone);
                            changed = true;
                        }
                        continue;
                    }
                    // The uuid names the expense's receipt folder, so it must be a single path
                    // segment.
                    if (!IsSingleSegment(uuid)) continue;
                    var payload = SyncCoding.Decode<ExpensePayload>(data);
                    if (payload is null) continue;
                    if (!expenses.TryGetValue(uuid, out var expense))
                    {
                        expense = new Expense { Uuid = uuid };
                        db.Expenses.Add(expense);
                    }
                    if (IsDirty(expense.SyncedHash, null, PayloadMapping.ToPayload(expense))) continue;
                    // Justificatif remplacé : l’ancien dossier part, le nouveau sera téléchargé.
                    if (expense.ReceiptSha256 != payload.ReceiptSha256 && expense.ReceiptName.Length > 0)
                    {
                        try
                        {
                            // Removes that expense's whole receipt folder. A failure, such as the
                            // folder being already absent, is ignored, and DownloadReceipts
                            // fetches the new receipt later.
                            Directory.Delete(Path.Combine(_library.FilesFolder, "depenses", uuid), true);
                        }
                        catch
                        {
                        }
                    }
                    var before = expense.SyncedHash;
                    PayloadMapping.Apply(expense, payload);
                    // Same reason as for files: content the server already holds is not uploaded
                    // again.
                    expense.UploadedSha = payload.ReceiptSha256;
                    expense.SyncedHash = SyncCoding.Hash(null, PayloadMapping.ToPayload(expense));
                    changed |= before != expense.SyncedHash;
                    continue;
                }
                default:
                    continue;
            }
        }
        return changed;
    }

    /// <summary>
    /// Removes each of the vehicle's files (binary and row), then each of its jobs, then the
    /// vehicle itself. Each is also taken out of the indexes, so later records in the same Apply no
    /// longer find them as parents.
    /// </summary>
    private void DeleteVehicleLocally(Vehicle v, Dictionary<string, Vehicle> vehicles,
        Dictionary<string, Job> jobs, Dictionary<string, TuneFile> files)
    {
        foreach (var f in _library.FilesOf(v))
        {
            _library.RemoveStoredFile(f);
            _library.Db.Files.Remove(f);
            files.Remove(f.Uuid);
        }
        foreach (var j in _library.JobsOf(v))
            DeleteJobLocally(j, jobs, files);
        _library.Db.Vehicles.Remove(v);
        vehicles.Remove(v.Uuid);
    }

    /// <summary>
    /// Removes each of the job's files (binary and row), then the job, from both the database and
    /// the indexes.
    /// </summary>
    private void DeleteJobLocally(Job j, Dictionary<string, Job> jobs, Dictionary<string, TuneFile> files)
    {
        foreach (var f in _library.FilesOf(j))
        {
            _library.RemoveStoredFile(f);
            _library.Db.Files.Remove(f);
            files.Remove(f.Uuid);
        }
        _library.Db.Jobs.Remove(j);
        jobs.Remove(j.Uuid);
    }

    // Modifié localement depuis la dernière synchronisation.
    private static bool IsDirty<T>(string synced, string? parent, T payload)
        => synced.Length > 0 && SyncCoding.Hash(parent, payload) != synced;

    /// <summary>
    /// TryAdd keeps the first item for a duplicate key. Keys compare case-sensitively, so "ab12"
    /// and "AB12" would be separate entries, a case FixDuplicateIds resolves beforehand.
    /// </summary>
    private static Dictionary<string, T> Index<T>(IEnumerable<T> items, Func<T, string> key)
    {
        var index = new Dictionary<string, T>();
        foreach (var item in items)
            index.TryAdd(key(item), item);
        return index;
    }

    // Un identifiant sert de nom de dossier : un seul segment, sans remontée.
    private static bool IsSingleSegment(string name)
        => name.Length > 0 && name is not ("." or "..")
           && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && name.IndexOfAny(['/', '\\', ':']) < 0;

    /// <summary>
    /// Replaces every invalid file-name character and every separator with '_', for example
    /// "rapport:v2.bin" becomes "rapport_v2.bin". An empty name falls back to "fichier.bin".
    /// </summary>
    private static string SafeName(string name)
    {
        var safe = string.Concat(name.Select(ch =>
            Path.GetInvalidFileNameChars().Contains(ch) || ch is '/' or '\\' or ':' ? '_' : ch));
        return safe.Length != 0 ? safe : "fichier.bin";
    }
}
