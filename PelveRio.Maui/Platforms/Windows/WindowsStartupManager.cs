/*
 * Registers the running executable under the current user's Run key, so the client starts with
 * Windows. Off Windows the registry throws, and App ignores the failure.
 */
using Microsoft.Win32;

namespace PelveRio.Maui.Platforms.Windows;

public static class WindowsStartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void EnsureStartupEnabled()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue("PelveRio", $"\"{Environment.ProcessPath}\"");
    }
}
