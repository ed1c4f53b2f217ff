/*
 * Plain data classes with settable properties and no behavior, one per kind of synced record. Text
 * fields start as empty strings, so a new payload carries no null text unless one is assigned. The
 * exceptions are DocumentPayload's Number, Buyer and Seller, which hold null until set despite
 * their non-nullable types. Nullable numbers and dates mark values that may be absent, while
 * non-nullable ones default to zero or default(DateTime).
 */
using SolveLin.Core.Models;

namespace SolveLin.Core.Sync;

// Charges utiles de synchronisation : une par entite, calquees sur le modele C# (Core.Models).

public class ClientPayload
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Company { get; set; } = "";
    public string VatNumber { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Street { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Left unset, CreatedAt stays at default(DateTime) rather than null, since it is not nullable.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}

public class VehiclePayload
{
    public string Brand { get; set; } = "";
    public string Model { get; set; } = "";
    public string Engine { get; set; } = "";
    public string Vin { get; set; } = "";
    public string Plate { get; set; } = "";
    public string Fuel { get; set; } = "";
    public string Gearbox { get; set; } = "";
    public string Ecu { get; set; } = "";
    public string Tcu { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Null here means the figure was not entered, which stays distinct from a recorded zero.
    /// </summary>
    public int? Year { get; set; }
    public int? Mileage { get; set; }
    public int? StockHP { get; set; }
    public int? StockNm { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class JobPayload
{
    public DateTime Date { get; set; }
    public string Service { get; set; } = "";
    public string Stage { get; set; } = "";
    public string Status { get; set; } = "";
    public string Tool { get; set; } = "";
    public string ReadMethod { get; set; } = "";
    public string Notes { get; set; } = "";
    public int? Mileage { get; set; }
    /// <summary>
    /// Tuned figures are nullable like the vehicle's stock figures, so a job may carry none of
    /// them.
    /// </summary>
    public int? TunedHP { get; set; }
    public int? TunedNm { get; set; }
    /// <summary>
    /// Price is a double here, whereas document and expense amounts are whole cents.
    /// </summary>
    public double? Price { get; set; }
    public bool Paid { get; set; }
}

public class TuneFilePayload
{
    public string Kind { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public DateTime AddedAt { get; set; }
    public string Note { get; set; } = "";
    // Parent du fichier : "vehicle" par defaut.
    public string ParentKind { get; set; } = "vehicle";
}

public class DocumentPayload
{
    public string Kind { get; set; } = "";
    /// <summary>
    /// Declared non-nullable but initialized to null!, so Number is null until assigned.
    /// </summary>
    public string Number { get; set; } = null!;
    public string Status { get; set; } = "";
    public string? Period { get; set; }
    public string VatMode { get; set; } = "";
    public string Notes { get; set; } = "";
    public string InternalNote { get; set; } = "";
    public string VehicleLabel { get; set; } = "";
    public string? StructuredReference { get; set; }
    /// <summary>
    /// Buyer and Seller start as null!, unlike BillingProfilePayload.Seller, so readers of a fresh
    /// payload must not assume they are set.
    /// </summary>
    public PartyInfo Buyer { get; set; } = null!;
    public PartyInfo Seller { get; set; } = null!;
    /// <summary>
    /// Lines starts as an empty list, never null, so a document with no lines serializes as an
    /// empty collection.
    /// </summary>
    public List<DocumentLine> Lines { get; set; } = new();
    public string? RelatedUUID { get; set; }
    public string? RelatedNumber { get; set; }
    public int? Counter { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? DueDate { get; set; }
    public DateTime? ValidUntil { get; set; }
    public DateTime? ServiceDate { get; set; }
    public DateTime? PaidDate { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? RelatedDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public int PaymentTermsDays { get; set; }
    /// <summary>
    /// Amounts are integer cents, so 12.50 is stored as 1250.
    /// </summary>
    public int PaidCents { get; set; }
    public int CreditedCents { get; set; }
    public int? ReminderCount { get; set; }
    public DateTime? LastReminderAt { get; set; }
}

public class BillingProfilePayload
{
    /// <summary>
    /// Seller is constructed up front, so a new profile always has a non-null seller to fill in.
    /// </summary>
    public PartyInfo Seller { get; set; } = new();
    public string VatMode { get; set; } = "";
    public double DefaultVatRate { get; set; }
    public int PaymentTermsDays { get; set; }
    public int QuoteValidityDays { get; set; }
    public string QuotePattern { get; set; } = "";
    public string InvoicePattern { get; set; } = "";
    public string CreditPattern { get; set; } = "";
    public string Footer { get; set; } = "";
    /// <summary>
    /// The counter starts default to 0 when not set.
    /// </summary>
    public int QuoteStart { get; set; }
    public int InvoiceStart { get; set; }
    public int CreditStart { get; set; }
    public string? QuoteFooter { get; set; }
}

public class ExpensePayload
{
    public DateTime Date { get; set; }
    public bool IsCredit { get; set; }
    public string Supplier { get; set; } = "";
    public string SupplierVat { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Category defaults to "services" instead of an empty string.
    /// </summary>
    public string Category { get; set; } = "services";
    /// <summary>
    /// Net and VAT are kept as separate cent amounts, with VatRate stored beside them as a double.
    /// </summary>
    public int NetCents { get; set; }
    public double VatRate { get; set; }
    public int VatCents { get; set; }
    /// <summary>
    /// Deductible share is on a percent scale, so the default of 100 means fully deductible, not
    /// 1.0.
    /// </summary>
    public double DeductiblePercent { get; set; } = 100;
    public bool Paid { get; set; }
    /// <summary>
    /// PaidDate is nullable, so an unpaid expense carries no payment date.
    /// </summary>
    public DateTime? PaidDate { get; set; }
    public string ReceiptName { get; set; } = "";
    public string ReceiptSha256 { get; set; } = "";
    public long ReceiptSize { get; set; }
    public DateTime CreatedAt { get; set; }
}
