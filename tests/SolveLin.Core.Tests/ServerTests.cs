/*
 * Exercises the client API against a running server provided by the base class, signing in for a
 * token before each scenario. The scenarios cover the public intake form: submission, listing,
 * renewal, acceptance, and a later sync into an account library. They also cover signed document
 * and agenda links, reading a supplier's UBL invoice, and mail with an attachment written to the
 * server's outbox folder. The rest covers per-series numbering counters, issuing with a server
 * counter, and branding shared between two device folders and drawn into invoice PDFs. Order
 * matters in several places: a document only gets a link once synced, and an accepted request only
 * reaches the library through the next sync.
 */
using System.Net.Http.Json;
using System.Text;
using SolveLin.Core.Api;
using SolveLin.Core.Billing;
using SolveLin.Core.Pdf;
using SolveLin.Core.Storage;
using SolveLin.Core.Sync;
using UglyToad.PdfPig;
using Xunit;

namespace SolveLin.Core.Tests;

public class ServerTests : WithServer
{
    [Fact]
    public async Task A_request_from_the_public_form_is_listed_and_accepting_it_makes_a_client_for_the_next_sync()
    {
        var token = await SignedIn();
        var intake = await Api.Intake(token);
        Assert.Empty(intake.Requests);
        (await Http.PostAsJsonAsync(intake.Url, new
        {
            client = new { firstName = "Luc", lastName = "Martin", email = "luc@exemple.be", phone = "0470" },
            vehicle = new { brand = "BMW", model = "320d", plate = "1-XYZ-999", year = "2017" },
            appointment = new { date = "2026-12-20", time = "09:00" },
        })).EnsureSuccessStatusCode();
        (await Http.PostAsJsonAsync(intake.Url, new { client = new { company = "Flotte SA" }, vehicle = new { } })).EnsureSuccessStatusCode();

        // The second request, a company with an empty vehicle object, is listed under the company
        // name and without a vehicle.
        var listed = (await Api.Intake(token)).Requests;
        Assert.Equal(new[] { "Luc Martin", "Flotte SA" }, listed.Select(r => r.Name));
        Assert.Equal((true, "09:00", "320d"), (listed[0].HasVehicle, listed[0].A("time"), listed[0].V("model")));
        Assert.False(listed[1].HasVehicle);
        Assert.True(await Api.SetReminders(true, token));
        Assert.True((await Api.Intake(token)).Reminders);

        // Renewing gives a new form URL, and the old one then answers 404.
        var renewed = await Api.RenewIntake(token);
        Assert.NotEqual(intake.Url, renewed.Url);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await Http.PostAsJsonAsync(intake.Url, new { client = new { } })).StatusCode);

        var clientUuid = await Api.AcceptRequest(listed[0].Id, token);
        await Api.RejectRequest(listed[1].Id, token);
        Assert.Empty((await Api.Intake(token)).Requests);
        // Once rejected, a request can no longer be accepted, and the server answers with an error
        // of kind Server.
        Assert.Equal(ApiErrorKind.Server, (await Assert.ThrowsAsync<ApiException>(() => Api.AcceptRequest(listed[1].Id, token))).Kind);

        using var library = new Library(LibraryId.Account(1));
        var engine = new SyncEngine(library, 1) { TokenProvider = () => token };
        // Accepting created the client on the server. This sync pulls it, with its vehicle, into
        // the account library, and the year text arrives as a number.
        await engine.Sync();
        Assert.Equal(SyncState.Idle, engine.State);
        var client = library.Client(clientUuid)!;
        Assert.Equal(("Luc", "Martin", "luc@exemple.be"), (client.FirstName, client.LastName, client.Email));
        var vehicle = Assert.Single(library.VehiclesOf(client));
        Assert.Equal(("BMW", "1-XYZ-999", 2017), (vehicle.Brand, vehicle.Plate, vehicle.Year));
    }

    [Fact]
    public async Task Signed_links_for_a_synced_document_and_the_agenda()
    {
        var token = await SignedIn();
        using var library = new Library(LibraryId.Account(1));
        var (client, job) = Sample(library);
        var invoice = await IssuedInvoice(library, job);
        var draft = BillingService.DraftFrom(library, job, "quote");
        // Before the first sync the server holds no copy of the invoice, so no link can be made.
        Assert.Equal(ApiErrorKind.Server, (await Assert.ThrowsAsync<ApiException>(() => Api.QuoteLink(invoice.Uuid, token))).Kind);
        await new SyncEngine(library, 1) { TokenProvider = () => token }.Sync();

        var link = await Api.QuoteLink(invoice.Uuid, token);
        Assert.StartsWith(Url + "/", link.Url);
        Assert.Contains(invoice.Uuid, link.Url);
        Assert.Equal(("issued", "invoice"), (link.State, link.Page));
        // The quote draft was synced too, and its link reports the draft state.
        Assert.Equal("draft", (await Api.QuoteLink(draft.Uuid, token)).State);
        var stranger = await SignedIn("autre@atelier.be");
        // A second account cannot get a link for a document it does not own.
        Assert.Equal(ApiErrorKind.Server, (await Assert.ThrowsAsync<ApiException>(() => Api.QuoteLink(invoice.Uuid, stranger))).Kind);

        var agenda = await Api.AgendaLink(token);
        // The agenda link stays the same across calls until renewed, after which the new URL is
        // the one returned.
        Assert.Equal(agenda.Url, (await Api.AgendaLink(token)).Url);
        var renewed = await Api.RenewAgendaLink(token);
        Assert.NotEqual(agenda.Url, renewed.Url);
        Assert.Equal(renewed.Url, (await Api.AgendaLink(token)).Url);
    }

    [Fact]
    public async Task A_suppliers_Peppol_invoice_is_read_and_other_files_give_a_warning()
    {
        var token = await SignedIn();
        using var library = new Library(LibraryId.Local);
        var (client, job) = Sample(library);
        var invoice = await IssuedInvoice(library, job);

        var reading = await Api.ReadInvoice(Encoding.UTF8.GetBytes(PeppolUbl.Make(library, invoice)), "facture fournisseur.xml", token);
        var f = reading.Fields;
        Assert.Equal(("Atelier Tuning SRL", "BE0987654321", invoice.Number), (f.Supplier, f.SupplierVat, f.Reference));
        // The server reads back the amounts written into the UBL: 41240 net plus 8660 VAT gives
        // 49900 gross at 21 %.
        Assert.Equal((41240, 8660, 49900, 21.0), (f.NetCents, f.VatCents, f.GrossCents, f.VatRate));
        Assert.Equal(("Pack All In · Stage 1", false), (f.Description, f.IsCredit));
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), f.Date);
        Assert.Empty(reading.Warnings);

        var credit = BillingService.CreditNoteFor(library, invoice);
        await BillingService.Validate(library, credit, null);
        Assert.True((await Api.ReadInvoice(Encoding.UTF8.GetBytes(PeppolUbl.Make(library, credit)), "nc.xml", token)).Fields.IsCredit);

        // A PDF scan is not parsed. It yields warnings and leaves the fields empty or null instead
        // of failing.
        var other = await Api.ReadInvoice("%PDF-1.4 scan"u8.ToArray(), "scan.pdf", token);
        Assert.NotEmpty(other.Warnings);
        Assert.Equal(("", null), (other.Fields.Supplier, other.Fields.NetCents));
    }

    [Fact]
    public async Task Mail_with_a_PDF_attachment_is_stored_by_the_server()
    {
        var token = await SignedIn();
        using var library = new Library(LibraryId.Local);
        var (client, job) = Sample(library);
        var invoice = await IssuedInvoice(library, job);
        var (subject, body) = MailTemplates.Document(library, invoice);
        var pdf = DocumentPdf.Generate(library, invoice);

        // The sender name is passed as null, and the stored message must leave it out.
        await Api.SendMail("client@exemple.be", "", subject, body, "jean@atelier.be", null,
            [(DocumentPdf.DefaultName(library, invoice), pdf, "application/pdf")], token);
        // Each sent message gets its own folder under outbox in the test root, holding the
        // attachments by name and a message.json.
        var message = Assert.Single(Directory.GetDirectories(Path.Combine(Root, "outbox")));
        Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(message, DocumentPdf.DefaultName(library, invoice))));
        var stored = File.ReadAllText(Path.Combine(message, "message.json"));
        Assert.Contains("client@exemple.be", stored);
        Assert.DoesNotContain("senderName", stored);

        // A blank recipient fails validation, and the error names the to field.
        var refused = await Assert.ThrowsAsync<ApiException>(() => Api.SendMail(" ", "", subject, body, "", "Jean", [], token));
        Assert.Equal(ApiErrorKind.Validation, refused.Kind);
        Assert.True(refused.Fields.ContainsKey("to"));
    }

    [Fact]
    public async Task Counters_grow_per_series_and_period_and_never_go_back()
    {
        var token = await SignedIn();
        Assert.Equal(1, await Api.NextNumber("invoice", "2026", 1, token));
        Assert.Equal(2, await Api.NextNumber("invoice", "2026", 1, token));
        // A minimum above the next value makes the counter jump: after 2, asking with 10 gives 10.
        Assert.Equal(10, await Api.NextNumber("invoice", "2026", 10, token));
        Assert.Equal(1, await Api.NextNumber("invoice", "2027", 1, token));
        Assert.Equal(1, await Api.NextNumber("quote", "2026", 1, token));
        await Api.EnsureCounter("credit", "2026", 7, token);
        // EnsureCounter only raises a counter: credit goes up to 7, while invoice stays at 10
        // rather than dropping to 4.
        await Api.EnsureCounter("invoice", "2026", 4, token);
        Assert.Equal(new Dictionary<string, int> { ["invoice|2026"] = 10, ["invoice|2027"] = 1, ["quote|2026"] = 1, ["credit|2026"] = 7 },
            await Api.NumberingCounters(token));
        Assert.Equal(8, await Api.NextNumber("credit", "2026", 1, token));
        Assert.Empty(await Api.NumberingCounters(await SignedIn("autre@atelier.be")));
    }

    [Fact]
    public async Task Issuing_with_a_token_takes_the_server_counter()
    {
        var token = await SignedIn();
        using var library = new Library(LibraryId.Account(1));
        var (client, job) = Sample(library);
        var year = DateTime.Today.Year.ToString();
        await Api.EnsureCounter("invoice", year, 41, token);

        var invoice = BillingService.DraftFrom(library, job, "invoice");
        // With a token, Validate takes the next number from the server. The counter set to 41
        // yields 42, formatted into the invoice number, and no local counter is written.
        await BillingService.Validate(library, invoice, token);
        Assert.Equal(($"F{year}-0042", 42), (invoice.Number, invoice.Counter!.Value));
        Assert.Empty(library.Settings.LocalCounters);
        Assert.Equal(42, (await Api.NumberingCounters(token))["invoice|" + year]);

        var refused = BillingService.DraftFrom(library, job, "invoice");
        // An unknown token makes the server call fail, and the document stays a draft.
        await Assert.ThrowsAsync<ApiException>(() => BillingService.Validate(library, refused, "jeton-inconnu"));
        Assert.True(refused.IsDraft);
    }

    [Fact]
    public async Task Branding_goes_to_the_server_and_comes_back_to_another_device_and_into_the_PDFs()
    {
        var token = await SignedIn();
        var logo = PaymentQr.Png("logo", 2);
        var mine = Branding.Shared;
        mine.Folder = Directory.CreateDirectory(Path.Combine(Root, "device1")).FullName;
        mine.AccentHex = "#2F80ED";
        mine.Background = BackgroundMood.From("nuit");
        // Saving with a token uploads the accent, background and logo. LogoSha becomes the SHA-256
        // of the PNG bytes.
        await mine.Save(logo, false, token);
        Assert.Equal(SyncCoding.Sha256(logo), mine.LogoSha);

        var user = await Api.Me(token);
        Assert.Equal(("#2F80ED", "nuit", mine.LogoSha), (user.Branding!.AccentColor, user.Branding.Background, user.Branding.LogoSha256));
        var other = new Branding { Folder = Directory.CreateDirectory(Path.Combine(Root, "device2")).FullName };
        // The second device folder applies the server copy and downloads the logo. The logo is
        // then cached, so a fresh instance reading the same folder gets it back.
        await other.Apply(user.Branding, token);
        Assert.Equal(("#2F80ED", "nuit"), (other.AccentHex, other.Background.Id));
        Assert.Equal(logo, other.Logo);
        var reloaded = new Branding { Folder = other.Folder };
        reloaded.LoadLocal();
        Assert.Equal(logo, reloaded.Logo);
        Assert.Equal(mine.LogoSha, reloaded.LogoSha);

        // The invoice rendered below uses this shared branding: it carries an image, its first F
        // is drawn in the accent colour, and the default brand name is absent.
        mine.Logo = logo;
        using (var library = new Library(LibraryId.Local))
        {
            var (client, job) = Sample(library);
            var invoice = await IssuedInvoice(library, job);
            using var pdf = PdfDocument.Open(DocumentPdf.Generate(library, invoice));
            var page = pdf.GetPage(1);
            Assert.NotEmpty(page.GetImages());
            var title = page.Letters.First(l => l.Value == "F");
            // Colours read back from the PDF are floating-point, so they are compared within 0.01
            // per channel.
            Assert.Equal((0x2F / 255.0, 0x80 / 255.0, 0xED / 255.0), title.Color.ToRGBValues(), new RgbComparer());
            Assert.DoesNotContain("RALSARIO", page.Text);
        }

        // Removing the logo clears the hash and the server copy, and applying the updated branding
        // then clears it on the other device.
        await mine.Save(null, true, token);
        Assert.Null(mine.LogoSha);
        Assert.Equal(ApiErrorKind.Server, (await Assert.ThrowsAsync<ApiException>(() => Api.DownloadLogo(token))).Kind);
        await other.Apply((await Api.Me(token)).Branding, token);
        Assert.Null(other.Logo);
    }

    private sealed class RgbComparer : IEqualityComparer<(double, double, double)>
    {
        public bool Equals((double, double, double) a, (double, double, double) b)
            => Math.Abs(a.Item1 - b.Item1) < 0.01 && Math.Abs(a.Item2 - b.Item2) < 0.01 && Math.Abs(a.Item3 - b.Item3) < 0.01;
        /// <summary>
        /// A constant hash keeps tolerance-based equality consistent, because values that compare
        /// equal must hash the same.
        /// </summary>
        public int GetHashCode((double, double, double) obj) => 0;
    }
}
