/*
 * Test helper: creates a fresh global and tenant database from the shipped schema files on the
 * PostgreSQL server named by PELVERIO_TEST_PG (default: localhost with the local superuser), seeds
 * the tenant with two branches and two items, and drops both databases at the end.
 */
using Npgsql;

namespace PelveRio.Tests;

/// <summary>
/// xUnit shares one instance across every class in the "db" collection. The constructor creates
/// both databases and Dispose drops them, so each test also sees any rows that earlier tests in the
/// collection inserted.
/// </summary>
public sealed class Databases : IDisposable
{
    /// <summary>
    /// A connection string with no Database; WithDatabase adds the name to it.
    /// </summary>
    public static readonly string Server =
        Environment.GetEnvironmentVariable("PELVERIO_TEST_PG") ?? "Host=localhost;Username=postgres;Password=postgres";

    /// <summary>
    /// Ten lowercase hex characters of a GUID keep each run's databases apart. The names go into
    /// CREATE and DROP unquoted, so they must stay plain lowercase letters, digits and underscores.
    /// </summary>
    private readonly string _suffix = Guid.NewGuid().ToString("N")[..10];

    public string GlobalName => "pr_global_" + _suffix;
    public string TenantName => "pr_tenant_" + _suffix;
    public string Global => WithDatabase(GlobalName);
    public string Tenant => WithDatabase(TenantName);

    /// <summary>
    /// The tenant script is the schema file with TenantRows appended, so schema and seed rows are
    /// sent as one command.
    /// </summary>
    public Databases()
    {
        Create(GlobalName, File.ReadAllText(SchemaPath("global.sql")));
        Create(TenantName, File.ReadAllText(SchemaPath("tenant.sql")) + TenantRows);
    }

    /// <summary>
    /// With pooling off, disposing a connection ends its server session instead of leaving it in a
    /// pool.
    /// </summary>
    public static string WithDatabase(string name) =>
        new NpgsqlConnectionStringBuilder(Server) { Database = name, Pooling = false }.ConnectionString;

    /// <summary>
    /// The caller owns the open connection and must dispose it.
    /// </summary>
    public NpgsqlConnection OpenTenant()
    {
        var conn = new NpgsqlConnection(Tenant);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Runs one statement that returns no rows, on a connection that is opened and closed inside
    /// the call.
    /// </summary>
    public void Execute(string connectionString, string sql)
    {
        using var conn = new NpgsqlConnection(connectionString);
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// CREATE DATABASE runs from the postgres maintenance database, and that connection is closed
    /// before the new database is opened to run the script.
    /// </summary>
    private static void Create(string name, string sql)
    {
        using (var admin = new NpgsqlConnection(WithDatabase("postgres")))
        {
            admin.Open();
            using var create = new NpgsqlCommand($"CREATE DATABASE {name}", admin);
            create.ExecuteNonQuery();
        }

        using var conn = new NpgsqlConnection(WithDatabase(name));
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.ExecuteNonQuery();
    }

    private static string SchemaPath(string file)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "PelveRio", "db", file);
            if (File.Exists(path))
                return path;
        }

        throw new FileNotFoundException(file);
    }

    /// <summary>
    /// IF EXISTS accepts a database that is already gone, and FORCE ends any sessions still
    /// connected to it.
    /// </summary>
    public void Dispose()
    {
        using var admin = new NpgsqlConnection(WithDatabase("postgres"));
        admin.Open();
        foreach (var name in new[] { GlobalName, TenantName })
        {
            using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", admin);
            drop.ExecuteNonQuery();
        }
    }

    // Two branches and two items: the shirt (product 10) at both branches, the jeans (product 11,
    // brand 2) at branch 1 only.
    private const string TenantRows = """

        INSERT INTO company VALUES (1, 'Acme Retail');
        INSERT INTO branch VALUES (1, 'B1', 'Main Street', 1, NULL), (2, 'B2', 'Harbour', 1, NULL);
        INSERT INTO supplier VALUES (1, 'Supplier A', NULL);
        INSERT INTO brand VALUES (1, 'Brand A', NULL), (2, 'Brand B', NULL);
        INSERT INTO icategory VALUES (1, 'Tops', NULL);
        INSERT INTO igroup VALUES (1, 'Casual', NULL);
        INSERT INTO isgroup VALUES (1, 'Basics', NULL);
        INSERT INTO colour VALUES (1, 'Red', NULL);
        INSERT INTO size VALUES (1, 'M', NULL);
        INSERT INTO season VALUES (1, 'Summer', NULL);
        INSERT INTO style VALUES (1, 'Classic');
        INSERT INTO ecomm_module VALUES (1, 'Web');
        INSERT INTO employee VALUES (1, 'clerk');
        INSERT INTO product (id, ean, supp_ref, description, supplier_id, brand_id, icategory_id, igroup_id, isgroup_id,
                             colour_id, size_id, season_id, style_id, e_comm_module_id, first_cost, average_cost, last_cost,
                             price, promo_price, markup, gp, inventory, created_at)
        VALUES (10, '6001', 'SR-10', 'Shirt', 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 5, 6, 7, 20, 18, 100, 50, TRUE, '2026-01-05'),
               (11, '6002', 'SR-11', 'Jeans', 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 20, 22, 25, 60, 55, 100, 50, TRUE, '2026-01-06');
        INSERT INTO stock (branch_id, product_id, on_hand, on_order, transit, storage, qty_onhand)
        VALUES (1, 10, 4, 1, 1, 0, 4), (1, 11, 2, 0, 0, 1, 2), (2, 10, 3, 0, 0, 0, 3);
        INSERT INTO stock_age (branch_id, product_id, created_age, grv_age, ibt_age) VALUES (1, 10, 30, 14, 7);
        INSERT INTO grv_detail (branch_id, product_id, quantity) VALUES (1, 10, 5);
        INSERT INTO ibt_detail (branch_id, branch_to, product_id, quantity) VALUES (1, 2, 10, 1);
        INSERT INTO invoice_header (id, invoice_no, shift_no, branch_id, employee_id, type, status, void, date)
        VALUES (1, 'INV1', 1, 1, 1, 'INV', 'I', FALSE, '2026-03-10 10:00');
        INSERT INTO invoice_detail (invoice_header_id, invoice_no, shift_no, branch_id, product_id, date, quantity,
                                    total_bt, vat, total_at, discount, profit, void)
        VALUES (1, 'INV1', 1, 1, 10, '2026-03-10 10:00', 2, 30, 4.5, 34.5, 0, 10, FALSE),
               (1, 'INV1', 1, 1, 11, '2026-03-10 10:00', 1, 40, 6, 46, 0, 15, FALSE);
        INSERT INTO stock_snapshot (as_at_date, branch_id, product_id, ean, description, on_hand)
        VALUES ('2026-03-01', 1, 10, '6001', 'Shirt', 4), ('2026-03-01', 1, 11, '6002', 'Jeans', 0),
               ('2026-03-01', 2, 10, '6001', 'Shirt', 3), ('2026-02-01', 1, 10, '6001', 'Shirt', 9);
        INSERT INTO rfid_tag (tag_id, tid, branch_id, product_id, ean, bin_no, date_enabled, enabled, disabled)
        VALUES ('T1', 'TID1', 1, 10, '', 'A1', '2026-02-01', TRUE, FALSE),
               ('T2', 'TID2', 1, 11, '9999', 'A2', '2026-02-01', TRUE, FALSE),
               ('T3', 'TID3', 1, 11, '', 'A3', '2026-02-01', FALSE, FALSE),
               ('T4', 'TID4', 2, 10, '', 'B1', '2026-02-01', TRUE, FALSE);
        """;
}

/// <summary>
/// Classes marked [Collection("db")] get the shared Databases through their constructors, and xUnit
/// runs a collection's tests one after another.
/// </summary>
[CollectionDefinition("db")]
public sealed class DatabaseCollection : ICollectionFixture<Databases>;
