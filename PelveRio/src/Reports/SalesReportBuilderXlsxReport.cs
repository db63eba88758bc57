/*
 * Runs the sales query on the given connection, writes each result row into a new workbook and
 * saves it to the output path. Each sheet gets a bold, frozen header row of the query's column
 * names. When a sheet is full, writing moves on to new sheets named Sales_2, Sales_3 and so on.
 * Cell values are written by their .NET type, and the file is saved only after the last row has
 * been read.
 */
using ClosedXML.Excel;
using Npgsql;

namespace  PelveRio.Reports;

/// <summary>Streams <see cref="SalesReportBuilderSql"/> query into an .xlsx workbook (Sales label; extra sheets if > ~1,048,575 data rows).</summary>
public static class SalesReportBuilderXlsxReport
{
    /// <summary>
    /// The sheet row limit; with the header in row 1, each sheet holds 1,048,575 data rows.
    /// </summary>
    private const int ExcelMaxRows = 1_048_576;
    private const int HeaderRow = 1;
    private const int FirstDataRow = HeaderRow + 1;

    public static async Task ExportAsync(
        NpgsqlConnection tenantConn,
        SalesReportBuilderJobParams request,
        string outputPath,
        CancellationToken ct)
    {
        // Same check Build makes, done first so no folder is created for a request that fails.
        if (request.BranchIds is not { Count: > 0 })
            throw new ArgumentException("Sales report requires BranchIds (at least one).");

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        var built = SalesReportBuilderSql.Build(tenantConn, request);
        await using var cmd = new NpgsqlCommand(built.Sql, tenantConn);
        built.Bind(cmd);
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        using var workbook = new XLWorkbook();
        var sheetIndex = 1;
        var ws = CreateSheet(workbook, reader, "Sales", sheetIndex);
        var rowIndex = FirstDataRow;

        // A cancelled token throws out of the loop before SaveAs, so no file is written.
        while (await reader.ReadAsync(ct))
        {
            // Checked before writing, so row 1,048,577 is never used; that record goes to row 2 of
            // the next sheet instead.
            if (rowIndex > ExcelMaxRows)
            {
                sheetIndex++;
                ws = CreateSheet(workbook, reader, "Sales", sheetIndex);
                rowIndex = FirstDataRow;
            }

            for (var c = 0; c < reader.FieldCount; c++)
            {
                // Null values leave the cell blank.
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
                    case decimal d:
                        cell.SetValue(d);
                        break;
                    case double f:
                        cell.SetValue(f);
                        break;
                    case float f:
                        cell.SetValue(f);
                        break;
                    case bool b:
                        cell.SetValue(b);
                        break;
                    case DateTime dtm:
                        cell.SetValue(dtm);
                        // DateTime values show year-month-day without the time.
                        cell.Style.DateFormat.Format = "yyyy-mm-dd";
                        break;
                    case DateTimeOffset dto:
                        cell.SetValue(dto.DateTime);
                        cell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                        break;
                    default:
                        // Any other type is stored as its text.
                        cell.SetValue(v.ToString() ?? "");
                        break;
                }
            }

            rowIndex++;
        }

        workbook.SaveAs(outputPath);
    }

    /// <summary>
    /// Names the first sheet baseName and later ones with a numeric suffix, and copies the reader's
    /// column names into bold header cells, so the reader must still be open.
    /// </summary>
    private static IXLWorksheet CreateSheet(XLWorkbook workbook, NpgsqlDataReader reader, string baseName, int idx)
    {
        var name = idx == 1 ? baseName : $"{baseName}_{idx}";
        var ws = workbook.Worksheets.Add(name);
        for (var c = 0; c < reader.FieldCount; c++)
        {
            ws.Cell(HeaderRow, c + 1).SetValue(reader.GetName(c));
            ws.Cell(HeaderRow, c + 1).Style.Font.Bold = true;
        }

        ws.SheetView.FreezeRows(HeaderRow);
        return ws;
    }
}
