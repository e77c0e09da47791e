/*
 * Reads and writes .xlsx workbooks using LINQ to XML over a zip archive. Reading follows the
 * workbook's first sheet entry through its relationship id to the sheet part, resolves shared and
 * inline strings, and returns each row as a list of cell text. Callers then use Cell, ParseNumber
 * and FindColumn to pick columns and numbers out of those rows. Writing builds the content-types,
 * workbook and relationship parts while each sheet part is written, and adds them to the archive
 * after the loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace GovPortalsApp
{
    /// <summary>
    /// One named worksheet to write: each row holds strings (written as text) and numbers.
    /// </summary>
    public class XlsxSheet
    {
        public string Name { get; set; }
        /// <summary>
        /// Each array is one row, and its index is the column, starting at A.
        /// </summary>
        public List<object[]> Rows { get; set; }

        public XlsxSheet(string name)
        {
            Name = name;
            Rows = new List<object[]>();
        }
    }

    /// <summary>
    /// Small .xlsx reader/writer shared by the waybill and analytics engines.
    /// </summary>
    public static class SimpleXlsx
    {
        private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace Pr = "http://schemas.openxmlformats.org/package/2006/relationships";

        public static List<List<string>> ReadFirstSheet(string path)
        {
            // The file stream stays open only while the sheet is read.
            using (FileStream fs = File.OpenRead(path)) return ReadFirstSheet(fs);
        }

        // Rows of the first worksheet as text; a cell lands in the column of its reference, so
        // empty cells keep the later columns in place.
        public static List<List<string>> ReadFirstSheet(Stream stream)
        {
            // With leaveOpen set to true, the caller's stream (for example a zip entry's
            // MemoryStream) stays the caller's to dispose.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                List<string> shared = new List<string>();
                XDocument sst = LoadPart(zip, "xl/sharedStrings.xml");
                // Shared-string indexes follow the order of the si elements, which is what "s"
                // cells point to. A workbook without this part is still read.
                if (sst != null) shared.AddRange(sst.Root.Elements(S + "si").Select(CellText));

                // This is the first sheet element in workbook order, whatever its name.
                XElement firstSheet = LoadPart(zip, "xl/workbook.xml").Root.Element(S + "sheets").Element(S + "sheet");
                string relId = (string)firstSheet.Attribute(R + "id");
                string target = LoadPart(zip, "xl/_rels/workbook.xml.rels").Root.Elements(Pr + "Relationship")
                    .Where(r => (string)r.Attribute("Id") == relId).Select(r => (string)r.Attribute("Target")).First();
                // A target is relative to xl/ unless it starts with "/", which makes it
                // package-absolute. For example, "worksheets/sheet1.xml" becomes
                // "xl/worksheets/sheet1.xml".
                XDocument sheet = LoadPart(zip, target.StartsWith("/") ? target.Substring(1) : "xl/" + target);

                List<List<string>> rows = new List<List<string>>();
                // Rows that are absent from the XML are not padded, so a list index is not the
                // sheet's row number.
                foreach (XElement row in sheet.Root.Element(S + "sheetData").Elements(S + "row"))
                {
                    List<string> cells = new List<string>();
                    foreach (XElement c in row.Elements(S + "c"))
                    {
                        string reference = (string)c.Attribute("r");
                        // Example: "C5" gives column 2, so two "" cells are added when A and B are
                        // missing. A cell without a reference takes the next position.
                        int col = reference != null ? ColumnIndex(reference) : cells.Count;
                        while (cells.Count < col) cells.Add("");
                        string type = (string)c.Attribute("t");
                        string v = (string)c.Element(S + "v");
                        string text;
                        // An "s" cell holds an index into shared. Numbers, booleans and dates
                        // arrive as their stored value text, and a date arrives as its serial
                        // number.
                        if (type == "s") text = shared[int.Parse(v, CultureInfo.InvariantCulture)];
                        else if (type == "inlineStr") text = CellText(c.Element(S + "is"));
                        else text = v ?? "";
                        // A reference that points at a column already filled overwrites that cell.
                        if (col < cells.Count) cells[col] = text; else cells.Add(text);
                    }
                    rows.Add(cells);
                }
                return rows;
            }
        }

        // A cell's text, or "" past the row's end or for a missing column (-1).
        public static string Cell(List<string> row, int col)
        {
            // The text is trimmed here, so callers compare it without surrounding spaces.
            return col >= 0 && col < row.Count ? row[col].Trim() : "";
        }

        // Numbers written with a comma or a dot, spaces between thousands; "" or text gives 0.
        public static decimal ParseNumber(string text)
        {
            decimal v;
            // Example: "1 234,50" becomes "1234.50" and parses as 1234.50. Non-breaking spaces are
            // removed too, and null gives 0.
            string s = (text ?? "").Replace(" ", "").Replace("\u00A0", "").Replace(",", ".");
            return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0m;
        }

        // The first column whose header contains the first word, else the second, and so on
        // (case-insensitive); -1 when none does.
        public static int FindColumn(List<string> header, params string[] words)
        {
            foreach (string w in words)
            {
                // Header cells are lower-cased but the words are used as given, so words must be
                // lower case, as they are at every call here. The match is a substring, so "цена"
                // also finds "цена за шт".
                int col = header.FindIndex(h => h.ToLowerInvariant().Contains(w));
                if (col >= 0) return col;
            }
            return -1;
        }

        // Shared and inline strings: plain <t> or rich-text runs, phonetic hints left out.
        private static string CellText(XElement si)
        {
            if (si == null) return "";
            // The runs are joined in document order.
            return string.Concat(si.Descendants(S + "t").Where(t => t.Parent.Name != S + "rPh").Select(t => t.Value));
        }

        private static XDocument LoadPart(ZipArchive zip, string name)
        {
            ZipArchiveEntry entry = zip.GetEntry(name);
            // A missing part gives null, and ReadFirstSheet checks for that only on the
            // shared-strings part.
            if (entry == null) return null;
            using (Stream s = entry.Open()) return XDocument.Load(s);
        }

        private static int ColumnIndex(string reference)
        {
            int col = 0;
            foreach (char ch in reference)
            {
                if (!char.IsLetter(ch)) break;
                // Letters are read in base 26 with A=1. For "AB12": A gives 1, B gives 1·26+2 =
                // 28, and subtracting 1 gives index 27. The first digit ends the scan.
                col = col * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            }
            return col - 1;
        }

        private static string ColumnName(int index)
        {
            string name = "";
            // This is the inverse of ColumnIndex. Index 27 becomes 28, giving 'B'; then (28−1)/26
            // = 1 gives 'A', so the result is "AB".
            for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }

        /// <summary>
        /// Writes a workbook of the given sheets: strings as inline text, numbers as numbers,
        /// null cells left empty.
        /// </summary>
        public static void Write(string path, IList<XlsxSheet> sheets)
        {
            XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
            string relType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
            XElement types = new XElement(ct + "Types",
                new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")));
            XElement sheetList = new XElement(S + "sheets");
            XElement wbRels = new XElement(Pr + "Relationships");

            // The archive is created fresh, so an existing file is deleted first; a file held open
            // elsewhere makes this throw.
            if (File.Exists(path)) File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                for (int i = 0; i < sheets.Count; i++)
                {
                    string part = "worksheets/sheet" + (i + 1) + ".xml";
                    types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/" + part), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
                    // sheetId and rId count from 1 in list order, and the rId ties each sheet
                    // entry to its relationship.
                    sheetList.Add(new XElement(S + "sheet", new XAttribute("name", sheets[i].Name), new XAttribute("sheetId", i + 1), new XAttribute(R + "id", "rId" + (i + 1))));
                    wbRels.Add(new XElement(Pr + "Relationship", new XAttribute("Id", "rId" + (i + 1)), new XAttribute("Type", relType + "worksheet"), new XAttribute("Target", part)));

                    XElement data = new XElement(S + "sheetData");
                    for (int r = 0; r < sheets[i].Rows.Count; r++)
                    {
                        XElement row = new XElement(S + "row", new XAttribute("r", r + 1));
                        object[] values = sheets[i].Rows[r];
                        for (int c = 0; c < values.Length; c++)
                        {
                            // A null value is skipped, leaving that cell empty, and an empty array
                            // writes an empty row.
                            if (values[c] == null) continue;
                            XElement cell = new XElement(S + "c", new XAttribute("r", ColumnName(c) + (r + 1)));
                            if (values[c] is string)
                            {
                                // Strings are written inline with xml:space preserve, so leading
                                // and trailing spaces survive.
                                cell.Add(new XAttribute("t", "inlineStr"), new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), values[c])));
                            }
                            else
                            {
                                // Other values use invariant culture, so decimal 1234.5 is written
                                // as "1234.5" and Excel reads it as a number in any locale.
                                cell.Add(new XElement(S + "v", Convert.ToString(values[c], CultureInfo.InvariantCulture)));
                            }
                            row.Add(cell);
                        }
                        data.Add(row);
                    }
                    AddPart(zip, "xl/" + part, new XElement(S + "worksheet", data));
                }
                // These parts are written after the loop because the types and the relationships
                // gained one entry per sheet inside it.
                AddPart(zip, "[Content_Types].xml", types);
                AddPart(zip, "_rels/.rels", new XElement(Pr + "Relationships",
                    new XElement(Pr + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", relType + "officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));
                AddPart(zip, "xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName), sheetList));
                AddPart(zip, "xl/_rels/workbook.xml.rels", wbRels);
            }
        }

        private static void AddPart(ZipArchive zip, string name, XElement root)
        {
            // Each part becomes one archive entry holding the serialized XML.
            using (Stream s = zip.CreateEntry(name).Open()) new XDocument(root).Save(s);
        }
    }
}
