/*
 * Builds an accountant's export for one AccountingPeriod. It selects the issued documents and
 * purchases that fall in the period, derives VAT grid totals, receivables, payments and customer
 * listings from them, and turns each into a semicolon-separated CSV byte array. Write computes the
 * document and expense lists once, reuses them for the journals and VAT summary, then fills a new
 * zip with the CSVs, receipt files, Peppol XML and PDFs under one root folder. Amounts stay in
 * integer cents until Amount formats them. Journals and listings negate credit notes, while Grids
 * sends them to grids of their own.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using SolveLin.Core.Models;
using SolveLin.Core.Pdf;
using SolveLin.Core.Storage;

namespace SolveLin.Core.Billing
{
    /// <summary>
    /// The accountant's bundle: a period of journals and statements as CSV for Excel, with the
    /// PDFs, the Peppol XML and the purchase receipts, in one archive.
    /// </summary>
    public static class AccountingExport
    {
        /// <summary>Documents to book in a period: issued, not drafts, not quotes.</summary>
        public static List<BillingDocument> Documents(Library library, AccountingPeriod period) =>
            library.Documents
                .Where(d => d.Kind != "quote" && !d.IsDraft && d.IssueDate is { } when && period.Contains(when))
                .OrderBy(d => d.IssueDate).ThenBy(d => d.Number, StringComparer.Ordinal)
                .ToList();

        /// <summary>Purchases in a period, chronologically then by supplier.</summary>
        public static List<Expense> Expenses(Library library, AccountingPeriod period) =>
            library.Expenses.Where(e => period.Contains(e.Date))
                .OrderBy(e => e.Date).ThenBy(e => e.Supplier).ToList();

        /// <summary>
        /// The Belgian VAT grids fed by this period's documents and purchases. Indicative; the
        /// client reviews it before using it.
        /// </summary>
        public static VatGrids Grids(IEnumerable<BillingDocument> documents, IEnumerable<Expense>? expenses = null)
        {
            var g = new VatGrids();
            // A null expense list counts as empty, so the grids then come from documents alone.
            foreach (var e in expenses ?? [])
            {
                // A received credit note puts its net in Grid85 and its deductible VAT in Grid63,
                // then skips the category switch and Grid59, so it is not also counted as a
                // purchase.
                if (e.IsCredit) { g.Grid85 += e.NetCents; g.Grid63 += e.DeductibleVatCents; continue; }
                switch (e.Category)
                {
                    case "goods": g.Grid81 += e.NetCents; break;
                    case "investment": g.Grid83 += e.NetCents; break;
                    // Any category other than "goods" or "investment", including an unknown one,
                    // lands in Grid82.
                    default: g.Grid82 += e.NetCents; break;
                }
                // Only the deductible part of the purchase VAT reaches Grid59, not the full
                // VatCents.
                g.Grid59 += e.DeductibleVatCents;
            }
            foreach (var d in documents)
            {
                var t = d.Totals;
                // Issued credit notes go to Grid49 and Grid64 whatever their VAT mode, with no
                // split by rate.
                if (d.Kind == "credit") { g.Grid49 += t.NetCents; g.Grid64 += t.VatCents; continue; }
                // A VAT mode outside these four cases adds nothing to any grid.
                switch (d.VatModeValue)
                {
                    case "standard":
                        // Each rate line adds its base to one grid and its VAT to Grid54. For
                        // example, a line with a 100000-cent base at 21 % and 21000 cents of VAT
                        // adds 100000 to Grid03 and 21000 to Grid54.
                        foreach (var v in t.Vat)
                        {
                            switch (v.Rate)
                            {
                                case 21: g.Grid03 += v.BaseCents; break;
                                case 12: g.Grid02 += v.BaseCents; break;
                                case 6: g.Grid01 += v.BaseCents; break;
                                // Any rate other than 21, 12 or 6, including 0, counts in Grid00.
                                default: g.Grid00 += v.BaseCents; break;
                            }
                            g.Grid54 += v.VatCents;
                        }
                        break;
                    case "reverseCharge": g.Grid44 += t.NetCents; break;
                    case "export": g.Grid47 += t.NetCents; break;
                    // Franchise turnover is not a declaration grid. VatCsv prints it apart, and
                    // only when it is positive.
                    case "franchise": g.Franchise += t.NetCents; break;
                }
            }
            return g;
        }

        /// <summary>Issued invoices still due as of a day, most overdue first.</summary>
        public static List<Receivable> Receivables(Library library, DateTime? at = null)
        {
            // The reference day is cut to midnight, and DaysLate is that day minus the due date
            // converted to local time. A due date of 1 March seen on 11 March gives 10, a future
            // due date gives a negative number, and no due date gives 0.
            var day = (at ?? DateTime.Today).Date;
            // Only non-draft invoices with a positive amount due that are not marked credited
            // count. The issue period plays no part.
            return library.Documents.Where(d => d.Kind == "invoice" && !d.IsDraft && d.DueCents > 0 && d.Status != "credited")
                .Select(d => new Receivable(d, d.BuyerInfo(library.Client(d.ClientUuid)), d.DueCents,
                    d.DueDate is { } due ? (int)(day - due.ToLocalTime().Date).TotalDays : 0))
                .OrderByDescending(r => r.DaysLate).ThenBy(r => r.Document.Number, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Documents whose payment date falls in the period, of any non-draft kind with PaidCents
        /// above zero, ordered by payment date. Their issue date does not matter.
        /// </summary>
        public static List<BillingDocument> Payments(Library library, AccountingPeriod period) =>
            library.Documents.Where(d => !d.IsDraft && d.PaidCents > 0 && d.PaidDate is { } when && period.Contains(when))
                .OrderBy(d => d.PaidDate).ToList();

        /// <summary>
        /// Amounts by Belgian VAT number over a year, HTVA, for the annual listing of customers:
        /// only those reaching 250 €, sorted by name.
        /// </summary>
        public static List<CustomerTotal> AnnualCustomerListing(Library library, int year)
        {
            // A year period starting on 1 January reuses the filter in Documents, so quotes and
            // drafts stay out.
            var p = new AccountingPeriod(PeriodKind.Year, new DateTime(year, 1, 1));
            // Documents are grouped by normalized VAT number, so different clients with the same
            // number merge, and the name comes from the earliest document. Credit notes subtract
            // before the 25000-cent (250 €) threshold applies: 30000 invoiced less 6000 credited
            // leaves 24000, and that customer drops out. Names sort case-insensitively in
            // Fmt.Culture.
            return Documents(library, p)
                .Select(d => (d, buyer: d.BuyerInfo(library.Client(d.ClientUuid))))
                .Where(x => PeppolUbl.NormalizedVat(x.buyer.VatNumber)?.StartsWith("BE") == true)
                .GroupBy(x => PeppolUbl.NormalizedVat(x.buyer.VatNumber))
                .Select(g => new CustomerTotal(g.Key, g.First().buyer.DisplayName,
                    g.Sum(x => (x.d.Kind == "credit" ? -1 : 1) * x.d.Totals.NetCents),
                    g.Sum(x => (x.d.Kind == "credit" ? -1 : 1) * x.d.Totals.VatCents)))
                .Where(c => c.NetCents >= 25000)
                .OrderBy(c => c.Name, StringComparer.Create(Fmt.Culture, true)).ToList();
        }

        /// <summary>
        /// One line per foreign VAT number that had a reverse-charge document in the period,
        /// with its turnover HTVA.
        /// </summary>
        public static List<CustomerTotal> IntraCommunityListing(Library library, AccountingPeriod period)
        {
            // Only reverse-charge documents count. A buyer VAT number that normalizes to null, to
            // two characters or fewer, or to one starting with "BE" is left out. Credit notes net
            // against invoices, only exact zero totals are dropped, so negative ones stay. The VAT
            // amount is always 0.
            return Documents(library, period)
                .Where(d => d.VatModeValue == "reverseCharge")
                .Select(d => (d, buyer: d.BuyerInfo(library.Client(d.ClientUuid))))
                .Where(x => { var v = PeppolUbl.NormalizedVat(x.buyer.VatNumber); return v != null && v.Length > 2 && !v.StartsWith("BE"); })
                .GroupBy(x => PeppolUbl.NormalizedVat(x.buyer.VatNumber))
                .Select(g => new CustomerTotal(g.Key, g.First().buyer.DisplayName,
                    g.Sum(x => (x.d.Kind == "credit" ? -1 : 1) * x.d.Totals.NetCents), 0))
                .Where(c => c.NetCents != 0)
                .OrderBy(c => c.VatNumber).ToList();
        }

        /// <summary>The 20th of the month of the period's end: the usual Belgian deadline.</summary>
        public static DateTime VatDeadline(AccountingPeriod period) =>
            new DateTime(period.End.Year, period.End.Month, 20);

        public static void Write(Library library, AccountingPeriod period, string destination)
        {
            var documents = Documents(library, period);
            var expenses = Expenses(library, period);
            var root = "Export comptable " + period.FileLabel + "/";
            // ZipArchiveMode.Create through ZipFile.Open will not overwrite an existing file, so
            // any earlier archive at the destination is deleted first.
            if (System.IO.File.Exists(destination)) System.IO.File.Delete(destination);
            using var zip = ZipFile.Open(destination, ZipArchiveMode.Create);

            // Each entry's stream is disposed before Add returns, because a zip in Create mode
            // allows only one open entry at a time.
            void Add(string name, byte[] data)
            {
                using var s = zip.CreateEntry(root + name, CompressionLevel.Optimal).Open();
                s.Write(data);
            }

            Add("Journal des ventes " + period.FileLabel + ".csv", JournalCsv(library, documents));
            Add("Journal des achats " + period.FileLabel + ".csv", PurchasesCsv(expenses));
            Add("Encaissements " + period.FileLabel + ".csv", PaymentsCsv(library, Payments(library, period)));
            // The aged balance uses today's date and every open invoice, not just the period's
            // ones, so the same period exported on another day gives a different file.
            Add($"Balance âgée clients au {DateTime.Today:yyyy-MM-dd}.csv",
                ReceivablesCsv(Receivables(library)));
            Add("Récapitulatif TVA " + period.FileLabel + ".csv", VatCsv(Grids(documents, expenses), period));
            var intra = IntraCommunityListing(library, period);
            // The intra-community listing is added only when at least one customer qualifies.
            if (intra is { Count: > 0 })
                Add("Relevé intracommunautaire " + period.FileLabel + ".csv",
                    CustomersCsv(intra, "Relevé intracommunautaire (services, code S)", false));
            // The annual listing is added only for year periods, for the calendar year of the
            // start date.
            if (period.Kind == PeriodKind.Year)
                Add("Listing annuel clients assujettis " + period.Start.Year + ".csv",
                    CustomersCsv(AnnualCustomerListing(library, period.Start.Year),
                                 "Listing annuel des clients assujettis " + period.Start.Year + " (≥ 250 € HTVA)", true));

            // Receipts whose file no longer exists are skipped without error. The entry name joins
            // date, supplier, reference and extension, and double spaces collapse when the
            // reference is empty.
            foreach (var e in expenses.Where(x => x.HasReceipt && System.IO.File.Exists(library.ReceiptFile(x))))
                Add($"Achats/{e.Date.ToLocalTime():yyyy-MM-dd} {SafeName(e.Supplier)} {SafeName(e.Reference)}{System.IO.Path.GetExtension(e.ReceiptName)}".Replace("  ", " "),
                    System.IO.File.ReadAllBytes(library.ReceiptFile(e)));

            foreach (var d in documents)
            {
                // When PeppolUbl.Make throws BillingException, that document gets no XML and the
                // export goes on. Other exceptions stop Write. A '/' in a name is replaced,
                // because the zip would read it as a folder.
                try { Add("Peppol UBL/" + PeppolUbl.DefaultName(d).Replace('/', '-'), Encoding.UTF8.GetBytes(PeppolUbl.Make(library, d))); }
                catch (BillingException) { }            // no Peppol XML for this document.
            }
            // Every booked document gets a PDF, generated here rather than read from disk.
            foreach (var d in documents)
                Add("PDF/" + DocumentPdf.DefaultName(d, null).Replace('/', '-'), DocumentPdf.Generate(library, d));
        }

        // --- the CSV layer ---

        /// <summary>UTF-8 with BOM: Excel gets accents right, and the separator is ';' as it ought to be in Belgium.</summary>
        static byte[] Csv(IEnumerable<IEnumerable<string>> rows)
        {
            // Rows are joined with CRLF and fields with ';'. A field containing ';', '"' or a line
            // feed is wrapped in quotes with inner quotes doubled, so a"b;c becomes "a""b;c".
            var text = string.Join("\r\n", rows.Select(row => string.Join(";",
                row.Select(field => field.Contains(';') || field.Contains('"') || field.Contains('\n')
                    ? "\"" + field.Replace("\"", "\"\"") + "\"" : field))));
            // The UTF-8 preamble goes before the text so Excel detects the encoding.
            return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray();
        }

        /// <summary>
        /// Cents become a decimal with exactly two places, then the point becomes a comma: -12345
        /// gives "-123,45".
        /// </summary>
        static string Amount(int cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
        /// <summary>
        /// A missing date becomes an empty cell.
        /// </summary>
        static string Day(DateTime? date) => date is { } d ? Fmt.ShortDate(d) : "";

        /// <summary>Every booked document, one line each, with the VAT split by rate where there is one.</summary>
        public static byte[] JournalCsv(Library library, List<BillingDocument> documents)
        {
            var rows = new List<List<string>>
            {
                new() { "Date", "Type", "Numéro", "Client", "N° TVA client", "Régime TVA",
                        "Base 21 %", "TVA 21 %", "Base 12 %", "TVA 12 %", "Base 6 %", "TVA 6 %",
                        "Base 0 % / exonérée", "Total HTVA", "Total TVA", "Total TVAC", "Échéance", "Payé",
                        "Date de paiement", "Statut", "Communication", "Document lié" }
            };
            foreach (var d in documents)
            {
                // Credit notes get a sign of -1, so every amount column shows them as negative.
                int s = d.Kind == "credit" ? -1 : 1;
                var t = d.Totals;
                // Rate lines are matched by exact equality. A rate the document lacks yields 0.
                int Base(double r) => t.Vat.FirstOrDefault(v => v.Rate == r)?.BaseCents ?? 0;
                int Vat(double r) => t.Vat.FirstOrDefault(v => v.Rate == r)?.VatCents ?? 0;
                bool charges = VatMode.ChargesVat(d.VatModeValue);
                // When the VAT mode charges VAT, the exempt column holds the 0 % base. Otherwise
                // the whole net goes there and the per-rate columns show zero.
                int exempt = charges ? Base(0) : t.NetCents;
                var buyer = d.BuyerInfo(library.Client(d.ClientUuid));
                rows.Add(new()
                {
                    Day(d.IssueDate), DocumentKind.Label(d.Kind), d.Number ?? "",
                    buyer.DisplayName, buyer.VatNumber, VatMode.Label(d.VatModeValue),
                    Amount(s * (charges ? Base(21) : 0)), Amount(s * (charges ? Vat(21) : 0)),
                    Amount(s * (charges ? Base(12) : 0)), Amount(s * (charges ? Vat(12) : 0)),
                    Amount(s * (charges ? Base(6) : 0)), Amount(s * (charges ? Vat(6) : 0)),
                    Amount(s * exempt), Amount(s * t.NetCents), Amount(s * t.VatCents), Amount(s * t.GrossCents),
                    Day(d.DueDate), Amount(s * d.PaidCents), Day(d.PaidDate), DocumentStatus.Label(d.Status, d.Kind),
                    d.StructuredReference ?? "", d.RelatedNumber ?? ""
                });
            }
            // The totals are summed again from the documents with the same sign rule, and not from
            // the formatted row cells.
            int net = documents.Sum(d => (d.Kind == "credit" ? -1 : 1) * d.Totals.NetCents);
            int vat = documents.Sum(d => (d.Kind == "credit" ? -1 : 1) * d.Totals.VatCents);
            rows.Add(new());
            // The total row stops at the Total TVAC column, so it has fewer fields than the
            // header.
            rows.Add(new() { "", "TOTAL", $"{documents.Count} document(s)", "", "", "", "", "", "", "", "", "", "", Amount(net), Amount(vat), Amount(net + vat) });
            return Csv(rows);
        }

        /// <summary>Characters a file name cannot hold become '-'.</summary>
        static string SafeName(string s) =>
            string.Concat(s.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '-' : c)).Trim();

        /// <summary>Bills received, with the deductible VAT — the half of the file the accountant actually types in.</summary>
        public static byte[] PurchasesCsv(List<Expense> expenses)
        {
            // Each expense's Sign sets the sign of all its amounts, so received credit notes show
            // as negative.
            var rows = new List<List<string>>
            {
                new() { "Date", "Type", "Fournisseur", "N° TVA fournisseur", "N° facture", "Description",
                        "Catégorie", "Base HTVA", "Taux TVA", "TVA", "TVA déductible", "Total TVAC", "Payé", "Date de paiement", "Justificatif" }
            };
            foreach (var e in expenses)
                rows.Add(new()
                {
                    Day(e.Date), e.IsCredit ? "Note de crédit reçue" : "Facture d’achat",
                    e.Supplier, e.SupplierVat, e.Reference, e.Description, ExpenseCategory.Short(e.Category),
                    Amount(e.Sign * e.NetCents), Fmt.Rate(e.VatRate), Amount(e.Sign * e.VatCents),
                    Amount(e.Sign * e.DeductibleVatCents), Amount(e.Sign * e.GrossCents),
                    e.Paid ? "oui" : "non", Day(e.PaidDate), e.HasReceipt ? e.ReceiptName : ""
                });
            rows.Add(new());
            // The footer totals use the same signed sums and line up with the Base HTVA, TVA,
            // deductible VAT and Total TVAC columns.
            rows.Add(new() { "", "TOTAL", $"{expenses.Count} pièce(s)", "", "", "", "", Amount(expenses.Sum(e => e.Sign * e.NetCents)), "",
                             Amount(expenses.Sum(e => e.Sign * e.VatCents)), Amount(expenses.Sum(e => e.Sign * e.DeductibleVatCents)),
                             Amount(expenses.Sum(e => e.Sign * e.GrossCents)) });
            return Csv(rows);
        }

        public static byte[] PaymentsCsv(Library library, List<BillingDocument> payments)
        {
            var rows = new List<List<string>>
            {
                new() { "Date de paiement", "Type", "Numéro", "Client", "Montant reçu", "Total TVAC", "Communication" }
            };
            // The amount received is signed for credit notes, but Total TVAC is shown as stored.
            foreach (var d in payments)
                rows.Add(new()
                {
                    Day(d.PaidDate), DocumentKind.Label(d.Kind), d.Number ?? "", d.BuyerInfo(library.Client(d.ClientUuid)).DisplayName,
                    Amount((d.Kind == "credit" ? -1 : 1) * d.PaidCents), Amount(d.Totals.GrossCents), d.StructuredReference ?? ""
                });
            rows.Add(new());
            // Only the received-amount column is totalled.
            rows.Add(new() { "", "TOTAL", "", "", Amount(payments.Sum(d => (d.Kind == "credit" ? -1 : 1) * d.PaidCents)) });
            return Csv(rows);
        }

        public static byte[] ReceivablesCsv(List<Receivable> receivables)
        {
            var rows = new List<List<string>>
            {
                new() { "Client", "N° TVA", "Facture", "Date", "Échéance", "Jours de retard", "Tranche", "Reste dû", "Rappels envoyés" }
            };
            // Negative days late, for invoices not yet due, are shown as 0. The bucket label comes
            // from the Receivable itself.
            foreach (var r in receivables)
                rows.Add(new()
                {
                    r.Buyer.DisplayName, r.Buyer.VatNumber, r.Document.Number ?? "", Day(r.Document.IssueDate),
                    Day(r.Document.DueDate), Math.Max(0, r.DaysLate).ToString(), r.Bucket, Amount(r.DueCents),
                    r.Document.ReminderCount.ToString()
                });
            rows.Add(new());
            // Bucket subtotals appear in the order each bucket first occurs, which follows the
            // most-overdue-first order from Receivables.
            foreach (var bucket in receivables.GroupBy(r => r.Bucket))
                rows.Add(new() { "", "", "", "", "", "", bucket.Key, Amount(bucket.Sum(r => r.DueCents)) });
            rows.Add(new() { "", "", "", "", "", "", "TOTAL", Amount(receivables.Sum(r => r.DueCents)) });
            return Csv(rows);
        }

        /// <summary>A customer row with its VAT amount (domestic), or with the code S in its place (intra).</summary>
        public static byte[] CustomersCsv(List<CustomerTotal> customers, string title, bool withVat)
        {
            // The title row and a blank row come before the header, so the header is the third
            // line.
            var rows = new List<List<string>> { new() { title }, new() };
            rows.Add(withVat
                ? new() { "N° TVA", "Client", "Chiffre d’affaires HTVA", "TVA" }
                : new() { "N° TVA", "Client", "Montant HTVA", "Code" });
            // The intra-community rows put the code "S" where the domestic listing puts the VAT
            // amount.
            rows.AddRange(customers.Select(c => withVat
                ? new List<string> { c.VatNumber, c.Name, Amount(c.NetCents), Amount(c.VatCents) }
                : new List<string> { c.VatNumber, c.Name, Amount(c.NetCents), "S" }));
            return Csv(rows);
        }

        public static byte[] VatCsv(VatGrids grids, AccountingPeriod period)
        {
            var rows = new List<List<string>>
            {
                new() { "Récapitulatif TVA — " + period.Label },
                new() { "Indicatif, établi à partir de vos factures, notes de crédit et dépenses encodées. À valider par votre comptable." },
                new(),
                new() { "Grille", "Libellé", "Montant (EUR)" }
            };
            // Grid rows appear in the order and with the labels given by VatGrids.Rows.
            rows.AddRange(grids.Rows.Select(r => new List<string> { r.Code, r.Label, Amount(r.Cents) }));
            rows.Add(new());
            rows.Add(new() { "XX", "Total des taxes dues (54 + 63)", Amount(grids.Due) });
            rows.Add(new() { "YY", "Total des taxes déductibles (59 + 64)", Amount(grids.Deductible) });
            // A negative balance shows grid 72 (owed by the State). Zero or positive shows grid 71
            // (due to the State), never both.
            rows.Add(grids.Balance < 0
                ? new() { "72", "Sommes dues par l’État", Amount(grids.Grid72) }
                : new() { "71", "Taxe due à l’État", Amount(grids.Grid71) });
            rows.Add(new());
            // The deadline is the 20th of the month of period.End, as computed by VatDeadline.
            rows.Add(new() { "", $"Date limite habituelle de dépôt : {VatDeadline(period):dd/MM/yyyy} (à confirmer avec votre comptable)." });
            // Franchise turnover is listed only when positive, after the declaration lines.
            if (grids.Franchise > 0) rows.Add(new() { "", "Chiffre d’affaires en franchise des petites entreprises (hors déclaration périodique)", Amount(grids.Franchise) });
            return Csv(rows);
        }
    }
}
