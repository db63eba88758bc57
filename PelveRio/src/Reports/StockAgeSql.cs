    /*
     * Exposes the stock-age query as a public constant that any caller can run with its own
     * connection and parameter binding. The text takes a single parameter, @branchIds, which is
     * cast to a bigint array and used in every subquery. The caller must bind it, and an empty
     * array reports all branches. The result has one row for each branch and product pair, with
     * product descriptors, pricing, ages, movement totals and on-hand stock.
     */
    namespace PelveRio.Reports
    {
        /// <summary>
        /// Has no instance members, so the query is read through the constant as StockAgeSql.Sql.
        /// </summary>
        public class StockAgeSql
        {
            /// <summary>
            /// Every source except stock_age is grouped by branch and product; stock_age is read
            /// row by row. UNION merges the pairs and drops duplicates. Each source is then
            /// left-joined back, and COALESCE turns a missing figure into 0 and a missing name into
            /// an empty string. Soft-deleted rows are ignored in sources and lookups alike.
            /// Transfers in are keyed by branch_to, and lines without one are skipped. WeeksExpIbt
            /// is AgeIbt / 7.0, so 14 days gives 2. Group is quoted because it is a reserved word.
            /// Rows sort by branch name, then EAN, with blank values first.
            /// </summary>
            public const string Sql = @"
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
        }
    }
