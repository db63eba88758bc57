/*
 * Turns a sales report request into one SQL text and a callback that binds its parameters. Build
 * checks the request and maps the selected keys to Field values. For each field it adds select,
 * group-by and order-by expressions, or a sum, and flags which lookup tables must be joined. It
 * then writes the joins, the fixed and optional filters, the grouping, an optional HAVING and the
 * ordering, and returns them in Built. The Bind callback adds exactly the parameters whose
 * placeholders the text holds, so the caller must run Bind on a command carrying Sql before
 * executing it.
 */
using System.Text;
using Npgsql;

namespace  PelveRio.Reports;

/// <summary>Builds parameterized SQL for invoice detail sales reports.</summary>
public static class SalesReportBuilderSql
{
    /// <summary>
    /// Report columns a request can ask for; each one either groups the rows or is summed over each
    /// group.
    /// </summary>
    public enum Field
    {
        Branch,
        Company,
        Supplier,
        Brand,
        Category,
        Group,
        SGroup,
        Colour,
        Size,
        Season,
        Style,
        Ean,
        SuppRef,
        Description,
        Date,
        Salesperson,
        Year,
        Month,
        TotalBt,
        Vat,
        TotalAt,
        Discount,
        Quantity,
        Profit,
        Stock
    }

    /// <summary>
    /// Matches keys ignoring case, so "SUPPREF" and "suppRef" both resolve; Build drops any key not
    /// listed here without an error.
    /// </summary>
    private static readonly Dictionary<string, Field> FieldMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["branch"] = Field.Branch,
        ["company"] = Field.Company,
        ["supplier"] = Field.Supplier,
        ["brand"] = Field.Brand,
        ["category"] = Field.Category,
        ["group"] = Field.Group,
        ["sgroup"] = Field.SGroup,
        ["colour"] = Field.Colour,
        ["size"] = Field.Size,
        ["season"] = Field.Season,
        ["style"] = Field.Style,
        ["ean"] = Field.Ean,
        ["suppRef"] = Field.SuppRef,
        ["description"] = Field.Description,
        ["date"] = Field.Date,
        ["salesPerson"] = Field.Salesperson,
        ["year"] = Field.Year,
        ["month"] = Field.Month,
        ["totalBt"] = Field.TotalBt,
        ["vat"] = Field.Vat,
        ["totalAt"] = Field.TotalAt,
        ["discount"] = Field.Discount,
        ["quantity"] = Field.Quantity,
        ["profit"] = Field.Profit,
        ["stock"] = Field.Stock
    };

    /// <summary>
    /// Validates the request and builds the query; throws ArgumentException when there are no
    /// branches, no selected keys, or no key that maps to a field.
    /// </summary>
    public static Built Build(NpgsqlConnection conn, SalesReportBuilderJobParams request)
    {
        if (request.BranchIds is not { Count: > 0 })
            throw new ArgumentException("Sales report requires BranchIds (at least one).");

        // The normalized dates are bound later as Date parameters and compared inclusively with
        // BETWEEN against the line date cut to a day.
        var (from, to) = request.NormalizeRange();
        var keys = request.NormalizeSelectedFields();
        if (keys.Count == 0)
            throw new ArgumentException("Sales report requires SelectedFields (at least one).");

        var fields = new List<Field>();
        // Keeps the order of the selected keys, which fixes both the column order and the sort
        // priority of the output.
        foreach (var k in keys)
        {
            if (FieldMap.TryGetValue(k, out var f))
                fields.Add(f);
        }

        if (fields.Count == 0)
            throw new ArgumentException("SelectedFields contained no valid fields.");

        // Stock is held per branch, so a Stock column is grouped with Branch; e.g. keys stock,
        // quantity become Branch, Stock, Quantity, which yields the Branch and Company columns
        // ahead of Stock.
        if (fields.Contains(Field.Stock) && !fields.Contains(Field.Branch))
            fields.Insert(0, Field.Branch);

        // Each flag adds one join below, so only tables a selected column reads are joined; the ID
        // filters use product columns and need no join.
        var needBranch = false;
        var needCompany = false;
        var needSupplier = false;
        var needBrand = false;
        var needCategory = false;
        var needGroup = false;
        var needSGroup = false;
        var needColour = false;
        var needSize = false;
        var needSeason = false;
        var needStyle = false;
        var needEmployee = false;
        var needStock = false;

        var selectParts = new List<string>();
        var groupByParts = new List<string>();
        var orderByParts = new List<string>();

        // A grouping column needs the same expression in SELECT, GROUP BY and ORDER BY, so all
        // three lists grow together and stay aligned.
        void addGroupable(string selectExpr, string groupExpr, string orderExpr)
        {
            selectParts.Add(selectExpr);
            groupByParts.Add(groupExpr);
            orderByParts.Add(orderExpr);
        }

        // Sums go only into SELECT; PostgreSQL computes them per group formed by the groupable
        // columns.
        void addAggregate(string selectExpr) => selectParts.Add(selectExpr);

        foreach (var f in fields)
        {
            switch (f)
            {
                // Branch also brings in the company name, because the company join goes through
                // the branch row; e.g. keys branch, quantity select branch name, company name and
                // summed quantity, grouped and ordered by branch and then company.
                case Field.Branch:
                    needBranch = true;
                    needCompany = true;
                    addGroupable("b.branch_name AS Branch", "b.branch_name", "b.branch_name");
                    addGroupable("c.company_name AS Company", "c.company_name", "c.company_name");
                    break;
                case Field.Supplier:
                    needSupplier = true;
                    addGroupable("s.company AS Supplier", "s.company", "s.company");
                    break;
                case Field.Brand:
                    needBrand = true;
                    addGroupable("br.description AS Brand", "br.description", "br.description");
                    break;
                case Field.Category:
                    needCategory = true;
                    addGroupable("cat.description AS Category", "cat.description", "cat.description");
                    break;
                case Field.Group:
                    needGroup = true;
                    addGroupable("grp.description AS Prod_Group", "grp.description", "grp.description");
                    break;
                case Field.SGroup:
                    needSGroup = true;
                    addGroupable("sgrp.description AS SGroup", "sgrp.description", "sgrp.description");
                    break;
                case Field.Colour:
                    needColour = true;
                    addGroupable("col.description AS Colour", "col.description", "col.description");
                    break;
                case Field.Size:
                    needSize = true;
                    addGroupable("sz.description AS Sze", "sz.description", "sz.description");
                    break;
                case Field.Season:
                    needSeason = true;
                    addGroupable("season.description AS Season", "season.description", "season.description");
                    break;
                case Field.Style:
                    needStyle = true;
                    addGroupable("sty.description AS Style", "sty.description", "sty.description");
                    break;
                case Field.Ean:
                    addGroupable("p.ean AS Ean", "p.ean", "p.ean");
                    break;
                case Field.SuppRef:
                    addGroupable("p.supp_ref AS SuppRef", "p.supp_ref", "p.supp_ref");
                    break;
                case Field.Description:
                    addGroupable("p.description AS Description", "p.description", "p.description");
                    break;
                case Field.Date:
                    // The cast to date puts every line of one day in the same group, whatever its
                    // time of day.
                    addGroupable("id.date::date AS Date", "id.date::date", "id.date::date");
                    break;
                case Field.Salesperson:
                    needEmployee = true;
                    addGroupable("emp.login_name AS Salesperson", "emp.login_name", "emp.login_name");
                    break;
                case Field.Year:
                    addGroupable("TO_CHAR(id.date, 'YYYY') AS Year", "TO_CHAR(id.date, 'YYYY')", "TO_CHAR(id.date, 'YYYY')");
                    break;
                // Month adds two columns, the two-digit number and the name; the number is ordered
                // first, so months sort in calendar order, and PostgreSQL pads the 'MONTH' name
                // with blanks to nine characters.
                case Field.Month:
                    addGroupable("TO_CHAR(id.date, 'MM') AS Month", "TO_CHAR(id.date, 'MM')", "TO_CHAR(id.date, 'MM')");
                    addGroupable("TO_CHAR(id.date, 'MONTH') AS Month_Name", "TO_CHAR(id.date, 'MONTH')", "TO_CHAR(id.date, 'MONTH')");
                    break;
                // Each line amount is rounded to two places before summing; e.g. two lines of
                // 0.005 total 0.02, where rounding the raw sum would give 0.01.
                case Field.TotalBt:
                    addAggregate("SUM(ROUND(id.total_bt, 2)) AS Total_Excl");
                    break;
                case Field.Vat:
                    addAggregate("SUM(ROUND(id.vat, 2)) AS Vat");
                    break;
                case Field.TotalAt:
                    addAggregate("SUM(ROUND(id.total_at, 2)) AS Total_Incl");
                    break;
                case Field.Discount:
                    addAggregate("SUM(ROUND(id.discount, 2)) AS Discount");
                    break;
                case Field.Quantity:
                    addAggregate("SUM(ROUND(id.quantity, 2)) AS Quantity");
                    break;
                case Field.Profit:
                    addAggregate("SUM(ROUND(id.profit, 2)) AS Profit");
                    break;
                // The stock figure is a grouping column, not a sum, because the stock row joined
                // for a product at a branch is the same for each of its lines; missing quantities
                // count as zero, so a product with no stock row shows 0.
                case Field.Stock:
                    needStock = true;
                    addGroupable(
                        "(COALESCE(stk.qty_onhand,0) + COALESCE(stk.qty_reserved,0) + COALESCE(stk.qty_transit,0) + COALESCE(stk.qty_storage,0)) AS Stock",
                        "(COALESCE(stk.qty_onhand,0) + COALESCE(stk.qty_reserved,0) + COALESCE(stk.qty_transit,0) + COALESCE(stk.qty_storage,0))",
                        "(COALESCE(stk.qty_onhand,0) + COALESCE(stk.qty_reserved,0) + COALESCE(stk.qty_transit,0) + COALESCE(stk.qty_storage,0))");
                    break;
            }
        }

        var sql = new StringBuilder();
        sql.Append("SELECT DISTINCT ").Append(string.Join(", ", selectParts)).Append('\n');
        // Invoice lines are the base rows; the header join supplies status, void flag, type and
        // salesperson, and the product join supplies the product columns and the filter IDs.
        sql.Append("FROM invoice_detail id\n");
        sql.Append("JOIN invoice_header ih ON ih.invoice_no = id.invoice_no\n");
        sql.Append("JOIN product p ON p.id = id.product_id\n");

        // Lookup joins are LEFT, so a line whose product lacks, say, a brand still appears, with
        // an empty value in that column.
        if (needBranch)
            sql.Append("LEFT JOIN branch b ON b.id = id.branch_id\n");
        // Uses alias b, so it must follow the branch join; needCompany is set only together with
        // needBranch.
        if (needCompany)
            sql.Append("LEFT JOIN company c ON c.id = b.company_id\n");
        if (needSupplier)
            sql.Append("LEFT JOIN supplier s ON s.id = p.supplier_id\n");
        if (needBrand)
            sql.Append("LEFT JOIN brand br ON br.id = p.brand_id\n");
        if (needCategory)
            sql.Append("LEFT JOIN icategory cat ON cat.id = p.icategory_id\n");
        if (needGroup)
            sql.Append("LEFT JOIN igroup grp ON grp.id = p.igroup_id\n");
        if (needSGroup)
            sql.Append("LEFT JOIN isgroup sgrp ON sgrp.id = p.isgroup_id\n");
        if (needColour)
            sql.Append("LEFT JOIN colour col ON col.id = p.colour_id\n");
        if (needSeason)
            sql.Append("LEFT JOIN season season ON season.id = p.season_id\n");
        if (needStyle)
            sql.Append("LEFT JOIN style sty ON sty.id = p.style_id\n");
        if (needEmployee)
            sql.Append("LEFT JOIN employee emp ON emp.id = ih.employee_id\n");

        // Size uses an inner join, so lines whose product has no matching size row drop out
        // whenever the Size column is selected.
        if (needSize)
            sql.Append("JOIN size sz ON sz.id = p.size_id\n");

        // Matches stock on both the product and the branch of the line.
        if (needStock)
            sql.Append("LEFT JOIN stock stk ON stk.product_id = id.product_id AND stk.branch_id = id.branch_id\n");

        // Fixed filters: header status 'I', invoices not void, of the chosen types, at the chosen
        // branches and inside the date range.
        sql.Append("WHERE ih.status = 'I'\n");
        sql.Append("  AND ih.void = FALSE\n");
        sql.Append("  AND ih.type = ANY(@invoice_types)\n");
        sql.Append("  AND id.branch_id = ANY(@branch_ids)\n");
        sql.Append("  AND id.date::date BETWEEN @from_date AND @to_date\n");

        // Each optional filter is added only for a non-empty list, and Bind repeats the same test
        // to add its parameter; changing one test without the other leaves a placeholder unbound
        // or a parameter unused.
        if (request.SupplierIds is { Count: > 0 })
            sql.Append("  AND p.supplier_id = ANY(@supplier_ids)\n");
        if (request.BrandIds is { Count: > 0 })
            sql.Append("  AND p.brand_id = ANY(@brand_ids)\n");
        if (request.CategoryIds is { Count: > 0 })
            sql.Append("  AND p.icategory_id = ANY(@category_ids)\n");
        if (request.GroupIds is { Count: > 0 })
            sql.Append("  AND p.igroup_id = ANY(@group_ids)\n");
        if (request.SubGroupIds is { Count: > 0 })
            sql.Append("  AND p.isgroup_id = ANY(@subgroup_ids)\n");
        if (request.ColourIds is { Count: > 0 })
            sql.Append("  AND p.colour_id = ANY(@colour_ids)\n");
        if (request.SizeIds is { Count: > 0 })
            sql.Append("  AND p.size_id = ANY(@size_ids)\n");
        if (request.SeasonIds is { Count: > 0 })
            sql.Append("  AND p.season_id = ANY(@season_ids)\n");
        if (request.StyleIds is { Count: > 0 })
            sql.Append("  AND p.style_id = ANY(@style_ids)\n");

        // With only sums selected there is no GROUP BY, and the query returns one row totalling
        // all matching lines.
        if (groupByParts.Count > 0)
            sql.Append("GROUP BY ").Append(string.Join(", ", groupByParts)).Append('\n');

        var havingSoldQty = false;
        // The sold limit tests each group's summed quantity, whether or not Quantity is a column;
        // it needs both CompareSold and a value, and with no GROUP BY it tests the single overall
        // total.
        if (request.CompareSold && request.SoldLessOrEqual is not null)
        {
            sql.Append("HAVING SUM(ROUND(id.quantity, 2)) <= @sold_le\n");
            havingSoldQty = true;
        }

        if (orderByParts.Count > 0)
            sql.Append("ORDER BY ").Append(string.Join(", ", orderByParts)).Append('\n');

        // With no types given, the fixed list of five invoice types is used.
        var invoiceTypes = request.InvoiceTypes is { Count: > 0 }
            ? request.InvoiceTypes.ToArray()
            : new[] { "CNT", "RFD", "INV", "LBY", "DRS" };

        return new Built
        {
            Sql = sql.ToString(),
            Bind = cmd =>
            {
                // Sets the connection captured by Build, replacing any connection the command
                // already has.
                cmd.Connection = conn;
                cmd.Parameters.AddWithValue("from_date", NpgsqlTypes.NpgsqlDbType.Date, from);
                cmd.Parameters.AddWithValue("to_date", NpgsqlTypes.NpgsqlDbType.Date, to);
                // IDs go as a bigint array matched with ANY, so the SQL text stays the same
                // whatever the number of branches.
                cmd.Parameters.AddWithValue("branch_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, request.BranchIds!.ToArray());
                cmd.Parameters.AddWithValue("invoice_types", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text, invoiceTypes);

                if (request.SupplierIds is { Count: > 0 })
                    cmd.Parameters.AddWithValue("supplier_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, request.SupplierIds.ToArray());
                if (request.BrandIds is { Count: > 0 })
                    cmd.Parameters.AddWithValue("brand_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, request.BrandIds.ToArray());
                if (request.CategoryIds is { Count: > 0 })
                    cmd.Parameters.AddWithValue("category_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, request.CategoryIds.ToArray());
                if (request.GroupIds is { Count: > 0 })
                    cmd.Parameters.AddWithValue("group_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, request.GroupIds.ToArray());
                if (request.SubGroupIds is { Count: > 0 })
                    cmd.Parameters.AddWithValue("subgroup_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, request.SubGroupIds.ToArray());
                if (request.ColourIds is { Count: > 0 })
                    cmd.Parameters.AddWithValue("colour_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, request.ColourIds.ToArray());
                if (request.SizeIds is { Count: > 0 })
                    cmd.Parameters.AddWithValue("size_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, request.SizeIds.ToArray());
                if (request.SeasonIds is { Count: > 0 })
                    cmd.Parameters.AddWithValue("season_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, request.SeasonIds.ToArray());
                if (request.StyleIds is { Count: > 0 })
                    cmd.Parameters.AddWithValue("style_ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, request.StyleIds.ToArray());

                // Uses the same flag that wrote the HAVING clause, so the clause and its parameter
                // always appear together.
                if (havingSoldQty)
                    cmd.Parameters.AddWithValue("sold_le", NpgsqlTypes.NpgsqlDbType.Numeric, request.SoldLessOrEqual!.Value);
            }
        };
    }

    /// <summary>
    /// Pairs the SQL text with the binder that supplies its parameters; the command needs both
    /// before it runs.
    /// </summary>
    public sealed class Built
    {
        public required string Sql { get; init; }
        public required Action<NpgsqlCommand> Bind { get; init; }
    }
}
