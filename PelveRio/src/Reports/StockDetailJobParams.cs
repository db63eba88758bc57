/*
 * Reads the stock detail options from JSON and ensures Type is one of three accepted report kinds,
 * with quantity as the fallback.
 */
using System.Text.Json;

namespace PelveRio.Reports;

public sealed class StockDetailJobParams
{
    public string Type { get; set; } = "quantity";

    public List<long>? BranchIds { get; set; }
    public List<long>? BrandIds { get; set; }
    public List<long>? CategoryIds { get; set; }
    public List<long>? GroupIds { get; set; }
    public List<long>? SubGroupIds { get; set; }

    public static StockDetailJobParams Parse(string? jparams)
    {
        if (string.IsNullOrWhiteSpace(jparams))
            return new StockDetailJobParams();

        var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var req = JsonSerializer.Deserialize<StockDetailJobParams>(jparams, opt)
            ?? new StockDetailJobParams();
        // A JSON null for type arrives as null and becomes quantity; spaces around the value are
        // trimmed before it is checked.
        req.Type = (req.Type ?? "quantity").Trim();

        if (!IsValidType(req.Type))
            req.Type = "quantity";

        return req;
    }

    /// <summary>
    /// Matching ignores case, so "VALUE" passes and is kept with the casing it was given.
    /// </summary>
    public static bool IsValidType(string type)
    {
        return type.Equals("quantity", StringComparison.OrdinalIgnoreCase)
            || type.Equals("value", StringComparison.OrdinalIgnoreCase)
            || type.Equals("supplierRef", StringComparison.OrdinalIgnoreCase);
    }
}
