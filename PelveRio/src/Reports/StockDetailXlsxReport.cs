/*
 * Writes a stock detail workbook with two sheets from one tenant connection. ExportAsync first
 * streams the main query into the StockDetail sheet and keeps each product's id and text fields in
 * memory. It then reruns BranchSheetSql once per kept product to fill the ByBranch sheet. Both
 * queries get the same filter flags and id arrays, so each sheet sees the same filters. The main
 * reader must be closed before any branch query runs on the same connection, and the file is saved
 * only after both sheets are filled.
 */
using ClosedXML.Excel;
using Npgsql;
using NpgsqlTypes;

namespace PelveRio.Reports;

public static class StockDetailXlsxReport
{
    /// <summary>
    /// Excel's per-sheet row limit. Both loops check it before writing, so with the header in row 1
    /// a sheet holds at most 1048575 data rows.
    /// </summary>
    private const int ExcelMaxRows = 1048576;
    private const int HeaderRow = 1;
    private const int FirstDataRow = 2;

    private const string BranchSheetSql = @"
SELECT
    b.id                      AS BranchId,
    COALESCE(b.branch_name,'') AS Branch,
    COALESCE(SUM(s.on_hand),0)::numeric AS OnHand
FROM stock s
JOIN product p ON p.id = s.product_id
JOIN branch b ON b.id = s.branch_id
WHERE
    s.deleted_at IS NULL
    AND p.deleted_at IS NULL
    AND b.deleted_at IS NULL
    AND COALESCE(p.inventory::int, 0) = 1
    AND s.product_id = @product_id

    AND (@has_branch_filter   = FALSE OR s.branch_id    = ANY(@branch_ids))
    AND (@has_brand_filter    = FALSE OR p.brand_id     = ANY(@brand_ids))
    AND (@has_category_filter = FALSE OR p.icategory_id = ANY(@category_ids))
    AND (@has_group_filter    = FALSE OR p.igroup_id    = ANY(@group_ids))
    AND (@has_subgroup_filter = FALSE OR p.isgroup_id   = ANY(@subgroup_ids))

GROUP BY
    b.id,
    b.branch_name
ORDER BY
    b.branch_name ASC;
";

    public static async Task ExportAsync(
        NpgsqlConnection tenantConn,
        StockDetailJobParams request,
        string outputPath,
        CancellationToken ct)
    {
        // Only one of two fixed column lists reaches the main SQL text. For example, Type "
        // SupplierRef " trims and matches case-insensitively, giving "p.supp_ref, p.description".
        // A null Type falls back to "quantity", which gives "p.description".
        string orderBy =
            (request.Type ?? "quantity").Trim().Equals("supplierRef", StringComparison.OrdinalIgnoreCase)
                ? "p.supp_ref, p.description"
                : "p.description";

        // A null list makes the lifted comparison null > 0 evaluate to false, so null and empty
        // lists both turn the filter off.
        bool hasBranchFilter   = request.BranchIds?.Count > 0;
        bool hasBrandFilter    = request.BrandIds?.Count > 0;
        bool hasCategoryFilter = request.CategoryIds?.Count > 0;
        bool hasGroupFilter    = request.GroupIds?.Count > 0;
        bool hasSubGroupFilter = request.SubGroupIds?.Count > 0;

        // -------------------------
        // 1) MAIN report query
        // -------------------------
        await using var cmd = new NpgsqlCommand(StockDetailSql.BuildMainSql(orderBy), tenantConn);

        cmd.Parameters.AddWithValue("has_branch_filter", NpgsqlDbType.Boolean, hasBranchFilter);
        cmd.Parameters.AddWithValue("has_brand_filter", NpgsqlDbType.Boolean, hasBrandFilter);
        cmd.Parameters.AddWithValue("has_category_filter", NpgsqlDbType.Boolean, hasCategoryFilter);
        cmd.Parameters.AddWithValue("has_group_filter", NpgsqlDbType.Boolean, hasGroupFilter);
        cmd.Parameters.AddWithValue("has_subgroup_filter", NpgsqlDbType.Boolean, hasSubGroupFilter);

        // Every array is bound even when its filter is off, because the SQL names each parameter
        // in every case. A null list is bound as an empty bigint array.
        cmd.Parameters.AddWithValue("branch_ids",   NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.BranchIds     ?? []).ToArray());
        cmd.Parameters.AddWithValue("brand_ids",    NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.BrandIds      ?? []).ToArray());
        cmd.Parameters.AddWithValue("category_ids", NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.CategoryIds   ?? []).ToArray());
        cmd.Parameters.AddWithValue("group_ids",    NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.GroupIds      ?? []).ToArray());
        cmd.Parameters.AddWithValue("subgroup_ids", NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.SubGroupIds   ?? []).ToArray());

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // Creates the output folder before the workbook is built, so SaveAs at the end has a
        // target directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        // -------------------------
        // 2) Write Excel
        // -------------------------
        using var wb = new XLWorkbook();

        // Sheet 1: main stock detail
        var wsMain = wb.Worksheets.Add("StockDetail");

        WriteHeader(wsMain, new[]
        {
            "ProductId", "Ean", "SuppRef", "Description",
            "FirstCost", "AverageCost", "LastCost",
            "OnHand", "InTransit", "InStore",
            "FirstCostValue", "AverageCostValue", "LastCostValue"
        });

        int mainRow = FirstDataRow;

        // keep product list for branch sheet
        var products = new List<(long ProductId, string Ean, string SuppRef, string Description)>(4096);

        while (await reader.ReadAsync(ct))
        {
            // Breaking here leaves the rest of the main rows unread. Those products also never
            // reach the branch sheet, because the products list stops growing at the same point.
            if (mainRow > ExcelMaxRows)
                break;

            long productId = reader.GetFieldValue<long>(reader.GetOrdinal("ProductId"));
            string? ean = reader.GetFieldValue<string?>(reader.GetOrdinal("Ean"));
            string? suppRef = reader.GetFieldValue<string?>(reader.GetOrdinal("SuppRef"));
            string? desc = reader.GetFieldValue<string?>(reader.GetOrdinal("Description"));

            // Null text fields become "" here so the branch sheet can copy them, while the main
            // sheet itself keeps the raw nullable values.
            products.Add((productId, ean ?? "", suppRef ?? "", desc ?? ""));

            wsMain.Cell(mainRow, 1).SetValue(productId);
            wsMain.Cell(mainRow, 2).SetValue(ean);
            wsMain.Cell(mainRow, 3).SetValue(suppRef);
            wsMain.Cell(mainRow, 4).SetValue(desc);

            wsMain.Cell(mainRow, 5).SetValue(GetDecimal(reader, "FirstCost"));
            wsMain.Cell(mainRow, 6).SetValue(GetDecimal(reader, "AverageCost"));
            wsMain.Cell(mainRow, 7).SetValue(GetDecimal(reader, "LastCost"));

            wsMain.Cell(mainRow, 8).SetValue(GetDecimal(reader, "OnHand"));
            wsMain.Cell(mainRow, 9).SetValue(GetDecimal(reader, "InTransit"));
            wsMain.Cell(mainRow, 10).SetValue(GetDecimal(reader, "InStore"));

            wsMain.Cell(mainRow, 11).SetValue(GetDecimal(reader, "FirstCostValue"));
            wsMain.Cell(mainRow, 12).SetValue(GetDecimal(reader, "AverageCostValue"));
            wsMain.Cell(mainRow, 13).SetValue(GetDecimal(reader, "LastCostValue"));

            mainRow++;
        }

        // Npgsql allows one open reader per connection, so this close must happen before cmdBranch
        // executes below.
        await reader.CloseAsync();

        wsMain.SheetView.FreezeRows(HeaderRow);

        // -------------------------
        // 3) Sheet 2: branch breakdown (correlated query per product)
        // -------------------------
        var wsBranch = wb.Worksheets.Add("ByBranch");
        WriteHeader(
            wsBranch,
            [
                "ProductId", "Ean", "SuppRef", "Description",
                "BranchId", "Branch", "OnHand"
            ]);

        int branchRow = FirstDataRow;

        // Command reused per product
        await using var cmdBranch = new NpgsqlCommand(BranchSheetSql, tenantConn);

        cmdBranch.Parameters.AddWithValue("has_branch_filter", NpgsqlDbType.Boolean, hasBranchFilter);
        cmdBranch.Parameters.AddWithValue("has_brand_filter", NpgsqlDbType.Boolean, hasBrandFilter);
        cmdBranch.Parameters.AddWithValue("has_category_filter", NpgsqlDbType.Boolean, hasCategoryFilter);
        cmdBranch.Parameters.AddWithValue("has_group_filter", NpgsqlDbType.Boolean, hasGroupFilter);
        cmdBranch.Parameters.AddWithValue("has_subgroup_filter", NpgsqlDbType.Boolean, hasSubGroupFilter);

        cmdBranch.Parameters.AddWithValue("branch_ids",   NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.BranchIds ?? []).ToArray());
        cmdBranch.Parameters.AddWithValue("brand_ids",    NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.BrandIds ?? []).ToArray());
        cmdBranch.Parameters.AddWithValue("category_ids", NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.CategoryIds ?? []).ToArray());
        cmdBranch.Parameters.AddWithValue("group_ids",    NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.GroupIds ?? []).ToArray());
        cmdBranch.Parameters.AddWithValue("subgroup_ids", NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.SubGroupIds ?? []).ToArray());

        // placeholder for product id
        var productParam = cmdBranch.Parameters.Add("product_id", NpgsqlDbType.Bigint);

        foreach (var p in products)
        {
            productParam.Value = p.ProductId;

            // Runs one round trip per product. A product with no matching stock rows adds nothing
            // to the sheet.
            await using var branchReader = await cmdBranch.ExecuteReaderAsync(ct);
            while (await branchReader.ReadAsync(ct))
            {
                if (branchRow > ExcelMaxRows) break;

                long branchId = branchReader.GetFieldValue<long>(branchReader.GetOrdinal("BranchId"));
                string branchName = branchReader.GetFieldValue<string?>(branchReader.GetOrdinal("Branch")) ?? "";
                decimal onHand = GetDecimal(branchReader, "OnHand");

                wsBranch.Cell(branchRow, 1).SetValue(p.ProductId);
                wsBranch.Cell(branchRow, 2).SetValue(p.Ean);
                wsBranch.Cell(branchRow, 3).SetValue(p.SuppRef);
                wsBranch.Cell(branchRow, 4).SetValue(p.Description);
                wsBranch.Cell(branchRow, 5).SetValue(branchId);
                wsBranch.Cell(branchRow, 6).SetValue(branchName);
                wsBranch.Cell(branchRow, 7).SetValue(onHand);

                branchRow++;
            }

            // close reader before the next product's query
            await branchReader.CloseAsync();

            // The inner break only leaves the current product's rows. This check stops the
            // remaining products from running their queries.
            if (branchRow > ExcelMaxRows)
                break;
        }

        wsBranch.SheetView.FreezeRows(HeaderRow);

        wb.SaveAs(outputPath);
    }

    private static void WriteHeader(IXLWorksheet ws, string[] headers)
    {
        // Headers go in row 1 at 1-based columns, so headers[0] lands in column A.
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(HeaderRow, i + 1).SetValue(headers[i]);
            ws.Cell(HeaderRow, i + 1).Style.Font.Bold = true;
        }
    }

    /// <summary>
    /// Turns a nullable numeric column into a decimal. SQL NULL gives 0. Numeric types are
    /// converted directly; a double outside decimal's range, or NaN, throws on the cast. Any other
    /// value is parsed from its string with the current culture, and 0 is used if parsing fails.
    /// </summary>
    private static decimal GetDecimal(NpgsqlDataReader reader, string name)
    {
        int ord = reader.GetOrdinal(name);
        if (reader.IsDBNull(ord)) return 0m;

        var val = reader.GetValue(ord);
        return val switch
        {
            decimal d => d,
            double dbl => (decimal)dbl,
            float f => (decimal)f,
            int i => i,
            long l => l,
            _ => decimal.TryParse(val?.ToString(), out var parsed) ? parsed : 0m
        };
    }
}
