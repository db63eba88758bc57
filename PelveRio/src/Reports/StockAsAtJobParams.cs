/*
 * Holds the stock-as-at export options read from JSON and gives the exporter a date with no time
 * part and a cleaned branch list.
 */
using System.Text.Json;

namespace PelveRio.Reports;

public sealed class StockAsAtJobParams
{
    public DateTime? AsAtDate { get; set; }

    public List<long>? BranchIds { get; set; }

    public bool ExcludeZeroOnHand { get; set; }

    public static StockAsAtJobParams Parse(string? jparams)
    {
        if (string.IsNullOrWhiteSpace(jparams))
            return new StockAsAtJobParams();

        var opt = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        // A JSON literal null deserializes to null, so it falls back to defaults just like blank
        // input.
        return JsonSerializer.Deserialize<StockAsAtJobParams>(jparams, opt)
            ?? new StockAsAtJobParams();
    }

    public DateTime RequireAsAtDate()
    {
        if (AsAtDate is null)
            throw new ArgumentException("AsAtDate is required.");

        return AsAtDate.Value.Date;
    }

    /// <summary>
    /// Null becomes an empty list, and non-positive ids and repeats are dropped; for example [3, 0,
    /// 3, -1, 5] gives [3, 5].
    /// </summary>
    public IReadOnlyList<long> NormalizeBranchIds()
    {
        return (BranchIds ?? new List<long>())
            .Where(x => x > 0)
            .Distinct()
            .ToList();
    }
}
