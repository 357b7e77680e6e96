/*
 * Builds projects in memory and checks what Validation.Check reports, filtered by severity.
 * Subscriber starts from a record that passes every rule and applies one change, so each case
 * differs only in the fields it sets. Messages joins the texts in the order Check yields them, so
 * the exact-sequence asserts also fix the order of records and rules.
 */
using TORVIRIA;
using Xunit;

namespace TORVIRIA.Tests;

public class ValidationTests
{
    private static HcProject Project(params HcRecord[] records)
    {
        var project = new HcProject { TaxYear = 2025, CompanyName = "Acme", CompanyEin = "04-1234567" };
        project.Records.AddRange(records);
        return project;
    }

    private static HcRecord Subscriber(Action<HcRecord>? change = null)
    {
        var r = new HcRecord { Status = "S", First = "Ann", Last = "Smith", Number = "S1", Dob = "1980-02-03", Address1 = "1 Main St", City = "Boston", State = "MA", Zip = "02110", CoverageStart = "2025-01-01", CoverageEnd = "2025-12-31" };
        change?.Invoke(r);
        return r;
    }

    private static string Messages(HcProject project, string severity) =>
        string.Join("\n", Validation.Check(project).Where(n => n.Severity == severity).Select(n => n.Message));

    [Fact]
    public void CompanyRules()
    {
        // A single unchanged subscriber raises no notices of any severity.
        Assert.Empty(Validation.Check(Project(Subscriber())));
        var project = Project(Subscriber());
        project.CompanyName = " ";
        // A whitespace-only name counts as missing, an EIN with too few digits fails the FID rule,
        // and 2016 is below the accepted year range.
        project.CompanyEin = "04-12345";
        project.TaxYear = 2016;
        var errors = Messages(project, "Error");
        Assert.Contains("company", errors);
        Assert.Contains("FID", errors);
        Assert.Contains("2017–2099", errors);
    }

    [Fact]
    public void PersonRulesNameThePerson()
    {
        // Four records: S1 with blank and malformed fields, "s1" clashing with S1 and with
        // reversed coverage, S3 with bad spans, and a dependent with no number, 2024 coverage and
        // a parent S9 that does not exist.
        var errors = Messages(Project(
            Subscriber(r => { r.First = ""; r.Dob = "1980-13-01"; r.State = "Mass"; r.Zip = "0211"; r.Address1 = null; r.City = ""; }),
            Subscriber(r => { r.Number = "s1"; r.CoverageStart = "2025-05-01"; r.CoverageEnd = "2025-04-01"; }),
            Subscriber(r => { r.Number = "S3"; r.CoverageStart = ""; r.CoverageEnd = "2026-01-31"; r.ExtraSpans = "2025-01-01;2024-01-01:2024-02-01"; }),
            new HcRecord { Status = "D", First = "Tom", Last = "Smith", Number = "", Dob = "2010-01-01", CoverageStart = "2024-01-01", CoverageEnd = "2024-12-31", ParentNumber = "S9" }), "Error").Split('\n');
        // Records are reported in list order, and within each record the name, number, birth date,
        // address, city, state and ZIP come before coverage. The first label drops the blank first
        // name. Both S1 and s1 get the duplicate error. The dependent gets no address errors.
        Assert.Equal(new[]
        {
            "Subscriber Smith (S1): first and last name are required.",
            "Subscriber Smith (S1): the subscriber number is used by another person.",
            "Subscriber Smith (S1): the date of birth is missing or not a valid date (yyyy-MM-dd).",
            "Subscriber Smith (S1): the street address is required.",
            "Subscriber Smith (S1): the city is required.",
            "Subscriber Smith (S1): the state must be a two-letter code.",
            "Subscriber Smith (S1): the ZIP code must be 5 or 9 digits.",
            "Subscriber Ann Smith (s1): the subscriber number is used by another person.",
            "Subscriber Ann Smith (s1): coverage starts after it ends.",
            "Subscriber Ann Smith (S3): the coverage effective date is missing or not a valid date.",
            "Subscriber Ann Smith (S3): the extra coverage span \"2025-01-01\" is not start:end.",
            "Subscriber Ann Smith (S3): the extra coverage span 2024-01-01:2024-02-01 is outside tax year 2025.",
            "Dependent Tom Smith: the subscriber number is required.",
            "Dependent Tom Smith: coverage is outside tax year 2025.",
            "Dependent Tom Smith: no subscriber has number S9.",
        }, errors);
    }

    [Fact]
    public void OverlappingSpansAndOutOfStateAreWarnings()
    {
        // NH only warns. Extra spans are split on ';', with spaces trimmed and mixed date formats
        // accepted. The full-year main span overlaps both extra spans, yet only one overlap
        // warning results.
        var project = Project(Subscriber(r => { r.State = "NH"; r.ExtraSpans = "12/1/2025:12/31/2025; 2025-02-01:2025-03-01"; }));
        Assert.Empty(Messages(project, "Error"));
        // The overlap warning comes before the state warning.
        Assert.Equal("Subscriber Ann Smith (S1): coverage spans overlap.\nSubscriber Ann Smith (S1): the state is NH, not MA.", Messages(project, "Warning"));
        // Main coverage now ends 2025-01-31 and the extra span starts 2025-02-01, so touching
        // spans do not count as an overlap.
        project.Records[0].CoverageEnd = "2025-01-31";
        project.Records[0].ExtraSpans = "2025-02-01:2025-03-01";
        Assert.Equal("Subscriber Ann Smith (S1): the state is NH, not MA.", Messages(project, "Warning"));
    }
}
