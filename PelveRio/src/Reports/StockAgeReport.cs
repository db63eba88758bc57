/*
 * Runs the stock-age query through Dapper and returns every row as a typed object, and provides a
 * helper that turns a JSON parameter string into the branch filter. ParseBranchIds produces the
 * long array that RunAsync binds as @branchIds, and an empty array reports every branch.
 * StockAgeReportRow has one property for each query column, matched by name. The whole result is
 * buffered into a list before RunAsync returns.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelveRio.Reports
{
    public static class StockAgeParams
    {
        /// <summary>
        /// Reads a JSON array of branch ids, so "[3,7]" gives {3, 7}. Blank input and the JSON
        /// literal null both give an empty array, which the query treats as all branches. Malformed
        /// JSON or non-integer values make JsonSerializer throw.
        /// </summary>
        public static long[] ParseBranchIds(string jparams)
        {
            if (string.IsNullOrWhiteSpace(jparams)) return Array.Empty<long>();
            return JsonSerializer.Deserialize<long[]>(jparams) ?? Array.Empty<long>();
        }
    }

    /// <summary>
    /// Each property name matches a column alias in the query. Dapper matches names without regard
    /// to case, so the lower-case names PostgreSQL returns for unquoted aliases still fill these
    /// properties.
    /// </summary>
    public sealed class StockAgeReportRow
    {
        public long BranchId { get; set; }
        /// <summary>
        /// The query replaces missing lookups with empty strings, so text properties come back
        /// empty, not null, when a branch, product or related record is absent or soft-deleted.
        /// </summary>
        public string? Branch { get; set; }

        public long ProductId { get; set; }
        public string? Ean { get; set; }
        public string? SuppRef { get; set; }
        public string? Description { get; set; }

        public string? Supplier { get; set; }
        public string? Brand { get; set; }
        public string? Category { get; set; }
        /// <summary>
        /// Filled from the quoted "Group" alias, the only column whose reported name keeps its
        /// capital letter.
        /// </summary>
        public string? Group { get; set; }
        public string? SGroup { get; set; }
        public string? Colour { get; set; }
        public string? Size { get; set; }
        public string? Season { get; set; }

        public decimal Cost { get; set; }
        public decimal Markup { get; set; }
        public decimal Gp { get; set; }
        public decimal Price { get; set; }

        /// <summary>
        /// Ages come from stock_age as stored, or 0 when the pair has no stock_age row.
        /// </summary>
        public decimal AgeCreated { get; set; }
        public decimal AgeGrv { get; set; }
        public decimal AgeIbt { get; set; }

        /// <summary>
        /// Each is the age divided by 7.0, so an AgeGrv of 10 gives about 1.43 weeks.
        /// </summary>
        public decimal WeeksExpGrv { get; set; }
        public decimal WeeksExpIbt { get; set; }

        /// <summary>
        /// Summed per branch and product. QtyIbtIn is keyed by the receiving branch and QtyIbtOut
        /// by the sending branch, so one transfer line counts as out at one branch and in at the
        /// other.
        /// </summary>
        public decimal QtyGrv { get; set; }
        public decimal QtyIbtIn { get; set; }
        public decimal QtyIbtOut { get; set; }
        /// <summary>
        /// Excludes voided invoice lines. A null void flag counts as not void.
        /// </summary>
        public decimal QtySold { get; set; }

        /// <summary>
        /// For each stock row the query uses qty_onhand when present, otherwise on_hand, otherwise
        /// 0, and sums the results per pair.
        /// </summary>
        public decimal OnHand { get; set; }
    }

    public sealed class StockAgeReportRunner
    {
        /// <summary>
        /// The pair list is the union of all six sources, so a product with only sales or only
        /// stock at a branch still gets a row, with zeros for the other figures. Product details
        /// are joined only for non-deleted inventory products, so other products keep their
        /// movement figures but show empty text and zero prices. Rows are ordered by branch name,
        /// then EAN.
        /// </summary>
        public async Task<List<StockAgeReportRow>> RunAsync(
            IDbConnection conn,
            long[] branchIds,
            CancellationToken ct)
        {
            // NOTE: alias reserved words with double quotes.
            const string sql = @"WITH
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
    COALESCE(p.ean, '');";

            // The anonymous object supplies the branchIds parameter by name. The token travels in
            // the CommandDefinition, so cancelling stops the command.
            var rows = await conn.QueryAsync<StockAgeReportRow>(new CommandDefinition(
                sql,
                new { branchIds },
                cancellationToken: ct));

            // Returns the buffered rows as a List. An empty result gives an empty list.
            return rows.AsList();
        }
    }
}
