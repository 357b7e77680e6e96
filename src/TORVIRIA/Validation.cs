/*
 * Checks a project and returns all problems found as a list of notices, without stopping at the
 * first one. Company fields are checked once. Then each record is checked for a name, a number
 * used by no other record, and a birth date and coverage dates in exact yyyy-MM-dd form that fall
 * inside the tax year. Subscribers also need address fields, and dependents need a known parent.
 * Overlapping spans and a state other than MA only raise warnings.
 */
using System.Globalization;

namespace TORVIRIA;

public static class Validation
{
    public static List<Notice> Check(HcProject project)
    {
        var notices = new List<Notice>();
        void Error(string message) => notices.Add(new Notice("Error", message));
        if (string.IsNullOrWhiteSpace(project.CompanyName)) Error("Enter the insurance company or administrator name.");
        // Hyphens are removed before the test, so "12-3456789" and "123456789" both pass, but
        // spaces or other separators fail.
        if (!(project.CompanyEin.Replace("-", "") is { Length: 9 } fid && fid.All(char.IsDigit))) Error("The FID must be 9 digits.");
        if (project.TaxYear < 2017 || project.TaxYear > 2099) Error($"Tax year {project.TaxYear} is outside 2017–2099.");
        // Holds subscriber numbers only, compared without case, so a dependent's ParentNumber
        // "ab1" finds subscriber "AB1".
        var subscriberNumbers = new HashSet<string>(project.Records.Where(x => x.Status == "S").Select(x => x.Number), StringComparer.OrdinalIgnoreCase);
        // Counts every record, dependents included, so a dependent that reuses its subscriber's
        // number gets the duplicate error, and so does the subscriber.
        var numberCounts = project.Records.GroupBy(x => x.Number, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        foreach (var r in project.Records)
        {
            // Builds the label used in messages, e.g. "Dependent Ann Lee (D7)"; the parentheses
            // are left out when the number is empty.
            var who = $"{(r.Status == "S" ? "Subscriber" : "Dependent")} {$"{r.First} {r.Last}".Trim()}{(r.Number.Length > 0 ? $" ({r.Number})" : "")}";
            void Bad(string problem) => Error($"{who}: {problem}");
            if (string.IsNullOrWhiteSpace(r.First) || string.IsNullOrWhiteSpace(r.Last)) Bad("first and last name are required.");
            if (string.IsNullOrWhiteSpace(r.Number)) Bad("the subscriber number is required.");
            else if (numberCounts[r.Number] > 1) Bad("the subscriber number is used by another person.");
            if (!IsDate(r.Dob, out _)) Bad("the date of birth is missing or not a valid date (yyyy-MM-dd).");
            // Both dates are parsed before anything is reported, so each missing or bad one gets
            // its own message.
            bool hasStart = IsDate(r.CoverageStart, out var start), hasEnd = IsDate(r.CoverageEnd, out var end);
            if (!hasStart) Bad("the coverage effective date is missing or not a valid date.");
            if (!hasEnd) Bad("the coverage through date is missing or not a valid date.");
            var spans = new List<(DateTime Start, DateTime End)>();
            // Only a correctly ordered span that lies wholly inside the tax year goes on to the
            // overlap check.
            if (hasStart && hasEnd)
            {
                if (start > end) Bad("coverage starts after it ends.");
                else if (start.Year != project.TaxYear || end.Year != project.TaxYear) Bad($"coverage is outside tax year {project.TaxYear}.");
                else spans.Add((start, end));
            }
            // Skip(1) drops the first span, CoverageStart–CoverageEnd, which is checked above from
            // the raw fields; the extra spans are checked after normalization.
            foreach (var span in Spans(r).Skip(1))
            {
                // A lone date with no colon splits into one part, and "a:b:c" splits into three;
                // both fail the Length test.
                if (span.Length != 2 || !IsDate(span[0], out var s) || !IsDate(span[1], out var e) || s > e) Bad($"the extra coverage span \"{string.Join(":", span)}\" is not start:end.");
                else if (s.Year != project.TaxYear || e.Year != project.TaxYear) Bad($"the extra coverage span {span[0]}:{span[1]} is outside tax year {project.TaxYear}.");
                else spans.Add((s, e));
            }
            // Only subscribers carry a mailing address; a dependent must instead name an existing
            // subscriber.
            if (r.Status == "S")
            {
                if (string.IsNullOrWhiteSpace(r.Address1)) Bad("the street address is required.");
                if (string.IsNullOrWhiteSpace(r.City)) Bad("the city is required.");
                if (!(r.State.Length == 2 && r.State.All(char.IsLetter))) Bad("the state must be a two-letter code.");
                // Must be digits only, so "12345" and "123456789" pass, but "12345-6789" fails.
                if (!(r.Zip.Length is 5 or 9 && r.Zip.All(char.IsDigit))) Bad("the ZIP code must be 5 or 9 digits.");
            }
            else if (!subscriberNumbers.Contains(r.ParentNumber)) Bad($"no subscriber has number {r.ParentNumber}.");
            // Tuples sort by start, then by end, so any overlap shows up between neighbours in the
            // sorted list.
            spans.Sort();
            // A shared day counts as an overlap: a span ending on day 90 and the next one starting
            // on day 90 raise the warning.
            if (spans.Zip(spans.Skip(1), (a, b) => b.Start <= a.End).Any(x => x)) notices.Add(new Notice("Warning", $"{who}: coverage spans overlap."));
            // Any other well-formed code gives a warning, not an error; the comparison ignores
            // case.
            if (r.Status == "S" && r.State.Length == 2 && !r.State.Equals("MA", StringComparison.OrdinalIgnoreCase)) notices.Add(new Notice("Warning", $"{who}: the state is {r.State}, not MA."));
        }
        return notices;
    }

    // The coverage spans of a person: CoverageStart–CoverageEnd first, then each "start:end" of ExtraSpans
    // (separated by ';'), each date normalized as ImportFiles does.
    public static List<string[]> Spans(HcRecord r) =>
        new[] { new[] { r.CoverageStart, r.CoverageEnd } }
            .Concat(r.ExtraSpans.Split(';').Where(s => s.Trim().Length > 0).Select(s => s.Split(':')))
            .Select(span => span.Select(ImportFiles.NormalizeDate).ToArray()).ToList();

    /// <summary>
    /// Accepts only this exact pattern, so a one-digit month or day, or a trailing time, makes the
    /// parse fail.
    /// </summary>
    private static bool IsDate(string text, out DateTime date) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
