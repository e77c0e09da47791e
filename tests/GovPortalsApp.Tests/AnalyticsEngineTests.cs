/*
 * Drives AnalyticsEngine end to end on fixture files. WB sales reports, zipped or loose, and a
 * bank statement are folded into one AnalyticsSnapshot, and its per-report, per-SKU, total and
 * bank figures are checked against hand-worked numbers. The same snapshot then feeds the XLSX
 * export, whose sheet names and summary rows are read back. Cost prices make a round trip through
 * disk before they are used in analysis. Unrecognised workbooks and the SkuUnitStats derived
 * properties are covered on their own.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static GovPortalsApp.Tests.TestFiles;

namespace GovPortalsApp.Tests
{
    public class AnalyticsEngineTests
    {
        /// <summary>
        /// Resolves each fixture name to its path and fixes the tax rate at 6. That is why
        /// EstimatedTax in the asserts is 6% of realization: 100 → 6, 30 → 1.8, 130 → 7.8.
        /// </summary>
        private static AnalyticsSnapshot Analyze(Dictionary<string, decimal> costs, params string[] fixtures)
        {
            return AnalyticsEngine.AnalyzeFiles(fixtures.Select(Fixture).ToList(), 6m, costs);
        }

        [Fact]
        public void ReportsAndStatementGiveSnapshot()
        {
            AnalyticsSnapshot snap = Analyze(new Dictionary<string, decimal> { { "ART-1", 20m } }, "weekly.zip", "report_123456789 (1).xlsx", "vypiska.xlsx");

            // The loose "report_123456789 (1).xlsx" carries the same report number as the archive,
            // so only one report is expected to be kept and one file counted as skipped.
            Assert.Equal((1, 1, 1), (snap.Reports.Count, snap.DeduplicatedSkipped, snap.LoadedBankFiles));
            WbReportSummary r = snap.Reports[0];
            Assert.Equal(("123456789", "15.01.2024", "20.01.2024", "Беларусь, Россия"), (r.ReportNumber, r.DateFrom, r.DateTo, r.Countries));
            Assert.Equal((4, 1, 130m, 143m, 104m, 15.6m, 11.5m), (r.SaleQty, r.ReturnQty, r.RealizedP, r.RetailAfterDisc, r.ToPayGoods, r.CommissionWithVat, r.Logistics));
            // ExpectedPayout 79.5 equals ToPayGoods 104 minus logistics 11.5, penalties 4, storage
            // 7 and holdings 2.
            Assert.Equal((4m, 7m, 2m, 1.5m, 0.75m, 79.5m), (r.Penalties, r.Storage, r.Holdings, r.Acceptance, r.Loyalty, r.ExpectedPayout));

            Assert.Equal(2, snap.Skus.Count);
            SkuUnitStats a = snap.Skus[0], b = snap.Skus[1];
            Assert.Equal(("ART-1", 3, 1, 100m, 80m, 10.5m, 69.5m), (a.Article, a.SaleQty, a.ReturnQty, a.RealizedP, a.ToPayGoods, a.Logistics, a.NetFromWb));
            // With a cost of 20 per unit and a net quantity of 3 − 1 = 2, TotalCost is 40, and
            // NetProfit 23.5 = NetFromWb 69.5 − 40 − tax 6.
            Assert.Equal((20m, 40m, 6m, 23.5m), (a.UnitCost, a.TotalCost, a.EstimatedTax, a.NetProfit));
            // The second SKU has no cost entry, so its cost is 0 and its profit is 23 − 1.8 =
            // 21.2.
            Assert.Equal(("2000000000028", 1, 30m, 23m, 0m, 1.8m, 21.2m), (b.Barcode, b.SaleQty, b.RealizedP, b.NetFromWb, b.TotalCost, b.EstimatedTax, b.NetProfit));

            // Snapshot profit starts from the report payout, not from the SKU sums: 79.5 − 40 −
            // 7.8 = 31.7.
            Assert.Equal((4, 1, 130m, 79.5m, 40m, 7.8m, 31.7m), (snap.TotalSaleQty, snap.TotalReturnQty, snap.TotalRealizedP, snap.TotalExpectedPayout, snap.TotalCostOfGoods, snap.EstimatedTaxByRealization, snap.EstimatedNetProfitBeforeFixed));

            Assert.Equal(8, snap.BankTransactions.Count);
            // Credits are split by source: 79.5 from WB plus 50 other gives 129.5. The debits
            // below add up as 35 + 300 + 2.5 + 300 = 637.5.
            Assert.Equal((79.5m, 50m, 129.5m), (snap.BankWbCredits, snap.BankOtherCredits, snap.BankTotalCredit));
            Assert.Equal((35m, 300m, 2.5m, 300m, 637.5m), (snap.BankTaxesDebet, snap.BankPayrollDebet, snap.BankFeesDebet, snap.BankVendorsDebet, snap.BankTotalDebet));
            Assert.Equal(7, snap.BankCounterparties.Count);
            // Counterparties are grouped by UNP; this one collects two vendor payments totalling
            // 300.
            BankCounterpartyTotal vendor = snap.BankCounterparties.Single(c => c.Unp == "190000002");
            Assert.Equal(("Поставщики", 2, 300m), (vendor.Category, vendor.Count, vendor.Debet));
        }

        [Fact]
        public void ExportWritesFiveSheetsWithSummaryFigures()
        {
            AnalyticsSnapshot snap = Analyze(new Dictionary<string, decimal> { { "ART-1", 20m } }, "weekly.zip", "vypiska.xlsx");
            string path = Path.Combine(NewTempDir(), "svodka.xlsx");

            AnalyticsEngine.ExportToXlsx(snap, path);

            using (ZipArchive zip = ZipFile.OpenRead(path))
            using (Stream s = zip.GetEntry("xl/workbook.xml").Open())
            {
                // Sheet order is read straight from xl/workbook.xml, because SimpleXlsx here reads
                // only the first sheet.
                Assert.Equal(new[] { "Сводка", "Отчёты WB", "Юнит-экономика", "Банк", "Контрагенты" },
                    XDocument.Load(s).Descendants().Where(e => e.Name.LocalName == "sheet").Select(e => (string)e.Attribute("name")));
            }
            // The summary is the first sheet; after its header row, each row maps a label in
            // column 0 to a number in column 1.
            Dictionary<string, decimal> summary = SimpleXlsx.ReadFirstSheet(path).Skip(1).ToDictionary(row => row[0], row => SimpleXlsx.ParseNumber(row[1]));
            Assert.Equal(snap.TotalRealizedP, summary["Реализация Пр (база УСН)"]);
            Assert.Equal(snap.TotalExpectedPayout, summary["К перечислению на р/с от WB"]);
            Assert.Equal(snap.EstimatedTaxByRealization, summary["Ориентир налога УСН"]);
            Assert.Equal(snap.EstimatedNetProfitBeforeFixed, summary["Прибыль до ФОТ/аренды"]);
            Assert.Equal(snap.BankWbCredits, summary["Поступило от WB (ИМВБРБ) на р/с"]);
            Assert.Equal(snap.BankTaxesDebet, summary["Налоги, ФСЗН и Белгосстрах"]);
        }

        [Fact]
        public void SkuCostsAreSavedLoadedAndUsed()
        {
            // Costs are written to disk and read back, so this test depends on what it saved; a
            // key may be an article or a barcode.
            AnalyticsEngine.SaveSkuCosts(new Dictionary<string, decimal> { { "ART-1", 12.5m }, { "2000000000028", 3m } });
            Dictionary<string, decimal> costs = AnalyticsEngine.LoadSkuCosts();
            Assert.Equal((2, 12.5m, 3m), (costs.Count, costs["ART-1"], costs["2000000000028"]));

            AnalyticsSnapshot snap = Analyze(costs, "report_123456789.xlsx");
            // Saved costs drive TotalCost: 12.5 × 2 net units = 25 for the article, 3 × 1 for the
            // barcode entry, 28 in all.
            Assert.Equal((25m, 3m, 28m), (snap.Skus[0].TotalCost, snap.Skus[1].TotalCost, snap.TotalCostOfGoods));
        }

        [Fact]
        public void UnknownWorkbookIsLeftOut()
        {
            // Null costs are accepted, and a workbook that matches neither a report nor a
            // statement contributes nothing and is not counted as loaded.
            AnalyticsSnapshot snap = Analyze(null, "other.xlsx");
            Assert.Equal((0, 0, 0, 0), (snap.Reports.Count, snap.BankTransactions.Count, snap.LoadedWbFiles, snap.LoadedBankFiles));
        }

        [Fact]
        public void BuyoutPercentAndNetQtyRules()
        {
            // 7 sold out of 10 moves gives 70%. No movement gives 0 instead of a division by zero,
            // and NetQty does not drop below zero.
            Assert.Equal(70.0m, new SkuUnitStats { SaleQty = 7, ReturnQty = 3 }.BuyoutPercent);
            Assert.Equal(0m, new SkuUnitStats().BuyoutPercent);
            Assert.Equal(0, new SkuUnitStats { SaleQty = 3, ReturnQty = 5 }.NetQty);
        }
    }
}
