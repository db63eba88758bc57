/*
 * Runs the stock report query and streams its rows into an in-memory Excel workbook, which is
 * saved to the output path only after every row is read. StockReportBuilderSql's Build and Bind
 * produce the command. CreateSheet writes a bold, frozen header from the reader's column names,
 * and the read loop starts a new sheet whenever the current one is full.
 */
using System.Data.Common;
using ClosedXML.Excel;
using Npgsql;

namespace PelveRio.Reports;

public static class StockReportBuilderXlsxReport
{
    /// <summary>
    /// Excel's per-sheet row limit; with the header in row 1, each sheet holds 1,048,575 data rows,
    /// so record 1,048,576 lands in row 2 of Stock_2.
    /// </summary>
    private const int ExcelMaxRows = 1048576;
    private const int HeaderRow = 1;
    private const int FirstDataRow = 2;

    public static async Task ExportAsync(NpgsqlConnection tenantConn, StockReportBuilderJobParams request, string outputPath, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        StockReportBuilderSql.Built built = StockReportBuilderSql.Build(tenantConn, request);

        await using var cmd = new NpgsqlCommand(built.Sql, tenantConn);
        built.Bind(cmd);

        await using NpgsqlDataReader reader = await cmd.ExecuteReaderAsync(ct);

        using var workbook = new XLWorkbook();
        int sheetIndex = 1;
        IXLWorksheet ws = CreateSheet(workbook, reader, "Stock", sheetIndex);
        int rowIndex = FirstDataRow;

        while (await reader.ReadAsync(ct))
        {
            if (rowIndex > ExcelMaxRows)
            {
                sheetIndex++;
                ws = CreateSheet(workbook, reader, "Stock", sheetIndex);
                rowIndex = FirstDataRow;
            }

            for (int i = 0; i < reader.FieldCount; i++)
            {
                // A null value leaves its cell empty; column i of the result goes to Excel column
                // i + 1.
                if (reader.IsDBNull(i)) continue;

                IXLCell cell = ws.Cell(rowIndex, i + 1);
                object value = reader.GetValue(i);

                switch (value)
                {
                    case string s: cell.SetValue(s); break;
                    case int v32: cell.SetValue(v32); break;
                    case long v64: cell.SetValue(v64); break;
                    case short v16: cell.SetValue(v16); break;
                    case decimal dec: cell.SetValue(dec); break;
                    case double dbl: cell.SetValue(dbl); break;
                    case float flt: cell.SetValue(flt); break;
                    case bool b: cell.SetValue(b); break;
                    case DateTime dt:
                        cell.SetValue(dt);
                        cell.Style.DateFormat.Format = "yyyy-mm-dd";
                        break;
                    case DateTimeOffset dto:
                        // Keeps the value's own clock time and drops its offset.
                        cell.SetValue(dto.DateTime);
                        cell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                        break;
                    default:
                        cell.SetValue(value.ToString() ?? "");
                        break;
                }
            }

            rowIndex++;
        }

        // If reading throws or is cancelled, this line is never reached and no workbook file is
        // written.
        workbook.SaveAs(outputPath);
    }

    private static IXLWorksheet CreateSheet(XLWorkbook workbook, NpgsqlDataReader reader, string baseName, int idx)
    {
        string name = idx == 1 ? baseName : $"{baseName}_{idx}";
        var ws = workbook.Worksheets.Add(name);

        for (int c = 0; c < reader.FieldCount; c++)
        {
            ws.Cell(HeaderRow, c + 1).SetValue(reader.GetName(c));
            ws.Cell(HeaderRow, c + 1).Style.Font.Bold = true;
        }

        ws.SheetView.FreezeRows(HeaderRow);

        return ws;
    }
}
