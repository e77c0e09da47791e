/*
 * Plain data holders for analytics results: summaries of individual reports, per-SKU unit
 * statistics, bank transaction rows, per-counterparty bank totals, and an AnalyticsSnapshot that
 * gathers these lists together with overall totals. Nothing here fills these values in. The only
 * logic is the computed properties NetQty and BuyoutPercent on SkuUnitStats and the defaults that
 * the AnalyticsSnapshot constructor sets.
 */
using System;
using System.Collections.Generic;

namespace GovPortalsApp
{
    /// <summary>
    /// Money and quantity totals for one report. Its source file, date range and countries are kept
    /// as plain strings, with no parsing or validation.
    /// </summary>
    public class WbReportSummary
    {
        public string ReportNumber { get; set; }
        public string SourceFile { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
        public string Countries { get; set; }
        public int SaleQty { get; set; }
        public int ReturnQty { get; set; }
        public decimal RealizedP { get; set; }
        public decimal RetailAfterDisc { get; set; }
        public decimal ToPayGoods { get; set; }
        public decimal CommissionWithVat { get; set; }
        public decimal Logistics { get; set; }
        public decimal Storage { get; set; }
        public decimal Penalties { get; set; }
        public decimal Holdings { get; set; }
        public decimal Acceptance { get; set; }
        public decimal Loyalty { get; set; }
        public decimal ExpectedPayout { get; set; }
    }

    /// <summary>
    /// Money and quantity figures for one SKU. Only NetQty and BuyoutPercent are computed here;
    /// every other value is stored as given.
    /// </summary>
    public class SkuUnitStats
    {
        public string Article { get; set; }
        public string Barcode { get; set; }
        public string Title { get; set; }
        public int SaleQty { get; set; }
        public int ReturnQty { get; set; }
        /// <summary>
        /// Clamped at zero, so more returns than sales never gives a negative count: 3 sales with 5
        /// returns gives 0.
        /// </summary>
        public int NetQty { get { return Math.Max(0, SaleQty - ReturnQty); } }
        public decimal RealizedP { get; set; }
        public decimal ToPayGoods { get; set; }
        public decimal Logistics { get; set; }
        public decimal Penalties { get; set; }
        public decimal StorageAndOther { get; set; }
        public decimal NetFromWb { get; set; }
        public decimal UnitCost { get; set; }
        public decimal TotalCost { get; set; }
        public decimal EstimatedTax { get; set; }
        public decimal NetProfit { get; set; }
        /// <summary>
        /// Sales as a percentage of sales plus returns, rounded to one decimal place.
        /// </summary>
        public decimal BuyoutPercent
        {
            get
            {
                int total = SaleQty + ReturnQty;
                // A SKU with no sales and no returns reports 0 instead of dividing by zero.
                if (total <= 0) return 0;
                // Math.Round on a decimal defaults to rounding half to even. For example, 7 sales
                // and 3 returns give 70.0, 2 and 1 give 66.7, and 1 and 15 give 6.25, which rounds
                // to 6.2.
                return Math.Round(SaleQty * 100m / total, 1);
            }
        }
    }

    /// <summary>
    /// One bank statement row. The raw Date string and ParsedDate are separate properties, so
    /// nothing here keeps them consistent.
    /// </summary>
    public class BankTxItem
    {
        public string Date { get; set; }
        public DateTime ParsedDate { get; set; }
        public string DocNum { get; set; }
        public string Counterparty { get; set; }
        public string Unp { get; set; }
        public string Purpose { get; set; }
        public string BudgetCode { get; set; }
        public decimal Debet { get; set; }
        public decimal Credit { get; set; }
        public string Category { get; set; }
    }

    /// <summary>
    /// Transaction count and debit/credit sums for one counterparty within a category.
    /// </summary>
    public class BankCounterpartyTotal
    {
        public string Category { get; set; }
        public string Counterparty { get; set; }
        public string Unp { get; set; }
        public int Count { get; set; }
        public decimal Debet { get; set; }
        public decimal Credit { get; set; }
    }

    /// <summary>
    /// Collected results of one analytics run: counts of loaded and skipped files, the tax rate,
    /// four detail lists, and totals split into report figures and bank figures.
    /// </summary>
    public class AnalyticsSnapshot
    {
        public int LoadedWbFiles { get; set; }
        public int DeduplicatedSkipped { get; set; }
        public int LoadedBankFiles { get; set; }
        public decimal TaxRatePercent { get; set; }

        public List<WbReportSummary> Reports { get; set; }
        public List<SkuUnitStats> Skus { get; set; }
        public List<BankTxItem> BankTransactions { get; set; }
        public List<BankCounterpartyTotal> BankCounterparties { get; set; }

        public int TotalSaleQty { get; set; }
        public int TotalReturnQty { get; set; }
        public decimal TotalRealizedP { get; set; }
        public decimal TotalCommissionWithVat { get; set; }
        public decimal TotalToPayGoods { get; set; }
        public decimal TotalLogistics { get; set; }
        public decimal TotalStorage { get; set; }
        public decimal TotalPenalties { get; set; }
        public decimal TotalHoldings { get; set; }
        public decimal TotalAcceptance { get; set; }
        public decimal TotalLoyalty { get; set; }
        public decimal TotalExpectedPayout { get; set; }
        public decimal TotalCostOfGoods { get; set; }
        public decimal EstimatedTaxByRealization { get; set; }
        public decimal EstimatedNetProfitBeforeFixed { get; set; }

        public decimal BankWbCredits { get; set; }
        public decimal BankOtherCredits { get; set; }
        public decimal BankTotalCredit { get; set; }
        public decimal BankTaxesDebet { get; set; }
        public decimal BankVendorsDebet { get; set; }
        public decimal BankPayrollDebet { get; set; }
        public decimal BankFeesDebet { get; set; }
        public decimal BankTotalDebet { get; set; }

        /// <summary>
        /// TaxRatePercent defaults to 6.0, and all four lists start empty rather than null, so
        /// callers can add items to them and iterate over them without null checks.
        /// </summary>
        public AnalyticsSnapshot()
        {
            TaxRatePercent = 6.0m;
            Reports = new List<WbReportSummary>();
            Skus = new List<SkuUnitStats>();
            BankTransactions = new List<BankTxItem>();
            BankCounterparties = new List<BankCounterpartyTotal>();
        }
    }
}
