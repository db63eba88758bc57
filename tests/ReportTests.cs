/*
 * Reads each exported workbook back as formatted text and checks row counts, filters and computed
 * values against the tenant seed rows. Cells are found by header name, so column order can change
 * without breaking the checks.
 */
using ClosedXML.Excel;
using PelveRio.Reports;

namespace PelveRio.Tests;

/// <summary>
/// Each report as the runner dispatches it: its own Parse on a job's JSON, then ExportAsync on the
/// seeded tenant database, then the workbook read back.
/// </summary>
[Collection("db")]
public sealed class ReportTests(Databases db)
{
    private static string NewPath() => Path.Combine(Path.GetTempPath(), "pelverio-tests", Guid.NewGuid() + ".xlsx");

    /// <summary>
    /// Row 0 is the header. Each row is read from column 1 to the last used column as displayed
    /// text, with blank cells as empty strings.
    /// </summary>
    private static List<string[]> ReadSheet(string path, string sheet)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(sheet);
        return ws.RangeUsed()!.Rows()
            .Select(r => r.Cells(1, ws.LastColumnUsed()!.ColumnNumber()).Select(c => c.GetFormattedString()).ToArray())
            .ToList();
    }

    /// <summary>
    /// The header match ignores case; an unknown header gives index -1 and indexing then throws.
    /// </summary>
    private static string Col(List<string[]> rows, int row, string header) =>
        rows[row][Array.FindIndex(rows[0], h => h.Equals(header, StringComparison.OrdinalIgnoreCase))];

    [Fact]
    public async Task StockAge_filters_branch_and_writes_movements()
    {
        var path = NewPath();
        using var conn = db.OpenTenant();
        await StockAgeXlsxReport.ExportAsync(conn, StockAgeParams.ParseBranchIds("[1]"), path, default);

        var rows = ReadSheet(path, "StockAge");
        // The header plus the two products stocked at branch 1.
        Assert.Equal(3, rows.Count);
        Assert.Equal(["6001", "6002"], [Col(rows, 1, "ean"), Col(rows, 2, "ean")]);
        Assert.Equal("5", Col(rows, 1, "qtygrv"));
        Assert.Equal("1", Col(rows, 1, "qtyibtout"));
        Assert.Equal("2", Col(rows, 1, "qtysold"));
        Assert.Equal("4", Col(rows, 1, "onhand"));
        Assert.Equal("2", Col(rows, 1, "weeksexpgrv"));

        // A bare file name puts the export in the working directory, so that file is deleted
        // afterwards.
        var bare = Guid.NewGuid() + ".xlsx";
        await StockAgeXlsxReport.ExportAsync(conn, [1], bare, default);
        Assert.Equal(3, ReadSheet(bare, "StockAge").Count);
        File.Delete(bare);
    }

    [Fact]
    public async Task SalesReportBuilder_sums_quantity_per_description_within_brand_filter()
    {
        var path = NewPath();
        var request = SalesReportBuilderJobParams.Parse(
            """{"branchIds":[1],"brandIds":[1],"selectedFields":["description","quantity"],"fromDate":"2026-03-01","toDate":"2026-03-31"}""");
        using var conn = db.OpenTenant();
        await SalesReportBuilderXlsxReport.ExportAsync(conn, request, path, default);

        var rows = ReadSheet(path, "Sales");
        // Only the shirt is brand 1, so one row with the 2 sold on its invoice line.
        Assert.Equal(2, rows.Count);
        Assert.Equal("Shirt", Col(rows, 1, "description"));
        Assert.Equal("2", Col(rows, 1, "quantity"));
    }

    [Fact]
    public async Task StockReportBuilder_groups_by_branch_and_item()
    {
        var path = NewPath();
        var request = StockReportBuilderJobParams.Parse("""{"selectedFields":["branch","description","onHand"],"branchIds":[1]}""");
        using var conn = db.OpenTenant();
        await StockReportBuilderXlsxReport.ExportAsync(conn, request, path, default);

        var rows = ReadSheet(path, "Stock");
        Assert.Equal(3, rows.Count);
        Assert.Equal(["Jeans", "Shirt"], [Col(rows, 1, "description"), Col(rows, 2, "description")]);
        Assert.Equal(["2", "4"], [Col(rows, 1, "onhand"), Col(rows, 2, "onhand")]);
        Assert.Equal("Main Street", Col(rows, 1, "branch"));
        // The company column is written even though only branch, description and on-hand were
        // selected.
        Assert.Equal("Acme Retail", Col(rows, 1, "company"));
    }

    [Fact]
    public async Task StockDetail_totals_item_and_splits_it_by_branch()
    {
        var path = NewPath();
        var request = StockDetailJobParams.Parse("""{"type":"supplierRef","brandIds":[1]}""");
        using var conn = db.OpenTenant();
        await StockDetailXlsxReport.ExportAsync(conn, request, path, default);

        var main = ReadSheet(path, "StockDetail");
        // The brand filter leaves the shirt: 4 + 3 on hand is 7, and 7 at a last cost of 7 gives
        // 49.
        Assert.Equal(2, main.Count);
        Assert.Equal("SR-10", Col(main, 1, "SuppRef"));
        Assert.Equal("7", Col(main, 1, "OnHand"));
        Assert.Equal("49", Col(main, 1, "LastCostValue"));
        var byBranch = ReadSheet(path, "ByBranch");
        Assert.Equal(["Harbour", "Main Street"], [Col(byBranch, 1, "Branch"), Col(byBranch, 2, "Branch")]);
        Assert.Equal(["3", "4"], [Col(byBranch, 1, "OnHand"), Col(byBranch, 2, "OnHand")]);
    }

    [Fact]
    public async Task StockSales_sets_stock_beside_sales_and_totals_them()
    {
        var path = NewPath();
        var request = StockSalesJobParams.Parse("""{"fromDate":"2026-03-01","toDate":"2026-03-31","branchIds":[1]}""");
        using var conn = db.OpenTenant();
        await StockSalesXlsxReport.ExportAsync(conn, request, path, default);

        var rows = ReadSheet(path, "StockSales");
        // Quantities show two decimals. Totals has a label in column 1 and a value in column 2:
        // branch 1 on hand is 4 + 2 = 6, and TotalAt is 34.5 + 46 = 80.50.
        Assert.Equal(3, rows.Count);
        Assert.Equal(["6001", "6002"], [Col(rows, 1, "Ean"), Col(rows, 2, "Ean")]);
        Assert.Equal(["2.00", "1.00"], [Col(rows, 1, "QtySold"), Col(rows, 2, "QtySold")]);
        Assert.Equal("Brand B", Col(rows, 2, "Brand"));
        var totals = ReadSheet(path, "Totals");
        Assert.Equal("6.00", totals.Single(r => r[0] == "OnHand")[1]);
        Assert.Equal("80.50", totals.Single(r => r[0] == "TotalAt")[1]);
    }

    [Fact]
    public async Task StockAsAt_reads_one_date_without_zero_rows()
    {
        var path = NewPath();
        // Only snapshots of the requested date are read, despite its time of day.
        // excludeZeroOnHand drops the jeans at 0, which leaves the shirt at each branch.
        var request = StockAsAtJobParams.Parse("""{"asAtDate":"2026-03-01T15:30:00","excludeZeroOnHand":true}""");
        using var conn = db.OpenTenant();
        await StockAsAtXlsxReport.ExportAsync(conn, request, path, default);

        var rows = ReadSheet(path, "StockAsAt");
        Assert.Equal(3, rows.Count);
        Assert.Equal(["1", "2"], [Col(rows, 1, "branch_id"), Col(rows, 2, "branch_id")]);
        Assert.Equal(["4", "3"], [Col(rows, 1, "on_hand"), Col(rows, 2, "on_hand")]);
    }

    [Fact]
    public async Task RfidTag_lists_enabled_tags_of_the_branch()
    {
        var path = NewPath();
        var request = RfidTagReportJobParams.Parse("""{"branchIds":[1]}""");
        using var conn = db.OpenTenant();
        await RfidTagXlsxReport.ExportAsync(conn, request, path, default);

        var rows = ReadSheet(path, "RfidTags");
        // T3 is disabled and T4 is at branch 2. T1's stored ean is empty yet reads 6001, its
        // product's ean, while T2 keeps its own 9999.
        Assert.Equal(3, rows.Count);
        Assert.Equal(["T1", "T2"], [Col(rows, 1, "tagid"), Col(rows, 2, "tagid")]);
        Assert.Equal(["6001", "9999"], [Col(rows, 1, "ean"), Col(rows, 2, "ean")]);
        Assert.Equal("Main Street", Col(rows, 1, "branchname"));
    }
}
