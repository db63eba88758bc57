/*
 * Holds the filters for a custom stock report as read from a JSON job-parameter string, and turns
 * them into the forms the report uses. Parse builds the object, and the two Normalize methods
 * clean the field list and check the on-hand threshold.
 */
using System.Text.Json;

namespace PelveRio.Reports;

public sealed class StockReportBuilderJobParams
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

    public decimal? MinOnHand { get; set; }
    public bool CompareOnHand { get; set; }
    public bool ExcludeZeroOnHand { get; set; }

    /// <summary>
    /// Blank input, or the JSON literal null, yields an instance with all defaults. Property names
    /// match case-insensitively, and malformed JSON makes Deserialize throw JsonException.
    /// </summary>
    public static StockReportBuilderJobParams Parse(string? jparams)
    {
        if (string.IsNullOrWhiteSpace(jparams))
            return new StockReportBuilderJobParams();

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        return JsonSerializer.Deserialize<StockReportBuilderJobParams>(jparams, options)
               ?? new StockReportBuilderJobParams();
    }

    /// <summary>
    /// Drops blank entries, trims the rest and removes case-insensitive duplicates, keeping the
    /// first spelling. For example, [" Qty ", "qty", ""] becomes ["Qty"].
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
    /// When CompareOnHand is false, MinOnHand is ignored and (false, 0) is returned. When it is
    /// true, a missing MinOnHand throws instead of defaulting.
    /// </summary>
    public (bool compare, decimal minOnHand) NormalizeMinOnHand()
    {
        if (!CompareOnHand)
            return (false, 0);

        if (MinOnHand is null)
            throw new ArgumentException("MinOnHand is required when CompareOnHand is true.");

        return (true, MinOnHand.Value);
    }
}
