/*
 * Holds the engine's configuration: worker name, output folder, global and tenant connection
 * strings, and the companies to serve. GetCompanyRegistrations passes both the registration list
 * and the single-company fields to CompanyRegistration.GetConfigured, which picks one of them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PelveRio.Runtime;

public sealed class ReportingEngineOptions
{
    /// <summary>
    /// Passed with every job claim, completion and failure in the global database.
    /// </summary>
    public string WorkerName { get; set; } = "PelveRio";
    /// <summary>
    /// BranchId and TerminalNo are read only together with LicenseKey, when CompanyRegistrations is
    /// empty.
    /// </summary>
    public int BranchId { get; set; }
    public int TerminalNo { get; set; }

    /// <summary>
    /// Defaults to a ScepterReports folder under the user's Documents; the runner creates it if it
    /// is missing.
    /// </summary>
    public string OutputRoot { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "ScepterReports");

    // Global DB: used to validate license and resolve company -> tenant DB.
    public string GlobalConnectionString { get; set; } = "";

    // Base tenant connection string.
    public string TenantConnectionString { get; set; } = "";

    // Preferred configuration: one entry per company/license.
    // This lets you run Company 1 + Company 2, multiple licenses, or multiple
    // branch/terminal pairs from the same engine instance.
    public List<CompanyRegistration> CompanyRegistrations { get; set; } = new();

    // Legacy single-company fallback for old appsettings.json files.
    public string LicenseKey { get; set; } = "";

    /// <summary>
    /// A non-empty CompanyRegistrations list wins, and LicenseKey, BranchId and TerminalNo are then
    /// ignored.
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
