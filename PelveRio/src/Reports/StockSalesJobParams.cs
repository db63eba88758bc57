/*
 * Reads stock-sales job settings from JSON and turns them into a checked date range and id arrays.
 * Parse treats blank text or a JSON null as empty settings and matches property names
 * case-insensitively; NormalizeOrThrow then requires both dates and checks their order.
 */
using System.Text.Json;

namespace PelveRio.Reports;

public sealed class StockSalesJobParams
{
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public List<long>? BranchIds { get; set; }
    public List<long>? BrandIds { get; set; }

    public static StockSalesJobParams Parse(string? jparams)
    {
        if (string.IsNullOrWhiteSpace(jparams))
            return new StockSalesJobParams();

        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<StockSalesJobParams>(jparams, opts) ?? new StockSalesJobParams();
    }

    public (DateTime From, DateTime To, DateTime ToEx, long[] BranchIds, long[] BrandIds) NormalizeOrThrow()
    {
        if (!FromDate.HasValue || !ToDate.HasValue)
            throw new InvalidOperationException("FromDate and ToDate are required for STOCK_SALES.");

        DateTime from = FromDate.Value.Date;
        DateTime to = ToDate.Value.Date;
        if (from > to)
            throw new InvalidOperationException("FromDate cannot be after ToDate.");

        // Both dates are cut to midnight and ToEx is the start of the day after To, so all of To's
        // day falls in a half-open range ending before ToEx; null or empty lists become empty
        // arrays.
        DateTime toEx = to.AddDays(1);
        long[] branchArr = BranchIds is { Count: > 0 } ? BranchIds.ToArray() : Array.Empty<long>();
        long[] brandArr = BrandIds is { Count: > 0 } ? BrandIds.ToArray() : Array.Empty<long>();

        return (from, to, toEx, branchArr, brandArr);
    }
}
