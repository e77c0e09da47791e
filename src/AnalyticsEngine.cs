/*
 * Turns WB weekly sales report sheets and bank statement sheets into one AnalyticsSnapshot, then
 * writes that snapshot as a five-sheet workbook; the sheets come as .xlsx files or as .zip
 * archives of them. AnalyzeFiles opens each workbook through SimpleXlsx, and AddSheet sorts it by
 * its header row: WB reports go to ReadWbReport and statements to ReadBankStatement. Both fill the
 * snapshot's lists and a per-SKU dictionary that every file of one call shares. Per-SKU profit and
 * the snapshot totals are derived only after all files are read, so ExportToXlsx needs a snapshot
 * that has been through that pass. Per-piece costs persist in a tab-separated data file through
 * LoadSkuCosts and SaveSkuCosts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GovPortalsApp
{
    /// <summary>
    /// Reads WB weekly sales reports and bank statements into an AnalyticsSnapshot and writes the
    /// Excel summary for 1С.
    /// </summary>
    public static class AnalyticsEngine
    {
        /// <summary>
        /// These header titles are matched exactly, after trimming and lower-casing, and both must
        /// appear in the same row for a sheet to count as a WB report.
        /// </summary>
        private const string ColDocType = "Тип документа";
        private const string ColToPay = "К перечислению Продавцу за реализованный Товар";

        // Purchase cost per piece by article, one "article<TAB>cost" line each.
        public static Dictionary<string, decimal> LoadSkuCosts()
        {
            // Keys ignore case, so "abc" and "ABC" share one cost, and a later line for the same
            // article overwrites an earlier one.
            Dictionary<string, decimal> costs = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = WaybillEngine.DataFile("sku_costs.tsv");
                // When the file does not exist yet, the dictionary comes back empty and every SKU
                // then costs 0.
                if (!File.Exists(path)) return costs;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string[] parts = line.Split('\t');
                    // A line is skipped unless it splits into exactly two parts with a non-empty
                    // article. A cost that cannot be read becomes 0 through ParseNumber, and
                    // "12,50" reads as 12.50.
                    if (parts.Length == 2 && parts[0].Length > 0) costs[parts[0]] = SimpleXlsx.ParseNumber(parts[1]);
                }
            }
            catch { }
            // A failure while reading is swallowed, and the method returns whatever was collected
            // before it.
            return costs;
        }

        /// <summary>
        /// Rewrites the whole file in the format LoadSkuCosts reads, with costs in invariant
        /// culture (12.5). A write failure is swallowed, so the caller gets no signal.
        /// </summary>
        public static void SaveSkuCosts(Dictionary<string, decimal> costs)
        {
            try
            {
                File.WriteAllLines(WaybillEngine.DataFile("sku_costs.tsv"),
                    costs.Select(kv => kv.Key + "\t" + kv.Value.ToString(CultureInfo.InvariantCulture)), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// taxRatePercent is a percent, so 6 becomes 0.06. skuCosts may be null, and every unit
        /// cost is then 0.
        /// </summary>
        public static AnalyticsSnapshot AnalyzeFiles(IEnumerable<string> files, decimal taxRatePercent, Dictionary<string, decimal> skuCosts)
        {
            AnalyticsSnapshot snap = new AnalyticsSnapshot { TaxRatePercent = taxRatePercent };
            // Every sheet of this call shares this dictionary, so one article's rows from several
            // weekly reports add into a single SkuUnitStats.
            Dictionary<string, SkuUnitStats> skus = new Dictionary<string, SkuUnitStats>(StringComparer.OrdinalIgnoreCase);

            foreach (string file in files)
            {
                // Archives are searched for workbooks. Any other file goes straight to the .xlsx
                // reader, which throws if the file is not a workbook.
                if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using (ZipArchive zip = ZipFile.OpenRead(file))
                    {
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            // Only .xlsx entries count, and names starting with "~$" are Excel
                            // lock files. entry.Name carries no folder, so workbooks inside
                            // folders of the archive are read too.
                            if (!entry.Name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || entry.Name.StartsWith("~$")) continue;
                            // The entry is copied into memory and rewound, because CopyTo leaves
                            // the position at the end and the reader would otherwise start there.
                            MemoryStream ms = new MemoryStream();
                            using (Stream s = entry.Open()) s.CopyTo(ms);
                            ms.Position = 0;
                            // The archive name is passed along so that a report number can come
                            // from it when the entry name has none.
                            AddSheet(snap, skus, SimpleXlsx.ReadFirstSheet(ms), entry.Name, Path.GetFileName(file));
                        }
                    }
                }
                else
                {
                    AddSheet(snap, skus, SimpleXlsx.ReadFirstSheet(file), Path.GetFileName(file), null);
                }
            }

            decimal rate = taxRatePercent / 100m;
            foreach (SkuUnitStats s in skus.Values)
            {
                // Example: ToPayGoods 5000, Logistics 700, Penalties 0 and StorageAndOther 300
                // give NetFromWb 4000.
                s.NetFromWb = s.ToPayGoods - s.Logistics - s.Penalties - s.StorageAndOther;
                decimal cost;
                // The cost is looked up by SkuKey, the key the cost window uses. A SKU with no
                // entry costs 0, so its TotalCost stays 0.
                s.UnitCost = skuCosts != null && skuCosts.TryGetValue(SkuKey(s), out cost) ? cost : 0m;
                s.TotalCost = s.UnitCost * s.NetQty;
                // Continuing the example: unit cost 20 and NetQty 100 give TotalCost 2000, and
                // RealizedP 6000 at rate 0.06 gives tax 360. NetProfit is then 4000 − 2000 − 360 =
                // 1640.
                s.EstimatedTax = s.RealizedP * rate;
                s.NetProfit = s.NetFromWb - s.TotalCost - s.EstimatedTax;
            }
            // SKUs are ordered by pieces sold, with returns not subtracted.
            snap.Skus = skus.Values.OrderByDescending(s => s.SaleQty).ToList();

            List<WbReportSummary> reps = snap.Reports;
            // These totals are plain sums over the reports that survived the duplicate check.
            snap.TotalSaleQty = reps.Sum(r => r.SaleQty);
            snap.TotalReturnQty = reps.Sum(r => r.ReturnQty);
            snap.TotalRealizedP = reps.Sum(r => r.RealizedP);
            snap.TotalCommissionWithVat = reps.Sum(r => r.CommissionWithVat);
            snap.TotalToPayGoods = reps.Sum(r => r.ToPayGoods);
            snap.TotalLogistics = reps.Sum(r => r.Logistics);
            snap.TotalStorage = reps.Sum(r => r.Storage);
            snap.TotalPenalties = reps.Sum(r => r.Penalties);
            snap.TotalHoldings = reps.Sum(r => r.Holdings);
            snap.TotalAcceptance = reps.Sum(r => r.Acceptance);
            snap.TotalLoyalty = reps.Sum(r => r.Loyalty);
            snap.TotalExpectedPayout = reps.Sum(r => r.ExpectedPayout);
            snap.TotalCostOfGoods = snap.Skus.Sum(s => s.TotalCost);
            snap.EstimatedTaxByRealization = snap.TotalRealizedP * rate;
            // This profit comes from report totals (expected payout), not from summing SKU
            // NetProfit, so the two figures can differ.
            snap.EstimatedNetProfitBeforeFixed = snap.TotalExpectedPayout - snap.EstimatedTaxByRealization - snap.TotalCostOfGoods;

            List<BankTxItem> txs = snap.BankTransactions;
            // The category strings must match the ones BankCategory returns character for
            // character, or a sum comes out 0.
            snap.BankWbCredits = txs.Where(t => t.Category == "WB").Sum(t => t.Credit);
            snap.BankOtherCredits = txs.Where(t => t.Category == "Прочие поступления").Sum(t => t.Credit);
            snap.BankTotalCredit = txs.Sum(t => t.Credit);
            snap.BankTaxesDebet = txs.Where(t => t.Category == "Налоги и взносы").Sum(t => t.Debet);
            snap.BankPayrollDebet = txs.Where(t => t.Category == "Зарплата").Sum(t => t.Debet);
            snap.BankFeesDebet = txs.Where(t => t.Category == "Комиссия банка").Sum(t => t.Debet);
            snap.BankVendorsDebet = txs.Where(t => t.Category == "Поставщики").Sum(t => t.Debet);
            snap.BankTotalDebet = txs.Sum(t => t.Debet);
            // The anonymous-type key compares all three values, so one counterparty paid under two
            // categories gives two rows.
            snap.BankCounterparties = txs.GroupBy(t => new { t.Category, t.Counterparty, t.Unp })
                .Select(g => new BankCounterpartyTotal { Category = g.Key.Category, Counterparty = g.Key.Counterparty, Unp = g.Key.Unp, Count = g.Count(), Debet = g.Sum(t => t.Debet), Credit = g.Sum(t => t.Credit) })
                .ToList();
            return snap;
        }

        // The key a SKU is known by, here and in the cost window: article, else barcode.
        internal static string SkuKey(SkuUnitStats s)
        {
            return !string.IsNullOrEmpty(s.Article) ? s.Article : s.Barcode;
        }

        // A sheet is a WB report or a bank statement by its header row; any other is left out.
        private static void AddSheet(AnalyticsSnapshot snap, Dictionary<string, SkuUnitStats> skus, List<List<string>> rows, string xlsxName, string zipName)
        {
            // Only the first 30 rows are searched, and the first matching row decides the kind. A
            // sheet that matches neither kind adds nothing and is not counted.
            for (int i = 0; i < rows.Count && i < 30; i++)
            {
                List<string> h = rows[i].Select(c => c.Trim().ToLowerInvariant()).ToList();
                // The WB test runs before the bank test, so a row that holds both kinds of headers
                // counts as a WB report.
                if (h.Contains(ColDocType.ToLowerInvariant()) && h.Contains(ColToPay.ToLowerInvariant()))
                {
                    // The number is taken from the workbook name, else from the archive name, else
                    // the whole workbook name is used. A report repacked under another archive is
                    // therefore still recognised.
                    string number = ReportNumber(xlsxName) ?? (zipName != null ? ReportNumber(zipName) : null) ?? xlsxName;
                    // When this number was already loaded in this call, the sheet is counted as a
                    // skipped duplicate. ReadWbReport is not reached, so the sheet's rows add
                    // nothing to the SKUs either.
                    if (snap.Reports.Any(r => r.ReportNumber == number)) { snap.DeduplicatedSkipped++; return; }
                    WbReportSummary rep = ReadWbReport(rows, i, skus);
                    rep.ReportNumber = number;
                    rep.SourceFile = zipName != null ? zipName + "/" + xlsxName : xlsxName;
                    snap.Reports.Add(rep);
                    snap.LoadedWbFiles++;
                    return;
                }
                // Bank headers match by substring, so "Дебет (BYN)" counts because it contains
                // "дебет".
                if (SimpleXlsx.FindColumn(h, "дебет") >= 0 && SimpleXlsx.FindColumn(h, "кредит") >= 0)
                {
                    ReadBankStatement(rows, i, snap.BankTransactions);
                    snap.LoadedBankFiles++;
                    return;
                }
            }
        }

        // The longest run of five or more digits in a file name, or null.
        private static string ReportNumber(string fileName)
        {
            // Example: "report_1234_987654321" gives "987654321", and four-digit runs never count.
            // OrderByDescending is stable, so among runs of equal length the first wins.
            return Regex.Matches(Path.GetFileNameWithoutExtension(fileName), @"\d{5,}").Cast<Match>()
                .Select(m => m.Value).OrderByDescending(v => v.Length).FirstOrDefault();
        }

        private static WbReportSummary ReadWbReport(List<List<string>> rows, int headerIdx, Dictionary<string, SkuUnitStats> skus)
        {
            // Both the header cells and each title passed to col are lower-cased, so matching is
            // exact but ignores case. A missing title gives -1, and Cell returns "" for it.
            List<string> header = rows[headerIdx].Select(c => c.Trim().ToLowerInvariant()).ToList();
            Func<string, int> col = delegate(string title) { return header.IndexOf(title.ToLowerInvariant()); };
            int cType = col(ColDocType), cQty = col("Кол-во"), cP = col("Вайлдберриз реализовал Товар (Пр)"),
                cRetail = col("Цена розничная с учетом согласованной скидки"), cToPay = col(ColToPay),
                cVv = col("Вознаграждение Вайлдберриз (ВВ), без НДС"), cVvVat = col("НДС с Вознаграждения Вайлдберриз"),
                cLogistics = col("Услуги по доставке товара покупателю"), cPenalties = col("Общая сумма штрафов"),
                cStorage = col("Хранение"), cHoldings = col("Удержания"), cAcceptance = col("Платная приемка"),
                cLoyalty = col("Стоимость участия в программе лояльности"), cLoyaltyPoints = col("Сумма удержанная за начисленные баллы программы лояльности"),
                cArticle = col("Артикул поставщика"), cBarcode = col("Баркод"), cTitle = col("Название"),
                cDate = col("Дата продажи"), cCountry = col("Страна");

            WbReportSummary rep = new WbReportSummary();
            List<DateTime> dates = new List<DateTime>();
            List<string> countries = new List<string>();
            // Every row after the header is read. A blank row adds zeros, has no date and has an
            // empty key, so it adds nothing.
            foreach (List<string> row in rows.Skip(headerIdx + 1))
            {
                // num is rebound to the current row on each pass and turns a missing column into
                // 0.
                Func<int, decimal> num = delegate(int c) { return SimpleXlsx.ParseNumber(SimpleXlsx.Cell(row, c)); };
                string type = SimpleXlsx.Cell(row, cType).ToLowerInvariant();
                // A sale counts +1, a return −1 and any other document type 0. Rows of another
                // type therefore add no goods amounts, but their fees below still add.
                int sign = type == "продажа" ? 1 : type == "возврат" ? -1 : 0;
                // The cast truncates a fractional quantity toward zero.
                int qty = (int)num(cQty);
                decimal p = num(cP), toPay = num(cToPay);
                decimal logistics = num(cLogistics), penalties = num(cPenalties), storage = num(cStorage), holdings = num(cHoldings),
                    acceptance = num(cAcceptance), loyalty = num(cLoyalty) + num(cLoyaltyPoints);

                // Quantities stay positive and go to separate counters, so a return row of 2 adds
                // 2 to ReturnQty.
                if (sign > 0) rep.SaleQty += qty;
                if (sign < 0) rep.ReturnQty += qty;
                // Goods amounts are signed: a sale with Пр 1000 and its return with Пр 1000 net to
                // 0.
                rep.RealizedP += sign * p;
                rep.RetailAfterDisc += sign * num(cRetail);
                rep.ToPayGoods += sign * toPay;
                rep.CommissionWithVat += sign * (num(cVv) + num(cVvVat));
                // Fees are added as they stand, whatever the document type.
                rep.Logistics += logistics;
                rep.Penalties += penalties;
                rep.Storage += storage;
                rep.Holdings += holdings;
                rep.Acceptance += acceptance;
                rep.Loyalty += loyalty;

                DateTime? date = ParseDate(SimpleXlsx.Cell(row, cDate));
                if (date.HasValue) dates.Add(date.Value);
                string country = SimpleXlsx.Cell(row, cCountry);
                // Each country is kept once, in order of first appearance.
                if (country.Length > 0 && !countries.Contains(country)) countries.Add(country);

                string article = SimpleXlsx.Cell(row, cArticle), barcode = SimpleXlsx.Cell(row, cBarcode);
                // The key rule matches SkuKey, so rows with one article but different barcodes add
                // into one SKU.
                string key = article.Length > 0 ? article : barcode;
                if (key.Length == 0) continue;
                SkuUnitStats sku;
                if (!skus.TryGetValue(key, out sku))
                {
                    sku = new SkuUnitStats { Article = article, Barcode = barcode };
                    skus[key] = sku;
                }
                // The title comes from the first row that has one.
                if (string.IsNullOrEmpty(sku.Title)) sku.Title = SimpleXlsx.Cell(row, cTitle);
                if (sign > 0) sku.SaleQty += qty;
                if (sign < 0) sku.ReturnQty += qty;
                sku.RealizedP += sign * p;
                sku.ToPayGoods += sign * toPay;
                sku.Logistics += logistics;
                sku.Penalties += penalties;
                // Storage, holdings, paid acceptance and loyalty all fold into one SKU figure.
                sku.StorageAndOther += storage + holdings + acceptance + loyalty;
            }

            // Acceptance and loyalty are not subtracted here. Example: ToPayGoods 10000, Logistics
            // 1500, Penalties 200, Storage 300 and Holdings 0 give 8000.
            rep.ExpectedPayout = rep.ToPayGoods - rep.Logistics - rep.Penalties - rep.Storage - rep.Holdings;
            // With no readable date in any row, both bounds stay "".
            rep.DateFrom = dates.Count > 0 ? dates.Min().ToString("dd.MM.yyyy") : "";
            rep.DateTo = dates.Count > 0 ? dates.Max().ToString("dd.MM.yyyy") : "";
            rep.Countries = string.Join(", ", countries);
            return rep;
        }

        // Dates come as dd.MM.yyyy or yyyy-MM-dd text (a time may follow) or as Excel date numbers.
        private static DateTime? ParseDate(string text)
        {
            DateTime d;
            // Only the first ten characters are tried against the two formats, so a trailing time
            // is ignored.
            string head = text.Length > 10 ? text.Substring(0, 10) : text;
            if (DateTime.TryParseExact(head, new[] { "dd.MM.yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            double serial;
            // Otherwise, numeric text in the open range is taken as an Excel serial day with the
            // time dropped. Anything else, including "", gives null.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) && serial > 0 && serial < 2958466) return DateTime.FromOADate(serial).Date;
            return null;
        }

        private static void ReadBankStatement(List<List<string>> rows, int headerIdx, List<BankTxItem> txs)
        {
            // The raw header row is used here, because FindColumn lower-cases each cell itself.
            List<string> h = rows[headerIdx];
            // Each column is the first header containing the word. For the party column,
            // "корреспондент" is tried across the whole row first, then "контрагент", then
            // "наименование".
            int cDate = SimpleXlsx.FindColumn(h, "дата"), cNum = SimpleXlsx.FindColumn(h, "№", "номер"),
                cParty = SimpleXlsx.FindColumn(h, "корреспондент", "контрагент", "наименование"), cUnp = SimpleXlsx.FindColumn(h, "унп"),
                cPurpose = SimpleXlsx.FindColumn(h, "назначение"), cCode = SimpleXlsx.FindColumn(h, "код платежа"),
                cDebet = SimpleXlsx.FindColumn(h, "дебет"), cCredit = SimpleXlsx.FindColumn(h, "кредит");

            foreach (List<string> row in rows.Skip(headerIdx + 1))
            {
                DateTime? date = ParseDate(SimpleXlsx.Cell(row, cDate));
                decimal debet = SimpleXlsx.ParseNumber(SimpleXlsx.Cell(row, cDebet)), credit = SimpleXlsx.ParseNumber(SimpleXlsx.Cell(row, cCredit));
                // Totals and balances carry no date or no amount.
                if (!date.HasValue || (debet == 0m && credit == 0m)) continue;
                BankTxItem tx = new BankTxItem
                {
                    Date = SimpleXlsx.Cell(row, cDate),
                    ParsedDate = date.Value,
                    DocNum = SimpleXlsx.Cell(row, cNum),
                    Counterparty = SimpleXlsx.Cell(row, cParty),
                    Unp = SimpleXlsx.Cell(row, cUnp),
                    Purpose = SimpleXlsx.Cell(row, cPurpose),
                    BudgetCode = SimpleXlsx.Cell(row, cCode),
                    Debet = debet,
                    Credit = credit
                };
                // The category is set last because BankCategory reads Counterparty, Purpose, Unp,
                // BudgetCode and the amounts.
                tx.Category = BankCategory(tx);
                txs.Add(tx);
            }
        }

        private static string BankCategory(BankTxItem tx)
        {
            // Counterparty and purpose are searched together, lower-cased, for substrings, so
            // "комисси" matches every ending of the word.
            string text = (tx.Counterparty + " " + tx.Purpose).ToLowerInvariant();
            Func<string[], bool> has = delegate(string[] words) { return words.Any(w => text.Contains(w)); };
            // Any credit makes a row income, even when the row also has a debit.
            if (tx.Credit > 0m)
            {
                // Income counts as WB when a marker word appears or the УНП equals the fixed
                // value, which is the same one ApplyWbPreset stores as receiver. Everything else
                // is other income.
                return has(new[] { "имвбрб", "вайлдберриз", "wildberries" }) || tx.Unp == "193630204" ? "WB" : "Прочие поступления";
            }
            // Order decides overlaps: a budget code or a tax word makes a payment taxes even if it
            // also mentions salary. Anything that matches nothing lands in vendors.
            if (tx.BudgetCode.Length > 0 || has(new[] { "налог", "фсзн", "белгосстрах", "мнс", "бюджет" })) return "Налоги и взносы";
            if (has(new[] { "зарплат", "заработн" })) return "Зарплата";
            if (has(new[] { "комисси" })) return "Комиссия банка";
            return "Поставщики";
        }

        /// <summary>
        /// Excel summary for 1С and the director: the preview's figures, the reports, every SKU,
        /// the bank operations and the counterparty totals.
        /// </summary>
        public static void ExportToXlsx(AnalyticsSnapshot snap, string path)
        {
            // Each sheet's first row is its header. Cells are strings or numbers, so SimpleXlsx
            // writes figures as real numbers.
            XlsxSheet summary = new XlsxSheet("Сводка");
            summary.Rows.Add(new object[] { "Показатель", "Значение" });
            summary.Rows.Add(new object[] { "Отчётов WB", snap.Reports.Count });
            summary.Rows.Add(new object[] { "Дубликатов пропущено", snap.DeduplicatedSkipped });
            summary.Rows.Add(new object[] { "Продажи, шт", snap.TotalSaleQty });
            summary.Rows.Add(new object[] { "Возвраты, шт", snap.TotalReturnQty });
            summary.Rows.Add(new object[] { "Реализация Пр (база УСН)", snap.TotalRealizedP });
            summary.Rows.Add(new object[] { "Вознаграждение WB с НДС", snap.TotalCommissionWithVat });
            summary.Rows.Add(new object[] { "К перечислению за товар", snap.TotalToPayGoods });
            summary.Rows.Add(new object[] { "Логистика", snap.TotalLogistics });
            summary.Rows.Add(new object[] { "Хранение", snap.TotalStorage });
            summary.Rows.Add(new object[] { "Штрафы", snap.TotalPenalties });
            summary.Rows.Add(new object[] { "Удержания", snap.TotalHoldings });
            summary.Rows.Add(new object[] { "Платная приёмка", snap.TotalAcceptance });
            summary.Rows.Add(new object[] { "Программа лояльности", snap.TotalLoyalty });
            summary.Rows.Add(new object[] { "К перечислению на р/с от WB", snap.TotalExpectedPayout });
            summary.Rows.Add(new object[] { "Ставка УСН, %", snap.TaxRatePercent });
            summary.Rows.Add(new object[] { "Ориентир налога УСН", snap.EstimatedTaxByRealization });
            summary.Rows.Add(new object[] { "Себестоимость проданных SKU", snap.TotalCostOfGoods });
            summary.Rows.Add(new object[] { "Прибыль до ФОТ/аренды", snap.EstimatedNetProfitBeforeFixed });
            summary.Rows.Add(new object[] { "Поступило от WB (ИМВБРБ) на р/с", snap.BankWbCredits });
            summary.Rows.Add(new object[] { "Прочие поступления", snap.BankOtherCredits });
            summary.Rows.Add(new object[] { "Всего приход на р/с", snap.BankTotalCredit });
            // This is bank WB receipts minus the expected payout; a positive value means more
            // reached the account than the reports expect.
            summary.Rows.Add(new object[] { "Сверка р/с vs отчёты WB (разница)", snap.BankWbCredits - snap.TotalExpectedPayout });
            summary.Rows.Add(new object[] { "Налоги, ФСЗН и Белгосстрах", snap.BankTaxesDebet });
            summary.Rows.Add(new object[] { "Поставщики", snap.BankVendorsDebet });
            summary.Rows.Add(new object[] { "Зарплата", snap.BankPayrollDebet });
            summary.Rows.Add(new object[] { "Комиссия банка", snap.BankFeesDebet });
            summary.Rows.Add(new object[] { "Всего списано с р/с", snap.BankTotalDebet });

            XlsxSheet reports = new XlsxSheet("Отчёты WB");
            // Each data row below must keep the header's column order, so adding a column means
            // changing both lines.
            reports.Rows.Add(new object[] { "№ отчёта", "Файл", "С", "По", "Страны", "Продажи, шт", "Возвраты, шт", "Пр", "Розница со скидкой", "К перечислению за товар", "Вознаграждение WB с НДС", "Логистика", "Хранение", "Штрафы", "Удержания", "Приёмка", "Лояльность", "К перечислению на р/с" });
            foreach (WbReportSummary r in snap.Reports)
            {
                reports.Rows.Add(new object[] { r.ReportNumber, r.SourceFile, r.DateFrom, r.DateTo, r.Countries, r.SaleQty, r.ReturnQty, r.RealizedP, r.RetailAfterDisc, r.ToPayGoods, r.CommissionWithVat, r.Logistics, r.Storage, r.Penalties, r.Holdings, r.Acceptance, r.Loyalty, r.ExpectedPayout });
            }

            XlsxSheet units = new XlsxSheet("Юнит-экономика");
            units.Rows.Add(new object[] { "Артикул", "Баркод", "Название", "Продажи, шт", "Возвраты, шт", "Выкуп, %", "Пр", "К перечислению", "Логистика", "Штрафы", "Хранение и прочее", "Чистыми от WB", "Себестоимость 1 шт", "Себестоимость", "Налог УСН", "Прибыль" });
            foreach (SkuUnitStats s in snap.Skus)
            {
                units.Rows.Add(new object[] { s.Article, s.Barcode, s.Title, s.SaleQty, s.ReturnQty, s.BuyoutPercent, s.RealizedP, s.ToPayGoods, s.Logistics, s.Penalties, s.StorageAndOther, s.NetFromWb, s.UnitCost, s.TotalCost, s.EstimatedTax, s.NetProfit });
            }

            XlsxSheet bank = new XlsxSheet("Банк");
            bank.Rows.Add(new object[] { "Дата", "№", "Контрагент", "УНП", "Назначение", "Код платежа", "Дебет", "Кредит", "Категория" });
            foreach (BankTxItem t in snap.BankTransactions)
            {
                // The date is written from the parsed value in one format, not from the
                // statement's raw text.
                bank.Rows.Add(new object[] { t.ParsedDate.ToString("dd.MM.yyyy"), t.DocNum, t.Counterparty, t.Unp, t.Purpose, t.BudgetCode, t.Debet, t.Credit, t.Category });
            }

            XlsxSheet parties = new XlsxSheet("Контрагенты");
            parties.Rows.Add(new object[] { "Категория", "Контрагент", "УНП", "Операций", "Дебет", "Кредит" });
            foreach (BankCounterpartyTotal c in snap.BankCounterparties)
            {
                parties.Rows.Add(new object[] { c.Category, c.Counterparty, c.Unp, c.Count, c.Debet, c.Credit });
            }

            // The tab order in the file follows this array, and any existing file at path is
            // replaced.
            SimpleXlsx.Write(path, new[] { summary, reports, units, bank, parties });
        }
    }
}
