/*
 * Converts each synced model (client, vehicle, job, tune file, billing settings, billing document,
 * expense) into its payload and back, with one ToPayload and one Apply per type. ToPayload builds
 * a new payload from the entity's fields, and Apply writes a payload's fields onto an existing
 * entity in place. Apart from the tune file's ParentKind, each pair handles the same fields. A
 * field added to a model and its payload must therefore go into both methods of its pair, or it
 * will not travel in either direction. Only two Apply methods do more than copy: the ones for
 * BillingSettings and BillingDocument.
 */
using SolveLin.Core.Models;

namespace SolveLin.Core.Sync;

/// <summary>
/// Passage entité ↔ charge utile. Apply leaves alone what the payload does not carry: the uuid,
/// the sync marks, the stored paths, the local counters and the parent links, which the engine
/// and the import set. After Apply(x, p), ToPayload(x) encodes as p does.
/// </summary>
public static class PayloadMapping
{
    public static ClientPayload ToPayload(Client c) => new()
    {
        FirstName = c.FirstName, LastName = c.LastName, Company = c.Company, VatNumber = c.VatNumber,
        Email = c.Email, Phone = c.Phone, Street = c.Street, PostalCode = c.PostalCode, City = c.City,
        Country = c.Country, Notes = c.Notes, CreatedAt = c.CreatedAt,
    };

    /// <summary>
    /// Every listed field is assigned straight from the payload, so the local value is replaced
    /// even where the payload's value is null or empty.
    /// </summary>
    public static void Apply(Client c, ClientPayload p)
    {
        c.FirstName = p.FirstName; c.LastName = p.LastName; c.Company = p.Company; c.VatNumber = p.VatNumber;
        c.Email = p.Email; c.Phone = p.Phone; c.Street = p.Street; c.PostalCode = p.PostalCode; c.City = p.City;
        c.Country = p.Country; c.Notes = p.Notes; c.CreatedAt = p.CreatedAt;
    }

    public static VehiclePayload ToPayload(Vehicle v) => new()
    {
        Brand = v.Brand, Model = v.Model, Engine = v.Engine, Vin = v.Vin, Plate = v.Plate, Fuel = v.Fuel,
        Gearbox = v.Gearbox, Ecu = v.Ecu, Tcu = v.Tcu, Notes = v.Notes, Year = v.Year, Mileage = v.Mileage,
        StockHP = v.StockHP, StockNm = v.StockNm, CreatedAt = v.CreatedAt,
    };

    public static void Apply(Vehicle v, VehiclePayload p)
    {
        v.Brand = p.Brand; v.Model = p.Model; v.Engine = p.Engine; v.Vin = p.Vin; v.Plate = p.Plate; v.Fuel = p.Fuel;
        v.Gearbox = p.Gearbox; v.Ecu = p.Ecu; v.Tcu = p.Tcu; v.Notes = p.Notes; v.Year = p.Year; v.Mileage = p.Mileage;
        v.StockHP = p.StockHP; v.StockNm = p.StockNm; v.CreatedAt = p.CreatedAt;
    }

    public static JobPayload ToPayload(Job j) => new()
    {
        Date = j.Date, Service = j.Service, Stage = j.Stage, Status = j.Status, Tool = j.Tool,
        ReadMethod = j.ReadMethod, Notes = j.Notes, Mileage = j.Mileage, TunedHP = j.TunedHP,
        TunedNm = j.TunedNm, Price = j.Price, Paid = j.Paid,
    };

    public static void Apply(Job j, JobPayload p)
    {
        j.Date = p.Date; j.Service = p.Service; j.Stage = p.Stage; j.Status = p.Status; j.Tool = p.Tool;
        j.ReadMethod = p.ReadMethod; j.Notes = p.Notes; j.Mileage = p.Mileage; j.TunedHP = p.TunedHP;
        j.TunedNm = p.TunedNm; j.Price = p.Price; j.Paid = p.Paid;
    }

    // Le parent est un véhicule quand le fichier y est rattaché, sinon un dossier.
    public static TuneFilePayload ToPayload(TuneFile f) => new()
    {
        Kind = f.Kind, OriginalName = f.OriginalName, Size = f.Size, Sha256 = f.Sha256, AddedAt = f.AddedAt,
        Note = f.Note, ParentKind = f.VehicleUuid != null ? "vehicle" : "job",
    };

    /// <summary>
    /// ParentKind, which ToPayload writes, is not read back. VehicleUuid is left as it was, so this
    /// method cannot move a tune file between a vehicle and a job.
    /// </summary>
    public static void Apply(TuneFile f, TuneFilePayload p)
    {
        f.Kind = p.Kind; f.OriginalName = p.OriginalName; f.Size = p.Size; f.Sha256 = p.Sha256;
        f.AddedAt = p.AddedAt; f.Note = p.Note;
    }

    /// <summary>
    /// The profile carries the seller block, VAT settings, payment and quote terms, the three
    /// numbering patterns with their start values, and both footers; VatModeValue travels under the
    /// name VatMode.
    /// </summary>
    public static BillingProfilePayload ToPayload(BillingSettings s) => new()
    {
        Seller = s.Seller, VatMode = s.VatModeValue, DefaultVatRate = s.DefaultVatRate,
        PaymentTermsDays = s.PaymentTermsDays, QuoteValidityDays = s.QuoteValidityDays,
        QuotePattern = s.QuotePattern, InvoicePattern = s.InvoicePattern, CreditPattern = s.CreditPattern,
        Footer = s.Footer, QuoteStart = s.QuoteStart, InvoiceStart = s.InvoiceStart, CreditStart = s.CreditStart,
        QuoteFooter = s.QuoteFooter,
    };

    public static void Apply(BillingSettings s, BillingProfilePayload p)
    {
        // Only null counts as absent for the quote footer. With a local footer F, a payload footer
        // of null keeps F, while an empty string replaces F with the empty string. Every other
        // field here is replaced whatever its value.
        s.Seller = p.Seller; s.VatModeValue = p.VatMode; s.DefaultVatRate = p.DefaultVatRate;
        s.PaymentTermsDays = p.PaymentTermsDays; s.QuoteValidityDays = p.QuoteValidityDays;
        s.QuotePattern = p.QuotePattern; s.InvoicePattern = p.InvoicePattern; s.CreditPattern = p.CreditPattern;
        s.Footer = p.Footer; s.QuoteStart = p.QuoteStart; s.InvoiceStart = p.InvoiceStart; s.CreditStart = p.CreditStart;
        // Un profil sans pied de devis garde le sien.
        s.QuoteFooter = p.QuoteFooter ?? s.QuoteFooter;
    }

    /// <summary>
    /// Two names differ between the sides: VatModeValue becomes VatMode and RelatedUuid becomes
    /// RelatedUUID; the related document travels by uuid and also by its number and date.
    /// </summary>
    public static DocumentPayload ToPayload(BillingDocument d) => new()
    {
        Kind = d.Kind, Number = d.Number, Status = d.Status, Period = d.Period, VatMode = d.VatModeValue,
        Notes = d.Notes, InternalNote = d.InternalNote, VehicleLabel = d.VehicleLabel,
        StructuredReference = d.StructuredReference, Buyer = d.Buyer, Seller = d.Seller, Lines = d.Lines,
        RelatedUUID = d.RelatedUuid, RelatedNumber = d.RelatedNumber, Counter = d.Counter,
        IssueDate = d.IssueDate, DueDate = d.DueDate, ValidUntil = d.ValidUntil, ServiceDate = d.ServiceDate,
        PaidDate = d.PaidDate, SentAt = d.SentAt, RelatedDate = d.RelatedDate, CreatedAt = d.CreatedAt,
        PaymentTermsDays = d.PaymentTermsDays, PaidCents = d.PaidCents, CreditedCents = d.CreditedCents,
        ReminderCount = d.ReminderCount, LastReminderAt = d.LastReminderAt,
    };

    public static void Apply(BillingDocument d, DocumentPayload p)
    {
        d.Kind = p.Kind; d.Number = p.Number; d.Status = p.Status; d.Period = p.Period; d.VatModeValue = p.VatMode;
        d.Notes = p.Notes; d.InternalNote = p.InternalNote; d.VehicleLabel = p.VehicleLabel;
        d.StructuredReference = p.StructuredReference; d.Buyer = p.Buyer; d.Seller = p.Seller; d.Lines = p.Lines;
        d.RelatedUuid = p.RelatedUUID; d.RelatedNumber = p.RelatedNumber; d.Counter = p.Counter;
        d.IssueDate = p.IssueDate; d.DueDate = p.DueDate; d.ValidUntil = p.ValidUntil; d.ServiceDate = p.ServiceDate;
        d.PaidDate = p.PaidDate; d.SentAt = p.SentAt; d.RelatedDate = p.RelatedDate; d.CreatedAt = p.CreatedAt;
        d.PaymentTermsDays = p.PaymentTermsDays; d.PaidCents = p.PaidCents; d.CreditedCents = p.CreditedCents;
        // A payload with no ReminderCount gives 0 rather than keeping the local count, so a
        // document whose payload lacks it ends with zero reminders.
        d.ReminderCount = p.ReminderCount ?? 0; d.LastReminderAt = p.LastReminderAt;
    }

    /// <summary>
    /// The receipt travels only as its name, SHA-256 and size; the receipt's bytes are not part of
    /// this payload.
    /// </summary>
    public static ExpensePayload ToPayload(Expense x) => new()
    {
        Date = x.Date, IsCredit = x.IsCredit, Supplier = x.Supplier, SupplierVat = x.SupplierVat,
        Reference = x.Reference, Description = x.Description, Category = x.Category, NetCents = x.NetCents,
        VatRate = x.VatRate, VatCents = x.VatCents, DeductiblePercent = x.DeductiblePercent, Paid = x.Paid,
        PaidDate = x.PaidDate, ReceiptName = x.ReceiptName, ReceiptSha256 = x.ReceiptSha256,
        ReceiptSize = x.ReceiptSize, CreatedAt = x.CreatedAt,
    };

    public static void Apply(Expense x, ExpensePayload p)
    {
        x.Date = p.Date; x.IsCredit = p.IsCredit; x.Supplier = p.Supplier; x.SupplierVat = p.SupplierVat;
        x.Reference = p.Reference; x.Description = p.Description; x.Category = p.Category; x.NetCents = p.NetCents;
        x.VatRate = p.VatRate; x.VatCents = p.VatCents; x.DeductiblePercent = p.DeductiblePercent; x.Paid = p.Paid;
        x.PaidDate = p.PaidDate; x.ReceiptName = p.ReceiptName; x.ReceiptSha256 = p.ReceiptSha256;
        x.ReceiptSize = p.ReceiptSize; x.CreatedAt = p.CreatedAt;
    }
}
