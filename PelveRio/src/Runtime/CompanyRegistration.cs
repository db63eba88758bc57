/*
 * Describes one license, branch and terminal triple, and decides which registrations the engine
 * serves from the configured values.
 */
using System;
using System.Collections.Generic;

namespace PelveRio.Runtime;

public sealed class CompanyRegistration
{
    public string LicenseKey { get; set; } = "";
    public int BranchId { get; set; }
    public int TerminalNo { get; set; }

    /// <summary>
    /// Returns the list itself when it has entries. Otherwise it builds a one-item list from
    /// licenseKey, branchId and terminalNo, or returns an empty list when licenseKey is blank.
    /// </summary>
    internal static IReadOnlyList<CompanyRegistration> GetConfigured(
        List<CompanyRegistration> registrations,
        string licenseKey,
        int branchId,
        int terminalNo)
    {
        if (registrations.Count > 0)
        {
            return registrations;
        }

        return string.IsNullOrWhiteSpace(licenseKey)
            ? Array.Empty<CompanyRegistration>()
            : new[]
            {
                new CompanyRegistration
                {
                    LicenseKey = licenseKey,
                    BranchId = branchId,
                    TerminalNo = terminalNo
                }
            };
    }
}
