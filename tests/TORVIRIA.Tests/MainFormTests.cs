/*
 * Each test gets a new MainForm behind its own bridge, because xUnit builds a fresh class instance
 * per test, so families and settings start empty. Call serializes an anonymous object as one
 * command and checks the reply's ok flag. The tests cover family entry, search and paging,
 * company, return-address and print settings, printing through the preview dialog, validation,
 * export gating, registration and the remaining commands.
 */
using System.Drawing.Printing;
using System.Text.Json;
using System.Windows.Forms;
using TORVIRIA;
using Xunit;

namespace TORVIRIA.Tests;

// The commands as the page sends them through HostBridge.Call.
public class MainFormTests
{
    private readonly HostBridge _bridge = new(new MainForm());

    /// <summary>
    /// When ok is expected false, the reply's message is returned instead of data, so callers can
    /// assert on error text. A mismatch prints the whole reply.
    /// </summary>
    private JsonElement Call(object message, bool ok = true)
    {
        var reply = JsonDocument.Parse(_bridge.Call(JsonSerializer.Serialize(message))).RootElement;
        Assert.True(reply.GetProperty("ok").GetBoolean() == ok, reply.ToString());
        return ok ? reply.GetProperty("data") : reply.GetProperty("message");
    }

    private void EnterFamily(string number)
    {
        var company = new { companyName = "Acme Health", companyEin = "04-1234567", taxYear = "2025" };
        Call(new { cmd = "newFamily" });
        Call(new { cmd = "saveSubscriber", company.companyName, company.companyEin, company.taxYear, record = new { First = "Ann", Last = "Smith", Number = number, Dob = "1980-02-03", Address1 = "1 Main St", City = "Boston", State = "MA", Zip = "02110", CoverageStart = "2025-01-01", CoverageEnd = "2025-12-31" } });
        Call(new { cmd = "saveDependent", company.companyName, company.companyEin, company.taxYear, record = new { First = "Tom", Last = "Smith", Number = "D-" + number, Dob = "2010-03-04", CoverageStart = "2025-01-01", CoverageEnd = "2025-12-31" } });
    }

    [Fact]
    public void FamiliesAreEnteredSelectedSearchedAndPaged()
    {
        EnterFamily("S1");
        var snap = Call(new { cmd = "snapshot" });
        Assert.Equal("Acme Health", snap.GetProperty("companyName").GetString());
        Assert.Equal(1, snap.GetProperty("families").GetInt32());
        Assert.Equal("Tom", snap.GetProperty("dependentsList")[0].GetProperty("First").GetString());
        Assert.Equal("S1", snap.GetProperty("dependentsList")[0].GetProperty("ParentNumber").GetString());
        Assert.Equal(1, snap.GetProperty("familyList")[0].GetProperty("dependents").GetInt32());
        // A dependent numbered "s1" clashes with subscriber S1. Uniqueness is checked across
        // subscribers and dependents and ignores case.
        Assert.Contains("dependent number must be unique", Call(new { cmd = "saveDependent", record = new { Number = "s1" } }, false).GetString(), StringComparison.OrdinalIgnoreCase);

        // Brings the total to 41 families.
        for (var i = 2; i <= 41; i++) EnterFamily("S" + i);
        var page = Call(new { cmd = "snapshot", familyPage = 5 });
        // Page 5 does not exist, so it is clamped. 41 families make 2 pages with 1 family on the
        // last page, which means 40 per page. Pages are counted from zero, so the last page is 1.
        Assert.Equal((1, 2, 1, 41), (page.GetProperty("familyPage").GetInt32(), page.GetProperty("familyPages").GetInt32(), page.GetProperty("familyList").GetArrayLength(), page.GetProperty("totalFamilies").GetInt32()));
        // The search ignores case. Only family S17 matches "s17", since D-S17 belongs to the same
        // family.
        var found = Call(new { cmd = "snapshot", search = "s17" });
        Assert.Equal(1, found.GetProperty("totalFamilies").GetInt32());
        var id = found.GetProperty("familyList")[0].GetProperty("id").GetString();
        var selected = Call(new { cmd = "selectFamily", id });
        Assert.Equal("S17", selected.GetProperty("subscriber").GetProperty("Number").GetString());
        Assert.Equal("D-S17", selected.GetProperty("dependentsList")[0].GetProperty("Number").GetString());
        // An unknown family id gives a failure reply.
        Call(new { cmd = "selectFamily", id = "nobody" }, false);
    }

    [Fact]
    public void CompanyReturnAddressAndPrintOptionsAreKept()
    {
        // The EIN is accepted without its dash, and the year is sent as a string.
        Call(new { cmd = "setCompany", companyName = "Acme", companyEin = "041234567", taxYear = "2024" });
        Call(new { cmd = "setReturnAddress", returnName = "Acme Mail", returnAddress1 = "9 Elm", returnAddress2 = "", returnCity = "Salem", returnState = "MA", returnZip = "01970" });
        // setPrintOptions returns the snapshot. Offsets that are left out keep their defaults.
        var snap = Call(new { cmd = "setPrintOptions", printLayout = "bi", returnServiceRequested = true, printOffsets = new { ReturnX = 0.25, RecipientY = -1 } });
        Assert.Equal((2024, "Acme Mail", "Salem"), (snap.GetProperty("taxYear").GetInt32(), snap.GetProperty("returnName").GetString(), snap.GetProperty("returnCity").GetString()));
        Assert.Equal(("bi", true), (snap.GetProperty("printLayout").GetString(), snap.GetProperty("returnServiceRequested").GetBoolean()));
        Assert.Equal((0.25, -1.0), (snap.GetProperty("printOffsets").GetProperty("ReturnX").GetDouble(), snap.GetProperty("printOffsets").GetProperty("RecipientY").GetDouble()));
        // Each offset must lie within -1 to +1 inches, so 1.5 is refused.
        Assert.Contains("between -1 and +1", Call(new { cmd = "setPrintOptions", printLayout = "bi", printOffsets = new { ReturnY = 1.5 } }, false).GetString());
        // After this tri request, which sends no offsets, ReturnX reads 0 again rather than the
        // earlier 0.25.
        Assert.Equal(0.0, Call(new { cmd = "setPrintOptions", printLayout = "tri" }).GetProperty("printOffsets").GetProperty("ReturnX").GetDouble());
    }

    [Fact]
    public void PreviewedStatementsPrintAcrossTheLetterPage()
    {
        EnterFamily("S1");
        Call(new { cmd = "setReturnAddress", returnName = "Acme Mail", returnAddress1 = "9 Elm", returnCity = "Salem", returnState = "MA", returnZip = "01970" });
        // The printer writes its PostScript output into this temp file.
        var file = Path.GetTempFileName();
        // preview blocks inside Call until its dialog closes. This timer keeps ticking on the
        // dialog's message loop, finds the open dialog, prints it to the file with
        // StandardPrintController so no progress window appears, and then closes the dialog so
        // Call can return.
        using var timer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<PrintPreviewDialog>().FirstOrDefault() is not { } dialog) return;
            // Stops the timer before printing, so a tick during Print cannot start a second print.
            timer.Stop();
            dialog.Document.PrinterSettings.PrintToFile = true;
            dialog.Document.PrinterSettings.PrintFileName = file;
            dialog.Document.PrintController = new StandardPrintController();
            dialog.Document.Print();
            dialog.Close();
        };
        Call(new { cmd = "preview" });
        // The form's boxes end 8 inches across the page: 576 points in the printed PostScript.
        var pages = File.ReadAllLines(file).Where(l => l.StartsWith("%%PageBoundingBox:")).ToList();
        // One family produces two printed pages.
        Assert.Equal(2, pages.Count);
        // The fourth field of the bounding box is the right edge. 570–612 brackets the expected
        // 576 and stays within the 8.5-inch page width of 612 points.
        Assert.InRange(int.Parse(pages[1].Split(' ')[3]), 570, 612);
    }

    [Fact]
    public void ValidateXmlRegisterAndAbout()
    {
        // With no records yet, export fails on the missing records before any license check.
        Call(new { cmd = "setCompany", companyName = "", companyEin = "1", taxYear = "2025" });
        Assert.Contains("Add or import", Call(new { cmd = "xml", limit = 0 }, false).GetString());
        EnterFamily("S1");
        var notices = Call(new { cmd = "validate" });
        Assert.Equal(0, notices.GetProperty("total").GetInt32());

        // Once the data validates cleanly, export is still refused while the program is
        // unregistered.
        Assert.Contains("Demo Mode does not allow", Call(new { cmd = "xml", limit = 0 }, false).GetString());
        // 512 hex characters are 256 signature bytes. The format passes, but the signature does
        // not match this machine.
        Assert.Contains("not valid for this computer", Call(new { cmd = "register", license = "HC2025-" + new string('A', 512) }, false).GetString());
        // "12345" fails the passcode pattern before any signature check.
        Assert.Contains("not a 1099-HC passcode", Call(new { cmd = "register", license = "12345" }, false).GetString());
        var snap = Call(new { cmd = "snapshot" });
        Assert.StartsWith("Demo Mode", snap.GetProperty("license").GetString());
        Assert.False(snap.GetProperty("valid").GetBoolean());
        // Neither failed registration changed the license state, so it is still in Demo Mode.
        Assert.StartsWith("Demo Mode", License.Current(2025, out var valid));
        Assert.False(valid);

        Assert.Equal("1.3.2", Call(new { cmd = "about" }).GetProperty("version").GetString());
        // An unrecognized cmd gives a failure reply rather than an exception.
        Assert.Contains("Unknown action", Call(new { cmd = "nothing" }, false).GetString());
    }
}
