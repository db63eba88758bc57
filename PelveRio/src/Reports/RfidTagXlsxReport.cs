/*
 * Runs RfidTagReportSql.Query for the requested branches and writes its rows to one sheet of an
 * Excel workbook under a bold, frozen header of the query's column names. Cell values are written
 * by their .NET type, and the file is saved only after the last row has been read.
 */
using ClosedXML.Excel;
using Npgsql;
using NpgsqlTypes;

namespace PelveRio.Reports;

public static class RfidTagXlsxReport
{
    private const int HeaderRow = 1;
    private const int FirstDataRow = 2;

    public static async Task ExportAsync(
        NpgsqlConnection tenantConn,
        RfidTagReportJobParams request,
        string outputPath,
        CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(RfidTagReportSql.Query, tenantConn);
        cmd.Parameters.AddWithValue("branchIds", NpgsqlDbType.Array | NpgsqlDbType.Bigint, (request.BranchIds ?? []).ToArray());

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("RfidTags");
        for (var c = 0; c < reader.FieldCount; c++)
        {
            ws.Cell(HeaderRow, c + 1).SetValue(reader.GetName(c));
            ws.Cell(HeaderRow, c + 1).Style.Font.Bold = true;
        }
        ws.SheetView.FreezeRows(HeaderRow);

        var rowIndex = FirstDataRow;
        while (await reader.ReadAsync(ct))
        {
            for (var c = 0; c < reader.FieldCount; c++)
            {
                // Null values leave the cell blank.
                if (reader.IsDBNull(c))
                    continue;

                var cell = ws.Cell(rowIndex, c + 1);
                switch (reader.GetValue(c))
                {
                    case string s:
                        cell.SetValue(s);
                        break;
                    case long l:
                        cell.SetValue(l);
                        break;
                    case DateTime dt:
                        cell.SetValue(dt);
                        cell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                        break;
                    case var v:
                        cell.SetValue(v.ToString() ?? "");
                        break;
                }
            }

            rowIndex++;
        }

        wb.SaveAs(outputPath);
    }
}
