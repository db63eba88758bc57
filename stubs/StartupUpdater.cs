/*
 * STAND-IN for the update service: there is no update service to ask, so the check only reports
 * that none is configured and returns.
 */
namespace PelveRio.Maui.Platforms.Windows;

public static class StartupUpdater
{
    public static Task CheckAsync(Action<string> report)
    {
        report("No update service is configured; update check skipped.");
        return Task.CompletedTask;
    }
}
