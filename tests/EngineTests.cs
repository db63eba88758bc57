/*
 * Runs the engine's data and service classes against the seeded databases: the stock-age runner
 * and its CSV and XLSX output, the tenant job queue, the global lookups and job marking,
 * configuration-change authorisation, and the runner's refusal to start. Rows that a test inserts
 * remain for the tests that follow.
 */
using ClosedXML.Excel;
using Dapper;
using Npgsql;
using PelveRio.Data;
using PelveRio.Export;
using PelveRio.Reports;
using PelveRio.Runtime;

namespace PelveRio.Tests;

[Collection("db")]
public sealed class EngineTests(Databases db)
{
    [Fact]
    public async Task StockAge_rows_feed_the_csv_and_the_exporter()
    {
        using var conn = db.OpenTenant();
        // Branch 2 holds only the shirt, with 3 on hand, and receives the single transfer from
        // branch 1, so one row comes back with QtyIbtIn 1.
        var rows = await new StockAgeReportRunner().RunAsync(conn, [2], default);
        var row = Assert.Single(rows);
        Assert.Equal(("Harbour", "6001", 1m, 3m, "Red"), (row.Branch, row.Ean, row.QtyIbtIn, row.OnHand, row.Colour));

        var csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        await StockAgeCsvReport.ExportAsync(conn, [2], csv, default);
        var lines = File.ReadAllLines(csv);
        Assert.Equal(2, lines.Length);
        Assert.StartsWith("branchid,branch,productid,ean", lines[0]);
        Assert.StartsWith("2,Harbour,10,6001,SR-10,Shirt,Supplier A", lines[1]);

        using var wb = new XLWorkbook(new MemoryStream(new XlsxExporter().ExportStockAge(rows)));
        var ws = wb.Worksheet("STOCK_AGE");
        // In the STOCK_AGE sheet, column 10 is Group and column 28 is OnHand.
        Assert.Equal(("Group", "OnHand"), (ws.Cell(1, 10).GetString(), ws.Cell(1, 28).GetString()));
        Assert.Equal(("Harbour", "Casual", 3m), (ws.Cell(2, 2).GetString(), ws.Cell(2, 10).GetString(), ws.Cell(2, 28).GetValue<decimal>()));
    }

    [Fact]
    public async Task TenantDb_gives_the_oldest_queued_job_not_yet_completed()
    {
        // Only two queued jobs have no completion time, and the earlier-submitted one must be
        // returned.
        db.Execute(db.Tenant, """
            INSERT INTO processjobs (job_name, jparams, login_name, status, datetime_submitted, datetime_completed) VALUES
              ('done', '[]', 'clerk', 'QUEUED', '2026-01-01', '2026-01-02'),
              ('next', '[1]', 'clerk', 'QUEUED', '2026-01-03', NULL),
              ('later', '[]', 'clerk', 'QUEUED', '2026-01-04', NULL),
              ('running', '[]', 'clerk', 'RUNNING', '2026-01-01', NULL);
            """);

        var job = await new TenantDb(db.Tenant).GetNextPendingJobAsync();

        Assert.Equal(("next", "[1]", "clerk"), (job!.JobName, job.JParams, job.LoginName));
    }

    [Fact]
    public async Task GlobalDb_looks_up_user_company_database_and_marks_jobs()
    {
        using var conn = new NpgsqlConnection(db.Global);
        // Dapper seeds a company, a user of that company and two running jobs for the lookups to
        // find.
        var companyId = await conn.ExecuteScalarAsync<long>("INSERT INTO companies (company_name, db_name) VALUES ('Acme', 'shop1') RETURNING id");
        await conn.ExecuteAsync("INSERT INTO app_users (username, company_id) VALUES ('lookup.user', @companyId)", new { companyId });
        var jobIds = (await conn.QueryAsync<long>("INSERT INTO process_jobs (report_name, login_name, status) VALUES ('STOCK_AGE', 'lookup.user', 'RUNNING'), ('STOCK_AGE', 'lookup.user', 'RUNNING') RETURNING id")).ToList();
        var globalDb = new GlobalDb(db.Global);

        Assert.Equal(companyId, await globalDb.GetCompanyIdForUserAsync("lookup.user"));
        // An unknown user or company gives null rather than an exception.
        Assert.Null(await globalDb.GetCompanyIdForUserAsync("nobody"));
        Assert.Equal("shop1", await globalDb.GetDatabaseNameForCompanyAsync(companyId));
        Assert.Null(await globalDb.GetDatabaseNameForCompanyAsync(-1));

        await globalDb.MarkJobCompletedAsync(jobIds[0], "worker-1", "/reports/a.xlsx", default);
        await globalDb.MarkJobFailedAsync(jobIds[1], "worker-1", "boom", default);

        // Both jobs are read back in id order, so the completed one comes before the failed one.
        var marked = (await conn.QueryAsync<(string, string)>("SELECT status, updated_by FROM process_jobs WHERE id = ANY(@jobIds) ORDER BY id", new { jobIds })).ToList();
        Assert.Equal([("COMPLETED", "worker-1"), ("FAILED", "worker-1")], marked);
    }

    [Fact]
    public async Task Authorisation_accepts_a_permitted_user_and_refuses_in_order()
    {
        // Cost factor 4 keeps hashing quick, and all three users share the hash.
        var hash = BCrypt.Net.BCrypt.HashPassword("s3cret", 4);
        using (var conn = new NpgsqlConnection(db.Global))
        {
            await conn.ExecuteAsync("""
                INSERT INTO app_users (username, password_hash, is_active, jparams) VALUES
                  ('Admin.Ok', @hash, TRUE, '{"perms":["Reporting.Config.Change"]}'),
                  ('admin.off', @hash, FALSE, '{"perms":["reporting.config.change"]}'),
                  ('admin.noperm', @hash, TRUE, '{"perms":["reports.view"]}');
                """, new { hash });
        }
        var service = new ConfigChangeAuthorizationService(new ReportingEngineOptions { GlobalConnectionString = db.Global });

        // Surrounding spaces and a different case still match the user, and AuthorizedBy returns
        // the name as stored.
        var ok = await service.AuthorizeAsync(" admin.ok ", "s3cret");
        Assert.Equal((true, "Admin.Ok"), (ok.Ok, ok.AuthorizedBy));
        Assert.Equal("Invalid username or password.", (await service.AuthorizeAsync("nobody", "s3cret")).Message);
        // The inactive account is refused as inactive even though its password is wrong, so the
        // active check comes before the password check.
        Assert.Equal("This user account is inactive.", (await service.AuthorizeAsync("admin.off", "wrong")).Message);
        Assert.Equal("Invalid username or password.", (await service.AuthorizeAsync("admin.ok", "wrong")).Message);
        Assert.Equal("This user is not permitted to change reporting configuration.", (await service.AuthorizeAsync("admin.noperm", "s3cret")).Message);
        Assert.Equal("Username and password are required.", (await service.AuthorizeAsync("admin.ok", "")).Message);
    }

    /// <summary>
    /// Each case gives the registrations, the start of the expected message, and the text that the
    /// single log line must contain, or null when nothing may be logged. A zero branch or terminal
    /// is logged as invalid, and an unknown key is logged by its branch and terminal.
    /// </summary>
    public static TheoryData<List<CompanyRegistration>, string, string?> RunnerRefusals => new()
    {
        { [], "A valid company license key, branch and terminal must be configured", null },
        { [new() { LicenseKey = "any", BranchId = 0, TerminalNo = 1 }], "No company registration could be validated", "invalid license, branch or terminal" },
        { [new() { LicenseKey = "any", BranchId = 1, TerminalNo = 0 }], "No company registration could be validated", "invalid license, branch or terminal" },
        { [new() { LicenseKey = "no-such-key", BranchId = 1, TerminalNo = 1 }], "No company registration could be validated", "Branch=1, Terminal=1 could not be validated" },
    };

    [Theory]
    [MemberData(nameof(RunnerRefusals))]
    public async Task Runner_stops_before_polling_without_a_valid_registration(List<CompanyRegistration> registrations, string error, string? logged)
    {
        var log = new List<string>();
        var runner = new ReportingEngineRunner(new ReportingEngineOptions
        {
            GlobalConnectionString = db.Global,
            TenantConnectionString = db.Tenant,
            CompanyRegistrations = registrations,
        });

        // The refusal surfaces as InvalidOperationException, and every log line goes into the
        // list.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync(CancellationToken.None, log.Add));

        Assert.StartsWith(error, ex.Message);
        if (logged is null) Assert.Empty(log);
        else Assert.Contains(logged, Assert.Single(log));
    }
}
