/*
 * Writes a project out as MA 1099-HC XML files and checks such files later. Records are grouped
 * into families, with the subscriber first. The families are packed into batches, and each batch
 * becomes one numbered file in the chosen folder. ValidateFile reloads a file and either checks it
 * against an XSD or, without one, checks only the root element's name, its TaxYear attribute and
 * whether it has any Subscriber children.
 */
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace TORVIRIA;

public static class XmlFiles
{
    // Each subscriber in record order, followed by its dependents in record order.
    public static List<List<HcRecord>> Families(HcProject project)
    {
        // A dependent whose ParentNumber matches no subscriber is in no family and is never
        // exported. A number shared by two subscribers gives both of them the same dependents.
        var dependents = project.Records.Where(d => d.Status == "D").ToLookup(d => d.ParentNumber, StringComparer.OrdinalIgnoreCase);
        return project.Records.Where(x => x.Status == "S").Select(s => new[] { s }.Concat(dependents[s.Number]).ToList()).ToList();
    }

    // Writes the MA 1099-HC filing XML, at most `limit` people per file (0: one file); families stay whole.
    public static List<string> Export(HcProject project, string folder, int limit)
    {
        var batches = new List<List<List<HcRecord>>>();
        var people = 0;
        foreach (var family in Families(project))
        {
            // Packs families greedily: with limit 5 and families of 3, 2 and 4 people, the batches
            // are [3, 2] and [4]. A family larger than the limit ends up alone in its own batch.
            // With no subscribers no batch is created and no file is written.
            if (batches.Count == 0 || limit > 0 && people + family.Count > limit) { batches.Add(new()); people = 0; }
            batches[^1].Add(family);
            people += family.Count;
        }
        // Keeps only the digits, so "12-3456789" becomes "123456789" in both the FID element and
        // the file name.
        var fid = new string(project.CompanyEin.Where(char.IsDigit).ToArray());
        var files = new List<string>();
        for (var n = 1; n <= batches.Count; n++)
        {
            var batch = batches[n - 1];
            // RecordCount counts the people in this file only, subscribers and dependents
            // together.
            var root = new XElement("MA1099HC",
                new XAttribute("TaxYear", project.TaxYear), new XAttribute("FileNumber", n),
                new XAttribute("FileCount", batches.Count), new XAttribute("RecordCount", batch.Sum(f => f.Count)),
                new XElement("Company", new XElement("Name", project.CompanyName), new XElement("FID", fid)),
                batch.Select(f => Person("Subscriber", f[0], f.Skip(1))));
            // The file number is padded to three digits, e.g. _001.xml, and Save replaces any file
            // of the same name.
            var path = Path.Combine(folder, $"MA1099HC_TY{project.TaxYear}_{fid}_{n:000}.xml");
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(path);
            files.Add(path);
        }
        return files;
    }

    /// <summary>
    /// XElement skips null content, so dependents get no address elements. Each dependent is
    /// written with an empty dependents list, so nesting stops at one level. The End element is
    /// empty when a span has no part after the colon.
    /// </summary>
    private static XElement Person(string name, HcRecord r, IEnumerable<HcRecord> dependents) => new(name,
        new XElement("Number", r.Number), new XElement("FirstName", r.First), new XElement("MiddleName", r.Middle),
        new XElement("LastName", r.Last), new XElement("Suffix", r.Suffix), new XElement("DateOfBirth", ImportFiles.NormalizeDate(r.Dob)),
        name == "Subscriber" ? new[] { new XElement("Address1", r.Address1 ?? ""), new XElement("Address2", r.Address2 ?? ""),
            new XElement("City", r.City), new XElement("State", r.State), new XElement("Zip", r.Zip) } : null,
        new XElement("Corrected", r.Corrected), new XElement("Deleted", r.Deleted),
        Validation.Spans(r).Select(s => new XElement("Coverage", new XElement("Start", s[0]), new XElement("End", s.ElementAtOrDefault(1) ?? ""))),
        dependents.Select(d => Person("Dependent", d, [])));

    // Empty when the file is fine.
    public static List<Notice> ValidateFile(string path, string? xsdPath)
    {
        var notices = new List<Notice>();
        // Without an XSD the reader does no schema validation, and loading only enforces
        // well-formed XML.
        var settings = new XmlReaderSettings();
        if (!string.IsNullOrEmpty(xsdPath))
        {
            settings.Schemas.Add(null, xsdPath);
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            // With a handler attached, schema problems are collected here instead of thrown, so
            // loading continues and all of them are reported.
            settings.ValidationEventHandler += (_, e) => notices.Add(new Notice(
                e.Severity == XmlSeverityType.Error ? "Error" : "Warning", $"Line {e.Exception.LineNumber}: {e.Message}"));
        }
        XDocument doc;
        try
        {
            // The reader is disposed as soon as loading ends, before the checks below.
            using var reader = XmlReader.Create(path, settings);
            doc = XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            // A parse failure is returned on its own, and any schema notices gathered before it
            // are dropped.
            return [new Notice("Error", $"The file is not well-formed XML (line {ex.LineNumber}, position {ex.LinePosition}): {ex.Message}")];
        }
        if (string.IsNullOrEmpty(xsdPath))
        {
            // Root is non-null once Load has succeeded. Because of the else-if chain, only the
            // first failing check is reported.
            var root = doc.Root!;
            if (root.Name.LocalName != "MA1099HC") notices.Add(new Notice("Error", "The root element must be MA1099HC."));
            else if (root.Attribute("TaxYear") is null) notices.Add(new Notice("Error", "MA1099HC has no TaxYear."));
            else if (!root.Elements("Subscriber").Any()) notices.Add(new Notice("Error", "The file has no Subscriber."));
        }
        return notices;
    }
}
