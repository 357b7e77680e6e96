/*
 * Holds one filing project in memory: company details, envelope print settings and one flat list
 * of people. Subscribers and dependents share that list, and each dependent points to its
 * subscriber through ParentNumber. Validation and XML export read these objects directly.
 */
using System.Text.Json;

namespace TORVIRIA;

public sealed class HcProject
{
    /// <summary>
    /// Defaults to the calendar year before the one on the local clock when the project is created.
    /// </summary>
    public int TaxYear { get; set; } = DateTime.Today.Year - 1;
    public string CompanyName { get; set; } = "";
    public string CompanyEin { get; set; } = "";
    public string ReturnName { get; set; } = "";
    public string CompanyAddress1 { get; set; } = "";
    public string CompanyAddress2 { get; set; } = "";
    public string CompanyCity { get; set; } = "";
    public string CompanyState { get; set; } = "";
    public string CompanyZip { get; set; } = "";
    public string PrintLayout { get; set; } = "tri";
    public WindowOffsets? TriFoldOffsets { get; set; }
    public WindowOffsets? BiFoldOffsets { get; set; }
    public bool ReturnServiceRequested { get; set; }
    public List<HcRecord> Records { get; set; } = new();
}

public sealed class HcRecord
{
    /// <summary>
    /// Each new record gets a fresh GUID written as 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// "S" marks a subscriber. Validation treats any other value as a dependent, but export takes
    /// only "S" and "D", so other values are never written.
    /// </summary>
    public string Status { get; set; } = "S";
    public bool Corrected { get; set; }
    public bool Deleted { get; set; }
    public string First { get; set; } = "";
    public string Middle { get; set; } = "";
    public string Last { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Dob { get; set; } = "";
    public string Number { get; set; } = "";
    /// <summary>
    /// Unlike the other text fields this can be null; export writes an empty element in that case.
    /// </summary>
    public string? Address1 { get; set; }
    public string? Address2 { get; set; }
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Zip { get; set; } = "";
    public string CoverageStart { get; set; } = "";
    public string CoverageEnd { get; set; } = "";
    public string ExtraSpans { get; set; } = "";
    /// <summary>
    /// For a dependent, the Number of its subscriber, matched without regard to case.
    /// </summary>
    public string ParentNumber { get; set; } = "";
}

// Envelope window adjustments, in inches.
public sealed class WindowOffsets
{
    public double ReturnX { get; set; }
    public double ReturnY { get; set; }
    public double RecipientX { get; set; }
    public double RecipientY { get; set; }
}

/// <summary>
/// The shown code uses only "Error" and "Warning" as the severity.
/// </summary>
public sealed record Notice(string Severity, string Message);

public static class Jsons
{
    // Property names stay as declared; reading ignores case.
    public static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
}
