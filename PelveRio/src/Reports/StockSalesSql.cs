/*
 * Holds one query that sets stock on hand per branch and product beside sales totals for a date
 * range. It also returns product details and lookup descriptions. Two CTEs do the work. base_stock
 * sums the current stock of inventory products, and sales sums invoice lines from non-void headers
 * with status I, case-insensitive. A full outer join then merges the two, so a product appears if
 * it has either stock or sales.
 */
namespace PelveRio.Reports;

public static class StockSalesSql
{
    public const string Query = @"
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
}
