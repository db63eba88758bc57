/*
 * Exports the stock snapshot rows for one date to an Excel workbook and starts a new sheet
 * whenever the current one reaches Excel's row limit. ExportAsync validates the date and cleans
 * the branch list through StockAsAtJobParams. It then asks BuildSql for a query that contains only
 * the filters in use and streams the reader into cells. CreateSheet names each sheet and writes
 * the shared header from the open reader's column names, so it can run only after the query has
 * executed.
 */
using ClosedXML.Excel;
using Npgsql;
using NpgsqlTypes;
using System.Text;

namespace PelveRio.Reports;

public static class StockAsAtXlsxReport
{
    /// <summary>
    /// This is Excel's row count per sheet; with the header in row 1, a sheet holds at most
    /// 1,048,575 data rows.
    /// </summary>
    private const int ExcelMaxRows = 1_048_576;
    private const int HeaderRow = 1;
    private const int FirstDataRow = 2;

    public static async Task ExportAsync(
        NpgsqlConnection tenantConn,
        StockAsAtJobParams request,
        string outputPath,
        CancellationToken ct)
    {
        // The folder is created before RequireAsAtDate runs, so it exists even when a missing date
        // stops the export with an ArgumentException.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        var asAtDate = request.RequireAsAtDate();
        var branchIds = request.NormalizeBranchIds();

        // The branch clause is added only when at least one id survives normalizing; the array
        // parameter is still bound, as an empty array, when the clause is absent.
        var sql = BuildSql(branchIds.Count > 0, request.ExcludeZeroOnHand);

        await using var cmd = new NpgsqlCommand(sql, tenantConn);
        cmd.Parameters.AddWithValue("as_at_date", NpgsqlDbType.Date, asAtDate);
        cmd.Parameters.AddWithValue(
            "branch_ids",
            NpgsqlDbType.Array | NpgsqlDbType.Bigint,
            branchIds.Count > 0 ? branchIds.ToArray() : Array.Empty<long>());

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        using var wb = new XLWorkbook();
        var sheetIndex = 1;
        var ws = CreateSheet(wb, reader, "StockAsAt", sheetIndex);
        var rowIndex = FirstDataRow;

        while (await reader.ReadAsync(ct))
        {
            // The check runs before writing. After the row at 1,048,576 is written, rowIndex is
            // 1,048,577, so the next record opens StockAsAt_2 and starts again at row 2.
            if (rowIndex > ExcelMaxRows)
            {
                sheetIndex++;
                ws = CreateSheet(wb, reader, "StockAsAt", sheetIndex);
                rowIndex = FirstDataRow;
            }

            for (var c = 0; c < reader.FieldCount; c++)
            {
                if (reader.IsDBNull(c))
                    continue;

                var cell = ws.Cell(rowIndex, c + 1);
                var v = reader.GetValue(c);

                switch (v)
                {
                    case string s:
                        cell.SetValue(s);
                        break;

                    case int i:
                        cell.SetValue(i);
                        break;

                    case long l:
                        cell.SetValue(l);
                        break;

                    case short sh:
                        cell.SetValue(sh);
                        break;

                    case decimal dec:
                        cell.SetValue(dec);
                        break;

                    case double db:
                        cell.SetValue(db);
                        break;

                    case float fl:
                        cell.SetValue(fl);
                        break;

                    case bool b:
                        cell.SetValue(b);
                        break;

                    // A date column comes back as a DateTime at midnight and is shown as a date
                    // alone; a timestamp with a time of day keeps its hours, minutes and seconds.
                    case DateTime dt:
                        cell.SetValue(dt);
                        cell.Style.DateFormat.Format =
                            dt.TimeOfDay == TimeSpan.Zero
                                ? "yyyy-mm-dd"
                                : "yyyy-mm-dd hh:mm:ss";
                        break;

                    case DateTimeOffset dto:
                        cell.SetValue(dto.DateTime);
                        cell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                        break;

                    default:
                        cell.SetValue(v.ToString() ?? "");
                        break;
                }
            }

            rowIndex++;
        }

        // Every sheet is held in memory until SaveAs writes the file.
        wb.SaveAs(outputPath);
    }

    private static string BuildSql(bool hasBranchFilter, bool excludeZeroOnHand)
    {
        var sql = new StringBuilder();

        sql.AppendLine("SELECT");
        sql.AppendLine("    ss.as_at_date,");
        sql.AppendLine("    ss.branch_id,");
        sql.AppendLine("    ss.product_id,");
        sql.AppendLine("    ss.brand,");
        sql.AppendLine("    ss.category,");
        sql.AppendLine("    ss.igroup,");
        sql.AppendLine("    ss.isgroup,");
        sql.AppendLine("    ss.ean,");
        sql.AppendLine("    ss.supplier_ref,");
        sql.AppendLine("    ss.size,");
        sql.AppendLine("    ss.colour,");
        sql.AppendLine("    ss.style,");
        sql.AppendLine("    ss.season,");
        sql.AppendLine("    ss.description,");
        sql.AppendLine("    ss.price,");
        sql.AppendLine("    ss.promo_price,");
        sql.AppendLine("    ss.on_hand,");
        sql.AppendLine("    ss.lastval_on_hand,");
        sql.AppendLine("    ss.retail_val_on_hand,");
        sql.AppendLine("    ss.first_val_on_hand,");
        sql.AppendLine("    ss.avg_val_on_hand,");
        sql.AppendLine("    ss.created_at,");
        sql.AppendLine("    ss.created_by,");
        sql.AppendLine("    ss.updated_at,");
        sql.AppendLine("    ss.updated_by");
        sql.AppendLine("FROM stock_snapshot ss");
        // Casting the column to date matches any time on the requested day, so a snapshot taken at
        // 14:30 on that date still qualifies.
        sql.AppendLine("WHERE ss.as_at_date::date = @as_at_date");

        if (hasBranchFilter)
        {
            sql.AppendLine("  AND ss.branch_id = ANY(@branch_ids)");
        }

        if (excludeZeroOnHand)
        {
            // COALESCE counts a NULL on_hand as zero, so those rows are dropped as well.
            sql.AppendLine("  AND COALESCE(ss.on_hand, 0) <> 0");
        }

        sql.AppendLine("ORDER BY");
        sql.AppendLine("    ss.branch_id,");
        sql.AppendLine("    ss.brand,");
        sql.AppendLine("    ss.category,");
        sql.AppendLine("    ss.igroup,");
        sql.AppendLine("    ss.isgroup,");
        sql.AppendLine("    ss.ean,");
        // product_id comes last, so rows that tie on every other sort column still come out in a
        // fixed order.
        sql.AppendLine("    ss.product_id;");

        return sql.ToString();
    }

    private static IXLWorksheet CreateSheet(
        XLWorkbook workbook,
        NpgsqlDataReader reader,
        string baseName,
        int idx)
    {
        // The first sheet takes the base name and later sheets add their index, giving StockAsAt,
        // StockAsAt_2, StockAsAt_3.
        var sheetName = idx == 1 ? baseName : $"{baseName}_{idx}";
        var ws = workbook.Worksheets.Add(sheetName);

        for (var c = 0; c < reader.FieldCount; c++)
        {
            ws.Cell(HeaderRow, c + 1).SetValue(reader.GetName(c));
            ws.Cell(HeaderRow, c + 1).Style.Font.Bold = true;
        }

        ws.SheetView.FreezeRows(HeaderRow);
        return ws;
    }
}
