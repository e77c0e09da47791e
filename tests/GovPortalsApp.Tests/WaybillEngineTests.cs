/*
 * Exercises WaybillEngine from supply spreadsheets to printed output. Files are parsed under a
 * WaybillProfile into grouped lines and supply IDs, then written as a waybill and a picking list,
 * and both are read back with SimpleXlsx. Other cases cover parsing without name rules or VAT,
 * refusal of a file that lacks a name column, the WB receiver preset, and the profile's save and
 * load round trip, including a corrupt saved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static GovPortalsApp.Tests.TestFiles;

namespace GovPortalsApp.Tests
{
    public class WaybillEngineTests
    {
        /// <summary>
        /// Projects a grouped line into a tuple so that a whole expected table can be compared in
        /// one assertion.
        /// </summary>
        private static (string, int, decimal, decimal, decimal, decimal) Line(GroupedWaybillItem i)
        {
            return (i.Name, i.Qty, i.UnitPrice, i.Sum, i.VatAmount, i.TotalWithVat);
        }

        [Fact]
        public void SupplyFilesBecomeGroupedWaybillAndPickingList()
        {
            // Each rule maps semicolon-separated keywords to a name, and "*" catches the rest.
            // Descending sort and 20% VAT shape the expected table below.
            WaybillProfile profile = new WaybillProfile
            {
                SenderUnp = "191234567", SenderInfo = "ООО «Ромашка», г. Минск", Signer = "Директор Иванов И.И.",
                BasisPrefix = "оферта", VatMode = "20%", SortDescendingByName = true, UseNormalizationRules = true,
                RulesText = "ручка; карандаш => Ручка\r\nпленка => Пленка\r\n* => Прочее"
            };
            // The preset supplies the receiver that later appears on the waybill.
            WaybillEngine.ApplyWbPreset(profile);

            WaybillBuildResult result = WaybillEngine.ParseSupplyExcelFiles(new List<string> { Fixture("wb-gi-1234567.xlsx"), Fixture("postavka.xlsx") }, profile);

            Assert.Equal(new[] { "WB-GI-1234567", "WB-GI-7654321" }, result.SupplyIds);
            // Lines group by normalized name and unit price. Клей-карандаш therefore becomes a
            // second Ручка line at 2, separate from the 1.50 pens (10 + 5 + 4 = 19). VAT is 20%
            // rounded to two places: 1.66 × 0.2 = 0.332 → 0.33.
            Assert.Equal(new[]
            {
                ("Ручка", 19, 1.50m, 28.50m, 5.70m, 34.20m),
                ("Ручка", 3, 2m, 6m, 1.20m, 7.20m),
                ("Прочее", 2, 0.83m, 1.66m, 0.33m, 1.99m),
                ("Пленка", 3, 12.25m, 36.75m, 7.35m, 44.10m)
            }, result.GroupedItems.Select(Line));
            // Totals are sums of the rounded lines: 28.50 + 6 + 1.66 + 36.75 = 72.91 and 5.70 +
            // 1.20 + 0.33 + 7.35 = 14.58.
            Assert.Equal((27, 72.91m, 14.58m, 87.49m), (result.TotalQty, result.TotalSum, result.TotalVat, result.TotalWithVat));

            string dir = NewTempDir();
            WaybillEngine.GenerateWaybillXlsx(result, profile, new DateTime(2024, 3, 5), Path.Combine(dir, "tn.xlsx"));
            List<List<string>> tn = SimpleXlsx.ReadFirstSheet(Path.Combine(dir, "tn.xlsx"));
            Assert.Contains(tn, r => r.Contains("05.03.2024"));
            Assert.Contains(tn, r => r.Contains("193630204") && r.Contains("ООО «ИМВБРБ», г. Минск, ул. Грушевская, 21, пом. 217"));
            // The basis line joins the prefix and every supply ID with commas, in file order.
            Assert.Contains(tn, r => r.Contains("оферта, WB-GI-1234567, WB-GI-7654321"));
            // Item rows follow the row whose first cell is "№". Column 1 holds the name, column 3
            // the quantity and column 8 the total with VAT, and the Итого row comes last.
            int header = tn.FindIndex(r => SimpleXlsx.Cell(r, 0) == "№");
            Assert.Equal(new[] { "Ручка|19|34.2", "Ручка|3|7.2", "Прочее|2|1.99", "Пленка|3|44.1", "Итого|27|87.49" },
                tn.Skip(header + 1).Take(5).Select(r => r[1] + "|" + r[3] + "|" + SimpleXlsx.ParseNumber(r[8]).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
            Assert.Contains(tn, r => r.Contains("Директор Иванов И.И."));

            WaybillEngine.GeneratePickingListXlsx(result, new DateTime(2024, 3, 5), Path.Combine(dir, "pick.xlsx"));
            List<List<string>> pick = SimpleXlsx.ReadFirstSheet(Path.Combine(dir, "pick.xlsx"));
            int pickHeader = pick.FindIndex(r => SimpleXlsx.Cell(r, 0) == "№");
            // The picking list is not grouped: it keeps one row per source line with its article,
            // barcode and quantity, and the next row totals 27.
            Assert.Equal(new[]
            {
                "R-01|Ручка шариковая синяя|4810000000011|ST-1|10", "R-02|Ручка гелевая|4810000000028|ST-2|5",
                "P-01|Пленка упаковочная|4810000000035||2", "K-01|Клей-карандаш|4810000000042|ST-4|3",
                "|Ручка шариковая красная|4810000000059||4", "|Пленка упаковочная|4810000000035||1", "|Ластик|4810000000066||2"
            }, pick.Skip(pickHeader + 1).Take(7).Select(r => string.Join("|", Enumerable.Range(1, 5).Select(c => SimpleXlsx.Cell(r, c)))));
            Assert.Equal("27", SimpleXlsx.Cell(pick[pickHeader + 8], 5));
        }

        [Fact]
        public void WithoutRulesNamesStayAscendingWithoutVatAndMissingQuantityIsOnePiece()
        {
            // The rules are present but switched off, and VatMode keeps its default. So raw names
            // are kept, VAT is 0 and the order is ascending.
            WaybillProfile profile = new WaybillProfile { UseNormalizationRules = false, RulesText = "* => Прочее" };

            WaybillBuildResult result = WaybillEngine.ParseSupplyExcelFiles(new List<string> { Fixture("postavka.xlsx"), Fixture("other.xlsx") }, profile);

            // other.xlsx lists a pen with no quantity, and it is counted as one piece.
            Assert.Equal(new[]
            {
                ("Ластик", 2, 0.83m, 1.66m, 0m, 1.66m),
                ("Пленка упаковочная", 1, 12.25m, 12.25m, 0m, 12.25m),
                ("Ручка", 1, 1.5m, 1.5m, 0m, 1.5m),
                ("Ручка шариковая красная", 4, 1.5m, 6m, 0m, 6m)
            }, result.GroupedItems.Select(Line));
            // Supply IDs follow the order in which the files were given.
            Assert.Equal(new[] { "WB-GI-7654321", "WB-GI-1234567" }, result.SupplyIds);
        }

        [Fact]
        public void SupplyFileWithoutNameColumnIsRefusedByName()
        {
            // A valid file comes first, yet the whole call fails and the message names the
            // offending file.
            InvalidDataException ex = Assert.Throws<InvalidDataException>(() =>
                WaybillEngine.ParseSupplyExcelFiles(new List<string> { Fixture("postavka.xlsx"), Fixture("bad-supply.xlsx") }, new WaybillProfile()));
            Assert.Contains("bad-supply.xlsx", ex.Message);
        }

        [Fact]
        public void ProfileIsSavedAndLoadedAndWbPresetFillsReceiver()
        {
            // Reads every public property of a profile, so the round trip compares all fields
            // rather than a chosen few.
            Func<WaybillProfile, object[]> values = p => typeof(WaybillProfile).GetProperties().Select(pi => pi.GetValue(p)).ToArray();
            WaybillProfile profile = new WaybillProfile
            {
                SenderUnp = "191234567", SenderInfo = "ООО «Ромашка»", Signer = "Директор Иванов", BasisPrefix = "договор №5",
                VatMode = "10%", SortDescendingByName = true, UseNormalizationRules = true, RulesText = "ручка => Ручка\r\n* => Прочее",
                OutputFolder = "C:\\ТН", CreatePickingList = true
            };
            WaybillEngine.ApplyWbPreset(profile);
            Assert.Equal("193630204", profile.ReceiverUnp);
            Assert.Equal("ООО «ИМВБРБ», г. Минск, ул. Грушевская, 21, пом. 217", profile.ReceiverInfo);
            // The preset leaves an existing basis prefix alone and fills in "оферта" only when the
            // prefix is empty.
            Assert.Equal("договор №5", profile.BasisPrefix);
            WaybillProfile empty = new WaybillProfile();
            WaybillEngine.ApplyWbPreset(empty);
            Assert.Equal("оферта", empty.BasisPrefix);

            WaybillEngine.SaveProfile(profile);
            Assert.Equal(values(profile), values(WaybillEngine.LoadProfile()));

            // With truncated XML in the saved profile, LoadProfile is expected to return a default
            // profile instead of throwing.
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GovPortalsApp", "waybill_profile.xml"), "<WaybillProfile><SenderUnp>");
            WaybillProfile broken = WaybillEngine.LoadProfile();
            Assert.Equal(values(new WaybillProfile()), values(broken));
        }
    }
}
