/*
 * Turns stock-age rows into a one-sheet Excel workbook built in memory and returns the workbook's
 * bytes. One header row is followed by a row per item, in list order. The header is then frozen
 * and columns are sized to their contents. An empty list yields a workbook holding only the
 * headers.
 */
using ClosedXML.Excel;
using PelveRio.Reports;

namespace PelveRio.Export;

public sealed class XlsxExporter
{
    public byte[] ExportStockAge(IReadOnlyList<StockAgeReportRow> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("STOCK_AGE");

        // Headers
        var headers = new[]
        {
            "BranchId","Branch","ProductId","Ean","SuppRef","Description","Supplier","Brand","Category","Group","SGroup",
            "Colour","Size","Season","Cost","Markup","Gp","Price",
            "AgeCreated","AgeGrv","AgeIbt","WeeksExpGrv","WeeksExpIbt",
            "QtyGrv","QtyIbtIn","QtyIbtOut","QtySold","OnHand"
        };

        // headers[c] labels column c + 1, so a new field must be added both here and to the cell
        // assignments below, at matching positions.
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(1, c + 1).Value = headers[c];

        // Data
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Sheet row is list index plus 2, one for 1-based rows and one for the header: rows[0]
            // lands on row 2.
            int rr = i + 2;

            ws.Cell(rr, 1).Value = r.BranchId;
            ws.Cell(rr, 2).Value = r.Branch;
            ws.Cell(rr, 3).Value = r.ProductId;
            ws.Cell(rr, 4).Value = r.Ean;
            ws.Cell(rr, 5).Value = r.SuppRef;
            ws.Cell(rr, 6).Value = r.Description;
            ws.Cell(rr, 7).Value = r.Supplier;
            ws.Cell(rr, 8).Value = r.Brand;
            ws.Cell(rr, 9).Value = r.Category;
            ws.Cell(rr, 10).Value = r.Group;
            ws.Cell(rr, 11).Value = r.SGroup;
            ws.Cell(rr, 12).Value = r.Colour;
            ws.Cell(rr, 13).Value = r.Size;
            ws.Cell(rr, 14).Value = r.Season;

            ws.Cell(rr, 15).Value = r.Cost;
            ws.Cell(rr, 16).Value = r.Markup;
            ws.Cell(rr, 17).Value = r.Gp;
            ws.Cell(rr, 18).Value = r.Price;

            ws.Cell(rr, 19).Value = r.AgeCreated;
            ws.Cell(rr, 20).Value = r.AgeGrv;
            ws.Cell(rr, 21).Value = r.AgeIbt;
            ws.Cell(rr, 22).Value = r.WeeksExpGrv;
            ws.Cell(rr, 23).Value = r.WeeksExpIbt;

            ws.Cell(rr, 24).Value = r.QtyGrv;
            ws.Cell(rr, 25).Value = r.QtyIbtIn;
            ws.Cell(rr, 26).Value = r.QtyIbtOut;
            ws.Cell(rr, 27).Value = r.QtySold;
            ws.Cell(rr, 28).Value = r.OnHand;
        }

        ws.SheetView.FreezeRows(1);
        // Sizing runs after every row is written, so the widths reflect the data and not only the
        // headers.
        ws.Columns().AdjustToContents();

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        // ToArray copies the saved bytes out, so the returned array stays valid after the stream
        // and workbook are disposed.
        return ms.ToArray();
    }
}
