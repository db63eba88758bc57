/*
 * Reads the RFID tag report options from JSON: the branches whose enabled tags are listed.
 */
using System.Text.Json;

namespace PelveRio.Reports;

public sealed class RfidTagReportJobParams
{
    /// <summary>
    /// Bound as @branchIds; a missing or empty list matches no tags.
    /// </summary>
    public List<long>? BranchIds { get; set; }

    public static RfidTagReportJobParams Parse(string? jparams)
    {
        if (string.IsNullOrWhiteSpace(jparams))
            return new RfidTagReportJobParams();

        var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<RfidTagReportJobParams>(jparams, opt)
            ?? new RfidTagReportJobParams();
    }
}
