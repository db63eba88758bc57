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

    private static List<string[]> ReadSheet(string path, string sheet)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(sheet);
        return ws.RangeUsed()!.Rows()
            .Select(r => r.Cells(1, ws.LastColumnUsed()!.ColumnNumber()).Select(c => c.GetFormattedString()).ToArray())
            .ToList();
    }

    private static string Col(List<string[]> rows, int row, string header) =>
        rows[row][Array.FindIndex(rows[0], h => h.Equals(header, StringComparison.OrdinalIgnoreCase))];

    [Fact]
    public async Task StockAge_filters_branch_and_writes_movements()
    {
        var path = NewPath();
        using var conn = db.OpenTenant();
        await StockAgeXlsxReport.ExportAsync(conn, StockAgeParams.ParseBranchIds("[1]"), path, default);

        var rows = ReadSheet(path, "StockAge");
        Assert.Equal(3, rows.Count);
        Assert.Equal(["6001", "6002"], [Col(rows, 1, "ean"), Col(rows, 2, "ean")]);
        Assert.Equal("5", Col(rows, 1, "qtygrv"));
        Assert.Equal("1", Col(rows, 1, "qtyibtout"));
        Assert.Equal("2", Col(rows, 1, "qtysold"));
        Assert.Equal("4", Col(rows, 1, "onhand"));
        Assert.Equal("2", Col(rows, 1, "weeksexpgrv"));
    }
}
