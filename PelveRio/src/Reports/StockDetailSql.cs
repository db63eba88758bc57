/*
 * Holds the SQL for the stock detail report. One query totals on-hand stock per branch for a
 * single product. The other lists each inventory product with its stock totals and cost
 * valuations. Both use the same filter pattern: a boolean parameter turns off each id-array test,
 * so callers must bind all five flags and all five arrays.
 */
namespace PelveRio.Reports;

public static class StockDetailSql
{
    /// <summary>
    /// The inner joins leave out stock in a deleted branch or for a deleted product. Inventory must
    /// be true, because COALESCE turns NULL into 0 and the row fails the test.
    /// </summary>
    public const string ByBranch = @"
SELECT
    b.id                      AS BranchId,
    COALESCE(b.branch_name,'') AS Branch,
    COALESCE(SUM(s.on_hand),0)::numeric AS OnHand
FROM stock s
JOIN product p ON p.id = s.product_id
JOIN branch b ON b.id = s.branch_id
WHERE
    s.deleted_at IS NULL
    AND p.deleted_at IS NULL
    AND b.deleted_at IS NULL
    AND COALESCE(p.inventory::int, 0) = 1
    AND s.product_id = @product_id

    AND (@has_branch_filter   = FALSE OR s.branch_id    = ANY(@branch_ids))
    AND (@has_brand_filter    = FALSE OR p.brand_id     = ANY(@brand_ids))
    AND (@has_category_filter = FALSE OR p.icategory_id = ANY(@category_ids))
    AND (@has_group_filter    = FALSE OR p.igroup_id    = ANY(@group_ids))
    AND (@has_subgroup_filter = FALSE OR p.isgroup_id   = ANY(@subgroup_ids))

GROUP BY
    b.id,
    b.branch_name
ORDER BY
    b.branch_name ASC;
";

    /// <summary>
    /// The orderBy text is placed as it stands before ASC, so it must be a sort expression that is
    /// valid in this grouped query. Each stock row's on_hand is multiplied by the product cost
    /// before summing, so 4 and 2 on hand at a first cost of 10 give a FirstCostValue of 60. The
    /// b.id IS NULL test keeps stock whose branch id matches no branch row.
    /// </summary>
    public static string BuildMainSql(string orderBy) => $@"
SELECT
    p.id                         AS ProductId,
    COALESCE(p.ean, '')          AS Ean,
    COALESCE(p.supp_ref, '')     AS SuppRef,
    COALESCE(p.description, '')  AS Description,

    COALESCE(p.first_cost, 0)::numeric   AS FirstCost,
    COALESCE(p.average_cost, 0)::numeric AS AverageCost,
    COALESCE(p.last_cost, 0)::numeric    AS LastCost,

    COALESCE(SUM(s.on_hand), 0)::numeric AS OnHand,
    COALESCE(SUM(s.transit), 0)::numeric AS InTransit,
    COALESCE(SUM(s.storage), 0)::numeric AS InStore,

    COALESCE(SUM(s.on_hand * COALESCE(p.first_cost, 0)), 0)::numeric   AS FirstCostValue,
    COALESCE(SUM(s.on_hand * COALESCE(p.average_cost, 0)), 0)::numeric AS AverageCostValue,
    COALESCE(SUM(s.on_hand * COALESCE(p.last_cost, 0)), 0)::numeric    AS LastCostValue

FROM stock s
JOIN product p ON p.id = s.product_id
LEFT JOIN branch b ON b.id = s.branch_id

WHERE
    s.deleted_at IS NULL
    AND p.deleted_at IS NULL
    AND (b.deleted_at IS NULL OR b.id IS NULL)
    AND COALESCE(p.inventory::int, 0) = 1

    AND (@has_branch_filter   = FALSE OR s.branch_id    = ANY(@branch_ids))
    AND (@has_brand_filter    = FALSE OR p.brand_id     = ANY(@brand_ids))
    AND (@has_category_filter = FALSE OR p.icategory_id = ANY(@category_ids))
    AND (@has_group_filter    = FALSE OR p.igroup_id    = ANY(@group_ids))
    AND (@has_subgroup_filter = FALSE OR p.isgroup_id   = ANY(@subgroup_ids))

GROUP BY
    p.id,
    p.ean,
    p.supp_ref,
    p.description,
    p.first_cost,
    p.average_cost,
    p.last_cost

ORDER BY
    {orderBy} ASC;
";
}
