/*
 * Holds editable engine settings: the single-company license fields, a registration list, the
 * output folder, and a separate tenant host, port and credentials. GetCompanyRegistrations uses
 * the same selection rule as the engine options.
 */
using System.Collections.Generic;

namespace PelveRio.Runtime;

public sealed class ReportingEngineSettings
{
    public string LicenseKey { get; set; } = "";

    public string WorkerName { get; set; } = "RptEngineMaui";

    public int BranchId { get; set; }

    public int TerminalNo { get; set; }

    /// <summary>
    /// Empty by default, whereas the engine options fall back to a folder under Documents.
    /// </summary>
    public string OutputRoot { get; set; } = "";

    public string TenantHost { get; set; } = "203.0.113.10";

    public int TenantPort { get; set; } = 5432;

    public string TenantUsername { get; set; } = "";

    public string TenantPassword { get; set; } = "";

    public List<CompanyRegistration> CompanyRegistrations { get; set; } = new();

    /// <summary>
    /// A non-empty CompanyRegistrations list overrides LicenseKey, BranchId and TerminalNo.
    /// </summary>
    public IReadOnlyList<CompanyRegistration> GetCompanyRegistrations()
    {
        return CompanyRegistration.GetConfigured(
            CompanyRegistrations,
            LicenseKey,
            BranchId,
            TerminalNo);
    }

}
