/*
 * Tests the file paths in and out of a project. Workbook rows go through import and validation, a
 * project goes through a JSON round trip, and exported XML is split into limited files and checked
 * with and without a schema. Each test writes into its own GUID-named temp folder, so runs never
 * read each other's output.
 */
using System.Text.Json;
using System.Xml.Linq;
using TORVIRIA;
using Xunit;

namespace TORVIRIA.Tests;

public class FilesTests
{
    /// <summary>
    /// Each call makes a new uniquely named folder. The shown tests leave it in place afterwards.
    /// </summary>
    private static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Builds a record that passes validation, with 2025 coverage from January to June. The number
    /// doubles as the last name so each record is easy to pick out, and parent links a dependent to
    /// its subscriber's number.
    /// </summary>
    private static HcRecord Person(string status, string number, string parent = "") =>
        new() { Status = status, First = "P", Last = number, Number = number, ParentNumber = parent, Dob = "1990-01-01", Address1 = "1 Main St", City = "Boston", State = "MA", Zip = "02110", CoverageStart = "2025-01-01", CoverageEnd = "2025-06-30" };

    [Fact]
    public void ImportReadsTheWorkbookAndRefusesTheEmptyTemplate()
    {
        // The sample workbook is opened by relative path. It yields one subscriber followed by one
        // dependent.
        var project = ImportFiles.Load("Sample.xlsx", 2025);
        Assert.Equal(("Acme Health", "04-1234567"), (project.CompanyName, project.CompanyEin));
        Assert.Equal(new[] { "S", "D" }, project.Records.Select(r => r.Status));
        Assert.Equal(("1 Main St", "02110", "2025-01-01"), (project.Records[0].Address1, project.Records[0].Zip, project.Records[0].CoverageStart));
        Assert.Equal(("S100", "2010-03-04", "2025-01-01"), (project.Records[1].ParentNumber, project.Records[1].Dob, project.Records[1].CoverageStart));
        // An empty Check result means the imported sample raises no warnings either, not just no
        // errors.
        Assert.Empty(Validation.Check(project));

        var template = Path.Combine(TempFolder(), "template.xlsx");
        // Load takes a path, so the embedded template is first copied to a file. Loading it must
        // throw because it holds headers only.
        using (var resource = typeof(MainForm).Assembly.GetManifestResourceStream("TORVIRIA.Import.Template")!)
        using (var file = File.Create(template)) resource.CopyTo(file);
        Assert.StartsWith("No subscriber or dependent records", Assert.Throws<InvalidOperationException>(() => ImportFiles.Load(template, 2025)).Message);
    }

    [Fact]
    public void ParseRowsRefusesTwoCompaniesAndAnOrphanDependent()
    {
        var header = new[] { "Insurance Company", "Status", "First", "Last", "Subscriber Number" };
        // Each array is one sheet row, with the header first. Two different Insurance Company
        // values in one sheet are refused.
        Assert.Contains("multiple reporting companies", Assert.Throws<InvalidOperationException>(() => ImportFiles.ParseRows([header, ["A", "S", "x", "y", "1"], ["B", "S", "x", "y", "2"]], 2025)).Message);
        // A dependent row must have a subscriber row above it in sheet order.
        Assert.Contains("no preceding subscriber", Assert.Throws<InvalidOperationException>(() => ImportFiles.ParseRows([header, ["A", "D", "x", "y", "1"]], 2025)).Message);
    }

    [Fact]
    public void SavedProjectOpensAgain()
    {
        var project = new HcProject { CompanyName = "Acme", ReturnName = "Acme Mail", Records = { Person("S", "S1") } };
        var json = JsonSerializer.Serialize(project, Jsons.Options);
        // Confirms that Jsons.Options writes the property under the name ReturnName.
        Assert.True(JsonDocument.Parse(json).RootElement.TryGetProperty("ReturnName", out _));
        var opened = JsonSerializer.Deserialize<HcProject>(json, Jsons.Options)!;
        // The record Id survives the round trip, so a reopened project keeps its record
        // identities.
        Assert.Equal(("Acme Mail", "S1", project.Records[0].Id), (opened.ReturnName, opened.Records[0].Number, opened.Records[0].Id));
    }

    [Fact]
    public void ExportSplitsByLimitKeepingFamiliesWhole()
    {
        var project = new HcProject { TaxYear = 2025, CompanyName = "Acme", CompanyEin = "04-1234567" };
        project.Records.AddRange([Person("S", "A"), Person("D", "A1", "A"), Person("S", "B"), Person("D", "B1", "b"), Person("D", "B2", "B"), Person("S", "C")]);
        // The extra span uses M/d/yyyy. It becomes a second Coverage element starting 2025-08-01.
        project.Records[0].ExtraSpans = "8/1/2025:12/31/2025";
        var folder = TempFolder();
        // Limit 3: family A has 2 records, and adding family B's 3 would exceed the limit, so file
        // 1 holds 2. Family B fills file 2 and C goes to file 3, giving FileCount 3 and
        // RecordCount 2 in the first file.
        var files = XmlFiles.Export(project, folder, 3);
        Assert.Equal(new[] { "MA1099HC_TY2025_041234567_001.xml", "MA1099HC_TY2025_041234567_002.xml", "MA1099HC_TY2025_041234567_003.xml" }, files.Select(Path.GetFileName));
        var first = XDocument.Load(files[0]).Root!;
        Assert.Equal(("1", "3", "2"), (first.Attribute("FileNumber")!.Value, first.Attribute("FileCount")!.Value, first.Attribute("RecordCount")!.Value));
        Assert.Equal(new[] { "2025-01-01", "2025-08-01" }, first.Element("Subscriber")!.Elements("Coverage").Select(c => c.Element("Start")!.Value));
        Assert.Equal(new[] { "B1", "B2" }, XDocument.Load(files[1]).Root!.Element("Subscriber")!.Elements("Dependent").Select(d => d.Element("Number")!.Value));
        // Dependents are written without address elements.
        Assert.Null(XDocument.Load(files[1]).Root!.Element("Subscriber")!.Element("Dependent")!.Element("Address1"));
        // With no schema given, every exported file must raise no notices.
        Assert.All(files, f => Assert.Empty(XmlFiles.ValidateFile(f, null)));
        // A limit of 0 puts all records into one file.
        Assert.Single(XmlFiles.Export(project, folder, 0));
    }

    [Fact]
    public void ValidateFileReportsBrokenXmlAndSchemaErrors()
    {
        var folder = TempFolder();
        var broken = Path.Combine(folder, "broken.xml");
        File.WriteAllText(broken, "<MA1099HC TaxYear=\"2025\">\n<Subscriber>\n</MA1099HC>");
        Assert.Contains("line 3", Assert.Single(XmlFiles.ValidateFile(broken, null)).Message);

        var plain = Path.Combine(folder, "plain.xml");
        File.WriteAllText(plain, "<MA1099HC TaxYear=\"2025\">\n<Company/>\n</MA1099HC>");
        // Without a schema, a well-formed file with no Subscriber still gets exactly one notice.
        Assert.Contains("no Subscriber", Assert.Single(XmlFiles.ValidateFile(plain, null)).Message);
        var xsd = Path.Combine(folder, "hc.xsd");
        // A minimal schema whose sequence allows only Subscriber elements, at least one of them,
        // so Company is not permitted.
        File.WriteAllText(xsd, "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"MA1099HC\"><xs:complexType><xs:sequence><xs:element name=\"Subscriber\" maxOccurs=\"unbounded\"/></xs:sequence><xs:attribute name=\"TaxYear\" type=\"xs:int\"/></xs:complexType></xs:element></xs:schema>");
        var error = Assert.Single(XmlFiles.ValidateFile(plain, xsd));
        Assert.Equal("Error", error.Severity);
        Assert.StartsWith("Line 2", error.Message);
    }
}
