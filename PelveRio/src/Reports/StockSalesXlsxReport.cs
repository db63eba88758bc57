/*
 * Runs one PostgreSQL query that merges per-branch, per-product stock on hand with sales totals
 * for a date range, streams each result row into a StockSales worksheet, and adds a Totals sheet
 * with the filters and column sums. ExportAsync drives the flow: it normalizes the request, binds
 * parameters, reads rows while keeping running totals, closes the reader, applies number formats
 * and saves the workbook to the given path. GetString, GetLong and GetDecimal read columns by name
 * and turn NULL or unexpected types into empty text or zero.
 */
using Npgsql;
using NpgsqlTypes;
using ClosedXML.Excel;
using System.Data.Common;

namespace PelveRio.Reports;

public static class StockSalesXlsxReport
{
    /// <summary>
    /// Row 1 holds the bold headers and is the row frozen by FreezeRows(HeaderRow); data rows
    /// start directly beneath it.
    /// </summary>
    private const int HeaderRow = 1;
    private const int FirstDataRow = 2;

    /// <summary>
    /// The reader stays open while cells are written, so the result is streamed once rather than
    /// buffered in a list; ct reaches the query and each row read, but formatting and the
    /// synchronous save run to completion.
    /// </summary>
    public static async Task ExportAsync(NpgsqlConnection tenantConn, StockSalesJobParams req, string outputPath, CancellationToken ct)
    {
        // The inclusive end is used only for display on the Totals sheet; the query uses the
        // exclusive end, so the range is half-open: h.date >= fromDate and h.date <
        // toDateExclusive.
        var (fromDate, toDateInclusive, toDateExclusive, branchIds, brandIds) = req.NormalizeOrThrow();

        // base_stock sums on-hand per branch and product, taking qty_onhand, then on_hand, then 0.
        // sales sums invoice lines whose header has status 'I' in any case and is neither void nor
        // deleted; a line matches its header by invoice_header_id, or, when that is NULL, by
        // shift, invoice number and branch. Both sides keep only non-deleted products whose
        // inventory flag is true or NULL. The FULL OUTER JOIN keeps stock without sales and sales
        // without stock, so ids are coalesced and missing measures become 0.
        const string sql = @"
WITH base_stock AS (
    SELECT
        s.branch_id AS BranchId,
        s.product_id AS ProductId,
        COALESCE(SUM(COALESCE(s.qty_onhand, s.on_hand, 0)), 0) AS OnHand
    FROM stock s
    JOIN product p2
        ON p2.id = s.product_id
        AND p2.deleted_at IS NULL
        AND COALESCE(p2.inventory, TRUE) = TRUE
    WHERE
        s.deleted_at IS NULL
        AND (
            COALESCE(array_length(@branchIds::bigint[], 1), 0) = 0
            OR s.branch_id = ANY(@branchIds::bigint[])
        )
        AND (
            COALESCE(array_length(@brandIds::bigint[], 1), 0) = 0
            OR p2.brand_id = ANY(@brandIds::bigint[])
        )
    GROUP BY
        s.branch_id,
        s.product_id
),
sales AS (
    SELECT
        h.branch_id AS BranchId,
        d.product_id AS ProductId,
        COALESCE(SUM(d.quantity), 0) AS QtySold,
        COALESCE(SUM(d.total_bt), 0) AS TotalBt,
        COALESCE(SUM(d.vat), 0) AS Vat,
        COALESCE(SUM(d.total_at), 0) AS TotalAt,
        COALESCE(SUM(d.discount), 0) AS Discount,
        COALESCE(SUM(d.profit), 0) AS Profit
    FROM invoice_header h
    JOIN invoice_detail d
        ON d.deleted_at IS NULL
        AND COALESCE(d.void, FALSE) = FALSE
        AND (
            d.invoice_header_id = h.id
            OR (
                d.invoice_header_id IS NULL
                AND d.shift_no = h.shift_no
                AND d.invoice_no = h.invoice_no
                AND d.branch_id = h.branch_id
            )
        )
    JOIN product p2
        ON p2.id = d.product_id
        AND p2.deleted_at IS NULL
        AND COALESCE(p2.inventory, TRUE) = TRUE
    WHERE
        h.deleted_at IS NULL
        AND UPPER(COALESCE(h.status, '')) = 'I'
        AND COALESCE(h.void, FALSE) = FALSE
     
        AND h.date >= @fromDate
        AND h.date <  @toDateExclusive
        AND (
            COALESCE(array_length(@branchIds::bigint[], 1), 0) = 0
            OR h.branch_id = ANY(@branchIds::bigint[])
        )
        AND (
            COALESCE(array_length(@brandIds::bigint[], 1), 0) = 0
            OR p2.brand_id = ANY(@brandIds::bigint[])
        )
    GROUP BY
        h.branch_id,
        d.product_id
)
SELECT
    COALESCE(bs.BranchId, s.BranchId) AS BranchId,
    COALESCE(b.branch_name, '')      AS Branch,
    COALESCE(bs.ProductId, s.ProductId) AS ProductId,
    COALESCE(p.ean, '')              AS Ean,
    COALESCE(p.description, '')      AS Description,
    COALESCE(p.supp_ref, '')         AS SuppRef,
    COALESCE(p.price, 0)             AS Price,
    COALESCE(p.promo_price, 0)       AS PromoPrice,
    COALESCE(p.first_cost, 0)        AS FirstCost,
    COALESCE(p.last_cost, 0)         AS LastCost,
    COALESCE(p.created_at::text, '')       AS CreatedAt,
    COALESCE(p.promo_en_date::text, '')    AS PromoEnDate,

    COALESCE(supp.company, '')       AS Supplier,
    COALESCE(brnd.description, '')       AS Brand,
    COALESCE(cat.description, '')       AS Category,
    COALESCE(grp.description, '')       AS Group,
    COALESCE(sgrp.description, '')       AS SGroup,
    COALESCE(col.description, '')       AS Colour,
    COALESCE(sz.description, '')       AS Size,
    COALESCE(ssn.description, '')       AS Season,
    COALESCE(stl.description, '')       AS Style,

    COALESCE(bs.OnHand, 0)           AS OnHand,
    COALESCE(s.QtySold, 0)           AS QtySold,
    COALESCE(s.TotalBt, 0)           AS TotalBt,
    COALESCE(s.Vat, 0)               AS Vat,
    COALESCE(s.TotalAt, 0)           AS TotalAt,
    COALESCE(s.Discount, 0)          AS Discount,
    COALESCE(s.Profit, 0)            AS Profit
FROM base_stock bs
FULL OUTER JOIN sales s
    ON s.BranchId = bs.BranchId
    AND s.ProductId = bs.ProductId
LEFT JOIN branch b
    ON b.id = COALESCE(bs.BranchId, s.BranchId)
    AND b.deleted_at IS NULL
LEFT JOIN product p
    ON p.id = COALESCE(bs.ProductId, s.ProductId)
    AND p.deleted_at IS NULL
    AND COALESCE(p.inventory, TRUE) = TRUE
LEFT JOIN supplier supp
    On supp.id = p.supplier_id
LEFT JOIN brand brnd
    On brnd.id = p.brand_id
LEFT JOIN icategory cat
    ON cat.id = p.icategory_id
LEFT JOIN igroup grp
    ON grp.id = p.igroup_id
LEFT JOIN isgroup sgrp
    ON sgrp.id = p.isgroup_id
LEFT JOIN colour col
    ON col.id = p.colour_id
LEFT JOIN size sz
    ON sz.id = p.size_id
LEFT JOIN season ssn
    ON ssn.id = p.season_id
LEFT JOIN style stl
    ON stl.id = p.style_id
ORDER BY
    COALESCE(b.branch_name, ''),
    COALESCE(p.ean, '');
";

        await using var cmd = new NpgsqlCommand(sql, tenantConn);
        // Both bounds bind as timestamp without time zone for the comparison on h.date.
        cmd.Parameters.AddWithValue("fromDate", NpgsqlDbType.Timestamp, fromDate);
        cmd.Parameters.AddWithValue("toDateExclusive", NpgsqlDbType.Timestamp, toDateExclusive);
        // An empty id array switches its filter off: PostgreSQL's array_length gives NULL for an
        // empty array, COALESCE makes it 0, and the OR then passes every row. The explicit bigint
        // array type lets an empty array bind with the type the SQL casts to.
        cmd.Parameters.AddWithValue("branchIds", NpgsqlDbType.Array | NpgsqlDbType.Bigint, branchIds);
        cmd.Parameters.AddWithValue("brandIds", NpgsqlDbType.Array | NpgsqlDbType.Bigint, brandIds);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // This runs after the query has executed, so a failing query does not create the folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("StockSales");

        // Columns are explicitly aliased in the SQL, so read by name (not positional index).
        var colNames = new[]
        {
            "BranchId","Branch","Supplier","Brand","Category","Group","SGroup","Colour","Size","Season","Style",
            "ProductId","Ean","Description","SuppRef","CreatedAt","FirstCost","LastCost",
            "TotalBt","Vat","TotalAt","Discount","Profit","Price","PromoPrice","PromoEnDate","OnHand","QtySold"
        };
        for (int c = 0; c < colNames.Length; c++)
        {
            ws.Cell(HeaderRow, c + 1).SetValue(colNames[c]);
            ws.Cell(HeaderRow, c + 1).Style.Font.Bold = true;
        }
        // Keeps the header row visible while scrolling.
        ws.SheetView.FreezeRows(HeaderRow);

        // Running totals of the seven measures, built row by row for the Totals sheet rather than
        // by a second query.
        decimal tOnHand = 0m, tQtySold = 0m, tTotalBt = 0m, tVat = 0m, tTotalAt = 0m, tDiscount = 0m, tProfit = 0m;
        int row = FirstDataRow;

        // Rows arrive sorted by branch name, then EAN, and the sheet keeps that order.
        while (await reader.ReadAsync(ct))
        {
            // Each measure is read once into a local because it feeds both its cell and its
            // running total.
            var onHand = GetDecimal(reader, "OnHand");
            var qtySold = GetDecimal(reader, "QtySold");
            var totalBt = GetDecimal(reader, "TotalBt");
            var vat = GetDecimal(reader, "Vat");
            var totalAt = GetDecimal(reader, "TotalAt");
            var discount = GetDecimal(reader, "Discount");
            var profit = GetDecimal(reader, "Profit");

            // Cell indexes must stay aligned with colNames, because column n is labelled by
            // colNames[n - 1]; for example, column 16 is CreatedAt. Adding a field means changing
            // both places.
            ws.Cell(row, 1).SetValue(GetLong(reader, "BranchId"));
            ws.Cell(row, 2).SetValue(GetString(reader, "Branch"));
            ws.Cell(row, 3).SetValue(GetString(reader, "Supplier"));
            ws.Cell(row, 4).SetValue(GetString(reader, "Brand"));
            ws.Cell(row, 5).SetValue(GetString(reader, "Category"));
            ws.Cell(row, 6).SetValue(GetString(reader, "Group"));
            ws.Cell(row, 7).SetValue(GetString(reader, "SGroup"));
            ws.Cell(row, 8).SetValue(GetString(reader, "Colour"));
            ws.Cell(row, 9).SetValue(GetString(reader, "Size"));
            ws.Cell(row, 10).SetValue(GetString(reader, "Season"));
            ws.Cell(row, 11).SetValue(GetString(reader, "Style"));
            ws.Cell(row, 12).SetValue(GetLong(reader, "ProductId"));
            ws.Cell(row, 13).SetValue(GetString(reader, "Ean"));
            ws.Cell(row, 14).SetValue(GetString(reader, "Description"));
            ws.Cell(row, 15).SetValue(GetString(reader, "SuppRef"));
            // CreatedAt and PromoEnDate come from the SQL as text casts, so they are stored as
            // strings rather than Excel dates, and NULL becomes an empty string.
            ws.Cell(row, 16).SetValue(GetString(reader, "CreatedAt"));
            ws.Cell(row, 17).SetValue(GetDecimal(reader, "FirstCost"));
            ws.Cell(row, 18).SetValue(GetDecimal(reader, "LastCost"));
            ws.Cell(row, 19).SetValue(totalBt);
            ws.Cell(row, 20).SetValue(vat);
            ws.Cell(row, 21).SetValue(totalAt);
            ws.Cell(row, 22).SetValue(discount);
            ws.Cell(row, 23).SetValue(profit);
            ws.Cell(row, 24).SetValue(GetDecimal(reader, "Price"));
            ws.Cell(row, 25).SetValue(GetDecimal(reader, "PromoPrice"));
            ws.Cell(row, 26).SetValue(GetString(reader, "PromoEnDate"));
            ws.Cell(row, 27).SetValue(onHand);
            ws.Cell(row, 28).SetValue(qtySold);

            // Example: two rows with OnHand 5 and 3 and Profit 10.50 and -2.00 leave tOnHand 8 and
            // tProfit 8.50.
            tOnHand += onHand;
            tQtySold += qtySold;
            tTotalBt += totalBt;
            tVat += vat;
            tTotalAt += totalAt;
            tDiscount += discount;
            tProfit += profit;

            row++;
        }

        // Closing the reader before the workbook work frees the connection for another command;
        // Npgsql allows only one open reader per connection.
        await reader.CloseAsync();

        // Formats
        ws.Columns(17, 25).Style.NumberFormat.Format = "#,##0.00";
        // Column 26, PromoEnDate, is left out of both ranges because it holds text.
        ws.Columns(27, 28).Style.NumberFormat.Format = "#,##0.00";

        // Totals sheet
        var totalsSheet = wb.Worksheets.Add("Totals");
        totalsSheet.Cell(1, 1).SetValue("FromDate").Style.Font.SetBold();
        totalsSheet.Cell(1, 2).SetValue(fromDate.ToString("yyyy-MM-dd"));
        totalsSheet.Cell(2, 1).SetValue("ToDate").Style.Font.SetBold();
        // Shows the inclusive end date, not the exclusive bound the query used.
        totalsSheet.Cell(2, 2).SetValue(toDateInclusive.ToString("yyyy-MM-dd"));
        totalsSheet.Cell(3, 1).SetValue("BranchIds").Style.Font.SetBold();
        // An empty array is shown as "(all)", matching the SQL rule that an empty filter passes
        // every row; ids 3 and 7 show as "3,7".
        totalsSheet.Cell(3, 2).SetValue(branchIds.Length == 0 ? "(all)" : string.Join(",", branchIds));
        totalsSheet.Cell(4, 1).SetValue("BrandIds").Style.Font.SetBold();
        totalsSheet.Cell(4, 2).SetValue(brandIds.Length == 0 ? "(all)" : string.Join(",", brandIds));

        totalsSheet.Cell(6, 1).SetValue("OnHand").Style.Font.SetBold();
        totalsSheet.Cell(6, 2).SetValue(tOnHand);
        totalsSheet.Cell(7, 1).SetValue("QtySold").Style.Font.SetBold();
        totalsSheet.Cell(7, 2).SetValue(tQtySold);
        totalsSheet.Cell(8, 1).SetValue("TotalBt").Style.Font.SetBold();
        totalsSheet.Cell(8, 2).SetValue(tTotalBt);
        totalsSheet.Cell(9, 1).SetValue("Vat").Style.Font.SetBold();
        totalsSheet.Cell(9, 2).SetValue(tVat);
        totalsSheet.Cell(10, 1).SetValue("TotalAt").Style.Font.SetBold();
        totalsSheet.Cell(10, 2).SetValue(tTotalAt);
        totalsSheet.Cell(11, 1).SetValue("Discount").Style.Font.SetBold();
        totalsSheet.Cell(11, 2).SetValue(tDiscount);
        totalsSheet.Cell(12, 1).SetValue("Profit").Style.Font.SetBold();
        totalsSheet.Cell(12, 2).SetValue(tProfit);
        // Formats only the value cells B6:B12, not the labels or the filter block.
        totalsSheet.Range(6, 2, 12, 2).Style.NumberFormat.Format = "#,##0.00";

        // Nothing is written to outputPath until both sheets are complete.
        wb.SaveAs(outputPath);
    }

    private static string GetString(NpgsqlDataReader r, string name)
    {
        // GetOrdinal throws if the alias is missing from the SELECT, so a renamed column fails
        // loudly instead of yielding blanks.
        var ord = r.GetOrdinal(name);
        // NULL becomes an empty string; any other value uses its ToString text.
        return r.IsDBNull(ord) ? "" : (r.GetValue(ord)?.ToString() ?? "");
    }

    private static long GetLong(NpgsqlDataReader r, string name)
    {
        var ord = r.GetOrdinal(name);
        if (r.IsDBNull(ord)) return 0L;
        var v = r.GetValue(ord);
        // Integer types widen exactly; any other type is parsed from its text, and a failed parse
        // gives 0. For example, the text "42" gives 42, and NULL gives 0 above.
        return v switch { long l => l, int i => i, short s => s, _ => long.TryParse(v.ToString(), out var x) ? x : 0L };
    }

    private static decimal GetDecimal(NpgsqlDataReader r, string name)
    {
        var ord = r.GetOrdinal(name);
        if (r.IsDBNull(ord)) return 0m;
        var v = r.GetValue(ord);
        // Decimals pass through, floating-point values are cast, and integers widen; anything else
        // is parsed with the current culture's number format and falls back to 0.
        return v switch { decimal d => d, double d => (decimal)d, float f => (decimal)f, int i => i, long l => l, _ => decimal.TryParse(v.ToString(), out var x) ? x : 0m };
    }
}
