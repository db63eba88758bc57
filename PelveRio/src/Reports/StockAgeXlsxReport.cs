/*
 * Runs one aggregate query that builds a row for every branch and product pair found in stock age,
 * stock, goods received, inter-branch transfer or invoice data, and writes the result to one sheet
 * of an Excel workbook. ExportAsync binds the branch filter and streams the reader. It writes a
 * bold header from the result's column names, then one row per record, choosing each cell's type
 * from the runtime type of the value. Columns are sized and the header frozen only after all rows
 * are written, and the workbook is saved to disk once at the end.
 */
using ClosedXML.Excel;
using Npgsql;

namespace PelveRio.Reports;

/// <summary>
/// The query below decides how a missing product looks. The product filters sit in the LEFT JOIN's
/// ON clause, so a pair whose product is deleted or has inventory set to false still yields a row,
/// with empty text columns and zero prices. On hand uses qty_onhand before on_hand for each stock
/// row and then sums. The week columns divide day ages by 7.0, so the result stays fractional: an
/// AgeGrv of 10 gives about 1.43.
/// </summary>
public static class StockAgeXlsxReport
{
    /// <summary>
    /// Every CTE repeats the same branch test. For an empty array, array_length returns NULL,
    /// COALESCE turns that into 0, and the test passes for all rows; a non-empty array such as
    /// {4,7} keeps only those branches. ibt_in tests branch_to, so a transfer counts as stock in at
    /// the receiving branch and as stock out at branch_id. UNION in keys removes duplicate pairs,
    /// so each branch and product pair appears once, and the LEFT JOINs fill in zero where a source
    /// has no entry.
    /// </summary>
    private const string Sql = """

WITH
base AS (
    SELECT
        sa.branch_id AS BranchId,
        sa.product_id AS ProductId,
        COALESCE(sa.created_age, 0) AS AgeCreated,
        COALESCE(sa.grv_age, 0)     AS AgeGrv,
        COALESCE(sa.ibt_age, 0)     AS AgeIbt
    FROM stock_age sa
    WHERE sa.deleted_at IS NULL
      AND (
        COALESCE(array_length(@branchIds::bigint[], 1), 0) = 0
        OR sa.branch_id = ANY(@branchIds::bigint[])
      )
),
onhand AS (
    SELECT
        s.branch_id AS BranchId,
        s.product_id AS ProductId,
        COALESCE(SUM(COALESCE(s.qty_onhand, s.on_hand, 0)), 0) AS OnHand
    FROM stock s
    WHERE s.deleted_at IS NULL
      AND (
        COALESCE(array_length(@branchIds::bigint[], 1), 0) = 0
        OR s.branch_id = ANY(@branchIds::bigint[])
      )
    GROUP BY s.branch_id, s.product_id
),
grv AS (
    SELECT
        gd.branch_id AS BranchId,
        gd.product_id AS ProductId,
        COALESCE(SUM(gd.quantity), 0) AS QtyGrv
    FROM grv_detail gd
    WHERE gd.deleted_at IS NULL
      AND (
        COALESCE(array_length(@branchIds::bigint[], 1), 0) = 0
        OR gd.branch_id = ANY(@branchIds::bigint[])
      )
    GROUP BY gd.branch_id, gd.product_id
),
ibt_out AS (
    SELECT
        id.branch_id AS BranchId,
        id.product_id AS ProductId,
        COALESCE(SUM(id.quantity), 0) AS QtyIbtOut
    FROM ibt_detail id
    WHERE id.deleted_at IS NULL
      AND (
        COALESCE(array_length(@branchIds::bigint[], 1), 0) = 0
        OR id.branch_id = ANY(@branchIds::bigint[])
      )
    GROUP BY id.branch_id, id.product_id
),
ibt_in AS (
    SELECT
        id.branch_to AS BranchId,
        id.product_id AS ProductId,
        COALESCE(SUM(id.quantity), 0) AS QtyIbtIn
    FROM ibt_detail id
    WHERE id.deleted_at IS NULL
      AND id.branch_to IS NOT NULL
      AND (
        COALESCE(array_length(@branchIds::bigint[], 1), 0) = 0
        OR id.branch_to = ANY(@branchIds::bigint[])
      )
    GROUP BY id.branch_to, id.product_id
),
sold AS (
    SELECT
        d.branch_id AS BranchId,
        d.product_id AS ProductId,
        COALESCE(SUM(d.quantity), 0) AS QtySold
    FROM invoice_detail d
    WHERE d.deleted_at IS NULL
      AND COALESCE(d.void, FALSE) = FALSE
      AND (
        COALESCE(array_length(@branchIds::bigint[], 1), 0) = 0
        OR d.branch_id = ANY(@branchIds::bigint[])
      )
    GROUP BY d.branch_id, d.product_id
),
keys AS (
    SELECT BranchId, ProductId FROM base
    UNION
    SELECT BranchId, ProductId FROM onhand
    UNION
    SELECT BranchId, ProductId FROM grv
    UNION
    SELECT BranchId, ProductId FROM ibt_in
    UNION
    SELECT BranchId, ProductId FROM ibt_out
    UNION
    SELECT BranchId, ProductId FROM sold
)
SELECT
    k.BranchId,
    COALESCE(b.branch_name, '') AS Branch,

    k.ProductId,
    COALESCE(p.ean, '') AS Ean,
    COALESCE(p.supp_ref, '') AS SuppRef,
    COALESCE(p.description, '') AS Description,

    COALESCE(sup.company, '') AS Supplier,
    COALESCE(br.description, '') AS Brand,
    COALESCE(cat.description, '') AS Category,
    COALESCE(grp.description, '') AS "Group",
    COALESCE(sgrp.description, '') AS SGroup,
    COALESCE(col.description, '') AS Colour,
    COALESCE(sz.description, '') AS Size,
    COALESCE(sea.description, '') AS Season,

    COALESCE(p.last_cost, 0) AS Cost,
    COALESCE(p.markup, 0) AS Markup,
    COALESCE(p.gp, 0) AS Gp,
    COALESCE(p.price, 0) AS Price,

    COALESCE(bs.AgeCreated, 0) AS AgeCreated,
    COALESCE(bs.AgeGrv, 0) AS AgeGrv,
    COALESCE(bs.AgeIbt, 0) AS AgeIbt,

    (COALESCE(bs.AgeGrv, 0) / 7.0) AS WeeksExpGrv,
    (COALESCE(bs.AgeIbt, 0) / 7.0) AS WeeksExpIbt,

    COALESCE(g.QtyGrv, 0) AS QtyGrv,
    COALESCE(ii.QtyIbtIn, 0) AS QtyIbtIn,
    COALESCE(io.QtyIbtOut, 0) AS QtyIbtOut,
    COALESCE(sd.QtySold, 0) AS QtySold,

    COALESCE(oh.OnHand, 0) AS OnHand
FROM keys k
LEFT JOIN base bs
    ON bs.BranchId = k.BranchId AND bs.ProductId = k.ProductId
LEFT JOIN onhand oh
    ON oh.BranchId = k.BranchId AND oh.ProductId = k.ProductId
LEFT JOIN grv g
    ON g.BranchId = k.BranchId AND g.ProductId = k.ProductId
LEFT JOIN ibt_in ii
    ON ii.BranchId = k.BranchId AND ii.ProductId = k.ProductId
LEFT JOIN ibt_out io
    ON io.BranchId = k.BranchId AND io.ProductId = k.ProductId
LEFT JOIN sold sd
    ON sd.BranchId = k.BranchId AND sd.ProductId = k.ProductId

LEFT JOIN branch b
    ON b.id = k.BranchId AND b.deleted_at IS NULL
LEFT JOIN product p
    ON p.id = k.ProductId
   AND p.deleted_at IS NULL
   AND COALESCE(p.inventory, TRUE) = TRUE

LEFT JOIN supplier sup
    ON sup.id = p.supplier_id AND sup.deleted_at IS NULL
LEFT JOIN brand br
    ON br.id = p.brand_id AND br.deleted_at IS NULL
LEFT JOIN icategory cat
    ON cat.id = p.icategory_id AND cat.deleted_at IS NULL
LEFT JOIN igroup grp
    ON grp.id = p.igroup_id AND grp.deleted_at IS NULL
LEFT JOIN isgroup sgrp
    ON sgrp.id = p.isgroup_id AND sgrp.deleted_at IS NULL
LEFT JOIN colour col
    ON col.id = p.colour_id AND col.deleted_at IS NULL
LEFT JOIN size sz
    ON sz.id = p.size_id AND sz.deleted_at IS NULL
LEFT JOIN season sea
    ON sea.id = p.season_id AND sea.deleted_at IS NULL
ORDER BY
    COALESCE(b.branch_name, ''),
    COALESCE(p.ean, '');

""";

    /// <summary>
    /// A null branchIds argument is bound as an empty bigint array, which the query treats as no
    /// branch filter. The whole workbook is built in memory and written by SaveAs at the end.
    /// </summary>
    public static async Task ExportAsync(
        NpgsqlConnection tenantConn,
        long[] branchIds,
        string outputPath,
        CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(Sql, tenantConn);
        cmd.Parameters.AddWithValue("branchIds", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, branchIds ?? Array.Empty<long>());

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // The full path always has a folder part, so a bare file name is written to the current
        // directory; CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("StockAge");

        var fieldCount = reader.FieldCount;
        for (int c = 0; c < fieldCount; c++)
        {
            // PostgreSQL folds unquoted aliases to lowercase, so most headers read like branchid
            // or agecreated; only the quoted Group alias keeps its capital.
            var name = reader.GetName(c);
            ws.Cell(1, c + 1).SetValue(name);
            ws.Cell(1, c + 1).Style.Font.Bold = true;
        }

        // Row 1 holds the header, so data starts at row 2 and the index moves down one row per
        // record.
        var rowIndex = 2;

        while (await reader.ReadAsync(ct))
        {
            for (int c = 0; c < fieldCount; c++)
            {
                // NULL fields are skipped, which leaves the cell empty instead of writing text.
                if (reader.IsDBNull(c)) continue;

                var cell = ws.Cell(rowIndex, c + 1);
                var v = reader.GetValue(c);

                // Short and float values are widened to int and double, dates get a display
                // format, and any unmatched type, such as an array, is written as its ToString
                // text.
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

                    case DateTime dt:
                        cell.SetValue(dt);
                        cell.Style.DateFormat.Format = "yyyy-mm-dd";
                        break;

                    case DateTimeOffset dto:
                        // DateTimeOffset is written as its DateTime part, which keeps the clock
                        // time and drops the offset.
                        cell.SetValue(dto.DateTime);
                        cell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                        break;

                    case Guid gid:
                        cell.SetValue(gid.ToString());
                        break;

                    default:
                        cell.SetValue(v.ToString() ?? "");
                        break;
                }
            }

            rowIndex++;
        }

        // These steps come after the loop, so AdjustToContents measures every written row and not
        // just the header.
        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents();

        wb.SaveAs(outputPath);
    }
}
