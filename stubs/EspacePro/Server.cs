// Stand-in for the account server ("espace pro") that ApiClient, AuthStore, Branding,
// BillingService and SyncEngine talk to. It keeps every account's state in memory and answers
// under /api/app/ as ApiClient reads it. Sign-in is a plain stand-in: no e-mail leaves it, the
// verification link is returned as devLink instead. Mail goes to an outbox folder (setting Outbox).
//   dotnet run --project stubs/EspacePro -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace EspacePro;

public static class Server
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        var app = builder.Build();
        var store = new Store(app.Configuration["Outbox"] ?? "outbox");
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            string[] open = ["/api/app/login", "/api/app/register", "/api/app/forgot-password", "/api/app/resend-verification"];
            if (path.StartsWith("/api/app/") && !open.Contains(path))
            {
                var header = context.Request.Headers.Authorization.ToString();
                var account = header.StartsWith("Bearer ") ? store.ByToken(header[7..]) : null;
                if (account is null)
                {
                    await Error(401, "Session expirée, reconnectez-vous.").ExecuteAsync(context);
                    return;
                }
                context.Items["account"] = account;
            }
            await next();
        });
        Routes.Map(app, store);
        return app;
    }

    public static IResult Error(int status, string error, string? code = null, Dictionary<string, string>? fields = null)
        => Results.Json(new { error, code, fields }, statusCode: status);
}

public sealed class Account
{
    public int Id;
    public string Email = "", PasswordHash = "", FirstName = "", LastName = "", Company = "", VatNumber = "", Phone = "", City = "";
    public bool Verified;
    public string VerifyToken = Store.NewToken();
    public string? Accent, Background;
    public byte[]? Logo;
    public string IntakeToken = Store.NewToken(), AgendaToken = Store.NewToken();
    public bool Reminders;
    public int NextRequest = 1;
    public readonly List<JsonObject> Requests = new();
    public readonly Dictionary<(string Series, string Period), int> Counters = new();
    public long Revision;
    public readonly Dictionary<(string Type, string Uuid), JsonObject> Records = new();
    public readonly Dictionary<string, byte[]> Files = new();

    public object Branding => new { accentColor = Accent, background = Background, logoSha256 = Logo is null ? null : Store.Sha256(Logo) };

    public object User => new
    {
        id = Id, email = Email, firstName = FirstName, lastName = LastName, company = Company, roles = new[] { "ROLE_USER" },
        vatNumber = VatNumber, phone = Phone, city = City, country = "Belgique", branding = Branding,
    };

    /// <summary>Stores a sync record under the account's next revision.</summary>
    public long Put(JsonObject record)
    {
        record["revision"] = ++Revision;
        Records[((string)record["type"]!, (string)record["uuid"]!)] = record;
        return Revision;
    }
}

public sealed class Store(string outbox)
{
    public readonly object Gate = new();
    public readonly string Outbox = outbox;
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _tokens = new();
    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    public static string Hash(string password) => Sha256(Encoding.UTF8.GetBytes("espace-pro:" + password));

    public Account? ByToken(string token)
    {
        lock (Gate) return _tokens.GetValueOrDefault(token);
    }

    public string SignIn(Account account)
    {
        var token = NewToken();
        lock (Gate) _tokens[token] = account;
        return token;
    }

    public void SignOut(string token)
    {
        lock (Gate) _tokens.Remove(token);
    }

    public string Sign(string text) => Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}

internal static class Routes
{
    private static readonly Regex Email = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    private static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
    private static Account Me(HttpContext c) => (Account)c.Items["account"]!;
    private static string Text(JsonObject? body, string name) => body?[name]?.GetValueKind() == JsonValueKind.String ? (string)body[name]! : "";
    private static string Token(HttpContext c) => c.Request.Headers.Authorization.ToString()[7..];

    private static async Task<byte[]> Bytes(HttpRequest request)
    {
        using var memory = new MemoryStream();
        await request.Body.CopyToAsync(memory);
        return memory.ToArray();
    }

    public static void Map(WebApplication app, Store store)
    {
        // --- compte
        app.MapPost("/api/app/register", (JsonObject body, HttpRequest request) =>
        {
            var fields = new Dictionary<string, string>();
            foreach (var name in new[] { "firstName", "lastName", "company" })
                if (Text(body, name).Trim().Length == 0) fields[name] = "Ce champ est requis.";
            var email = Text(body, "email").Trim();
            if (!Email.IsMatch(email)) fields["email"] = "Adresse e-mail invalide.";
            if (Text(body, "password").Length < 8) fields["password"] = "Au moins 8 caractères.";
            lock (store.Gate)
            {
                if (store.Accounts.ContainsKey(email)) fields["email"] = "Cette adresse est déjà utilisée.";
                if (fields.Count > 0) return Server.Error(422, "Formulaire invalide.", fields: fields);
                var account = new Account
                {
                    Id = store.Accounts.Count + 1, Email = email, PasswordHash = Store.Hash(Text(body, "password")),
                    FirstName = Text(body, "firstName").Trim(), LastName = Text(body, "lastName").Trim(),
                    Company = Text(body, "company").Trim(), VatNumber = Text(body, "vatNumber"), Phone = Text(body, "phone"),
                    City = Text(body, "city"),
                };
                store.Accounts[email] = account;
                return Results.Json(new { message = "Compte créé : confirmez votre adresse e-mail.", devLink = $"{Base(request)}/verify/{account.VerifyToken}" });
            }
        });
        app.MapGet("/verify/{token}", (string token) =>
        {
            lock (store.Gate)
            {
                var account = store.Accounts.Values.FirstOrDefault(a => a.VerifyToken == token);
                if (account is null) return Server.Error(404, "Lien inconnu.");
                account.Verified = true;
                return Results.Text("Adresse e-mail confirmée.");
            }
        });
        app.MapPost("/api/app/resend-verification", (JsonObject body, HttpRequest request) =>
        {
            lock (store.Gate)
                return store.Accounts.GetValueOrDefault(Text(body, "email").Trim()) is { Verified: false } account
                    ? Results.Json(new { message = "Lien de confirmation renvoyé.", devLink = $"{Base(request)}/verify/{account.VerifyToken}" })
                    : Results.Json(new { message = "Si un compte attend sa confirmation, un lien a été envoyé." });
        });
        app.MapPost("/api/app/forgot-password", (JsonObject body) =>
            Results.Json(new { message = "Si un compte existe à cette adresse, un lien de réinitialisation a été envoyé." }));
        app.MapPost("/api/app/login", (JsonObject body) =>
        {
            Account? account;
            lock (store.Gate) account = store.Accounts.GetValueOrDefault(Text(body, "email").Trim());
            if (account is null || account.PasswordHash != Store.Hash(Text(body, "password")))
                return Server.Error(401, "Adresse e-mail ou mot de passe incorrect.");
            if (!account.Verified)
                return Server.Error(403, "Confirmez d’abord votre adresse e-mail.", "email_not_verified");
            return Results.Json(new { token = store.SignIn(account), user = account.User });
        });
        app.MapGet("/api/app/me", (HttpContext c) => Results.Json(new { user = Me(c).User }));
        app.MapPost("/api/app/logout", (HttpContext c) =>
        {
            store.SignOut(Token(c));
            return Results.Json(new { });
        });

        // --- demandes des clients
        object Intake(Account a, HttpRequest r) => new { url = $"{Base(r)}/intake/{a.IntakeToken}", requests = a.Requests, reminders = a.Reminders };
        app.MapGet("/api/app/intake", (HttpContext c) => { lock (store.Gate) return Results.Json(Intake(Me(c), c.Request)); });
        app.MapPost("/api/app/intake/renew", (HttpContext c) =>
        {
            lock (store.Gate)
            {
                Me(c).IntakeToken = Store.NewToken();
                return Results.Json(Intake(Me(c), c.Request));
            }
        });
        app.MapPost("/api/app/intake/reminders", (JsonObject body, HttpContext c) =>
        {
            lock (store.Gate) Me(c).Reminders = body["reminders"]?.GetValueKind() == JsonValueKind.True;
            return Results.Json(new { reminders = Me(c).Reminders });
        });
        app.MapPost("/intake/{token}", (string token, JsonObject body) =>
        {
            lock (store.Gate)
            {
                var account = store.Accounts.Values.FirstOrDefault(a => a.IntakeToken == token);
                if (account is null) return Server.Error(404, "Formulaire inconnu.");
                var request = new JsonObject
                {
                    ["id"] = account.NextRequest++, ["createdAt"] = DateTime.UtcNow.ToString("O"),
                    ["client"] = Strings(body["client"]), ["vehicle"] = Strings(body["vehicle"]),
                    ["appointment"] = body["appointment"] is JsonObject ? Strings(body["appointment"]) : null,
                };
                account.Requests.Add(request);
                return Results.Json(new { id = (int)request["id"]! });
            }
        });
        app.MapPost("/api/app/intake/{id:int}/accept", (int id, HttpContext c) =>
        {
            lock (store.Gate)
            {
                var account = Me(c);
                if (account.Requests.FirstOrDefault(r => (int)r["id"]! == id) is not { } request) return Server.Error(404, "Demande inconnue.");
                account.Requests.Remove(request);
                string Field(string part, string name) => request[part]?[name]?.GetValue<string>() ?? "";
                int? Number(string name) => int.TryParse(Field("vehicle", name), out var n) ? n : null;
                var now = DateTime.UtcNow;
                var clientUuid = Guid.NewGuid().ToString().ToUpperInvariant();
                account.Put(new JsonObject
                {
                    ["type"] = "client", ["uuid"] = clientUuid, ["parentUuid"] = null,
                    ["data"] = JsonSerializer.SerializeToNode(new
                    {
                        firstName = Field("client", "firstName"), lastName = Field("client", "lastName"), company = Field("client", "company"),
                        vatNumber = Field("client", "vatNumber"), email = Field("client", "email"), phone = Field("client", "phone"),
                        street = Field("client", "street"), postalCode = Field("client", "postalCode"), city = Field("client", "city"),
                        country = Field("client", "country") is { Length: > 0 } country ? country : "Belgique", notes = "", createdAt = now,
                    }),
                });
                if (new[] { "brand", "model", "plate" }.Any(name => Field("vehicle", name).Length > 0))
                    account.Put(new JsonObject
                    {
                        ["type"] = "vehicle", ["uuid"] = Guid.NewGuid().ToString().ToUpperInvariant(), ["parentUuid"] = clientUuid,
                        ["data"] = JsonSerializer.SerializeToNode(new
                        {
                            brand = Field("vehicle", "brand"), model = Field("vehicle", "model"), engine = Field("vehicle", "engine"),
                            vin = Field("vehicle", "vin"), plate = Field("vehicle", "plate"), fuel = Field("vehicle", "fuel"),
                            gearbox = Field("vehicle", "gearbox"), ecu = Field("vehicle", "ecu"), tcu = "", notes = "",
                            year = Number("year"), mileage = Number("mileage"), stockHP = (int?)null, stockNm = (int?)null, createdAt = now,
                        }),
                    });
                return Results.Json(new { clientUuid });
            }
        });
        app.MapDelete("/api/app/intake/{id:int}", (int id, HttpContext c) =>
        {
            lock (store.Gate)
                return Me(c).Requests.RemoveAll(r => (int)r["id"]! == id) == 0 ? Server.Error(404, "Demande inconnue.") : Results.Json(new { });
        });

        // --- liens signés
        app.MapGet("/api/app/documents/{uuid}/link", (string uuid, HttpContext c) =>
        {
            lock (store.Gate)
            {
                if (Me(c).Records.GetValueOrDefault(("document", uuid)) is not { } record || record["deleted"]?.GetValueKind() == JsonValueKind.True)
                    return Server.Error(404, "Document inconnu.");
                var data = record["data"];
                return Results.Json(new
                {
                    url = $"{Base(c.Request)}/documents/{uuid}?signature={store.Sign(Me(c).Id + "/" + uuid)}",
                    state = data?["status"]?.GetValue<string>(), page = data?["kind"]?.GetValue<string>(),
                });
            }
        });
        object Agenda(HttpContext c) => new { url = $"{Base(c.Request)}/agenda/{Me(c).AgendaToken}" };
        app.MapGet("/api/app/agenda", (HttpContext c) => Results.Json(Agenda(c)));
        app.MapPost("/api/app/agenda/renew", (HttpContext c) =>
        {
            lock (store.Gate) Me(c).AgendaToken = Store.NewToken();
            return Results.Json(Agenda(c));
        });

        // --- lecture des factures d'achat
        app.MapPost("/api/app/expenses/read", async (HttpRequest request) => Results.Json(ReadInvoice(await Bytes(request))));

        // --- numérotation
        app.MapPost("/api/app/numbering/next", (JsonObject body, HttpContext c) =>
        {
            lock (store.Gate)
            {
                var key = (Text(body, "series"), Text(body, "period"));
                var value = Math.Max(Me(c).Counters.GetValueOrDefault(key) + 1, (int?)body["minimum"] ?? 1);
                Me(c).Counters[key] = value;
                return Results.Json(new { value });
            }
        });
        app.MapGet("/api/app/numbering", (HttpContext c) =>
        {
            lock (store.Gate)
                return Results.Json(new { counters = Me(c).Counters.Select(x => new { series = x.Key.Series, period = x.Key.Period, last = x.Value }).ToList() });
        });
        app.MapPost("/api/app/numbering/ensure", (JsonObject body, HttpContext c) =>
        {
            lock (store.Gate)
            {
                var key = (Text(body, "series"), Text(body, "period"));
                var last = Me(c).Counters[key] = Math.Max(Me(c).Counters.GetValueOrDefault(key), (int?)body["atLeast"] ?? 0);
                return Results.Json(new { series = key.Item1, period = key.Item2, last });
            }
        });

        // --- envoi de mails : écrits dans la boîte d'envoi
        app.MapPost("/api/app/mail", (JsonObject body) =>
        {
            if (!Email.IsMatch(Text(body, "to").Trim()))
                return Server.Error(422, "Formulaire invalide.", fields: new() { ["to"] = "Adresse du destinataire invalide." });
            var folder = Path.Combine(store.Outbox, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Store.NewToken()[..8]}");
            Directory.CreateDirectory(folder);
            foreach (var attachment in body["attachments"]?.AsArray() ?? [])
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(Text(attachment as JsonObject, "filename"))),
                    Convert.FromBase64String(Text(attachment as JsonObject, "contentBase64")));
            File.WriteAllText(Path.Combine(folder, "message.json"), body.ToJsonString());
            return Results.Json(new { });
        });

        // --- identité visuelle
        app.MapPut("/api/app/branding", (JsonObject body, HttpContext c) =>
        {
            lock (store.Gate)
            {
                Me(c).Accent = body["accentColor"]?.GetValue<string>();
                Me(c).Background = body["background"]?.GetValue<string>();
                return Results.Json(new { branding = Me(c).Branding });
            }
        });
        app.MapPut("/api/app/branding/logo", async (HttpContext c) =>
        {
            var logo = await Bytes(c.Request);
            lock (store.Gate) Me(c).Logo = logo;
            return Results.Json(new { branding = Me(c).Branding });
        });
        app.MapDelete("/api/app/branding/logo", (HttpContext c) =>
        {
            lock (store.Gate) Me(c).Logo = null;
            return Results.Json(new { branding = Me(c).Branding });
        });
        app.MapGet("/api/app/branding/logo", (HttpContext c) =>
            Me(c).Logo is { } logo ? Results.Bytes(logo, "image/png") : Server.Error(404, "Aucun logo."));

        // --- synchronisation
        app.MapPost("/api/app/sync", (JsonObject body, HttpContext c) =>
        {
            lock (store.Gate)
            {
                foreach (var record in body["records"]?.AsArray().OfType<JsonObject>() ?? [])
                    if (Text(record, "type").Length > 0 && Text(record, "uuid").Length > 0)
                        Me(c).Put((JsonObject)record.DeepClone());
                return Results.Json(new { cursor = Me(c).Revision });
            }
        });
        app.MapGet("/api/app/sync", (long? since, HttpContext c) =>
        {
            const int PageSize = 100;
            lock (store.Gate)
            {
                var newer = Me(c).Records.Values.Where(r => (long)r["revision"]! > (since ?? 0)).OrderBy(r => (long)r["revision"]!).ToList();
                var page = newer.Take(PageSize).Select(r => r.DeepClone()).ToList();
                return Results.Json(new
                {
                    records = page, cursor = page.Count > 0 ? (long)page[^1]!["revision"]! : since ?? 0, hasMore = newer.Count > PageSize,
                });
            }
        });
        app.MapGet("/api/app/sync/head", (HttpContext c) =>
        {
            lock (store.Gate) return Results.Json(new { cursor = Me(c).Revision, requests = Me(c).Requests.Count });
        });
        app.MapPut("/api/app/files/{uuid}", async (string uuid, HttpContext c) =>
        {
            var data = await Bytes(c.Request);
            if (Store.Sha256(data) != c.Request.Headers["X-Content-SHA256"].ToString().ToLowerInvariant())
                return Server.Error(422, "Empreinte du fichier incorrecte.", fields: new() { ["file"] = "SHA-256 différent." });
            lock (store.Gate) Me(c).Files[uuid] = data;
            return Results.Json(new { });
        });
        app.MapGet("/api/app/files/{uuid}", (string uuid, HttpContext c) =>
        {
            lock (store.Gate)
                return Me(c).Files.GetValueOrDefault(uuid) is { } data ? Results.Bytes(data, "application/octet-stream") : Server.Error(404, "Fichier inconnu.");
        });
    }

    /// <summary>The map of strings that a request part is, whatever was posted.</summary>
    private static JsonObject Strings(JsonNode? node) => new((node as JsonObject ?? [])
        .Select(p => KeyValuePair.Create(p.Key, (JsonNode?)(p.Value?.ToString() ?? ""))));

    /// <summary>A supplier's Peppol UBL invoice or credit note, read for the expense form.</summary>
    private static object ReadInvoice(byte[] content)
    {
        XElement root;
        try { root = XDocument.Parse(Encoding.UTF8.GetString(content)).Root!; }
        catch (Exception) { root = new XElement("none"); }
        if (root.Name.LocalName is not ("Invoice" or "CreditNote"))
            return new { source = "none", fields = new { }, warnings = new[] { "Ce fichier n’a pas pu être lu : ce n’est pas une facture électronique (UBL)." }, uncertain = Array.Empty<string>() };

        XElement? First(XElement? from, params string[] path)
        {
            foreach (var name in path) from = from?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return from;
        }
        int? Cents(XElement? e) => decimal.TryParse(e?.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? (int)Math.Round(v * 100, MidpointRounding.AwayFromZero) : null;
        var supplier = First(root, "AccountingSupplierParty", "Party");
        var line = root.Elements().FirstOrDefault(e => e.Name.LocalName is "InvoiceLine" or "CreditNoteLine");
        var fields = new
        {
            supplier = First(supplier, "PartyName", "Name")?.Value ?? "",
            supplierVat = First(supplier, "PartyTaxScheme", "CompanyID")?.Value ?? "",
            reference = First(root, "ID")?.Value ?? "",
            date = First(root, "IssueDate")?.Value ?? "",
            description = First(line, "Item", "Name")?.Value ?? "",
            isCredit = root.Name.LocalName == "CreditNote",
            netCents = Cents(First(root, "LegalMonetaryTotal", "TaxExclusiveAmount")),
            vatCents = Cents(First(root, "TaxTotal", "TaxAmount")),
            grossCents = Cents(First(root, "LegalMonetaryTotal", "TaxInclusiveAmount")),
            vatRate = double.TryParse(First(root, "TaxTotal", "TaxSubtotal", "TaxCategory", "Percent")?.Value, System.Globalization.CultureInfo.InvariantCulture, out var rate) ? rate : (double?)null,
        };
        var uncertain = new List<string>();
        if (fields.netCents is null) uncertain.Add("netCents");
        if (fields.vatCents is null) uncertain.Add("vatCents");
        return new { source = "ubl", fields, warnings = Array.Empty<string>(), uncertain };
    }
}
