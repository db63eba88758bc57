/*
 * Runs the polling loop that produces reports for each registered company. At startup it checks
 * every registration against the global database, skips incomplete or unresolvable entries, and
 * refuses to start on a duplicate company or when no entry remains. Each pass re-checks every
 * company's license and claims at most one pending job per company. For a claimed job it confirms
 * the job's user belongs to that company, opens the company's own database, publishes the terminal
 * identity when it changes, writes the spreadsheet, and marks the job completed or failed. A pass
 * that claims nothing waits five seconds; the loop ends on cancellation or throws when no license
 * is still valid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Npgsql;
using PelveRio.Data;
using PelveRio.Jobs;
using PelveRio.Reports;
using PelveRio.Tenancy;
using System.Threading;
using System.Threading.Tasks;

namespace PelveRio.Runtime;

public sealed class ReportingEngineRunner
{
    /// <summary>
    /// Pairs a validated registration with the company it resolved to. LicenseInvalid records the
    /// last license check, so the invalid-license message is logged once per period of invalidity
    /// instead of on every pass.
    /// </summary>
    private sealed class RegisteredCompany
    {
        public RegisteredCompany(
            string licenseKey,
            int branchId,
            int terminalNo,
            CompanyInfo company)
        {
            LicenseKey = licenseKey;
            BranchId = branchId;
            TerminalNo = terminalNo;
            Company = company;
        }

        public string LicenseKey { get; }
        public int BranchId { get; }
        public int TerminalNo { get; }
        public CompanyInfo Company { get; }

        public bool LicenseInvalid { get; set; }
    }

    private readonly ReportingEngineOptions _options;

    // Prevents the status screen from repainting once per company on every poll.
    private string? _lastPublishedIdentityKey;

    public ReportingEngineRunner(ReportingEngineOptions options)
    {
        _options = options;
    }

    public async Task RunAsync(
        CancellationToken ct,
        Action<string>? log = null,
        Action<TerminalIdentityInfo>? onIdentityResolved = null)
    {
        // Wraps the optional log callback so every call site can log without a null check.
        void Log(string message) => log?.Invoke(message);

        // Either the configured registration list or a single entry built from the single-company
        // license, branch and terminal.
        var companyRegistrations = _options.GetCompanyRegistrations();
        if (companyRegistrations.Count == 0)
        {
            throw new InvalidOperationException(
                "A valid company license key, branch and terminal must be configured before the engine can start.");
        }

        var globalDb = new GlobalDb(_options.GlobalConnectionString);

        // Validate every configured license before touching any tenant database.
        // This prevents a partially configured worker from claiming jobs.
        var registrations = new List<RegisteredCompany>();

        foreach (var configuredRegistration in companyRegistrations)
        {
            // Branch and terminal must be positive. An entry with a zero left from an unset
            // setting is skipped rather than stopping the engine.
            if (string.IsNullOrWhiteSpace(configuredRegistration.LicenseKey) ||
                configuredRegistration.BranchId <= 0 ||
                configuredRegistration.TerminalNo <= 0)
            {
                Log(
                    "A company registration has an invalid license, branch or terminal and will be skipped. " +
                    "Update Settings before restarting.");
                continue;
            }

            // The trimmed key is stored and reused for every later license check and job claim.
            var licenseKey = configuredRegistration.LicenseKey.Trim();
            var company = await globalDb.ResolveCompanyForLicenseAsync(licenseKey, ct);
            if (company is null)
            {
                Log(
                    $"A company registration for Branch={configuredRegistration.BranchId}, " +
                    $"Terminal={configuredRegistration.TerminalNo} could not be validated and will be skipped. " +
                    "Update Settings before restarting.");
                continue;
            }

            // Duplicates are detected by resolved company id, so two different keys for the same
            // company also stop startup.
            if (registrations.Any(existing => existing.Company.Id == company.Id))
            {
                throw new InvalidOperationException(
                    $"Company {company.Id} is registered more than once. Remove the duplicate registration in Settings.");
            }

            registrations.Add(new RegisteredCompany(
                licenseKey,
                configuredRegistration.BranchId,
                configuredRegistration.TerminalNo,
                company));
        }

        // Reached when every entry was skipped above.
        if (registrations.Count == 0)
        {
            throw new InvalidOperationException(
                "No company registration could be validated. Update the company license, branch and terminal in Settings before starting the engine.");
        }

        // Created once before polling so the exports can write into it; CreateDirectory does
        // nothing if the folder already exists.
        Directory.CreateDirectory(_options.OutputRoot);
        // Clearing the key makes the first job after a restart publish the identity again.
        _lastPublishedIdentityKey = null;

        // Throws here if the tenant base connection string is blank or malformed, so the engine
        // stops before claiming any job.
        var tenantFactory = new TenantConnectionFactory(_options.TenantConnectionString);

        foreach (var registration in registrations)
        {
            Log(
                $"Worker started for Company={registration.Company.Id}, " +
                $"Branch={registration.BranchId}, Terminal={registration.TerminalNo}");
        }

        while (!ct.IsCancellationRequested)
        {
            // claimedAnyJob decides whether to sleep after the pass. activeRegistrations counts
            // the companies whose license still resolves in this pass.
            bool claimedAnyJob = false;
            int activeRegistrations = 0;

            foreach (var registration in registrations)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                var company = registration.Company;
                ProcessJob? job;

                try
                {
                    // The license is resolved again on every pass. A revoked key, or one now tied
                    // to another company, stops only that registration and leaves the others
                    // running.
                    var currentCompany = await globalDb.ResolveCompanyForLicenseAsync(registration.LicenseKey, ct);
                    if (currentCompany is null || currentCompany.Id != company.Id)
                    {
                        if (!registration.LicenseInvalid)
                        {
                            Log(
                                $"Company={company.Id}: The company license key is no longer valid for this worker. " +
                                "Update Settings before restarting. Other registered companies will continue.");
                        }

                        registration.LicenseInvalid = true;
                        continue;
                    }

                    // A successful check clears the flag, so a later invalidation is logged again.
                    registration.LicenseInvalid = false;
                    activeRegistrations++;

                    // Claims at most one job per company per pass, so work rotates across
                    // companies instead of one queue being drained first.
                    job = await globalDb.ClaimNextPendingJobAsync(
                        _options.WorkerName,
                        registration.LicenseKey,
                        registration.BranchId,
                        registration.TerminalNo,
                        ct,
                        company.Id);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of this token ends the pass; any other exception from the
                    // license check or the claim leaves RunAsync.
                    break;
                }

                if (job is null)
                {
                    continue;
                }

                claimedAnyJob = true;

                Log(
                    $"[{DateTime.Now:HH:mm:ss}] " +
                    $"Company={company.Id}, Branch={registration.BranchId}, Terminal={registration.TerminalNo} " +
                    $"→ Claimed job {job.Id} ({job.ReportName})");

                try
                {
                    // The job's login must map to this company, so a job queued by another
                    // company's user fails instead of reading this company's data.
                    var companyIdForUser = await globalDb.GetCompanyIdForUserAsync(job.LoginName, ct);

                    if (!companyIdForUser.HasValue)
                    {
                        throw new InvalidOperationException(
                            $"User '{job.LoginName}' has no company_id.");
                    }

                    if (companyIdForUser.Value != company.Id)
                    {
                        throw new InvalidOperationException(
                            $"Job {job.Id} does not belong to configured company {company.Id}.");
                    }

                    // Checks the license again after the claim, because it may have changed since
                    // the pass began; a failure here marks the job failed.
                    var currentCompany = await globalDb.ResolveCompanyForLicenseAsync(registration.LicenseKey, ct);
                    if (currentCompany is null || currentCompany.Id != company.Id)
                    {
                        throw new InvalidOperationException(
                            "The company license key is no longer valid for this worker. Update Settings before restarting.");
                    }

                    // Uses the database name from this fresh lookup, so a changed tenant mapping
                    // applies from the next job on.
                    var tenantDatabase = currentCompany.DatabaseName;
                    var tenantConnectionString = tenantFactory.Build(tenantDatabase);

                    // The connection is disposed when the try block exits, whether the job
                    // succeeded or threw.
                    await using var tenantConn = new NpgsqlConnection(tenantConnectionString);
                    await tenantConn.OpenAsync(ct);

                    var terminalIdentity =
                        await ResolveTerminalIdentityAsync(tenantConn, currentCompany, registration, ct);

                    // For example, 4|shop4|2|Main Street|1. The callback fires only when the key
                    // differs from the last one published. That last key is shared by all
                    // companies, so alternating jobs from two companies publish on every switch.
                    var identityKey =
                        $"{company.Id}|{tenantDatabase}|{registration.BranchId}|{terminalIdentity.BranchName}|{terminalIdentity.TerminalNo}";

                    if (!string.Equals(identityKey, _lastPublishedIdentityKey, StringComparison.Ordinal))
                    {
                        onIdentityResolved?.Invoke(terminalIdentity);
                        _lastPublishedIdentityKey = identityKey;
                    }

                    // Returns the path of the written file, which is stored with the completed
                    // job.
                    var fullPath = await RunReportAsync(tenantConn, job, ct);

                    await globalDb.MarkJobCompletedAsync(
                        job.Id,
                        _options.WorkerName,
                        fullPath,
                        ct);

                    Log($"Completed job {job.Id}: {fullPath}");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // On cancellation the job is marked neither completed nor failed, and the loop
                    // stops.
                    break;
                }
                catch (Exception ex)
                {
                    // The full exception text, stack trace included, is cut to its first 4000
                    // characters; for example, 5200 characters become 4000.
                    var message = ex.ToString();
                    // If this update throws, the exception leaves RunAsync.
                    await globalDb.MarkJobFailedAsync(
                        job.Id,
                        _options.WorkerName,
                        message.Length > 4000 ? message[..4000] : message,
                        ct);

                    Log(
                        $"FAILED job {job.Id} " +
                        $"Company={company.Id}, Branch={registration.BranchId}, Terminal={registration.TerminalNo} " +
                        $"→ {ex.Message}");
                }
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            // Checked after a full pass: if every registration failed its license check, the
            // engine stops instead of polling forever.
            if (activeRegistrations == 0)
            {
                throw new InvalidOperationException(
                    "The company license key is no longer valid for any registered company. Update Settings before restarting.");
            }

            // After a pass that claimed a job, the next pass starts at once, so queued work is
            // drained without pauses.
            if (!claimedAnyJob)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Looks up the branch name in the company's database. A missing or blank name falls back to
    /// "Branch " plus the id; for example, branch 3 becomes "Branch 3".
    /// </summary>
    private async Task<TerminalIdentityInfo> ResolveTerminalIdentityAsync(
        NpgsqlConnection tenantConn,
        CompanyInfo company,
        RegisteredCompany registration,
        CancellationToken ct)
    {
        const string sql = """
            select branch_name
            from branch
            where id = @branchId
            limit 1;
            """;

        var branchName = await tenantConn.QuerySingleOrDefaultAsync<string?>(
            new CommandDefinition(sql, new { branchId = registration.BranchId }, cancellationToken: ct));

        return new TerminalIdentityInfo
        {
            CompanyId = company.Id,
            CompanyName = company.DisplayName,
            BranchId = registration.BranchId,
            BranchName = string.IsNullOrWhiteSpace(branchName)
                ? $"Branch {registration.BranchId}"
                : branchName.Trim(),
            TerminalNo = registration.TerminalNo
        };
    }

    private async Task<string> RunReportAsync(
        NpgsqlConnection tenantConn,
        ProcessJob job,
        CancellationToken ct)
    {
        // Trimmed and upper-cased, so " stock_age " selects STOCK_AGE.
        var reportName = (job.ReportName ?? string.Empty).Trim().ToUpperInvariant();

        // Each case parses the job's parameters with that report's own parser, builds the output
        // path and exports the workbook to it.
        switch (reportName)
        {
            case "STOCK_AGE":
                {
                    var branchIds = StockAgeParams.ParseBranchIds(job.JParams);
                    var fullPath = BuildOutputPath("STOCK_AGE", job.Id);
                    await StockAgeXlsxReport.ExportAsync(tenantConn, branchIds, fullPath, ct);
                    return fullPath;
                }

            case "SALES_REPORT_BUILDER":
                {
                    var parameters = SalesReportBuilderJobParams.Parse(job.JParams);
                    var fullPath = BuildOutputPath("SALES_REPORT_BUILDER", job.Id);
                    await SalesReportBuilderXlsxReport.ExportAsync(tenantConn, parameters, fullPath, ct);
                    return fullPath;
                }

            case "STOCK_REPORT_BUILDER":
                {
                    var parameters = StockReportBuilderJobParams.Parse(job.JParams);
                    var fullPath = BuildOutputPath("STOCK_REPORT_BUILDER", job.Id);
                    await StockReportBuilderXlsxReport.ExportAsync(tenantConn, parameters, fullPath, ct);
                    return fullPath;
                }

            case "STOCK_DETAIL":
                {
                    var parameters = StockDetailJobParams.Parse(job.JParams);
                    var fullPath = BuildOutputPath("STOCK_DETAIL", job.Id);
                    await StockDetailXlsxReport.ExportAsync(tenantConn, parameters, fullPath, ct);
                    return fullPath;
                }

            case "STOCK_SALES":
                {
                    var parameters = StockSalesJobParams.Parse(job.JParams);
                    var fullPath = BuildOutputPath("STOCK_SALES", job.Id);
                    await StockSalesXlsxReport.ExportAsync(tenantConn, parameters, fullPath, ct);
                    return fullPath;
                }

            case "STOCK_AS_AT":
                {
                    var parameters = StockAsAtJobParams.Parse(job.JParams);
                    var fullPath = BuildOutputPath("STOCK_AS_AT", job.Id);
                    await StockAsAtXlsxReport.ExportAsync(tenantConn, parameters, fullPath, ct);
                    return fullPath;
                }

            case "RFID_TAG_REPORT":
                {
                    var parameters = RfidTagReportJobParams.Parse(job.JParams);
                    var fullPath = BuildOutputPath("RFID_TAG_REPORT", job.Id);
                    await RfidTagXlsxReport.ExportAsync(tenantConn, parameters, fullPath, ct);
                    return fullPath;
                }
            default:
                // An unrecognised name throws, and the runner records that as a failed job.
                throw new InvalidOperationException(
                    $"Unknown report_name '{job.ReportName}'.");
        }
    }

    /// <summary>
    /// Built from the report, job id and UTC time, for example
    /// STOCK_AGE_job_42_&lt;date&gt;_090507.xlsx; the job id keeps different jobs' files apart.
    /// </summary>
    private string BuildOutputPath(string reportName, long jobId)
    {
        var fileName =
            $"{reportName}_job_{jobId}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xlsx";

        return Path.Combine(_options.OutputRoot, fileName);
    }
}
