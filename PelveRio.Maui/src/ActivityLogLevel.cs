/*
 * Severity of an activity log entry; it picks the entry's label and colours.
 */
namespace PelveRio.Maui;

public enum ActivityLogLevel
{
    Information,
    Success,
    Warning,
    Error
}
