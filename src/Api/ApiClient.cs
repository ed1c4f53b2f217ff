/*
 * Wraps the app's HTTP calls to a remote server in typed methods. Most public methods go through
 * Send, which serializes the body to JSON, hands it to Raw and turns the reply into a record with
 * Decode. Binary uploads and downloads call Raw directly. Raw builds each request against the
 * current Server value, adds the bearer token and any extra headers, applies a per-call timeout,
 * and converts network failures and non-2xx statuses into ApiException. Every instance shares the
 * static HttpClient and JSON options, and the server address is resolved again on each request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolveLin.Core.Storage;

namespace SolveLin.Core.Api;

/// <summary>
/// Client HTTP du serveur Ralsario.
/// </summary>
public class ApiClient
{
    public const string DefaultServer = "https://www.espace-pro.example";
    /// <summary>
    /// Preference key that holds a server address only when it differs from the default.
    /// </summary>
    private const string ServerKey = "espacePro.server";

    // Le serveur peut répondre compressé : décompression automatique.
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
    {
        // The client-wide timeout is disabled, so each call is limited only by the
        // CancellationTokenSource that Raw creates (20 seconds by default, 60 or 90 for uploads
        // and mail).
        Timeout = Timeout.InfiniteTimeSpan,
    };
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so ClientUuid maps to
    /// clientUuid. Null members are left out when writing, so a null senderName is not sent at all.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Server
    {
        // The environment variable wins over the stored preference, and the setter cannot override
        // it.
        get => Environment.GetEnvironmentVariable("RALSARIO_SERVER")
            ?? Preferences.GetString(ServerKey)
            ?? DefaultServer;
        set
        {
            // Surrounding spaces and trailing slashes are removed, so paths that begin with "/"
            // join without a doubled slash.
            string url = value.Trim().TrimEnd('/');
            // An empty or default address clears the stored key rather than saving it, so the
            // getter falls back to DefaultServer.
            if (url.Length == 0 || url == DefaultServer)
                Preferences.Remove(ServerKey);
            else
                Preferences.Set(ServerKey, url);
        }
    }

    /// <summary>
    /// Adresse complète d'un chemin du serveur (<paramref name="path"/> avec un / initial).
    /// </summary>
    public static string WebUrl(string path)
    {
        return Server + path;
    }

    public async Task<(string token, ProUser user)> Login(string email, string password, string device)
    {
        // Login sends no token. The returned token is what the other calls pass as their token
        // argument.
        var r = await Send<LoginResponse>("/api/app/login", HttpMethod.Post,
            new { email, password, device });
        return (r.Token, r.User);
    }

    public Task<AccountMessage> Register(Registration registration)
        => Send<AccountMessage>("/api/app/register", HttpMethod.Post, registration);

    public Task<AccountMessage> ForgotPassword(string email)
        => Send<AccountMessage>("/api/app/forgot-password", HttpMethod.Post, new { email });

    public Task<AccountMessage> ResendVerification(string email)
        => Send<AccountMessage>("/api/app/resend-verification", HttpMethod.Post, new { email });

    public async Task<ProUser> Me(string token)
        => (await Send<MeResponse>("/api/app/me", HttpMethod.Get, null, token)).User;

    /// <summary>Déconnexion : on prévient le serveur si possible,
    /// mais une erreur de l'API n'empêche pas la déconnexion.</summary>
    public async Task Logout(string token)
    {
        try
        {
            // Raw is called directly with a literal empty JSON object because the reply body is
            // not needed. Raw also wraps network failures as ApiException, so those are swallowed
            // here too.
            await Raw("/api/app/logout", HttpMethod.Post, "{}"u8.ToArray(), "application/json", token: token);
        }
        catch (ApiException)
        {
        }
    }

    public async Task<bool> SetReminders(bool enabled, string token)
        => (await Send<RemindersResponse>("/api/app/intake/reminders", HttpMethod.Post,
            new { reminders = enabled }, token)).Reminders;

    public Task<IntakeInfo> Intake(string token)
        => Send<IntakeInfo>("/api/app/intake", HttpMethod.Get, null, token);

    public Task<IntakeInfo> RenewIntake(string token)
        => Send<IntakeInfo>("/api/app/intake/renew", HttpMethod.Post, new { }, token);

    /// <returns>uuid du client créé par l'acceptation.</returns>
    public async Task<string> AcceptRequest(int id, string token)
        => (await Send<AcceptResponse>($"/api/app/intake/{id}/accept", HttpMethod.Post, new { }, token)).ClientUuid;

    /// <summary>
    /// JsonElement accepts any JSON reply and the value is discarded. The body must still parse as
    /// JSON, or Decode raises InvalidResponse.
    /// </summary>
    public Task RejectRequest(int id, string token)
        => Send<JsonElement>($"/api/app/intake/{id}", HttpMethod.Delete, null, token);

    /// <summary>Lien signé vers l'éditeur d'un devis/facture.</summary>
    public Task<LinkInfo> QuoteLink(string documentUuid, string token)
        => Send<LinkInfo>($"/api/app/documents/{documentUuid}/link", HttpMethod.Get, null, token);

    /// <summary>Lien signé vers l'agenda.</summary>
    public Task<LinkInfo> AgendaLink(string token)
        => Send<LinkInfo>("/api/app/agenda", HttpMethod.Get, null, token);

    public Task<LinkInfo> RenewAgendaLink(string token)
        => Send<LinkInfo>("/api/app/agenda/renew", HttpMethod.Post, new { }, token);

    /// <summary>
    /// Facture envoyée telle quelle au serveur, qui renvoie les champs de saisie lus. Le
    /// nom passe en en-tête, seul le contenu en corps.
    /// </summary>
    public async Task<InvoiceReading> ReadInvoice(byte[] content, string fileName, string token)
        => Decode<InvoiceReading>(await Raw("/api/app/expenses/read", HttpMethod.Post, content,
            "application/octet-stream", new() { ["X-File-Name"] = Uri.EscapeDataString(fileName) },
            token, TimeSpan.FromSeconds(90)));

    /// <summary>Compteurs de numérotation tenus par le serveur.</summary>
    public async Task<int> NextNumber(string series, string period, int minimum, string token)
        => (await Send<NumberResponse>("/api/app/numbering/next", HttpMethod.Post,
            new { series, period, minimum }, token)).Value;

    /// <summary>
    /// Entries are grouped by a "series|period" key and the highest Last is kept, so duplicates
    /// cannot make ToDictionary throw. For example, ("F","P",3) and ("F","P",7) give {"F|P": 7}.
    /// </summary>
    public async Task<Dictionary<string, int>> NumberingCounters(string token)
        => (await Send<CountersResponse>("/api/app/numbering", HttpMethod.Get, null, token))
            .Counters.GroupBy(c => $"{c.Series}|{c.Period}")
                .ToDictionary(g => g.Key, g => g.Max(c => c.Last));

    /// <summary>
    /// Only success or failure matters; the reply is discarded.
    /// </summary>
    public Task EnsureCounter(string series, string period, int atLeast, string token)
        => Send<JsonElement>("/api/app/numbering/ensure", HttpMethod.Post,
            new { series, period, atLeast }, token);

    /// <summary>Envoi par mail via le serveur — le PDF déjà généré sur l'appareil part en pièce jointe.</summary>
    public Task SendMail(string to, string cc, string subject, string body, string replyTo, string? senderName,
        IEnumerable<(string Filename, byte[] Content, string ContentType)> attachments, string token)
        => Send<JsonElement>("/api/app/mail", HttpMethod.Post, new
        {
            to,
            cc,
            subject,
            body,
            replyTo,
            senderName,
            attachments = attachments
                .Select(a => new MailAttachment(a.Filename, Convert.ToBase64String(a.Content), a.ContentType))
                .ToList(),
        }, token, TimeSpan.FromSeconds(90));

    /// <summary>Identité d'impression : couleur d'accent et fond d'en-tête des PDF, enregistrés sur le serveur.</summary>
    public async Task<BrandingInfo> UpdateBranding(string accentColor, string background, string token)
        => (await Send<BrandingResponse>("/api/app/branding", HttpMethod.Put,
            new { accentColor, background }, token)).Branding;

    /// <summary>
    /// The PNG bytes go as the raw body, with a 60 second limit. The reply is still JSON and is
    /// decoded to the updated branding.
    /// </summary>
    public async Task<BrandingInfo> UploadLogo(byte[] png, string token)
        => Decode<BrandingResponse>(await Raw("/api/app/branding/logo", HttpMethod.Put,
            png, "image/png", token: token, timeout: TimeSpan.FromSeconds(60))).Branding;

    public async Task<BrandingInfo> DeleteLogo(string token)
        => Decode<BrandingResponse>(await Raw("/api/app/branding/logo", HttpMethod.Delete, token: token)).Branding;

    /// <summary>
    /// Returns the raw response bytes without JSON decoding.
    /// </summary>
    public Task<byte[]> DownloadLogo(string token)
        => Raw("/api/app/branding/logo", HttpMethod.Get, token: token, timeout: TimeSpan.FromSeconds(60));

    /// <summary>
    /// Serializing with the runtime type keeps every property of anonymous objects. A null body
    /// sends no content at all, as for GET requests.
    /// </summary>
    private async Task<T> Send<T>(string path, HttpMethod method, object? body, string? token = null, TimeSpan? timeout = null)
    {
        byte[]? content = body is null ? null : JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json);
        byte[] data = await Raw(path, method, content, "application/json", token: token, timeout: timeout);
        return Decode<T>(data);
    }

    private static T Decode<T>(byte[] data)
    {
        try
        {
            // A literal JSON null deserializes to null and is reported as InvalidResponse, the
            // same kind as malformed JSON.
            return JsonSerializer.Deserialize<T>(data, Json)
                ?? throw new ApiException(ApiErrorKind.InvalidResponse);
        }
        catch (JsonException)
        {
            throw new ApiException(ApiErrorKind.InvalidResponse);
        }
    }

    /// <summary>Appel bas niveau : renvoie le corps brut de la réponse.</summary>
    public async Task<byte[]> Raw(string path, HttpMethod method, byte[]? body = null, string contentType = "application/json",
        Dictionary<string, string>? headers = null, string? token = null, TimeSpan? timeout = null)
    {
        // Server is read on every request, so a changed address applies to the next call without
        // rebuilding the client.
        using var request = new HttpRequestMessage(method, Server + path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null)
        {
            // Content and its type header are set only when there is a body. The type comes from
            // the caller, for example application/octet-stream in ReadInvoice.
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Extra headers are added without validation. The file name in ReadInvoice is URL-escaped
        // beforehand so it fits in a header.
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);

        // The same token covers both sending and reading the body. A call with no timeout argument
        // gets 20 seconds.
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(20));
        HttpResponseMessage response;
        byte[] data;
        try
        {
            // A timeout surfaces as TaskCanceledException and is reported as a Network error,
            // indistinguishable from a connection failure.
            response = await Http.SendAsync(request, cts.Token);
            data = await response.Content.ReadAsByteArrayAsync(cts.Token);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or OperationCanceledException)
        {
            throw new ApiException(ApiErrorKind.Network);
        }
        using (response)
        {
            int code = (int)response.StatusCode;
            // Any 2xx status returns the body untouched. An empty body here is valid for Raw, but
            // would fail in Decode.
            if (code is >= 200 and < 300)
                return data;

            ErrorResponse? error = null;
            try
            {
                // An unreadable error body is ignored so the status code still decides the
                // exception. The fallback messages below are then used.
                error = JsonSerializer.Deserialize<ErrorResponse>(data, Json);
            }
            catch
            {
            }
            switch (code)
            {
                case 401:
                case 403:
                    // A 401 or 403 whose error code is email_not_verified becomes Unverified. Any
                    // other code, or none, becomes Unauthorized.
                    throw new ApiException(error?.Code == "email_not_verified"
                        ? ApiErrorKind.Unverified : ApiErrorKind.Unauthorized,
                        error?.Error ?? "Session expirée, reconnectez-vous.");
                case 422:
                    // 422 carries the per-field messages from the error body, or null when there
                    // are none.
                    throw new ApiException(ApiErrorKind.Validation, error?.Error ?? "Formulaire invalide.", error?.Fields);
                default:
                    // Every other status, including 5xx, lands here. A 500 with no readable body
                    // gives the message "Erreur du serveur (500).".
                    throw new ApiException(ApiErrorKind.Server, error?.Error ?? $"Erreur du serveur ({code}).");
            }
        }
    }

    private record LoginResponse(string Token, ProUser User);
    private record MeResponse(ProUser User);
    /// <summary>Demandes de création en attente et adresse publique du formulaire.</summary>
    public record IntakeInfo(string Url, List<ClientRequest> Requests, bool Reminders = false);
    private record RemindersResponse(bool Reminders);
    private record AcceptResponse(string ClientUuid);
    /// <summary>Lien signé vers le site, avec l'état et la page à ouvrir.</summary>
    public record LinkInfo(string Url, string? State = null, string? Page = null);

    /// <summary>Champs de saisie lus sur une facture.</summary>
    public class InvoiceFields
    {
        /// <summary>
        /// Text fields default to empty strings and Category to "services". Amounts are in cents
        /// and stay null when they could not be read.
        /// </summary>
        public string Supplier { get; set; } = "";
        public string SupplierVat { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Date { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "services";
        public bool IsCredit { get; set; }
        public int? NetCents { get; set; }
        public int? VatCents { get; set; }
        public int? GrossCents { get; set; }
        public double? VatRate { get; set; }
    }
    public record InvoiceReading(string Source, InvoiceFields Fields, List<string> Warnings, List<string> Uncertain);
    private record NumberResponse(int Value);
    private record CounterItem(string Series, string Period, int Last);
    private record CountersResponse(List<CounterItem> Counters);
    /// <summary>Pièce jointe d'un envoi mail, contenu en base64.</summary>
    public record MailAttachment(string Filename, string ContentBase64, string ContentType);
    private record BrandingResponse(BrandingInfo Branding);
    /// <summary>
    /// Error is the message shown to the user and Code is a machine-readable reason checked for
    /// 401/403. Fields maps field names to messages for 422 replies.
    /// </summary>
    private record ErrorResponse(string Error, string? Code, Dictionary<string, string>? Fields);
}
