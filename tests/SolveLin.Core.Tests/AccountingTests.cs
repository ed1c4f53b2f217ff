/*
 * Checks AccountingExport and AccountingPeriod: the grid totals of the periodic VAT return, built
 * from issued documents and expenses; the bounds, labels and VAT deadline of months, quarters and
 * years; and the lists read from a Library. The first two tests work on values built in memory,
 * and the Issued helper makes issued documents with one line per amount and rate. The last test
 * issues invoices in a Library under the root that the TempRoot base class prepares, then reads
 * receivables, payments and customer listings from the library's documents.
 */
using SolveLin.Core.Billing;
using SolveLin.Core.Models;
using SolveLin.Core.Storage;
using Xunit;

namespace SolveLin.Core.Tests;

public class AccountingTests : TempRoot
{
    private static BillingDocument Issued(string kind, string mode, params (int Cents, double Rate)[] lines) => new()
    {
        Kind = kind, VatModeValue = mode, Number = "X", Status = "issued",
        Lines = lines.Select(l => new DocumentLine { UnitCents = l.Cents, VatRate = l.Rate }).ToList(),
    };

    [Fact]
    public void VAT_grids_add_up_by_rate_mode_and_credit_note()
    {
        var documents = new[]
        {
            Issued("invoice", VatMode.Standard, (10000, 21), (5000, 12), (2000, 6), (700, 0)),
            Issued("invoice", VatMode.ReverseCharge, (3000, 21)),
            Issued("invoice", VatMode.Export, (4000, 21)),
            Issued("invoice", VatMode.Franchise, (900, 21)),
            Issued("credit", VatMode.Standard, (1000, 21)),
            Issued("credit", VatMode.ReverseCharge, (500, 21)),
        };
        var expenses = new[]
        {
            new Expense { Category = "goods", NetCents = 1000, VatCents = 210 },
            new Expense { Category = "services", NetCents = 2000, VatCents = 420, DeductiblePercent = 50 },
            new Expense { Category = "investment", NetCents = 3000, VatCents = 630 },
            new Expense { Category = "goods", NetCents = 400, VatCents = 84, IsCredit = true },
        };

        var g = AccountingExport.Grids(documents, expenses);
        // Standard-mode invoice nets go to the grid of their rate: 700 at 0 %, 2000 at 6 %, 5000
        // at 12 % and 10000 at 21 %.
        Assert.Equal((700, 2000, 5000, 10000), (g.Grid00, g.Grid01, g.Grid02, g.Grid03));
        // Reverse-charge, export and franchise invoices each keep their own total, whatever rate
        // their lines carry.
        Assert.Equal((3000, 4000, 900), (g.Grid44, g.Grid47, g.Franchise));
        // Credit notes add their net to grid 49 across modes (1000 + 500), but only the standard
        // one adds VAT to grid 64: 21 % of 1000.
        Assert.Equal((1500, 210), (g.Grid49, g.Grid64));
        // This is the output VAT of the standard invoice: 21 % of 10000, 12 % of 5000 and 6 % of
        // 2000.
        Assert.Equal(2100 + 600 + 120, g.Grid54);
        Assert.Equal((1000, 2000, 3000, 400), (g.Grid81, g.Grid82, g.Grid83, g.Grid85));
        // Deductible VAT counts the services expense at its 50 %, so 210 + 420 × 0.5 + 630 = 1050;
        // the VAT of the credit expense, 84, goes to grid 63 instead.
        Assert.Equal((210 + 210 + 630, 84), (g.Grid59, g.Grid63));
        Assert.Equal((2820 + 84, 1050 + 210), (g.Due, g.Deductible));
        // Due is 54 + 63 = 2904 and deductible is 59 + 64 = 1260, so grid 71 gets the 1644 balance
        // and grid 72 stays 0.
        Assert.Equal((1644, 0), (g.Grid71, g.Grid72));
        // VatDue is expected as grid 54 minus grid 64, 2610, with the expense grids left out.
        Assert.Equal(2820 - 210, g.VatDue);
        Assert.Equal(15, g.Rows.Count());
        Assert.Equal(g.Grid03, g.Rows.Single(r => r.Code == "03").Cents);

        var refund = AccountingExport.Grids([], expenses);
        // Without documents, the deductible 1050 exceeds the 84 due, so the 966 balance moves to
        // grid 72.
        Assert.Equal((0, 1050 - 84), (refund.Grid71, refund.Grid72));
    }

    [Fact]
    public void Periods_start_on_their_first_day_and_end_before_the_next()
    {
        // A day in the third quarter gives a period that starts on the quarter's first day and
        // ends on the first day of the next one, which Contains excludes.
        var quarter = new AccountingPeriod(PeriodKind.Quarter, AccountingPeriod.StartOfPeriod(PeriodKind.Quarter, new DateTime(2026, 8, 17)));
        Assert.Equal(new DateTime(2026, 7, 1), quarter.Start);
        Assert.Equal(new DateTime(2026, 10, 1), quarter.End);
        Assert.Equal(("T3 2026", "2026-T3"), (quarter.Label, quarter.FileLabel));
        Assert.Equal(new DateTime(2026, 4, 1), quarter.Shifted(-1).Start);
        Assert.True(quarter.Contains(new DateTime(2026, 9, 30, 23, 59, 0)));
        Assert.False(quarter.Contains(new DateTime(2026, 10, 1)));
        // The VAT deadline falls on the 20th of the month after the quarter.
        Assert.Equal(new DateTime(2026, 10, 20), AccountingExport.VatDeadline(quarter));

        var month = new AccountingPeriod(PeriodKind.Month, new DateTime(2026, 3, 1));
        Assert.Equal(("Mars 2026", "2026-03"), (month.Label, month.FileLabel));
        Assert.Equal("2026", new AccountingPeriod(PeriodKind.Year, new DateTime(2026, 1, 1)).FileLabel);
        Assert.Equal(new DateTime(DateTime.Today.Year, 1, 1), AccountingPeriod.Current(PeriodKind.Year).Start);
    }

    [Fact]
    public async Task Receivables_payments_and_listings_follow_the_dates_and_thresholds()
    {
        using var library = new Library(LibraryId.Local);
        var (client, job) = Sample(library);
        var current = await IssuedInvoice(library, job);
        var late = await IssuedInvoice(library, job);
        late.DueDate = DateTime.Today.AddDays(-45).ToUniversalTime();
        var paid = await IssuedInvoice(library, job);
        BillingService.RecordPayment(paid, 49900, DateTime.Today);
        var small = Draft(library, "invoice", new Client { LastName = "Petit", VatNumber = "BE0555.555.555" }, (10000, 21));
        small.Buyer = PartyInfo.FromClient(new Client { LastName = "Petit", VatNumber = "BE0555.555.555" });
        await BillingService.Validate(library, small, null);
        var foreign = Draft(library, "invoice", null, (10000, 21));
        foreign.VatModeValue = VatMode.ReverseCharge;
        foreign.Buyer = new PartyInfo { Company = "Garage Paris", VatNumber = "FR 12 345678901" };
        await BillingService.Validate(library, foreign, null);

        var receivables = AccountingExport.Receivables(library);
        // The latest invoice comes first: with its due date set 45 days back, it lands in the
        // 31-to-60-day bucket; the invoice still within its term is not yet due, and the paid one
        // is left out.
        Assert.Equal(new[] { late.Number, current.Number }, receivables.Take(2).Select(r => r.Document.Number));
        Assert.Equal(("31 à 60 jours", 45), (receivables[0].Bucket, receivables[0].DaysLate));
        Assert.Equal("Pas encore échue", receivables[1].Bucket);
        Assert.DoesNotContain(receivables, r => r.Document == paid);

        var year = AccountingPeriod.Current(PeriodKind.Year);
        Assert.Equal(paid, Assert.Single(AccountingExport.Payments(library, year)));
        Assert.Empty(AccountingExport.Payments(library, year.Shifted(-1)));
        Assert.Equal(5, AccountingExport.Documents(library, year).Count);
        // Only the reverse-charge sale to the French buyer is intra-community, listed under its
        // normalised VAT number with its 10000 net.
        Assert.Equal(new CustomerTotal("FR12345678901", "Garage Paris", 10000, 0), Assert.Single(AccountingExport.IntraCommunityListing(library, year)));
        var listed = Assert.Single(AccountingExport.AnnualCustomerListing(library, year.Start.Year));
        // The annual listing keeps only the Belgian customer of the three job invoices, the paid
        // one included, at 3 × 41240 net; the customer with the single 10000 net invoice is
        // absent.
        Assert.Equal(("BE0123456749", 3 * 41240), (listed.VatNumber, listed.NetCents));
    }
}
