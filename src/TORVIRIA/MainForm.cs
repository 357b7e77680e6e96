/*
 * Hosts an embedded HTML interface in a WebBrowser control and answers its requests, which arrive
 * as JSON strings in HandleCall, with JSON replies. The form holds one in-memory project whose
 * records are either subscribers (Status "S") or dependents (Status "D"). A dependent is linked to
 * its subscriber by a ParentNumber equal to the subscriber's Number, not by Id. View state (the
 * selected subscriber, family page and search text) lives in fields, and most commands change the
 * project and then return a fresh Snapshot of it. Printing first builds a list of print slices,
 * and the PrintPage handler then renders two pages for each slice: an address sheet and a form
 * sheet.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace TORVIRIA;

public sealed class MainForm : Form
{
    /// <summary>
    /// The whole working project. The new, import and open commands replace the object outright, so
    /// read it through this field rather than keeping a reference.
    /// </summary>
    private HcProject _project = new();
    /// <summary>
    /// Null until the project is saved or opened. Save shows a dialog only while this is null, and
    /// new and import clear it so they never overwrite the previous file.
    /// </summary>
    private string? _projectPath;
    private readonly WebBrowser _browser;
    /// <summary>
    /// Path of the last exported XML file, used as the default target of validateXml.
    /// </summary>
    private string? _lastXml;
    /// <summary>
    /// Optional schema path passed to XmlFiles.ValidateFile; it stays null until chooseXsd
    /// succeeds.
    /// </summary>
    private string? _xsdPath;
    /// <summary>
    /// Id of the subscriber whose dependents are shown. saveDependent attaches new dependents to
    /// this subscriber, and deleteFamily deletes it.
    /// </summary>
    private string? _selectedSubscriberId;
    /// <summary>
    /// Zero-based page of the filtered family list. Snapshot clamps it, so an out-of-range request
    /// snaps back to a valid page.
    /// </summary>
    private int _familyPage;
    private string _familySearch = "";
    private readonly PrintDocument _printer = new();
    /// <summary>
    /// Counts pages emitted in the current print pass, two per slice.
    /// </summary>
    private int _printPageNumber;
    /// <summary>
    /// Rebuilt by Print before every job; Printer_PrintPage indexes into it.
    /// </summary>
    private List<PrintSlice> _printSlices = new();
    /// <summary>
    /// Any PrintLayout value other than "bi" is treated as tri-fold.
    /// </summary>
    private bool IsBiFold => _project.PrintLayout == "bi";
    /// <summary>
    /// Creates the offsets object for the active layout on first use and stores it in the project.
    /// Each layout keeps its own envelope adjustments, and the getter never returns null.
    /// </summary>
    private WindowOffsets CurrentWindowOffsets => IsBiFold
        ? (_project.BiFoldOffsets ??= new())
        : (_project.TriFoldOffsets ??= new());

    public MainForm()
    {
        Text = "LANRERIA 1099-HC Filing Manager | 1099LANRERIA.example";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        Width = 1350;
        Height = 900;
        MinimumSize = new(1000, 690);
        StartPosition = FormStartPosition.CenterScreen;
        // The browser is locked down: no context menu, no browser shortcuts and no navigation by
        // dropping files.
        _browser = new() { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true, IsWebBrowserContextMenuEnabled = false, WebBrowserShortcutsEnabled = false, AllowWebBrowserDrop = false };
        _browser.ObjectForScripting = new HostBridge(this);
        // Cancels every navigation except about: URLs, so the page stays on the injected
        // DocumentText and links cannot replace it.
        _browser.Navigating += (_, e) => { if (e.Url is not null && !e.Url.ToString().StartsWith("about:", StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
        Controls.Add(_browser);
        // A missing embedded resource throws here, so the form cannot be constructed without its
        // interface.
        using var html = typeof(MainForm).Assembly.GetManifestResourceStream("TORVIRIA.UI.Index") ?? throw new InvalidOperationException("Embedded user interface was not found.");
        using var reader = new StreamReader(html, Encoding.UTF8);
        var document = reader.ReadToEnd();
        using var hero = typeof(MainForm).Assembly.GetManifestResourceStream("TORVIRIA.UI.Hero") ?? throw new InvalidOperationException("Embedded hero image is missing.");
        using var heroMemory = new MemoryStream();
        hero.CopyTo(heroMemory);
        // The hero image is inlined as a base64 data URI in place of the {{HERO_IMAGE}}
        // placeholder, because a document loaded from a string has no location to resolve relative
        // paths against.
        document = document.Replace("{{HERO_IMAGE}}", "data:image/jpeg;base64," + Convert.ToBase64String(heroMemory.ToArray()));
        _browser.DocumentText = document;
        _printer.DocumentName = "LANRERIA MA 1099-HC Recipient Statements";
        _printer.PrintPage += Printer_PrintPage;
        // The counter is reset at the start of every rendering pass, because the preview dialog
        // and the later print each walk the pages from the start.
        _printer.BeginPrint += (_, _) => { _printPageNumber = 0; };
    }

    /// <summary>
    /// Builds the anonymous object the UI renders. The family list holds only subscribers, filtered
    /// by a case-insensitive match on "First Middle Last Number" when search text is set, then
    /// paged 40 per page. The selected subscriber's dependents come from a ParentNumber match.
    /// </summary>
    private object Snapshot()
    {
        var allFamilies = _project.Records.Where(x => x.Status == "S")
            .Where(x => _familySearch.Length == 0 || $"{x.First} {x.Middle} {x.Last} {x.Number}".Contains(_familySearch, StringComparison.OrdinalIgnoreCase))
            .ToList();
        const int PageSize = 40;
        // Ceiling division with a floor of one page: 85 families give (85+39)/40 = 3 pages, and 0
        // families give 1 page, so the clamp range below is still valid.
        var pageCount = Math.Max(1, (allFamilies.Count + PageSize - 1) / PageSize);
        _familyPage = Math.Clamp(_familyPage, 0, pageCount - 1);
        // The stored Id can point to a record that no longer exists. In that case selected is null
        // and the dependent list is empty, but _selectedSubscriberId itself is left unchanged.
        var selected = _project.Records.FirstOrDefault(x => x.Id == _selectedSubscriberId && x.Status == "S");
        var deps = selected is null ? new List<HcRecord>() : _project.Records.Where(x => x.Status == "D" && x.ParentNumber.Equals(selected.Number, StringComparison.OrdinalIgnoreCase)).ToList();
        // Validation is skipped for an empty project, so it shows zero errors and warnings.
        var notices = _project.Records.Count == 0 ? new List<Notice>() : Validation.Check(_project);
        // License.Current returns a status string plus a validity flag, and both are passed to the
        // UI.
        var license = License.Current(_project.TaxYear, out var valid);
        // These property names are what the HTML script reads, so renaming one changes the UI
        // contract.
        return new
        {
            companyName = _project.CompanyName, companyEin = _project.CompanyEin, taxYear = _project.TaxYear,
            returnName = _project.ReturnName,
            returnAddress1 = _project.CompanyAddress1, returnAddress2 = _project.CompanyAddress2,
            returnCity = _project.CompanyCity, returnState = _project.CompanyState, returnZip = _project.CompanyZip,
            printLayout = IsBiFold ? "bi" : "tri",
            returnServiceRequested = _project.ReturnServiceRequested,
            printOffsets = CurrentWindowOffsets,
            machineId = License.MachineId(), subscribers = _project.Records.Count, families = _project.Records.Count(x => x.Status == "S"),
            dependents = _project.Records.Count(x => x.Status == "D"), errors = notices.Count(x => x.Severity == "Error"), warnings = notices.Count(x => x.Severity == "Warning"),
            familyList = allFamilies.Skip(_familyPage * PageSize).Take(PageSize)
                .Select(x => new { id = x.Id, name = $"{x.Last}, {x.First}".Trim([' ', ',']), number = x.Number, dependents = _project.Records.Count(d => d.Status == "D" && d.ParentNumber.Equals(x.Number, StringComparison.OrdinalIgnoreCase)) }).ToList(),
            familyPage = _familyPage, familyPages = pageCount, totalFamilies = allFamilies.Count, familySearch = _familySearch,
            selectedSubscriberId = _selectedSubscriberId ?? "",
            subscriber = selected, dependentsList = deps, license, valid,
            projectPath = _projectPath ?? "Unsaved project", xmlPath = _lastXml ?? "No XML generated", xsdPath = _xsdPath ?? "None selected"
        };
    }

    /// <summary>
    /// Parses the request, reads "cmd" and dispatches on it. Every outcome is wrapped as
    /// {ok:true,data} or {ok:false,message}. Any exception, including malformed JSON or a missing
    /// "cmd" property, becomes the error envelope, so user-facing rule violations are thrown as
    /// InvalidOperationException with readable text.
    /// </summary>
    public string HandleCall(string message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            var command = root.GetProperty("cmd").GetString() ?? "";
            object? result = null;
            switch (command)
            {
                case "snapshot":
                    // GetInt32 throws if familyPage is not a JSON number, which ends in the error
                    // envelope.
                    if (root.TryGetProperty("familyPage", out var pageProp)) _familyPage = pageProp.GetInt32();
                    // A search resets the page to the first one and is applied after familyPage,
                    // so the search wins when both are sent.
                    if (root.TryGetProperty("search", out var searchProp)) { _familySearch = searchProp.GetString() ?? ""; _familyPage = 0; }
                    result = Snapshot();
                    break;
                case "selectFamily":
                    var familyId = StringArg(root, "id");
                    // Only existing subscribers can be selected; dependent Ids are rejected.
                    if (!_project.Records.Any(x => x.Id == familyId && x.Status == "S")) throw new InvalidOperationException("Select an existing subscriber.");
                    _selectedSubscriberId = familyId;
                    result = Snapshot();
                    break;
                case "newFamily":
                    _selectedSubscriberId = null;
                    result = Snapshot();
                    break;
                case "saveSubscriber":
                    SaveCompanyFieldsIfProvided(root);
                    // A blank Id gets a new GUID in "N" format (32 hex digits, no dashes), which
                    // makes this save an insert.
                    var sub = JsonSerializer.Deserialize<HcRecord>(root.GetProperty("record"), Jsons.Options) ?? new HcRecord();
                    sub.Id = string.IsNullOrWhiteSpace(sub.Id) ? Guid.NewGuid().ToString("N") : sub.Id;
                    // Status and ParentNumber are forced whatever the payload held, so a
                    // subscriber can never be saved as a dependent.
                    sub.Status = "S";
                    sub.ParentNumber = "";
                    if (string.IsNullOrWhiteSpace(sub.Number)) throw new InvalidOperationException("Enter the subscriber number before saving.");
                    // Numbers must be unique across all records, subscribers and dependents alike,
                    // compared case-insensitively. A record may keep its own number because its Id
                    // is excluded.
                    if (_project.Records.Any(x => x.Id != sub.Id && x.Number.Equals(sub.Number, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Subscriber number must be unique.");
                    var previousFamily = _project.Records.FindIndex(x => x.Id == sub.Id && x.Status == "S");
                    if (previousFamily >= 0)
                    {
                        var previous = _project.Records[previousFamily].Number;
                        // Renumbering cascades to the dependents before the record is replaced, so
                        // they stay attached. If A100 becomes A200, dependents whose ParentNumber
                        // is "a100" become "A200".
                        foreach (var dependent in _project.Records.Where(x => x.Status == "D" && x.ParentNumber.Equals(previous, StringComparison.OrdinalIgnoreCase)))
                            dependent.ParentNumber = sub.Number;
                        // Replaces the record in place, which keeps list order and therefore print
                        // and export order.
                        _project.Records[previousFamily] = sub;
                    }
                    else _project.Records.Add(sub);
                    _selectedSubscriberId = sub.Id;
                    result = Snapshot();
                    break;
                case "saveDependent":
                    SaveCompanyFieldsIfProvided(root);
                    // Dependents always attach to the currently selected subscriber, not to one
                    // named in the request.
                    var selectedParent = _project.Records.FirstOrDefault(x => x.Id == _selectedSubscriberId && x.Status == "S") ?? throw new InvalidOperationException("Save the subscriber before entering dependents.");
                    var dep = JsonSerializer.Deserialize<HcRecord>(root.GetProperty("record"), Jsons.Options) ?? new HcRecord();
                    dep.Id = string.IsNullOrWhiteSpace(dep.Id) ? Guid.NewGuid().ToString("N") : dep.Id;
                    // ParentNumber is taken from the selected subscriber and overrides anything in
                    // the payload.
                    dep.Status = "D"; dep.ParentNumber = selectedParent.Number;
                    if (string.IsNullOrWhiteSpace(dep.Number)) throw new InvalidOperationException("Enter a unique dependent number.");
                    if (_project.Records.Any(x => x.Id != dep.Id && x.Number.Equals(dep.Number, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Dependent number must be unique.");
                    var existingDependent = _project.Records.FindIndex(x => x.Id == dep.Id && x.Status == "D");
                    if (existingDependent >= 0)
                    {
                        // An existing dependent cannot be moved to another family by editing it
                        // while a different subscriber is selected.
                        if (!_project.Records[existingDependent].ParentNumber.Equals(selectedParent.Number, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("A dependent must be edited under their own subscriber.");
                        _project.Records[existingDependent] = dep;
                    }
                    else _project.Records.Add(dep);
                    result = Snapshot();
                    break;
                case "deleteFamily":
                    // Acts on the current selection rather than a request Id. With no selection,
                    // or if the user declines, only a snapshot is returned.
                    var family = _project.Records.FirstOrDefault(x => x.Id == _selectedSubscriberId && x.Status == "S");
                    if (family is not null && Confirm($"Delete {family.First} {family.Last} and {_project.Records.Count(x => x.Status == "D" && x.ParentNumber.Equals(family.Number, StringComparison.OrdinalIgnoreCase))} dependent(s)?"))
                    {
                        // Removes the subscriber and all its dependents in one pass; && binds
                        // tighter than ||, so the dependent test is grouped.
                        _project.Records.RemoveAll(x => x.Id == family.Id || x.Status == "D" && x.ParentNumber.Equals(family.Number, StringComparison.OrdinalIgnoreCase));
                        _selectedSubscriberId = null;
                    }
                    result = Snapshot();
                    break;
                case "deleteDependent":
                    var depId = StringArg(root, "id");
                    var victim = _project.Records.FirstOrDefault(x => x.Id == depId && x.Status == "D");
                    // Deletes by Id after confirmation, without checking which family is selected.
                    if (victim is not null && Confirm($"Delete dependent {victim.First} {victim.Last}?")) _project.Records.Remove(victim);
                    result = Snapshot();
                    break;
                case "openWebsite":
                    // Opens the site through the shell, which starts the default browser outside
                    // the embedded control.
                    Process.Start(new ProcessStartInfo("https://1099erich.example/") { UseShellExecute = true });
                    result = new { ok = true };
                    break;
                case "setCompany":
                    SaveCompanyFieldsIfProvided(root);
                    result = Snapshot();
                    break;
                case "setReturnAddress":
                    SaveReturnAddressIfProvided(root);
                    result = Snapshot();
                    break;
                case "setPrintOptions":
                    SavePrintOptionsIfProvided(root);
                    result = Snapshot();
                    break;
                case "new":
                    // Asks for confirmation only when there are records to lose.
                    if (_project.Records.Count == 0 || Confirm("Clear the current project and start a new one?"))
                    {
                        // _xsdPath is not reset, so a chosen schema carries over to the new
                        // project.
                        _project = new HcProject(); _projectPath = null; _lastXml = null;
                        _familyPage = 0; _familySearch = ""; _selectedSubscriberId = null;
                    }
                    result = Snapshot();
                    break;
                case "import":
                    // Import, Open, Save and Template return quietly on a cancelled dialog, and a
                    // snapshot is still returned.
                    Import();
                    result = Snapshot();
                    break;
                case "open":
                    Open();
                    result = Snapshot();
                    break;
                case "save":
                    Save(false);
                    result = Snapshot();
                    break;
                case "saveAs":
                    Save(true);
                    result = Snapshot();
                    break;
                case "template":
                    Template();
                    result = Snapshot();
                    break;
                case "validate":
                    var notices = Validation.Check(_project);
                    // At most 1000 notices are sent to the UI, and total carries the full count.
                    result = new { notices = notices.Take(1000).ToList(), total = notices.Count };
                    break;
                case "xml":
                    if (_project.Records.Count == 0) throw new InvalidOperationException("Add or import subscriber records before creating XML.");
                    // Export needs both a status string starting with "Registered" and a true
                    // validity flag for the project's tax year.
                    if (!License.Current(_project.TaxYear, out var xmlLicensed).StartsWith("Registered") || !xmlLicensed)
                        throw new InvalidOperationException("Demo Mode does not allow filing XML export. Register 1099-HC for the selected tax year to create filing XML. The demo never expires; importing, validation, project saving, and preview printing remain available.");
                    var limit = 0;
                    // The limit is read through ToString, so both 50 and "50" are accepted. If it
                    // is absent it stays 0, which means all records in one file.
                    if (root.TryGetProperty("limit", out var limitProp) && !int.TryParse(limitProp.ToString(), out limit))
                        throw new InvalidOperationException("Records per file must be a whole number. Use 0 for all records in one XML.");
                    if (limit < 0) throw new InvalidOperationException("Records per file cannot be negative.");
                    using (var folder = new FolderBrowserDialog { Description = "Select the folder for MA 1099-HC XML files", ShowNewFolderButton = true })
                    {
                        // Breaking inside the using still disposes the dialog and returns the
                        // cancelled result.
                        if (folder.ShowDialog(this) != DialogResult.OK) { result = new { cancelled = true }; break; }
                        var files = XmlFiles.Export(_project, folder.SelectedPath, limit);
                        foreach (var path in files)
                        {
                            // Each written file is checked again, against the chosen schema when
                            // there is one, and the first file with an error ends the command with
                            // an error reply.
                            var post = XmlFiles.ValidateFile(path, _xsdPath);
                            if (post.Any(n => n.Severity == "Error")) throw new InvalidOperationException("XML file created, but post-export validation reported a problem: " + post[0].Message);
                        }
                        // Remembers the final file so validateXml can default to it.
                        _lastXml = files.Last();
                        // File sizes are read back from disk after export.
                        result = new { files = files.Select(p => new { path = p, bytes = new FileInfo(p).Length }).ToList(), snapshot = Snapshot() };
                    }
                    break;
                case "chooseXsd":
                    // A cancelled dialog keeps the previous schema path.
                    using (OpenFileDialog o = new() { Filter = "XML schema (*.xsd)|*.xsd" }) if (o.ShowDialog(this) == DialogResult.OK) _xsdPath = o.FileName;
                    result = Snapshot();
                    break;
                case "validateXml":
                    string? xmlPath = _lastXml;
                    // browse:true forces the file dialog even when an exported file is remembered.
                    if (root.TryGetProperty("browse", out var browseProp) && browseProp.GetBoolean()) xmlPath = null;
                    if (string.IsNullOrWhiteSpace(xmlPath))
                    {
                        using var open = new OpenFileDialog { Filter = "XML files (*.xml)|*.xml" };
                        if (open.ShowDialog(this) != DialogResult.OK) { result = new { cancelled = true }; break; }
                        xmlPath = open.FileName;
                    }
                    var xmlNotices = XmlFiles.ValidateFile(xmlPath, _xsdPath);
                    // ok is true only when there are no notices at all, and xsd tells the UI
                    // whether a schema was used.
                    result = new { path = xmlPath, notices = xmlNotices, ok = xmlNotices.Count == 0, xsd = !string.IsNullOrEmpty(_xsdPath) };
                    break;
                case "preview":
                    // Address and print options from the request are stored before printing, so
                    // the output matches what is on screen.
                    SaveReturnAddressIfProvided(root);
                    SavePrintOptionsIfProvided(root);
                    Print(true);
                    result = new { ok = true };
                    break;
                case "print":
                    SaveReturnAddressIfProvided(root);
                    SavePrintOptionsIfProvided(root);
                    Print(false);
                    result = new { ok = true };
                    break;
                case "register":
                    // On failure License.Register supplies the message, which is returned as the
                    // error.
                    if (!License.Register(StringArg(root, "license"), _project.TaxYear, out var registerMessage)) throw new InvalidOperationException(registerMessage);
                    result = Snapshot();
                    break;
                case "about":
                    result = new
                    {
                        name = "LANRERIA 1099-HC Filing Manager", version = "1.3.2", publisher = "LANRERIA Incorporated",
                        notes = "Local Windows desktop application from 1099LANRERIA.example. Excel-only imports, MA 1099-HC XML and native Windows printing. No LibHaru."
                    };
                    break;
                default:
                    // Unrecognised commands end in the error envelope like any other exception.
                    throw new InvalidOperationException("Unknown action: " + command);
            }
            return JsonSerializer.Serialize(new { ok = true, data = result }, Jsons.Options);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, message = ex.Message }, Jsons.Options);
        }
    }

    /// <summary>
    /// The companyName key gates the whole update. Once it is present, a missing companyEin becomes
    /// "", and a tax year that is not an integer leaves the old year in place.
    /// </summary>
    private void SaveCompanyFieldsIfProvided(JsonElement root)
    {
        if (!root.TryGetProperty("companyName", out _)) return;
        _project.CompanyName = StringArg(root, "companyName"); _project.CompanyEin = StringArg(root, "companyEin");
        if (int.TryParse(StringArg(root, "taxYear"), out var year)) _project.TaxYear = year;
    }

    /// <summary>
    /// The returnName key gates the update, and every other missing key stores "". The Company*
    /// address fields double as the return mailing address.
    /// </summary>
    private void SaveReturnAddressIfProvided(JsonElement root)
    {
        if (!root.TryGetProperty("returnName", out _)) return;
        _project.ReturnName = StringArg(root, "returnName");
        _project.CompanyAddress1 = StringArg(root, "returnAddress1");
        _project.CompanyAddress2 = StringArg(root, "returnAddress2");
        _project.CompanyCity = StringArg(root, "returnCity");
        _project.CompanyState = StringArg(root, "returnState");
        _project.CompanyZip = StringArg(root, "returnZip");
    }

    /// <summary>
    /// Returns the previous value when the key is absent. Otherwise it accepts a number or numeric
    /// string, parsed in invariant culture, in the range -1 to +1 inch, rounded to 4 decimals:
    /// "0.123456" becomes 0.1235, while "1.5" and "NaN" throw.
    /// </summary>
    private static double ReadOffset(JsonElement parent, string field, double previous)
    {
        if (!parent.TryGetProperty(field, out var value)) return previous;
        if (!double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            || double.IsNaN(parsed) || double.IsInfinity(parsed) || parsed < -1 || parsed > 1)
            throw new InvalidOperationException("Each envelope adjustment must be between -1 and +1 inch.");
        return Math.Round(parsed, 4);
    }

    private void SavePrintOptionsIfProvided(JsonElement root)
    {
        // The printLayout key gates the whole update. A JSON null layout becomes "tri", and an
        // unknown value throws before anything is changed.
        if (!root.TryGetProperty("printLayout", out var layout)) return;
        var normalized = layout.GetString() ?? "tri";
        if (normalized != "tri" && normalized != "bi") throw new InvalidOperationException("Choose tri-fold or bi-fold printing.");
        // The layout is stored first so that CurrentWindowOffsets below edits the offsets of the
        // newly chosen layout.
        _project.PrintLayout = normalized;
        if (root.TryGetProperty("returnServiceRequested", out var requested))
            _project.ReturnServiceRequested = requested.ValueKind == JsonValueKind.True;

        // The offsets object belongs to the project, so the assignments below edit it directly. If
        // a later ReadOffset throws, the fields already assigned keep their new values.
        var offsets = CurrentWindowOffsets;
        if (root.TryGetProperty("printOffsets", out var values) && values.ValueKind == JsonValueKind.Object)
        {
            offsets.ReturnX = ReadOffset(values, "ReturnX", offsets.ReturnX);
            offsets.ReturnY = ReadOffset(values, "ReturnY", offsets.ReturnY);
            offsets.RecipientX = ReadOffset(values, "RecipientX", offsets.RecipientX);
            offsets.RecipientY = ReadOffset(values, "RecipientY", offsets.RecipientY);
        }
    }

    /// <summary>
    /// A missing key yields "". A non-string element yields its JSON text, so 2024 becomes "2024",
    /// and the result is trimmed.
    /// </summary>
    private static string StringArg(JsonElement root, string key) => root.TryGetProperty(key, out var v) ? v.ToString().Trim() : "";
    /// <summary>
    /// Modal Yes/No prompt owned by the form; only Yes returns true.
    /// </summary>
    private bool Confirm(string prompt) => MessageBox.Show(this, prompt, "LANRERIA 1099-HC", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    private void Import()
    {
        using OpenFileDialog open = new() { Title = "Import 1099-HC subscribers and dependents from Excel", Filter = "Excel workbooks (*.xls;*.xlsx)|*.xls;*.xlsx|Excel 97-2003 (*.xls)|*.xls|Excel workbook (*.xlsx)|*.xlsx" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        // The file is loaded before the replacement is confirmed so the prompt can show the
        // imported count, and a load failure reaches the error envelope with the project
        // untouched.
        var imported = ImportFiles.Load(open.FileName, _project.TaxYear);
        if (_project.Records.Count > 0 && !Confirm($"Replace {_project.Records.Count} current records with {imported.Records.Count} imported records?")) return;
        // Company name and EIN come from the workbook when present, otherwise from the current
        // project. The return address, layout, offsets and return-service flag always carry over
        // from the current project.
        if (string.IsNullOrWhiteSpace(imported.CompanyName)) imported.CompanyName = _project.CompanyName;
        if (string.IsNullOrWhiteSpace(imported.CompanyEin)) imported.CompanyEin = _project.CompanyEin;
        imported.ReturnName = _project.ReturnName;
        imported.CompanyAddress1 = _project.CompanyAddress1; imported.CompanyAddress2 = _project.CompanyAddress2;
        imported.CompanyCity = _project.CompanyCity; imported.CompanyState = _project.CompanyState; imported.CompanyZip = _project.CompanyZip;
        imported.PrintLayout = _project.PrintLayout;
        imported.TriFoldOffsets = _project.TriFoldOffsets;
        imported.BiFoldOffsets = _project.BiFoldOffsets;
        imported.ReturnServiceRequested = _project.ReturnServiceRequested;
        _project = imported;
        // The path is cleared so the next save asks for a file instead of overwriting the previous
        // project, and the first imported subscriber becomes the selection.
        _projectPath = null; _familyPage = 0; _familySearch = ""; _selectedSubscriberId = imported.Records.FirstOrDefault(x => x.Status == "S")?.Id;
        MessageBox.Show(this, $"Imported {imported.Records.Count} people: {imported.Records.Count(x => x.Status == "S")} subscribers and {imported.Records.Count(x => x.Status == "D")} dependents.", "Excel import complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Open()
    {
        using OpenFileDialog open = new() { Filter = "LANRERIA 1099-HC projects (*.hcproject)|*.hcproject|JSON (*.json)|*.json" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        var json = File.ReadAllText(open.FileName);
        // A JSON null document throws here, and parse errors propagate to the error envelope.
        var imported = JsonSerializer.Deserialize<HcProject>(json, Jsons.Options) ?? throw new InvalidOperationException("The project is empty or invalid.");
        using var opened = JsonDocument.Parse(json);
        // The raw JSON is checked for the key itself, so only a missing ReturnName falls back to
        // the company name, while an empty one is kept.
        if (!opened.RootElement.TryGetProperty("ReturnName", out _)) imported.ReturnName = imported.CompanyName;
        // Normalises the layout and makes sure both offset sets exist, matching the rules that
        // SavePrintOptionsIfProvided and CurrentWindowOffsets rely on.
        if (imported.PrintLayout != "bi") imported.PrintLayout = "tri";
        imported.TriFoldOffsets ??= new();
        imported.BiFoldOffsets ??= new();
        _project = imported;
        _projectPath = open.FileName;
        _familyPage = 0; _familySearch = ""; _selectedSubscriberId = imported.Records.FirstOrDefault(x => x.Status == "S")?.Id;
    }

    /// <summary>
    /// Shows a dialog when forced or when no path is known. The default name embeds the tax year,
    /// so 2024 gives "1099HC_TY2024.hcproject". The path is recorded only after the write succeeds.
    /// </summary>
    private void Save(bool forceDialog)
    {
        var path = _projectPath;
        if (forceDialog || string.IsNullOrWhiteSpace(path))
        {
            using SaveFileDialog save = new() { Filter = "LANRERIA 1099-HC projects (*.hcproject)|*.hcproject", FileName = $"1099HC_TY{_project.TaxYear}.hcproject" };
            if (save.ShowDialog(this) != DialogResult.OK) return;
            path = save.FileName;
        }
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(path!, JsonSerializer.Serialize(_project, Jsons.Options), new UTF8Encoding(false));
        _projectPath = path;
    }

    /// <summary>
    /// Copies the embedded Excel template byte for byte to the chosen path, replacing any existing
    /// file.
    /// </summary>
    private void Template()
    {
        using SaveFileDialog save = new() { Filter = "Excel workbooks (*.xlsx)|*.xlsx", FileName = "1099HC_Excel_Import_Template.xlsx" };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        using var resource = typeof(MainForm).Assembly.GetManifestResourceStream("TORVIRIA.Import.Template")
            ?? throw new InvalidOperationException("Embedded Excel import template is missing.");
        using var output = File.Create(save.FileName);
        resource.CopyTo(output);
    }

    /// <summary>
    /// Needs at least one record. Data errors and an incomplete return address only prompt, and
    /// declining cancels the job. Each family is split into slices of 4 dependents (bi-fold) or 6
    /// (tri-fold), and a family with none still gets one slice. With 13 dependents, tri-fold gives
    /// (13+5)/6 = 3 slices of 6, 6 and 1, and bi-fold gives (13+3)/4 = 4 slices.
    /// </summary>
    private void Print(bool preview)
    {
        if (_project.Records.Count == 0) throw new InvalidOperationException("Import or enter a subscriber before printing.");
        var notices = Validation.Check(_project).Where(n => n.Severity == "Error").ToList();
        if (notices.Count > 0 && !Confirm($"There are {notices.Count} filing-data errors. Print review copies anyway?")) return;
        if (string.IsNullOrWhiteSpace(_project.ReturnName) || string.IsNullOrWhiteSpace(_project.CompanyAddress1) ||
            string.IsNullOrWhiteSpace(_project.CompanyCity) || string.IsNullOrWhiteSpace(_project.CompanyState) ||
            string.IsNullOrWhiteSpace(_project.CompanyZip))
            if (!Confirm("The return mailing name or address is incomplete. Print all subscribers anyway?")) return;
        _printSlices.Clear();
        var familyGroups = XmlFiles.Families(_project);
        foreach (var family in familyGroups)
        {
            // Element 0 of each group is treated as the subscriber and the rest as its dependents.
            var subscriber = family[0];
            var deps = family.Skip(1).ToList();
            // Must match the row count PrintFormSheet draws (4 compact, 6 full) so no dependent is
            // left off a page.
            var pageCapacity = IsBiFold ? 4 : 6;
            var parts = Math.Max(1, (deps.Count + pageCapacity - 1) / pageCapacity);
            for (var i = 0; i < parts; i++)
                _printSlices.Add(new PrintSlice(subscriber, deps.Skip(i * pageCapacity).Take(pageCapacity).ToList(), i + 1, parts));
        }
        if (_printSlices.Count == 0) throw new InvalidOperationException("There are no subscribers available to print.");
        _printPageNumber = 0;
        _printer.DefaultPageSettings.Landscape = false;
        _printer.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // PaperSize dimensions are in hundredths of an inch, so 850 by 1100 is 8.5 by 11 inches.
        // The printer's Letter entry is preferred, with a custom size as the fallback.
        var letter = _printer.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Kind == PaperKind.Letter || (p.Width == 850 && p.Height == 1100));
        _printer.DefaultPageSettings.PaperSize = letter ?? new PaperSize("US Letter", 850, 1100);
        if (preview)
        {
            using var dialog = new PrintPreviewDialog { Document = _printer, Width = 1100, Height = 820 };
            dialog.ShowDialog(this);
        }
        else
        {
            using var dialog = new PrintDialog { Document = _printer, UseEXDialog = true };
            // The counter is reset again before printing, after the dialog has been used.
            if (dialog.ShowDialog(this) == DialogResult.OK) { _printPageNumber = 0; _printer.Print(); }
        }
    }

    /// <summary>
    /// Part is 1-based out of TotalParts and drives the continuation label.
    /// </summary>
    private sealed record PrintSlice(HcRecord Subscriber, List<HcRecord> Dependents, int Part, int TotalParts);
    /// <summary>
    /// Draws a bordered cell with a gray label at the top and the value below it. Both are
    /// single-line and truncated with an ellipsis, and a null value prints as empty.
    /// </summary>
    private static void Box(Graphics graphics, RectangleF area, string label, string? value, Font labelFont, Font valueFont, Pen border)
    {
        graphics.DrawRectangle(border, area.X, area.Y, area.Width, area.Height);
        using var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        graphics.DrawString(label, labelFont, Brushes.DimGray, new RectangleF(area.X + 5, area.Y + 3, area.Width - 10, 15), format);
        graphics.DrawString(value ?? "", valueFont, Brushes.Black, new RectangleF(area.X + 5, area.Y + 21, area.Width - 10, area.Height - 23), format);
    }

    /// <summary>
    /// Joins the name parts with single spaces, skipping blank ones.
    /// </summary>
    private static string FullName(HcRecord r) => string.Join(" ", new[] { r.First, r.Middle, r.Last, r.Suffix }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Converts points to hundredths of an inch (72 pt = 100 units), so 75.4 pt is about 104.7.
    /// </summary>
    private static float FromPt(float pt) => pt * 100f / 72f;
    /// <summary>
    /// Converts inches to hundredths of an inch, so an offset of 0.25 becomes 25.
    /// </summary>
    private static float FromIn(double inches) => (float)(inches * 100d);

    private static void DrawAddressLine(Graphics g, string? text, Font font, Brush ink, float leftPt, float topPt, float adjustX, float adjustY)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // GenericTypographic drops the default padding so text starts exactly at the coordinate.
        // It is cloned because the shared instance must not have its flags changed.
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.NoWrap;
        g.DrawString(text, font, ink, FromPt(leftPt) + adjustX, FromPt(topPt) + adjustY, format);
    }

    /// <summary>
    /// Draws the envelope-window sheet. The return block is shifted by the return offsets, and the
    /// recipient block and the return-service line are shifted by the recipient offsets. Lines are
    /// spaced 11.52 pt apart.
    /// </summary>
    private void PrintAddressSheet(PrintSlice slice, Graphics g)
    {
        var offsets = CurrentWindowOffsets;
        float returnX = FromIn(offsets.ReturnX), returnY = FromIn(offsets.ReturnY);
        float recipientX = FromIn(offsets.RecipientX), recipientY = FromIn(offsets.RecipientY);
        using var ink = new Font("Arial", 10.08f, FontStyle.Regular, GraphicsUnit.Point);
        var returnLines = new List<string>();
        if (!string.IsNullOrWhiteSpace(_project.ReturnName)) returnLines.Add(_project.ReturnName);
        if (!string.IsNullOrWhiteSpace(_project.CompanyAddress1)) returnLines.Add(_project.CompanyAddress1);
        if (!string.IsNullOrWhiteSpace(_project.CompanyAddress2)) returnLines.Add(_project.CompanyAddress2);
        // The city line is always added. Trimming spaces and commas turns "Boston, " into
        // "Boston", and a line that is blank after trimming is skipped by DrawAddressLine.
        returnLines.Add($"{_project.CompanyCity}, {_project.CompanyState} {_project.CompanyZip}".Trim([' ', ',']));
        for (var i = 0; i < returnLines.Count; i++)
            DrawAddressLine(g, returnLines[i], ink, Brushes.Black, 75.4f, 22.8f + i * 11.52f, returnX, returnY);

        // Placed just above the recipient block and moved with the recipient offsets, so it
        // follows that block when it is adjusted.
        if (_project.ReturnServiceRequested)
            DrawAddressLine(g, "Return Service Requested", ink, Brushes.Black, 75.4f, 137.7f, recipientX, recipientY);

        var recipientLines = new List<string> { FullName(slice.Subscriber) };
        if (!string.IsNullOrWhiteSpace(slice.Subscriber.Address1)) recipientLines.Add(slice.Subscriber.Address1!);
        if (!string.IsNullOrWhiteSpace(slice.Subscriber.Address2)) recipientLines.Add(slice.Subscriber.Address2!);
        recipientLines.Add($"{slice.Subscriber.City}, {slice.Subscriber.State} {slice.Subscriber.Zip}".Trim([' ', ',']));
        for (var i = 0; i < recipientLines.Count; i++)
            DrawAddressLine(g, recipientLines[i], ink, Brushes.Black, 75.4f, 151.9f + i * 11.52f, recipientX, recipientY);
    }

    /// <summary>
    /// Coordinates are in hundredths of an inch, so left 50 and width 750 span 0.5 to 8.0 inches.
    /// Compact mode, used for bi-fold, shrinks the fonts and spacing and draws 4 dependent rows
    /// instead of 6. Every row is always drawn, with empty boxes when the slice has fewer
    /// dependents.
    /// </summary>
    private void PrintFormSheet(PrintSlice slice, Graphics g, Rectangle bounds, bool compact)
    {
        float left = 50, y = compact ? 22 : 50, width = 750;
        using var title = new Font("Arial", compact ? 13 : 15, FontStyle.Bold);
        using var heading = new Font("Arial", compact ? 9 : 11, FontStyle.Bold);
        using var small = new Font("Arial", compact ? 7 : 8);
        using var normal = new Font("Arial", compact ? 9 : 10);
        using var note = new Font("Arial", compact ? 7.5f : 8.2f);
        using var pen = new Pen(Color.Black, .75f);
        g.DrawString("FORM MA 1099-HC", title, Brushes.Black, left + width * .24f, y);
        g.DrawString("Individual Mandate — Massachusetts Health Care Coverage", heading, Brushes.Black, left + 20, y + 28);
        g.DrawString(_project.TaxYear.ToString(), heading, Brushes.Black, left + width - 65, y + 3);
        g.DrawString("Massachusetts Department of Revenue", note, Brushes.Black, left + 20, y + (compact ? 45 : 53));
        y += compact ? 64 : 78;
        float h = compact ? 39 : 57;
        Box(g, new RectangleF(left, y, width * .62f, h), "Name of insurance company or administrator", _project.CompanyName, small, normal, pen);
        Box(g, new RectangleF(left + width * .62f, y, width * .27f, h), "FID number", _project.CompanyEin, small, normal, pen);
        Box(g, new RectangleF(left + width * .89f, y, width * .11f, h), "Corrected", slice.Subscriber.Corrected ? "X" : "", small, normal, pen);
        y += h;
        float h2 = compact ? 40 : 58;
        Box(g, new RectangleF(left, y, width * .48f, h2), "Name of subscriber", FullName(slice.Subscriber), small, normal, pen);
        Box(g, new RectangleF(left + width * .48f, y, width * .20f, h2), "Date of birth", slice.Subscriber.Dob, small, normal, pen);
        Box(g, new RectangleF(left + width * .68f, y, width * .32f, h2), "Subscriber number", slice.Subscriber.Number, small, normal, pen);
        y += h2;
        Box(g, new RectangleF(left, y, width * .49f, h2), "Street address", string.Join(" ", new[] { slice.Subscriber.Address1, slice.Subscriber.Address2 }.Where(t => !string.IsNullOrWhiteSpace(t))), small, normal, pen);
        Box(g, new RectangleF(left + width * .49f, y, width * .25f, h2), "City / town", slice.Subscriber.City, small, normal, pen);
        Box(g, new RectangleF(left + width * .74f, y, width * .1f, h2), "State", slice.Subscriber.State, small, normal, pen);
        Box(g, new RectangleF(left + width * .84f, y, width * .16f, h2), "ZIP", slice.Subscriber.Zip, small, normal, pen);
        y += h2;
        float h3 = compact ? 39 : 58;
        Box(g, new RectangleF(left, y, width * .5f, h3), "Coverage effective date", slice.Subscriber.CoverageStart, small, normal, pen);
        Box(g, new RectangleF(left + width * .5f, y, width * .5f, h3), "Coverage through date", slice.Subscriber.CoverageEnd, small, normal, pen);
        y += compact ? 45 : 68;
        g.DrawString("COVERED DEPENDENTS", heading, Brushes.Black, left, y);
        // The continuation label appears only when a family spans more than one slice.
        if (slice.TotalParts > 1) g.DrawString($"Continuation {slice.Part} of {slice.TotalParts}", note, Brushes.DimGray, left + width - 115, y + 4);
        y += compact ? 20 : 27;
        int rows = compact ? 4 : 6;
        float rowH = compact ? 44 : 54;
        for (var row = 0; row < rows; row++)
        {
            var d = row < slice.Dependents.Count ? slice.Dependents[row] : null;
            Box(g, new RectangleF(left, y, width * .29f, rowH), "Name of dependent", d is null ? "" : FullName(d), small, normal, pen);
            Box(g, new RectangleF(left + width * .29f, y, width * .16f, rowH), "Date of birth", d?.Dob ?? "", small, normal, pen);
            Box(g, new RectangleF(left + width * .45f, y, width * .20f, rowH), "Subscriber number", d?.Number ?? "", small, normal, pen);
            Box(g, new RectangleF(left + width * .65f, y, width * .175f, rowH), "Coverage effective", d?.CoverageStart ?? "", small, normal, pen);
            Box(g, new RectangleF(left + width * .825f, y, width * .175f, rowH), "Coverage through", d?.CoverageEnd ?? "", small, normal, pen);
            y += rowH;
        }
        // The full layout pins the disclaimer at 10.08 inches, while compact mode places it just
        // below the last row.
        float disclaimerY = compact ? y + 7 : 1008;
        g.DrawString("Prepared from the reporting company's records. Verify all entries before distribution.", note, Brushes.DimGray, left, disclaimerY);
        // An invalid license adds a red review-copy line under the disclaimer.
        License.Current(_project.TaxYear, out var unlocked);
        if (!unlocked) g.DrawString("DEMO / UNREGISTERED — REVIEW COPY ONLY", note, Brushes.DarkRed, left, disclaimerY + 15);
    }

    /// <summary>
    /// Saves the graphics state, moves the origin to the centre of the bounds, rotates it -32
    /// degrees and draws centred text. The finally block restores the state so later drawing is not
    /// rotated.
    /// </summary>
    private static void DrawDemoWatermark(Graphics g, Rectangle bounds)
    {
        var state = g.Save();
        try
        {
            g.TranslateTransform(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
            g.RotateTransform(-32);
            // The font size is the smaller of 110 and width/5.5, so an 850-wide page gives 154.5
            // and is capped at 110.
            using var font = new Font("Arial", Math.Min(110, bounds.Width / 5.5f), FontStyle.Bold);
            // An alpha of 86 out of 255 keeps the page content readable beneath the mark.
            using var brush = new SolidBrush(Color.FromArgb(86, 168, 28, 28));
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString("DEMO", font, brush, 0, 0, format);
        }
        finally { g.Restore(state); }
    }

    /// <summary>
    /// Display units are hundredths of an inch on printers. The translation by the hard margins
    /// makes coordinates start at the paper edge rather than at the printable area. Even page
    /// numbers print the address sheet and odd ones the form sheet of slice number/2: with 3 slices
    /// there are 6 pages, and page 4 is the address sheet of the third slice.
    /// </summary>
    private void Printer_PrintPage(object? sender, PrintPageEventArgs e)
    {
        e.Graphics!.PageUnit = GraphicsUnit.Display;
        e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
        var sliceIndex = _printPageNumber / 2;
        // Stops cleanly if the handler is called past the last slice.
        if (sliceIndex >= _printSlices.Count) { e.HasMorePages = false; return; }
        var slice = _printSlices[sliceIndex];
        if (_printPageNumber % 2 == 0) PrintAddressSheet(slice, e.Graphics);
        else PrintFormSheet(slice, e.Graphics, e.PageBounds, IsBiFold);
        License.Current(_project.TaxYear, out var unlocked);
        // The watermark covers the top half-sheet (5.5 inches) in bi-fold and the whole 11-inch
        // sheet in tri-fold.
        if (!unlocked) DrawDemoWatermark(e.Graphics, new(0, 0, 850, IsBiFold ? 550 : 1100));
        _printPageNumber++;
        // Pages continue until two per slice have been emitted.
        e.HasMorePages = _printPageNumber < _printSlices.Count * 2;
    }
}
