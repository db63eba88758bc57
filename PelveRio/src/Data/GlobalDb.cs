/*
 * Looks up company and database data in the shared global database, and claims queued report jobs
 * for workers. Each method builds its own connection from the one stored connection string, so no
 * connection is shared between calls. A worker claims a job with ClaimNextPendingJobAsync or
 * ClaimNextStockAgeJobAsync, which moves the job from PENDING to RUNNING. It then records the
 * result with MarkJobCompletedAsync or MarkJobFailedAsync.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using PelveRio.Jobs;
using PelveRio.Tenancy;

namespace PelveRio.Data;

public sealed class GlobalDb
{
    private readonly string _connectionString;

    public GlobalDb(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Returns an unopened connection. Dapper opens and closes a closed connection around each
    /// query, and callers dispose it with await using.
    /// </summary>
    private NpgsqlConnection Open()
    {
        return new NpgsqlConnection(_connectionString);
    }

    /// <summary>
    /// Returns null when no user has that username. QuerySingleOrDefault throws if more than one
    /// row matches.
    /// </summary>
    public async Task<long?> GetCompanyIdForUserAsync(string username, CancellationToken ct = default)
    {
        await using var conn = Open();

        const string sql = @"select company_id
from app_users
where username = @username;";

        return await conn.QuerySingleOrDefaultAsync<long?>(
            new CommandDefinition(sql, new { username }, cancellationToken: ct)
        );
    }

    public async Task<string?> GetDatabaseNameForCompanyAsync(long companyId, CancellationToken ct = default)
    {
        await using var conn = Open();

        const string sql = @"select db_name
from companies
where id = @companyId;";

        return await conn.QuerySingleOrDefaultAsync<string?>(
            new CommandDefinition(sql, new { companyId }, cancellationToken: ct)
        );
    }

    /// <summary>
    /// Fetches at most two rows so that duplicate licence keys can be detected. Exactly one match,
    /// with a positive Id and a non-blank DatabaseName, is required; otherwise the result is null.
    /// Name is read through to_jsonb, so a missing column yields null rather than an error. It
    /// falls back from company_name to name to db_name.
    /// </summary>
    public async Task<CompanyInfo?> ResolveCompanyForLicenseAsync(string licenseKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return null;
        await using var conn = Open();
        const string sql = @"select c.id as Id,
       coalesce(nullif(to_jsonb(c)->>'company_name', ''),
                nullif(to_jsonb(c)->>'name', ''), c.db_name) as Name,
       c.db_name as DatabaseName
from companies c
where c.license_key::text = @licenseKey
limit 2;";
        var companies = (await conn.QueryAsync<CompanyInfo>(new CommandDefinition(sql, new { licenseKey = licenseKey.Trim() }, cancellationToken: ct))).ToList();
        return companies.Count == 1 && companies[0].Id > 0 && !string.IsNullOrWhiteSpace(companies[0].DatabaseName) ? companies[0] : null;
    }

    public Task<ProcessJob?> ClaimNextStockAgeJobAsync(string workerName, string licenseKey, int branchId, int terminalNo, CancellationToken ct, long? expectedCompanyId = null) =>
        ClaimNextJobAsync(workerName, licenseKey, branchId, terminalNo, "STOCK_AGE", ct, expectedCompanyId);

    public async Task MarkJobCompletedAsync(long jobId, string workerName, string message, CancellationToken ct)
    {
        await using var conn = Open();

        const string sql = @"update process_jobs
set status = 'COMPLETED',
    updated_at = now(),
    updated_by = @workerName
where id = @jobId;";

        await conn.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { jobId, workerName, message },
                cancellationToken: ct)
        );
    }

    public async Task MarkJobFailedAsync(long jobId, string workerName, string message, CancellationToken ct)
    {
        await using var conn = Open();

        const string sql = @"update process_jobs
set status = 'FAILED',
    updated_at = now(),
    updated_by = @workerName
where id = @jobId;";

        await conn.ExecuteAsync(
            new CommandDefinition(
                sql,
                new { jobId, workerName, message },
                cancellationToken: ct)
        );
    }

    /// <summary>
    /// A null reportName removes the report filter, so any pending job for the branch and terminal
    /// can be claimed.
    /// </summary>
    public Task<ProcessJob?> ClaimNextPendingJobAsync(string workerName, string licenseKey, int branchId, int terminalNo, CancellationToken ct, long? expectedCompanyId = null) =>
        ClaimNextJobAsync(workerName, licenseKey, branchId, terminalNo, null, ct, expectedCompanyId);

    private async Task<ProcessJob?> ClaimNextJobAsync(string workerName, string licenseKey, int branchId, int terminalNo, string? reportName, CancellationToken ct, long? expectedCompanyId)
    {
        // All checks run before any connection is made, so bad input throws without touching the
        // database.
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseKey);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(branchId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(terminalNo);
        if (expectedCompanyId.HasValue) ArgumentOutOfRangeException.ThrowIfNegativeOrZero(expectedCompanyId.Value);
        await using var conn = Open();

        // The connection is opened explicitly because a transaction can only begin on an open
        // connection.
        await conn.OpenAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

        // The licensed_company CTE yields a row only if the key matches exactly one company with a
        // positive id and a non-blank db_name, and that company equals expectedCompanyId when one
        // is given. For example, a key shared by two companies fails count(*) = 1, so no job is
        // claimed. The oldest matching job is chosen by created_at, with id breaking ties, and its
        // login_name must belong to that company. SKIP LOCKED makes concurrent workers pass over
        // rows another transaction has locked instead of waiting on them.
        const string sql = @"with licensed_company as (
    select min(c.id) as id
    from companies c
    where c.license_key::text = @licenseKey
    having count(*) = 1 and min(c.id) > 0
       and bool_and(nullif(btrim(c.db_name), '') is not null)
       and (@expectedCompanyId::bigint is null or min(c.id) = @expectedCompanyId)
), cte as (
    select pj.id
    from process_jobs pj
    where pj.status = 'PENDING'
      and pj.branch_id = @branchId
      and pj.terminal_no = @terminalNo
      and (@reportName::text is null or pj.report_name = @reportName)
      and exists (
          select 1 from app_users u
          join licensed_company c on c.id = u.company_id
          where u.username = pj.login_name
      )
    order by pj.created_at, pj.id
    for update of pj skip locked
    limit 1
)
update process_jobs pj
set status = 'RUNNING',
    updated_at = now(),
    updated_by = @workerName
from cte
where pj.id = cte.id
returning
    pj.id as Id,
    pj.job_name as JobName,
    pj.report_name as ReportName,
    pj.login_name as LoginName,
    pj.jparams as JParams,
    pj.status as Status;";

        // Returns null when no job qualifies; the UPDATE then returns no row.
        var job = await conn.QuerySingleOrDefaultAsync<ProcessJob?>(
            new CommandDefinition(
                sql,
                new { workerName, licenseKey = licenseKey.Trim(), branchId, terminalNo, reportName, expectedCompanyId },
                transaction: tx,
                cancellationToken: ct)
        );

        // Committing makes the RUNNING status permanent and releases the row lock. Without it,
        // disposing the transaction would roll the claim back.
        await tx.CommitAsync(ct);
        return job;
    }
}
