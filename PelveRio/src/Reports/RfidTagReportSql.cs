/*
 * Holds the query for enabled RFID tags in the branches passed as @branchIds. It excludes tags
 * that are deleted or flagged disabled. Null text fields become empty strings. The tag's own
 * non-empty EAN is preferred over the product's EAN. The inner join to branch drops tags whose
 * branch is deleted, while the left join keeps tags that have no product. An empty array matches
 * no tags.
 */
namespace PelveRio.Reports;

public static class RfidTagReportSql
{
    public const string Query = @"SELECT rt.id, COALESCE(rt.tag_id, '') AS TagId, COALESCE(rt.tid, '') AS Tid,
       rt.branch_id AS BranchId, b.branch_code AS BranchCode, b.branch_name AS BranchName,
       rt.product_id AS ProductId, COALESCE(NULLIF(rt.ean, ''), p.ean, '') AS Ean,
       COALESCE(p.supp_ref, '') AS SuppRef, COALESCE(p.description, '') AS Description,
       COALESCE(rt.bin_no, '') AS BinNo, rt.date_enabled::timestamp AS DateEnabled,
       rt.printed_date AS PrintedDate, COALESCE(rt.boe_ref, '') AS BoeRef,
       COALESCE(rt.boe_line::text, '') AS BoeLine, COALESCE(rt.owner_branch::text, '') AS OwnerBranch
FROM rfid_tag rt
JOIN branch b ON b.id = rt.branch_id AND b.deleted_at IS NULL
LEFT JOIN product p ON p.id = rt.product_id
WHERE rt.deleted_at IS NULL AND rt.enabled = TRUE AND COALESCE(rt.disabled, FALSE) = FALSE
  AND rt.branch_id = ANY(@branchIds::bigint[])
ORDER BY b.branch_name, rt.tag_id, rt.id;";
}
