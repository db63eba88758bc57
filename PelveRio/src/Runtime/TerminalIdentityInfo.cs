/*
 * The company, branch and terminal that the engine serves, as resolved for a claimed job and shown
 * by the client; each value is fixed once set through an object initializer.
 */
namespace PelveRio.Runtime;

public sealed class TerminalIdentityInfo
{
    public long CompanyId { get; init; }
    public string CompanyName { get; init; } = "";
    public int BranchId { get; init; }
    public string BranchName { get; init; } = "";
    public int TerminalNo { get; init; }
}
