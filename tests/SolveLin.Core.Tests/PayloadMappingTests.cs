/*
 * Checks the two-way mapping between local records and the payloads exchanged by sync. Each record
 * kind goes through the same round trip: it becomes a payload, is encoded to JSON and decoded as a
 * pulled record would be, is applied onto an empty record, and is mapped again. Equal hashes then
 * show that no synced field was lost. Side assertions pin down what payloads leave out: the
 * record's own Uuid, its parent link, local paths, upload markers and local counters. They also
 * show how null payload fields are treated. The second test covers the hash inputs and how
 * decoding rejects JSON that does not fit the payload type.
 */
using System.Text.Json;
using SolveLin.Core.Models;
using SolveLin.Core.Sync;
using Xunit;

namespace SolveLin.Core.Tests;

public class PayloadMappingTests
{
    /// <summary>
    /// One fixed UTC instant is used for every date field, so a date that shifted in the round trip
    /// would change the hash.
    /// </summary>
    private static readonly DateTime When = new(2026, 5, 4, 3, 2, 1, DateTimeKind.Utc);

    /// <summary>Encoded and read back as the engine reads a pulled record.</summary>
    private static T Pulled<T>(T payload) where T : class
        => SyncCoding.Decode<T>(JsonDocument.Parse(SyncCoding.Encode(payload)).RootElement)!;

    [Fact]
    public void Every_kind_maps_back_to_a_record_with_the_same_hash()
    {
        var client = new Client { FirstName = "Anne", LastName = "Dubois", Company = "Dubois SRL", VatNumber = "BE0123456749",
            Email = "a@d.be", Phone = "04", Street = "Rue 1", PostalCode = "4000", City = "Liège", Country = "Belgique", Notes = "n", CreatedAt = When };
        var copy = new Client { Uuid = "other" };
        // Apply copies the payload's fields but not the identity: copy keeps its own Uuid, and the
        // hashes still match because the Uuid is not part of the payload.
        PayloadMapping.Apply(copy, Pulled(PayloadMapping.ToPayload(client)));
        Assert.Equal(SyncCoding.Hash(null, PayloadMapping.ToPayload(client)), SyncCoding.Hash(null, PayloadMapping.ToPayload(copy)));
        Assert.Equal("other", copy.Uuid);

        var vehicle = new Vehicle { ClientUuid = "C", Brand = "Audi", Model = "A3", Engine = "2.0", Vin = "V", Plate = "P", Fuel = "Essence",
            Gearbox = "Automatique", Ecu = "E", Tcu = "T", Notes = "n", Year = 2019, Mileage = 1000, StockHP = 150, StockNm = 250, CreatedAt = When };
        var v = new Vehicle();
        PayloadMapping.Apply(v, Pulled(PayloadMapping.ToPayload(vehicle)));
        // The parent is hashed as a separate argument rather than carried in the payload, which is
        // why v keeps a null ClientUuid after Apply.
        Assert.Equal(SyncCoding.Hash("C", PayloadMapping.ToPayload(vehicle)), SyncCoding.Hash("C", PayloadMapping.ToPayload(v)));
        Assert.Null(v.ClientUuid);

        var job = new Job { Date = When, Service = "Diagnostic", Stage = "—", Status = JobStatus.Done, Tool = "KESS3", ReadMethod = "Boot",
            Notes = "n", Mileage = 5, TunedHP = 190, TunedNm = 300, Price = 349.5, Paid = true };
        var j = new Job();
        PayloadMapping.Apply(j, Pulled(PayloadMapping.ToPayload(job)));
        Assert.Equal(SyncCoding.Hash(null, PayloadMapping.ToPayload(job)), SyncCoding.Hash(null, PayloadMapping.ToPayload(j)));

        var file = new TuneFile { JobUuid = "J", Kind = FileKind.Modified, OriginalName = "a.bin", Size = 12, Sha256 = "ab", AddedAt = When,
            Note = "n", StoredPath = "x/a.bin", UploadedSha = "ab" };
        // ParentKind follows which parent link is set: a JobUuid gives job, and a VehicleUuid
        // alone gives vehicle.
        Assert.Equal("job", PayloadMapping.ToPayload(file).ParentKind);
        var f = new TuneFile { JobUuid = "J" };
        PayloadMapping.Apply(f, Pulled(PayloadMapping.ToPayload(file)));
        Assert.Equal(SyncCoding.Hash("J", PayloadMapping.ToPayload(file)), SyncCoding.Hash("J", PayloadMapping.ToPayload(f)));
        // The stored path and the upload marker belong to one device and come back empty.
        Assert.Equal(("", ""), (f.StoredPath, f.UploadedSha));
        Assert.Equal("vehicle", PayloadMapping.ToPayload(new TuneFile { VehicleUuid = "V" }).ParentKind);

        var settings = new BillingSettings { Seller = new PartyInfo { Company = "Atelier", Iban = "BE68" }, VatModeValue = VatMode.Franchise,
            DefaultVatRate = 6, PaymentTermsDays = 30, QuoteValidityDays = 10, QuotePattern = "D{N}", InvoicePattern = "F{N}",
            CreditPattern = "C{N}", Footer = "f", QuoteFooter = "q", QuoteStart = 2, InvoiceStart = 3, CreditStart = 4,
            LocalCounters = new() { ["invoice|2026"] = 9 } };
        var s = new BillingSettings();
        PayloadMapping.Apply(s, Pulled(PayloadMapping.ToPayload(settings)));
        Assert.Equal(SyncCoding.Hash(null, PayloadMapping.ToPayload(settings)), SyncCoding.Hash(null, PayloadMapping.ToPayload(s)));
        // Local numbering counters do not travel with the billing profile.
        Assert.Empty(s.LocalCounters);
        var footer = s.QuoteFooter;
        // A null QuoteFooter in a payload leaves the existing footer in place rather than clearing
        // it.
        PayloadMapping.Apply(s, new BillingProfilePayload { QuoteFooter = null });
        Assert.Equal(footer, s.QuoteFooter);

        var document = new BillingDocument { ClientUuid = "C", Kind = "credit", Number = "NC1", Status = "paid", Period = "2026",
            VatModeValue = VatMode.Export, Notes = "n", InternalNote = "i", VehicleLabel = "Audi", StructuredReference = "+++",
            Buyer = new PartyInfo { Name = "B" }, Seller = new PartyInfo { Name = "S" },
            Lines = [new DocumentLine { Description = "L", Quantity = 1.5, UnitCents = 1234, VatRate = 6, DiscountPercent = 5 }],
            RelatedUuid = "R", RelatedNumber = "F1", Counter = 1, IssueDate = When, DueDate = When, ValidUntil = When, ServiceDate = When,
            PaidDate = When, SentAt = When, RelatedDate = When, CreatedAt = When, PaymentTermsDays = 7, PaidCents = 100,
            CreditedCents = 50, ReminderCount = 2, LastReminderAt = When };
        var d = new BillingDocument();
        PayloadMapping.Apply(d, Pulled(PayloadMapping.ToPayload(document)));
        Assert.Equal(SyncCoding.Hash("C", PayloadMapping.ToPayload(document)), SyncCoding.Hash("C", PayloadMapping.ToPayload(d)));
        Assert.Equal(("R", VatMode.Export, "L"), (d.RelatedUuid, d.VatModeValue, d.Lines.Single().Description));
        var payload = PayloadMapping.ToPayload(document);
        payload.ReminderCount = null;
        // Unlike the footer, a null ReminderCount resets the field to 0.
        PayloadMapping.Apply(d, payload);
        Assert.Equal(0, d.ReminderCount);

        var expense = new Expense { Date = When, IsCredit = true, Supplier = "S", SupplierVat = "BE1", Reference = "R", Description = "D",
            Category = "goods", NetCents = 100, VatRate = 6, VatCents = 6, DeductiblePercent = 50, Paid = false, PaidDate = When,
            ReceiptName = "r.pdf", ReceiptSha256 = "ab", ReceiptSize = 3, CreatedAt = When, UploadedSha = "ab" };
        var x = new Expense();
        PayloadMapping.Apply(x, Pulled(PayloadMapping.ToPayload(expense)));
        Assert.Equal(SyncCoding.Hash(null, PayloadMapping.ToPayload(expense)), SyncCoding.Hash(null, PayloadMapping.ToPayload(x)));
        // UploadedSha is not carried, so the pulled expense starts with an empty marker.
        Assert.Equal("", x.UploadedSha);
    }

    [Fact]
    public void Hashes_cover_the_parent_and_decoding_refuses_what_does_not_fit()
    {
        var payload = new ClientPayload { FirstName = "A" };
        // The encoded JSON string and the payload object hash the same, so either form can be
        // passed.
        Assert.Equal(SyncCoding.Hash("P", SyncCoding.Encode(payload)), SyncCoding.Hash("P", payload));
        // Changing the parent, or dropping it to null, changes the hash, so a record moved under
        // another parent is seen as changed.
        Assert.NotEqual(SyncCoding.Hash("P", payload), SyncCoding.Hash("Q", payload));
        Assert.NotEqual(SyncCoding.Hash(null, payload), SyncCoding.Hash("P", payload));
        // Hashes are 64 lowercase hex characters, the shape of a SHA-256 digest.
        Assert.Matches("^[0-9a-f]{64}$", SyncCoding.Hash(null, payload));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", SyncCoding.Sha256("abc"u8.ToArray()));

        // Decode returns null rather than throwing for an undefined element, a JSON array or a
        // property of the wrong type.
        Assert.Null(SyncCoding.Decode<ClientPayload>(default));
        Assert.Null(SyncCoding.Decode<ClientPayload>(JsonDocument.Parse("[1]").RootElement));
        Assert.Null(SyncCoding.Decode<ClientPayload>(JsonDocument.Parse("{\"firstName\": 5}").RootElement));
        // Property names are matched regardless of case.
        Assert.Equal("A", SyncCoding.Decode<ClientPayload>(JsonDocument.Parse("{\"FIRSTNAME\": \"A\"}").RootElement)!.FirstName);
    }
}
