/*
 * Reads the first worksheet of an Excel workbook into rows of cell strings and turns them into an
 * HcProject of subscriber and dependent records for one reporting company and tax year. Load
 * chooses the reader by extension: .xlsx is parsed straight from its zipped XML parts, and .xls
 * goes through a hidden Excel instance over COM. Both readers return a List<string[]>, which
 * ParseRows maps to HcRecord fields, either by header name or, when no header is recognised, by
 * fixed column positions. Dependents attach to the nearest subscriber row above them unless a
 * parent-number column names one. Failures surface as InvalidOperationException with a user-facing
 * message.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace TORVIRIA;

public static class ImportFiles
{
    /// <summary>
    /// Header names in the same order as ParseRows' fixed positions 0 to 14. After Norm, each one
    /// matches an alias, for example "Coverage Effective Date" becomes "coverageeffectivedate", and
    /// "Status" makes the row count as a header.
    /// </summary>
    public const string ExcelColumns = "Insurance Company,FID,Corrected,Status,First,Middle,Last,DOB,Subscriber Number,Address,City,State,ZIP,Coverage Effective Date,Coverage Through Date";
    /// <summary>
    /// Lowercases the text and keeps only letters and digits, so "Date of Birth" and
    /// "date_of_birth" both become "dateofbirth". Headers and aliases are compared in this form.
    /// </summary>
    private static string Norm(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    public static HcProject Load(string path, int year)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var rows = ext switch
        {
            ".xlsx" => XlsxRows(path),
            ".xls"  => XlsRowsWithExcel(path),
            _ => throw new InvalidOperationException("Select an Excel workbook (.xls or .xlsx). CSV import is not supported.")
        };

        // ParseRows reads rows[0] without checking, so an empty list has to be rejected here.
        if (rows.Count == 0)
            throw new InvalidOperationException("This file has no rows.");

        return ParseRows(rows, year);
    }
    public static HcProject ParseRows(List<string[]> rows, int year)
    {
        var project = new HcProject { TaxYear = year };
        var headers = rows[0].Select(Norm).ToArray();
        // Row 0 counts as a header if any cell normalizes to "status" or "subscriberstatus", or if
        // the row has both "firstname" and "lastname". Otherwise row 0 is treated as data and the
        // fixed positions apply.
        bool hasHeader = headers.Any(x => x is "status" or "subscriberstatus")
                          || headers.Contains("firstname") && headers.Contains("lastname");
        var map = new Dictionary<string, int>();
        if (hasHeader)
            for (var i = 0; i < headers.Length; i++)
                if (!map.ContainsKey(headers[i])) map[headers[i]] = i;
        // With a header, aliases are tried in order and the first mapped column inside this row
        // wins; a missing column gives "" and never falls back to the fixed index. Without a
        // header, the fixed index is used, and short rows give "".
        string Get(string[] cells, int legacy, params string[] aliases)
        {
            if (hasHeader)
            {
                foreach (var a in aliases)
                    if (map.TryGetValue(Norm(a), out var i) && i < cells.Length) return cells[i].Trim();
                return "";
            }
            return legacy < cells.Length ? cells[legacy].Trim() : "";
        }

        var count = 0;
        // Holds the number of the latest subscriber row, so dependents listed below it can inherit
        // it as their parent.
        var parentNumber = "";
        for (var r = hasHeader ? 1 : 0; r < rows.Count; r++)
        {
            var cells = rows[r];
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            var companyName = Get(cells, 0, "Insurance Company", "Company Name", "InsuranceCompany");
            var companyEin = Get(cells, 1, "Company EIN", "Company ID", "EIN", "Insurance Company EIN", "FID");
            // The first non-empty company name and EIN become the project's values, and every
            // later non-empty cell must match them. Blank cells pass.
            if (string.IsNullOrEmpty(project.CompanyName) && companyName.Length > 0) project.CompanyName = companyName;
            if (string.IsNullOrEmpty(project.CompanyEin) && companyEin.Length > 0) project.CompanyEin = companyEin;
            if (companyName.Length > 0 && project.CompanyName.Length > 0
                && !string.Equals(project.CompanyName, companyName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Import contains multiple reporting companies (spreadsheet row {r + 1}). Create a separate project for each company.");
            // EINs are compared with hyphens removed, so "12-3456789" matches "123456789".
            if (companyEin.Length > 0 && project.CompanyEin.Length > 0
                && !string.Equals(project.CompanyEin.Replace("-", ""), companyEin.Replace("-", ""), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Import contains multiple company IDs / EINs (spreadsheet row {r + 1}). Create a separate project per EIN.");
            // Any status that starts with D, such as "dependent", becomes "D". Everything else,
            // blank included, becomes "S".
            var status = Get(cells, 3, "Status", "Subscriber Status").Trim().ToUpperInvariant().StartsWith("D") ? "D" : "S";
            var rec = new HcRecord
            {
                Status = status,
                Corrected = Bool(Get(cells, 2, "Corrected", "Corrected Flag")),
                First = Get(cells, 4, "First Name", "FirstName", "First", "Subscriber First Name"),
                Middle = Get(cells, 5, "Middle Name", "MiddleName", "Middle"),
                Last = Get(cells, 6, "Last Name", "LastName", "Last"),
                Suffix = Get(cells, 17, "Suffix"),
                Dob = NormalizeDate(Get(cells, 7, "Date of Birth", "DOB", "Birth Date")),
                Number = Get(cells, 8, "Subscriber Number", "SubscriberNumber", "Member ID", "Member Number"),
                Address1 = Get(cells, 9, "Address", "Address1", "Street", "Street Address"),
                Address2 = Get(cells, 16, "Address2", "Address 2"),
                City = Get(cells, 10, "City"),
                State = Get(cells, 11, "State").ToUpperInvariant(),
                Zip = Get(cells, 12, "ZIP", "ZIPCode", "Postal Code").Replace("-", ""),
                CoverageStart = NormalizeDate(Get(cells, 13, "Coverage Start", "CoverageEffectiveDate", "Effective Date")),
                CoverageEnd = NormalizeDate(Get(cells, 14, "Coverage End", "CoverageThroughDate", "Through Date")),
                ExtraSpans = Get(cells, 18, "Extra Coverage Spans", "Additional Spans"),
                Deleted = Bool(Get(cells, 19, "Deleted", "Deleted Flag")),
            };
            var parent = Get(cells, 15, "Parent Subscriber Number", "ParentSubscriberNumber", "Parent ID");
            // A subscriber row with an empty number resets parentNumber to "". A dependent that
            // follows it with no parent column then raises the error below.
            if (status == "S") parentNumber = rec.Number;
            if (status == "D" && string.IsNullOrEmpty(parentNumber) && string.IsNullOrEmpty(parent))
                throw new InvalidOperationException(
                    $"Dependent at Excel row {r + 1} has no preceding subscriber. Put the primary subscriber above dependents.");
            // An explicit parent number overrides the carried one. Subscribers always get "".
            rec.ParentNumber = status == "D" ? (parent.Length > 0 ? parent : parentNumber) : "";
            // Rows with no first name, last name or number are dropped. They have already updated
            // the company values and parentNumber above.
            if (!string.IsNullOrWhiteSpace(rec.First) || !string.IsNullOrWhiteSpace(rec.Last) || !string.IsNullOrWhiteSpace(rec.Number))
            {
                project.Records.Add(rec);
                count++;
            }
        }

        if (count == 0)
            throw new InvalidOperationException("No subscriber or dependent records were found. Check the file's column layout.");
        return project;
    }

    /// <summary>
    /// Trims and uppercases the text, so "yes", " x " and "TRUE" are true, while "N", "0" and ""
    /// are false.
    /// </summary>
    private static bool Bool(string s) => new[] { "1", "Y", "YES", "TRUE", "X" }.Contains(s.Trim().ToUpperInvariant());

    /// <summary>
    /// Returns an ISO yyyy-MM-dd string when the input is a date serial or a parseable date, "" for
    /// blank input, and otherwise the trimmed text.
    /// </summary>
    public static string NormalizeDate(string s)
    {
        s = s.Trim();
        if (string.IsNullOrEmpty(s)) return "";

        // Excel date serial number? Values up to 1000 and from 100000 up are
        // not treated as dates.
        if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var serial)
            && serial > 1000 && serial < 100000)
        {
            // OLE Automation dates count days from 1899-12-30, so the serial 45000 becomes
            // "2023-03-15".
            return DateTime.FromOADate(serial).ToString("yyyy-MM-dd");
        }

        // Otherwise parse as a date using the invariant culture.
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd");

        return s; // keep as text
    }

    // .xlsx is a zip of XML parts.
    private static List<string[]> XlsxRows(string path)
    {
        // Reads shared strings first, then finds the first sheet's part through the workbook
        // relationships, then turns each row element into a zero-based array of cell text.
        using var zip = ZipFile.OpenRead(path);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace relNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        XNamespace rel = "http://schemas.openxmlformats.org/package/2006/relationships";

        var strings = new List<string>();
        var ssEntry = zip.GetEntry("xl/sharedStrings.xml");
        if (ssEntry != null)
        {
            using var s = ssEntry.Open();
            var ssDoc = XDocument.Load(s);
            // Each si entry's text is the concatenation of all its t nodes, so rich-text runs are
            // joined. The position in the list is the shared-string index that cells refer to.
            strings = ssDoc.Descendants(ns + "si").Select(x => string.Concat(x.Descendants(ns + "t").Select(t => t.Value))).ToList();
        }

        // Use first worksheet.
        var sheetPart = "xl/worksheets/sheet1.xml";
        // If the workbook relationships are available, resolve the first sheet properly.
        var wbEntry = zip.GetEntry("xl/workbook.xml");
        var relEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");
        // If either part is missing, the default xl/worksheets/sheet1.xml is used.
        if (wbEntry != null && relEntry != null)
        {
            using (var a = wbEntry.Open())
            using (var b = relEntry.Open())
            {
                var wb = XDocument.Load(a);
                var rels = XDocument.Load(b);
                // The first sheet element in workbook order is the first tab. Its r:id is matched
                // against the Id of a Relationship to get the part's Target.
                var firstSheet = wb.Descendants(ns + "sheet").FirstOrDefault();
                var relId = firstSheet?.Attribute(relNs + "id")?.Value;
                var target = rels.Descendants(rel + "Relationship")
                                 .FirstOrDefault(x => x.Attribute("Id")?.Value == relId)?
                                 .Attribute("Target")?.Value;
                if (!string.IsNullOrWhiteSpace(target))
                {
                    // Most workbooks use a relative "worksheets/sheet1.xml".
                    // Some writers emit "/xl/worksheets/sheet1.xml" or a bare
                    // "sheet1.xml"; accept all forms, normalize, then validate
                    // the entry actually exists so we report a real error.
                    sheetPart = target.StartsWith("/") ? target.TrimStart('/')
                                : target.StartsWith("xl/") ? target
                                : "xl/" + target;
                }
                // Converts backslashes so a target written with them still matches the zip entry
                // name.
                sheetPart = sheetPart.Replace("\\", "/");
            }
        }

        var sheetEntry = zip.GetEntry(sheetPart)
            ?? throw new InvalidOperationException("The first Excel worksheet was not found in the file.");
        using var ws = sheetEntry.Open();
        var doc = XDocument.Load(ws);
        var result = new List<string[]>();
        foreach (var row in doc.Descendants(ns + "sheetData").Elements(ns + "row"))
        {
            var cells = new Dictionary<int, string>();
            foreach (var c in row.Elements(ns + "c"))
            {
                var rRef = c.Attribute("r")?.Value ?? "";
                var col = 0;
                // Turns the letters of the cell reference into a 1-based column number and stops
                // at the first digit: "C5" gives 3 and "AB12" gives 1×26+2 = 28. A cell without a
                // reference gives 0 and is skipped.
                foreach (var ch in rRef) { if (!char.IsLetter(ch)) break; col = col * 26 + (char.ToUpperInvariant(ch) - 'A' + 1); }
                if (col == 0) continue;
                var t = c.Attribute("t")?.Value ?? "";
                var v = c.Element(ns + "v")?.Value ?? "";
                // "s" cells look up the shared-string index, inline strings join their t nodes,
                // and booleans become TRUE/FALSE, which Bool accepts. Every other cell keeps its
                // raw v text, so dates arrive as serial numbers.
                if (t == "s" && int.TryParse(v, out var idx) && idx < strings.Count) v = strings[idx];
                else if (t == "inlineStr") v = string.Concat(c.Descendants(ns + "t").Select(x => x.Value));
                else if (t == "b") v = v == "1" ? "TRUE" : "FALSE";
                cells[col - 1] = v;
            }

            // Rows with no cells are left out of the list rather than kept as empty arrays.
            if (cells.Count == 0) continue;
            // Width is capped at 100 columns and gaps are filled with "": cells in A and D give
            // ["a","","","d"].
            var width = Math.Min(cells.Keys.Max() + 1, 100);
            var arr = Enumerable.Repeat("", width).ToArray();
            foreach (var kv in cells) if (kv.Key < width) arr[kv.Key] = kv.Value;
            result.Add(arr);
        }
        return result;
    }

    // Legacy .xls is a binary Excel file; it is read through the installed
    // Excel application using late-bound COM automation.

    private static List<string[]> XlsRowsWithExcel(string path)
    {
        object? excel = null;
        object? book = null;
        object? sheet = null;
        object? used = null;
        try
        {
            // Returns null when Excel is not registered on the machine, which produces the message
            // below.
            var excelType = Type.GetTypeFromProgID("Excel.Application");
            if (excelType == null)
                throw new InvalidOperationException(
                    "Opening legacy .xls requires Microsoft Excel. Convert it to .xlsx or CSV, or install Excel.");
            excel = Activator.CreateInstance(excelType)!;
            dynamic app = excel;
            // Keeps the Excel instance hidden and suppresses its dialogs so that opening the file
            // cannot block on a prompt.
            app.Visible = false;
            app.DisplayAlerts = false;
            book = app.Workbooks.Open(Path.GetFullPath(path), ReadOnly: true);
            dynamic wb = book;
            // COM collections are 1-based, so index 1 is the first worksheet.
            sheet = wb.Worksheets[1];
            dynamic ws = sheet;
            // UsedRange starts at the first used cell, which is not always A1, so row and column
            // positions here are relative to that range.
            used = ws.UsedRange;
            dynamic ur = used;
            int rows = Convert.ToInt32(ur.Rows.Count);
            int cols = Math.Min(Convert.ToInt32(ur.Columns.Count), 100);
            var result = new List<string[]>();
            for (int r = 1; r <= rows; r++)
            {
                var arr = new string[cols];
                bool any = false;
                for (int c = 1; c <= cols; c++)
                {
                    // Value2 returns raw values, with dates as numeric serials that NormalizeDate
                    // later converts.
                    object? val = ur.Cells[r, c].Value2;
                    arr[c - 1] = Convert.ToString(val, CultureInfo.InvariantCulture) ?? "";
                    if (arr[c - 1].Length > 0) any = true;
                }
                // Rows where every cell is empty are dropped.
                if (any) result.Add(arr);
            }
            return result;
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // Wraps COM and runtime errors with Excel's message. InvalidOperationException,
            // including the missing-Excel error, passes through unchanged.
            throw new InvalidOperationException("Legacy .xls could not be opened with Microsoft Excel: " + ex.Message, ex);
        }
        finally
        {
            // Closes the workbook without saving and quits Excel, each step in its own try so that
            // one failure does not skip the rest.
            try { if (book != null) ((dynamic)book).Close(false); } catch { }
            try { if (excel != null) ((dynamic)excel).Quit(); } catch { }
            // Releases each COM reference, from the range up to the application, so the Excel
            // process is not held open by leftover references.
            foreach (var obj in new[] { used, sheet, book, excel })
                if (obj != null && System.Runtime.InteropServices.Marshal.IsComObject(obj))
                    try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj); } catch { }
        }
    }
}
