/*
 * Carries a report job's id, names, login, parameter text and status, each fixed once set through
 * an object initializer.
 */
namespace PelveRio.Jobs;

public sealed class ProcessJob
{
    public long Id { get; init; }
    public string JobName { get; init; } = default!;
    public string ReportName { get; init; } = default!;
    public string LoginName { get; init; } = default!;
    public string JParams { get; init; } = default!;
    public string Status { get; init; } = default!;
}
