/*
 * Turns a stock report request into one PostgreSQL SELECT over stock joined to product, plus a
 * callback that binds its parameters. Build maps the requested field keys to Field values, then
 * walks them in request order. For each field it adds select, group and order expressions through
 * local helpers that share one key set, so each column is emitted at most once. Each field also
 * flags which lookup tables must be joined. Joins, WHERE filters, GROUP BY, HAVING and ORDER BY
 * are then appended in that SQL order, and Bind must be applied to the command that runs Sql.
 */
using System.Collections.Generic;
using System.Linq;
using Npgsql;

namespace PelveRio.Reports;

/// <summary>
/// Builds the Stock Report SQL query based on user-selected fields, filters, and grouping.
/// </summary>
public static class StockReportBuilderSql
{
    /// <summary>
    /// Pairs the generated SQL text with the action that supplies every parameter it may reference;
    /// both come from one Build call and belong together.
    /// </summary>
    public sealed class Built
    {
        public required string Sql { get; init; }
        /// <summary>
        /// Sets the command's connection and adds all eleven parameters, whether or not the SQL
        /// uses them; a null id list is bound as an empty bigint array.
        /// </summary>
        public required Action<NpgsqlCommand> Bind { get; init; }
    }

    /// <summary>
    /// Keys in FieldMap resolve to these values; the order of the selected values, not of this
    /// enum, sets the column order.
    /// </summary>
    public enum Field
    {
        Branch, Company,
        Brand, Category, Group, SGroup,
        Colour, Size, Season, Style, Supplier,
        Ean, EcommModule, SuppRef, Description,
        OnHand, OnOrder
    }

    /// <summary>
    /// Lookup is case-insensitive, so "onhand" and "OnHand" both resolve; keys not listed here are
    /// dropped silently in Build.
    /// </summary>
    private static readonly Dictionary<string, Field> FieldMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["branch"] = Field.Branch,
        ["company"] = Field.Company,
        ["brand"] = Field.Brand,
        ["category"] = Field.Category,
        ["group"] = Field.Group,
        ["sgroup"] = Field.SGroup,
        ["colour"] = Field.Colour,
        ["size"] = Field.Size,
        ["season"] = Field.Season,
        ["style"] = Field.Style,
        ["supplier"] = Field.Supplier,
        ["ean"] = Field.Ean,
        ["ecommModule"] = Field.EcommModule,
        ["suppRef"] = Field.SuppRef,
        ["description"] = Field.Description,
        ["onHand"] = Field.OnHand,
        ["onOrder"] = Field.OnOrder
    };

    /// <summary>
    /// Throws ArgumentException when the request names no fields or none of its names is a known
    /// key. The connection is only captured for Bind; nothing is executed here.
    /// </summary>
    public static Built Build(NpgsqlConnection conn, StockReportBuilderJobParams request)
    {
        IReadOnlyList<string> fields = request.NormalizeSelectedFields();
        if (fields.Count == 0)
            throw new ArgumentException("Stock report requires SelectedFields (at least one).");

        // Keeps request order and duplicates; a repeated field does no harm because AddOutput and
        // AddAggregate ignore keys already emitted.
        var selectedFields = new List<Field>();
        foreach (string key in fields)
        {
            if (FieldMap.TryGetValue(key, out Field field))
                selectedFields.Add(field);
        }

        if (selectedFields.Count == 0)
            throw new ArgumentException("SelectedFields contained no valid fields.");

        // Each flag adds one LEFT JOIN and is set only by fields that read that table, so unused
        // lookups are not joined.
        bool needBranch = false, needCompany = false, needBrand = false, needCategory = false, needGroup = false;
        bool needSGroup = false, needColour = false, needSize = false, needSeason = false, needStyle = false;
        bool needSupplier = false, needProduct = false;

        var selectParts = new List<string>();
        var groupByParts = new List<string>();
        var orderByParts = new List<string>();
        var outputKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The first call for a key wins: a later call with the same key, even with a different
        // ORDER BY expression, is ignored. A null orderExpr leaves the column grouped but not
        // sorted.
        void AddOutput(string key, string selectExpr, string? groupExpr, string? orderExpr)
        {
            if (!outputKeys.Add(key))
                return;
            selectParts.Add(selectExpr);
            if (groupExpr != null)
                groupByParts.Add(groupExpr);
            if (!string.IsNullOrWhiteSpace(orderExpr))
                orderByParts.Add(orderExpr);
        }

        // Aggregates go only into the SELECT list, never into GROUP BY or ORDER BY.
        void AddAggregate(string key, string selectExpr)
        {
            if (!outputKeys.Add(key))
                return;
            selectParts.Add(selectExpr);
        }

        bool eanSelected = selectedFields.Contains(Field.Ean);
        bool supplierSelected = selectedFields.Contains(Field.Supplier);
        // Records whether the supplier column was already placed next to Style, so the fallback
        // after the loop does not add it again at the end.
        bool supplierFromStyle = false;

        // The supplier join is needed whenever Supplier is selected, wherever its column ends up.
        if (supplierSelected)
            needSupplier = true;

        foreach (Field f in selectedFields)
        {
            switch (f)
            {
                case Field.Branch:
                    // Branch always brings its company column too, and company is reached through
                    // branch, so both joins are needed.
                    needBranch = needCompany = true;
                    AddOutput("branch", "b.branch_name AS Branch", "b.branch_name", "b.branch_name");
                    AddOutput("company", "c.company_name AS Company", "c.company_name", "c.company_name");
                    break;

                case Field.Brand:
                    needBrand = true;
                    AddOutput("brand", "br.description AS Brand", "br.description", "br.description");
                    break;

                case Field.Category:
                    needCategory = true;
                    AddOutput("category", "cat.description AS Category", "cat.description", "cat.description");
                    break;

                case Field.Group:
                    needGroup = true;
                    // Group is quoted because GROUP is a reserved word; the other aliases are
                    // unquoted, so PostgreSQL folds them to lower case and the reader reports
                    // names such as branch and onhand.
                    AddOutput("group", "grp.description AS \"Group\"", "grp.description", "grp.description");
                    break;

                case Field.SGroup:
                    needSGroup = true;
                    AddOutput("sgroup", "sgrp.description AS SGroup", "sgrp.description", "sgrp.description");
                    break;

                case Field.Colour:
                    needColour = true;
                    AddOutput("colour", "col.description AS Colour", "col.description", "col.description");
                    break;

                case Field.Size:
                    needSize = true;
                    AddOutput("size", "sz.description AS Size", "sz.description", "sz.description");
                    break;

                case Field.Season:
                    needSeason = true;
                    AddOutput("season", "season.description AS Season", "season.description", "season.description");
                    break;

                case Field.Style:
                    needStyle = true;
                    AddOutput("style", "sty.description AS Style", "sty.description", "sty.description");
                    // Example: selecting [style, brand, supplier] gives Style, Supplier, Brand,
                    // OnHand. Without Style, supplier goes after all loop columns, so [supplier,
                    // brand] gives Brand, Supplier, OnHand.
                    if (supplierSelected && !supplierFromStyle)
                    {
                        AddOutput("supplier", "sup.company AS Supplier", "sup.company", "sup.company");
                        supplierFromStyle = true;
                    }
                    break;

                case Field.Ean:
                    // Selecting Ean groups by the product's EAN and its detail columns, so rows
                    // split down to product level; the detail columns take no ORDER BY.
                    needProduct = true;
                    AddOutput("ean", "p.ean AS Ean", "p.ean", "p.ean");
                    // If Ean comes before Description in the request, this unsorted description
                    // claims the key first, so description is then left out of ORDER BY.
                    AddOutput("description", "p.description AS Description", "p.description", null);
                    AddOutput("lastCost", "p.last_cost AS LastCost", "p.last_cost", null);
                    AddOutput("averageCost", "p.average_cost AS AverageCost", "p.average_cost", null);
                    AddOutput("firstCost", "p.first_cost AS FirstCost", "p.first_cost", null);
                    AddOutput("price", "p.price AS Price", "p.price", null);
                    AddOutput("markup", "p.markup AS Markup", "p.markup", null);
                    AddOutput("gp", "p.gp AS GP", "p.gp", null);
                    AddOutput("createdAt", "p.created_at AS CreatedAt", "p.created_at", null);
                    AddOutput("promoPrice", "p.promo_price AS PromoPrice", "p.promo_price", null);
                    AddOutput("ecommerce", "p.e_commerce AS ECommerce", "p.e_commerce", null);
                    AddOutput("ecommModule", "em.description AS EcommModule", "em.description", null);
                    break;

                // SuppRef and Description read from p, which is always joined, so they set no join
                // flag.
                case Field.SuppRef:
                    AddOutput("suppRef", "p.supp_ref AS SuppRef", "p.supp_ref", "p.supp_ref");
                    break;

                case Field.Description:
                    AddOutput("description", "p.description AS Description", "p.description", "p.description");
                    break;

                case Field.OnHand:
                    // Each stock row is rounded to two places before summing: rows of 0.004 and
                    // 0.004 sum to 0.00, not the 0.01 that rounding the total would give. A
                    // missing cost or price counts as 0 in the value totals.
                    AddAggregate("onHand", "SUM(ROUND(s.on_hand, 2)) AS OnHand");
                    AddAggregate("onHandValue", "SUM(ROUND(s.on_hand, 2) * COALESCE(p.last_cost, 0)) AS OnHandValue");
                    AddAggregate("onHandRetailValue", "SUM(ROUND(s.on_hand, 2) * COALESCE(p.price, 0)) AS OnHandRetailValue");
                    break;

                case Field.OnOrder:
                    AddAggregate("onOrder", "SUM(ROUND(s.on_order, 2)) AS OnOrder");
                    break;
            }
        }

        // Fallback supplier
        if (supplierSelected && !supplierFromStyle)
            AddOutput("supplier", "sup.company AS Supplier", "sup.company", "sup.company");

        // EAN level expansion
        if (eanSelected)
        {
            needProduct = true;
            AddOutput("description", "p.description AS Description", "p.description", null);
            AddOutput("lastCost", "p.last_cost AS LastCost", "p.last_cost", null);
            AddOutput("averageCost", "p.average_cost AS AverageCost", "p.average_cost", null);
            AddOutput("firstCost", "p.first_cost AS FirstCost", "p.first_cost", null);
            AddOutput("price", "p.price AS Price", "p.price", null);
            AddOutput("markup", "p.markup AS Markup", "p.markup", null);
            AddOutput("gp", "p.gp AS GP", "p.gp", null);
            AddOutput("createdAt", "p.created_at AS CreatedAt", "p.created_at", null);
            AddOutput("promoPrice", "p.promo_price AS PromoPrice", "p.promo_price", null);
            AddOutput("ecommerce", "p.e_commerce AS ECommerce", "p.e_commerce", null);
            AddOutput("ecommModule", "em.description AS EcommModule", "em.description", null);
        }

        // Every report carries an OnHand total even when it is not selected; when it is selected,
        // its position follows the request order instead of coming last.
        if (!outputKeys.Contains("onHand"))
            AddAggregate("onHand", "SUM(ROUND(s.on_hand, 2)) AS OnHand");

        // Filters
        bool hasBranches = request.BranchIds is { Count: > 0 };
        // A null or empty id list means no filter for that dimension, not a filter that matches
        // nothing.
        bool hasSuppliers = request.SupplierIds is { Count: > 0 };
        bool hasBrands = request.BrandIds is { Count: > 0 };
        bool hasCategories = request.CategoryIds is { Count: > 0 };
        bool hasGroups = request.GroupIds is { Count: > 0 };
        bool hasSubGroups = request.SubGroupIds is { Count: > 0 };
        bool hasColours = request.ColourIds is { Count: > 0 };
        bool hasSizes = request.SizeIds is { Count: > 0 };
        bool hasSeasons = request.SeasonIds is { Count: > 0 };
        bool hasStyles = request.StyleIds is { Count: > 0 };

        var (hasMinOnHand, minOnHand) = request.NormalizeMinOnHand();
        bool excludeZeroOnHand = request.ExcludeZeroOnHand;

        var sb = new System.Text.StringBuilder();

        sb.Append("SELECT ")
          .Append(string.Join(", ", selectParts))
          .Append('\n');

        sb.Append("FROM stock s\n");
        // Inner join, so stock rows without a product row are dropped; every lookup below is a
        // LEFT JOIN, so a missing brand, size or the like gives a null column instead of losing
        // stock.
        sb.Append("JOIN product p ON p.id = s.product_id\n");

        if (needBranch) sb.Append("LEFT JOIN branch b ON b.id = s.branch_id\n");
        // Must follow the branch join because it reads b.company_id.
        if (needCompany) sb.Append("LEFT JOIN company c ON c.id = b.company_id\n");
        if (needBrand) sb.Append("LEFT JOIN brand br ON br.id = p.brand_id\n");
        if (needCategory) sb.Append("LEFT JOIN icategory cat ON cat.id = p.icategory_id\n");
        if (needGroup) sb.Append("LEFT JOIN igroup grp ON grp.id = p.igroup_id\n");
        if (needSGroup) sb.Append("LEFT JOIN isgroup sgrp ON sgrp.id = p.isgroup_id\n");
        if (needColour) sb.Append("LEFT JOIN colour col ON col.id = p.colour_id\n");
        if (needSize) sb.Append("LEFT JOIN size sz ON sz.id = p.size_id\n");
        if (needSeason) sb.Append("LEFT JOIN season season ON season.id = p.season_id\n");
        if (needStyle) sb.Append("LEFT JOIN style sty ON sty.id = p.style_id\n");
        if (needSupplier) sb.Append("LEFT JOIN supplier sup ON sup.id = p.supplier_id\n");
        if (needProduct) sb.Append("LEFT JOIN ecomm_module em ON em.id = p.e_comm_module_id\n");

        // An always-true condition lets each filter begin with AND, whichever filters are present.
        sb.Append("WHERE 1=1\n");

        // Filters apply to single stock rows before grouping, matching each id column against its
        // array parameter with ANY.
        if (hasBranches) sb.Append("  AND s.branch_id = ANY(@branch_ids)\n");
        if (hasSuppliers) sb.Append("  AND p.supplier_id = ANY(@supplier_ids)\n");
        if (hasBrands) sb.Append("  AND p.brand_id = ANY(@brand_ids)\n");
        if (hasCategories) sb.Append("  AND p.icategory_id = ANY(@category_ids)\n");
        if (hasGroups) sb.Append("  AND p.igroup_id = ANY(@group_ids)\n");
        if (hasSubGroups) sb.Append("  AND p.isgroup_id = ANY(@subgroup_ids)\n");
        if (hasColours) sb.Append("  AND p.colour_id = ANY(@colour_ids)\n");
        if (hasSizes) sb.Append("  AND p.size_id = ANY(@size_ids)\n");
        if (hasSeasons) sb.Append("  AND p.season_id = ANY(@season_ids)\n");
        if (hasStyles) sb.Append("  AND p.style_id = ANY(@style_ids)\n");

        // If only aggregates are selected, for example OnHand and OnOrder, there is no GROUP BY
        // and the query returns one total row.
        if (groupByParts.Count > 0)
        {
            sb.Append("GROUP BY ")
              .Append(string.Join(", ", groupByParts))
              .Append('\n');
        }

        var having = new List<string>();
        // HAVING tests the summed, rounded on-hand of each output row, so a minimum filters
        // groups, not single stock records; it repeats the OnHand column's expression.
        if (hasMinOnHand) having.Add("SUM(ROUND(s.on_hand, 2)) >= @min_onhand");
        // Example: with both set and min_onhand 0, a group summing to -3 fails the first test and
        // one summing to 0 fails the second.
        if (excludeZeroOnHand) having.Add("SUM(ROUND(s.on_hand, 2)) <> 0");

        if (having.Count > 0)
            sb.Append("HAVING ").Append(string.Join(" AND ", having)).Append('\n');

        // Sort keys follow request order; product detail and aggregate columns are never sort
        // keys.
        if (orderByParts.Count > 0)
        {
            sb.Append("ORDER BY ")
              .Append(string.Join(", ", orderByParts))
              .Append('\n');
        }

        return new Built
        {
            Sql = sb.ToString(),
            Bind = cmd =>
            {
                // Uses the connection given to Build, replacing any connection the command already
                // had.
                cmd.Connection = conn;
                cmd.Parameters.AddWithValue("branch_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, (request.BranchIds ?? new()).ToArray());
                cmd.Parameters.AddWithValue("supplier_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, (request.SupplierIds ?? new()).ToArray());
                cmd.Parameters.AddWithValue("brand_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, (request.BrandIds ?? new()).ToArray());
                cmd.Parameters.AddWithValue("category_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, (request.CategoryIds ?? new()).ToArray());
                cmd.Parameters.AddWithValue("group_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, (request.GroupIds ?? new()).ToArray());
                cmd.Parameters.AddWithValue("subgroup_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, (request.SubGroupIds ?? new()).ToArray());
                cmd.Parameters.AddWithValue("colour_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, (request.ColourIds ?? new()).ToArray());
                cmd.Parameters.AddWithValue("size_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, (request.SizeIds ?? new()).ToArray());
                cmd.Parameters.AddWithValue("season_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, (request.SeasonIds ?? new()).ToArray());
                cmd.Parameters.AddWithValue("style_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, (request.StyleIds ?? new()).ToArray());
                // ROUND with a digit count returns numeric in PostgreSQL, so the threshold is
                // bound as numeric too.
                cmd.Parameters.AddWithValue("min_onhand", NpgsqlTypes.NpgsqlDbType.Numeric, minOnHand);
            }
        };
    }
}
