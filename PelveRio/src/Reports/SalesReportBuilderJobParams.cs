/*
 * Holds the filters of a sales report request as read from a JSON job-parameter string, and turns
 * them into the forms SalesReportBuilderSql uses: a cleaned field list and a checked date range.
 */
using System.Text.Json;

namespace PelveRio.Reports;

public sealed class SalesReportBuilderJobParams
{
    public List<string>? SelectedFields { get; set; }

    public List<long>? SupplierIds { get; set; }
    public List<long>? BrandIds { get; set; }
    public List<long>? CategoryIds { get; set; }
    public List<long>? GroupIds { get; set; }
    public List<long>? SubGroupIds { get; set; }
    public List<long>? ColourIds { get; set; }
    public List<long>? SizeIds { get; set; }
    public List<long>? SeasonIds { get; set; }
    public List<long>? StyleIds { get; set; }
    public List<long>? BranchIds { get; set; }

    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }

    public bool CompareSold { get; set; }
    public decimal? SoldLessOrEqual { get; set; }

    public List<string>? InvoiceTypes { get; set; }

    /// <summary>
    /// Blank input, or the JSON literal null, yields an instance with all defaults. Property names
    /// match case-insensitively, and malformed JSON makes Deserialize throw JsonException.
    /// </summary>
    public static SalesReportBuilderJobParams Parse(string? jparams)
    {
        if (string.IsNullOrWhiteSpace(jparams))
            return new SalesReportBuilderJobParams();

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<SalesReportBuilderJobParams>(jparams, options)
               ?? new SalesReportBuilderJobParams();
    }

    /// <summary>
    /// Drops blank entries, trims the rest and removes case-insensitive duplicates, keeping the
    /// first spelling.
    /// </summary>
    public IReadOnlyList<string> NormalizeSelectedFields()
    {
        return (SelectedFields ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Both dates are required and cut to midnight; the range is inclusive, so From may equal To
    /// but not follow it.
    /// </summary>
    public (DateTime from, DateTime to) NormalizeRange()
    {
        if (FromDate is null || ToDate is null)
            throw new ArgumentException("Sales report requires FromDate and ToDate.");

        var from = FromDate.Value.Date;
        var to = ToDate.Value.Date;
        if (from > to)
            throw new ArgumentException("FromDate cannot be after ToDate.");

        return (from, to);
    }
}
