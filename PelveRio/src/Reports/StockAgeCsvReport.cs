/*
 * Runs the stock-age query once on an open PostgreSQL connection and streams the result straight
 * to a CSV file, one line per row, without holding the rows in memory. ExportAsync opens the
 * reader first. It then prepares the output folder and file, writes a header from the result's
 * column names and writes each row in the order the query returns them. EscapeCsv quotes any cell
 * that would otherwise break the comma-separated layout.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace PelveRio.Reports
{
   public static class StockAgeCsvReport
   {
      private const string Sql = @"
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
    COALESCE(grp.description, '') AS ""Group"",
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
";

      /// <summary>
      /// Expects tenantConn to be open already and neither opens nor closes it. Cancellation is
      /// checked while the query starts and between rows, but not during the file writes.
      /// </summary>
      public static async Task ExportAsync(
          NpgsqlConnection tenantConn,
          long[] branchIds,
          string outputPath,
          CancellationToken ct)
      {
         await using var cmd = new NpgsqlCommand(Sql, tenantConn);
         // The long array is bound as a single bigint array parameter. An empty array selects all
         // branches.
         cmd.Parameters.AddWithValue("branchIds", branchIds);

         // The query runs before the file is touched, so a SQL error leaves any existing file at
         // outputPath unchanged.
         await using var reader = await cmd.ExecuteReaderAsync(ct);

         // A bare file name gives an empty directory, which is skipped so the file is written to
         // the current directory. CreateDirectory does nothing if the folder already exists.
         var directory = Path.GetDirectoryName(outputPath);
         if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

         // FileMode.Create truncates an existing file, and FileShare.Read lets other processes
         // read it while it is being written.
         await using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read);
         await using var sw = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

         // Header (explicit, no DataTable needed)
         for (int i = 0; i < reader.FieldCount; i++)
         {
            if (i > 0) await sw.WriteAsync(",");
            // Header cells are the names PostgreSQL reports, so the unquoted aliases arrive in
            // lower case (branchid, weeksexpgrv) while the quoted Group keeps its capital.
            await sw.WriteAsync(EscapeCsv(reader.GetName(i)));
         }
         await sw.WriteLineAsync();

         // Rows
         while (await reader.ReadAsync(ct))
         {
            for (int i = 0; i < reader.FieldCount; i++)
            {
               // The separator is written before the null check, so a null still produces an empty
               // field and the columns stay aligned.
               if (i > 0) await sw.WriteAsync(",");

               if (reader.IsDBNull(i)) continue;

               object v = reader.GetValue(i);
               // Numbers are formatted with the invariant culture, so 1234.5 is written as 1234.5
               // and not as 1234,5, which would split into two fields.
               string s = (v is IFormattable f) ? f.ToString(null, CultureInfo.InvariantCulture) : (v.ToString() ?? "");
               await sw.WriteAsync(EscapeCsv(s));
            }
            await sw.WriteLineAsync();
         }

         // Pushes the buffered text into the file stream. The writer, stream, reader and command
         // are then disposed in reverse order of declaration.
         await sw.FlushAsync();
      }

      /// <summary>
      /// Wraps a value in double quotes only when it contains a comma, quote, carriage return or
      /// line feed, and doubles each inner quote: 5" red, large becomes "5"" red, large".
      /// </summary>
      private static string EscapeCsv(string s)
      {
         if (s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r'))
            return "\"" + s.Replace("\"", "\"\"") + "\"";
         return s;
      }
   }
}
