/*
 * Builds a goods waybill and a picking list from supply spreadsheets, and keeps the sender and
 * receiver settings between runs. ParseSupplyExcelFiles reads every supply file into SupplyRow
 * items and collects supply ids. It then groups rows by normalised name and price, adds VAT and
 * sorts, returning a WaybillBuildResult. GenerateWaybillXlsx and GeneratePickingListXlsx write
 * that result as one-sheet workbooks through SimpleXlsx. The profile is serialised as XML in the
 * app's data folder, and TryExtractFromCertStore can fill the sender fields from a signature key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace GovPortalsApp
{
    /// <summary>
    /// Sender, receiver and grouping settings of the waybill tab, kept between runs.
    /// </summary>
    public class WaybillProfile
    {
        public string SenderUnp { get; set; }
        public string SenderInfo { get; set; }
        public string Signer { get; set; }
        public string ReceiverUnp { get; set; }
        public string ReceiverInfo { get; set; }
        public string BasisPrefix { get; set; }
        /// <summary>
        /// VatRate reads this by exact text, and only "20%" and "10%" give a rate.
        /// </summary>
        public string VatMode { get; set; }
        public bool SortDescendingByName { get; set; }
        public bool UseNormalizationRules { get; set; }
        /// <summary>
        /// Holds the normalisation rules, one per line, which WaybillName reads.
        /// </summary>
        public string RulesText { get; set; }
        public string OutputFolder { get; set; }
        public bool CreatePickingList { get; set; }

        public WaybillProfile()
        {
            // This is set before deserialisation, so a saved profile without the element keeps the
            // default.
            VatMode = "Без НДС";
        }
    }

    /// <summary>
    /// One row of a supply file, as read (the picking list lists these).
    /// </summary>
    public class SupplyRow
    {
        public string Article { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string Sticker { get; set; }
        public int Qty { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// One waybill line: the rows of the same name and unit price added up.
    /// </summary>
    public class GroupedWaybillItem
    {
        public string Name { get; set; }
        public int Qty { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Sum is Qty × UnitPrice, and TotalWithVat is Sum plus the rounded VatAmount.
        /// </summary>
        public decimal Sum { get; set; }
        public decimal VatAmount { get; set; }
        public decimal TotalWithVat { get; set; }
    }

    /// <summary>
    /// Holds the output of ParseSupplyExcelFiles: the unmerged rows for the picking list and the
    /// merged lines for the waybill. Its totals are summed from the merged lines.
    /// </summary>
    public class WaybillBuildResult
    {
        public List<SupplyRow> SourceRows { get; set; }
        public List<GroupedWaybillItem> GroupedItems { get; set; }
        public List<string> SupplyIds { get; set; }
        public int TotalQty { get; set; }
        public decimal TotalSum { get; set; }
        public decimal TotalVat { get; set; }
        public decimal TotalWithVat { get; set; }
    }

    public static class WaybillEngine
    {
        /// <summary>
        /// Words are tried in this order across the whole row, so "Наименование" wins over an
        /// earlier "Баркод товара" that only contains "товар".
        /// </summary>
        private static readonly string[] NameWords = { "наименование", "название", "товар", "предмет" };

        // Data files of the app live in LocalApplicationData/GovPortalsApp.
        internal static string DataFile(string name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GovPortalsApp");
            // The folder is created on first use, and every data file of the app is placed in it.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        public static WaybillProfile LoadProfile()
        {
            try
            {
                using (FileStream fs = File.OpenRead(DataFile("waybill_profile.xml")))
                {
                    // Any failure, whether a missing file or unreadable XML, falls back to a new
                    // default profile.
                    return (WaybillProfile)new XmlSerializer(typeof(WaybillProfile)).Deserialize(fs);
                }
            }
            catch { return new WaybillProfile(); }
        }

        public static void SaveProfile(WaybillProfile profile)
        {
            try
            {
                // Line breaks of the rules text are written as entities, so "\r\n" reads back as is.
                using (XmlWriter w = XmlWriter.Create(DataFile("waybill_profile.xml"), new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
                {
                    // A failure while writing is swallowed without notice.
                    new XmlSerializer(typeof(WaybillProfile)).Serialize(w, profile);
                }
            }
            catch { }
        }

        public static void ApplyWbPreset(WaybillProfile p)
        {
            // The receiver fields are always overwritten, but the basis prefix only when it is
            // blank, so a user's own prefix stays.
            p.ReceiverUnp = "193630204";
            p.ReceiverInfo = "ООО «ИМВБРБ», г. Минск, ул. Грушевская, 21, пом. 217";
            if (string.IsNullOrWhiteSpace(p.BasisPrefix)) p.BasisPrefix = "оферта";
        }

        public static WaybillBuildResult ParseSupplyExcelFiles(IEnumerable<string> files, WaybillProfile profile)
        {
            List<SupplyRow> source = new List<SupplyRow>();
            List<string> supplyIds = new List<string>();
            Regex supplyRx = new Regex(@"WB-GI-\d+", RegexOptions.IgnoreCase);
            // Ids are upper-cased and kept once each, in order of first sight, across all files.
            Action<string> addIds = delegate(string text)
            {
                foreach (Match m in supplyRx.Matches(text))
                {
                    string id = m.Value.ToUpperInvariant();
                    if (!supplyIds.Contains(id)) supplyIds.Add(id);
                }
            };

            foreach (string file in files)
            {
                addIds(Path.GetFileName(file));
                List<List<string>> rows = SimpleXlsx.ReadFirstSheet(file);
                // The header is the first of the first 30 rows that has a name column. A file
                // without one stops the whole batch with an exception naming that file.
                int headerIdx = rows.Take(30).ToList().FindIndex(r => SimpleXlsx.FindColumn(r, NameWords) >= 0);
                if (headerIdx < 0)
                {
                    throw new InvalidDataException("В файле " + Path.GetFileName(file) + " не найдена колонка с наименованием товара");
                }
                List<string> header = rows[headerIdx];
                int nameCol = SimpleXlsx.FindColumn(header, NameWords);
                int qtyCol = SimpleXlsx.FindColumn(header, "кол-во", "количество");
                int priceCol = SimpleXlsx.FindColumn(header, "цена");
                int articleCol = SimpleXlsx.FindColumn(header, "артикул");
                // Matching is by substring, so "шк" finds any header containing those letters.
                int barcodeCol = SimpleXlsx.FindColumn(header, "баркод", "штрихкод", "шк");
                int stickerCol = SimpleXlsx.FindColumn(header, "стикер");

                // Ids are searched in every row, including the header and the rows above it.
                foreach (List<string> row in rows)
                {
                    foreach (string cell in row) addIds(cell);
                }
                foreach (List<string> row in rows.Skip(headerIdx + 1))
                {
                    string name = SimpleXlsx.Cell(row, nameCol);
                    // Rows with no name, such as blank lines, are skipped.
                    if (name.Length == 0) continue;
                    // Math.Round on a decimal rounds halves to even, so a quantity of 2.5 becomes
                    // 2. A missing price column gives 0.
                    source.Add(new SupplyRow
                    {
                        Name = name,
                        Article = SimpleXlsx.Cell(row, articleCol),
                        Barcode = SimpleXlsx.Cell(row, barcodeCol),
                        Sticker = SimpleXlsx.Cell(row, stickerCol),
                        // Without a quantity column every row is one piece.
                        Qty = qtyCol < 0 ? 1 : (int)Math.Round(SimpleXlsx.ParseNumber(SimpleXlsx.Cell(row, qtyCol))),
                        Price = SimpleXlsx.ParseNumber(SimpleXlsx.Cell(row, priceCol))
                    });
                }
            }

            decimal rate = VatRate(profile.VatMode);
            // Rows merge when their normalised names and prices are equal, and names compare
            // exactly. Example: 2 + 3 pieces at price 10 give Qty 5 and Sum 50; at 20% the VAT is
            // 10.00 and the total 60.00.
            List<GroupedWaybillItem> grouped = source
                .GroupBy(r => new { Name = WaybillName(r.Name, profile), r.Price })
                .Select(g =>
                {
                    int qty = g.Sum(r => r.Qty);
                    decimal sum = qty * g.Key.Price;
                    // VAT is rounded per line to two decimals, halves away from zero, and the
                    // totals add the rounded line amounts.
                    decimal vat = Math.Round(sum * rate, 2, MidpointRounding.AwayFromZero);
                    return new GroupedWaybillItem { Name = g.Key.Name, Qty = qty, UnitPrice = g.Key.Price, Sum = sum, VatAmount = vat, TotalWithVat = sum + vat };
                }).ToList();

            // Sorting uses Russian culture order and ignores case; equal names sort by unit price,
            // lowest first.
            StringComparer byName = StringComparer.Create(new CultureInfo("ru-RU"), true);
            grouped = (profile.SortDescendingByName ? grouped.OrderByDescending(i => i.Name, byName) : grouped.OrderBy(i => i.Name, byName))
                .ThenBy(i => i.UnitPrice).ToList();

            return new WaybillBuildResult
            {
                SourceRows = source,
                GroupedItems = grouped,
                SupplyIds = supplyIds,
                TotalQty = grouped.Sum(i => i.Qty),
                TotalSum = grouped.Sum(i => i.Sum),
                TotalVat = grouped.Sum(i => i.VatAmount),
                TotalWithVat = grouped.Sum(i => i.TotalWithVat)
            };
        }

        private static decimal VatRate(string vatMode)
        {
            switch (vatMode)
            {
                case "20%": return 0.20m;
                case "10%": return 0.10m;
                // Any other mode, including "Без НДС" and null, means no VAT.
                default: return 0m;
            }
        }

        // Rules: "слово1; слово2 => Название в ТН", the first line that matches wins;
        // "* => Название" names every item no other line took.
        private static string WaybillName(string name, WaybillProfile profile)
        {
            // Rules apply only when they are switched on and the text is non-empty; otherwise the
            // name is returned unchanged.
            if (!profile.UseNormalizationRules || string.IsNullOrWhiteSpace(profile.RulesText)) return name;
            string fallback = null;
            string lower = name.ToLowerInvariant();
            // Splitting on \n leaves a \r at the end of each line, and Trim removes it from the
            // targets and words.
            foreach (string line in profile.RulesText.Split('\n'))
            {
                int arrow = line.IndexOf("=>", StringComparison.Ordinal);
                if (arrow < 0) continue;
                string target = line.Substring(arrow + 2).Trim();
                string[] words = line.Substring(0, arrow).Split(';').Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0).ToArray();
                // A "*" line only records the first fallback, and scanning continues, so a later
                // specific rule still wins over an earlier "*".
                if (words.Length == 1 && words[0] == "*")
                {
                    if (fallback == null) fallback = target;
                }
                else if (words.Any(w => lower.Contains(w)))
                {
                    // Words are lower-case substrings of the lower-cased name, and a line with no
                    // words before "=>" never matches. Example: "кружк; чашк => Посуда" turns
                    // "Кружка белая" into "Посуда".
                    return target;
                }
            }
            return fallback ?? name;
        }

        public static void GenerateWaybillXlsx(WaybillBuildResult result, WaybillProfile profile, DateTime date, string path)
        {
            XlsxSheet sheet = new XlsxSheet("ТН-2");
            // The basis is the prefix followed by the supply ids, with blanks dropped, for example
            // "оферта, WB-GI-1, WB-GI-2".
            string basis = string.Join(", ", new[] { (profile.BasisPrefix ?? "").Trim() }.Concat(result.SupplyIds).Where(s => s.Length > 0));
            sheet.Rows.Add(new object[] { "ТОВАРНАЯ НАКЛАДНАЯ ТН-2" });
            sheet.Rows.Add(new object[] { "Дата", date.ToString("dd.MM.yyyy") });
            sheet.Rows.Add(new object[] { "Грузоотправитель", profile.SenderInfo, "УНП", profile.SenderUnp });
            sheet.Rows.Add(new object[] { "Грузополучатель", profile.ReceiverInfo, "УНП", profile.ReceiverUnp });
            sheet.Rows.Add(new object[] { "Основание отпуска", basis });
            // Empty arrays write empty rows, which serve as spacing.
            sheet.Rows.Add(new object[0]);
            sheet.Rows.Add(new object[] { "№", "Наименование товара", "Ед. изм.", "Количество", "Цена, руб.", "Стоимость, руб.", "Ставка НДС", "Сумма НДС, руб.", "Стоимость с НДС, руб." });
            for (int i = 0; i < result.GroupedItems.Count; i++)
            {
                GroupedWaybillItem gi = result.GroupedItems[i];
                sheet.Rows.Add(new object[] { i + 1, gi.Name, "шт", gi.Qty, gi.UnitPrice, gi.Sum, profile.VatMode, gi.VatAmount, gi.TotalWithVat });
            }
            // Null cells stay empty, so only the total columns show values.
            sheet.Rows.Add(new object[] { null, "Итого", null, result.TotalQty, null, result.TotalSum, null, result.TotalVat, result.TotalWithVat });
            sheet.Rows.Add(new object[0]);
            sheet.Rows.Add(new object[] { "Отпуск разрешил", profile.Signer });
            sheet.Rows.Add(new object[] { "Сдал грузоотправитель", profile.Signer });
            sheet.Rows.Add(new object[] { "Принял грузополучатель", "" });
            SimpleXlsx.Write(path, new[] { sheet });
        }

        public static void GeneratePickingListXlsx(WaybillBuildResult result, DateTime date, string path)
        {
            XlsxSheet sheet = new XlsxSheet("Лист сборки");
            sheet.Rows.Add(new object[] { "ЛИСТ СБОРКИ", date.ToString("dd.MM.yyyy") });
            sheet.Rows.Add(new object[] { "Поставки", string.Join(", ", result.SupplyIds) });
            sheet.Rows.Add(new object[0]);
            sheet.Rows.Add(new object[] { "№", "Артикул", "Наименование", "Баркод", "Стикер", "Количество" });
            // The source rows are listed as read, unmerged and in file order, so one article can
            // appear more than once.
            for (int i = 0; i < result.SourceRows.Count; i++)
            {
                SupplyRow r = result.SourceRows[i];
                sheet.Rows.Add(new object[] { i + 1, r.Article, r.Name, r.Barcode, r.Sticker, r.Qty });
            }
            sheet.Rows.Add(new object[] { null, null, "Итого, шт", null, null, result.SourceRows.Sum(r => r.Qty) });
            SimpleXlsx.Write(path, new[] { sheet });
        }

        public static void OpenFileWithShell(string path)
        {
            // The shell opens the file with the program registered for its type; when no program
            // is registered, Process.Start throws.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        public static void PrintFileWithShell(string path)
        {
            // The print verb asks the registered program to print the file; a type without that
            // verb throws.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" });
        }

        /// <summary>
        /// Sender details from the first valid signature key in CurrentUser/My: УНП, organisation
        /// (replaced by the МНС name and address when the lookup succeeds) and signer.
        /// </summary>
        public static bool TryExtractFromCertStore(out string unp, out string org, out string signer)
        {
            // The outputs start as "", so a false return leaves them empty.
            unp = org = signer = "";
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // Takes the first certificate in store order that IsGovIssuer accepts and that is
                // valid now by local time.
                X509Certificate2 cert = store.Certificates.Cast<X509Certificate2>()
                    .FirstOrDefault(c => SystemDiagnoser.IsGovIssuer(c.Issuer) && c.NotBefore <= DateTime.Now && c.NotAfter > DateTime.Now);
                if (cert == null) return false;

                string subject = cert.SubjectName.Name;
                // The first nine-digit run of that attribute becomes the УНП.
                Match unpMatch = Regex.Match(SubjectAttribute(subject, "1.2.112.1.2.1.1.1.1.2"), @"\d{9}");
                unp = unpMatch.Success ? unpMatch.Value : "";
                org = SubjectAttribute(subject, "O");
                // Three attributes are joined and whitespace runs collapsed, so a missing
                // attribute leaves no double space.
                signer = Regex.Replace(SubjectAttribute(subject, "T") + " " + SubjectAttribute(subject, "SN") + " " + SubjectAttribute(subject, "2.5.4.41"), @"\s+", " ").Trim();
            }
            catch { return false; }
            finally { store.Close(); }

            // The lookup runs after the store is closed and only when a УНП was found. A failed
            // lookup keeps the certificate's organisation.
            if (unp.Length > 0)
            {
                UnpResult res = UnpChecker.Lookup(unp);
                if (res != null && res.Success)
                {
                    string name = !string.IsNullOrEmpty(res.ShortName) ? res.ShortName : res.FullName;
                    // The short name is preferred, with the address appended when it is known.
                    org = string.IsNullOrEmpty(res.Address) ? name : name + ", " + res.Address;
                }
            }
            // Returns true even when no УНП was found.
            return true;
        }

        // Value of one subject attribute, written with or without "OID."; quotes are removed.
        private static string SubjectAttribute(string subject, string key)
        {
            // The key matches at the start or after a comma or plus, optionally after "OID.", and
            // must be followed by "=", so "O" never matches "OU". A quoted value may hold commas
            // and doubled quotes: for the subject `O="A, B", CN=X`, key "O" gives "A, B".
            Match m = Regex.Match(subject, @"(?:^|[,+]\s*)(?:OID\.)?" + Regex.Escape(key) + @"=(""(?:[^""]|"""")*""|[^,+]*)");
            // The outer quotes are trimmed and doubled quotes become single ones; no match gives
            // "".
            return m.Success ? m.Groups[1].Value.Trim().Trim('"').Replace("\"\"", "\"") : "";
        }
    }
}
