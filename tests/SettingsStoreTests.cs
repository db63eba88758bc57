/*
 * Round-trips reporting-engine settings through a file-backed store encrypted with data
 * protection. Each store instance is built fresh from a file name, so a load never reuses the
 * instance that saved. The tests check that saved values come back intact, that the licence key is
 * not readable in the file, and that no temporary file is left behind. They also cover defaults
 * for a missing file and an exception for an unencrypted one.
 */
using System.Security.Cryptography;
using PelveRio.Runtime;

namespace PelveRio.Tests;

public sealed class SettingsStoreTests
{
    /// <summary>
    /// The folder is static, so both tests share it and the "keys" ring under it. A store created
    /// later can therefore decrypt what an earlier one wrote.
    /// </summary>
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "pelverio-settings", Guid.NewGuid().ToString("N"));

    private static ReportingEngineSettingsStore Store(string file) =>
        new(Path.Combine(Folder, file), new DataProtectionSettingsCrypto(Path.Combine(Folder, "keys")));

    [Fact]
    public async Task Saved_settings_load_back_and_are_not_plain_text_on_disk()
    {
        var settings = new ReportingEngineSettings
        {
            OutputRoot = "/reports",
            WorkerName = "till-7",
            CompanyRegistrations = [new() { LicenseKey = "typed-by-admin", BranchId = 3, TerminalNo = 2 }],
        };

        await Store("settings.dat").SaveAsync(settings, default);
        var loaded = await Store("settings.dat").LoadAsync();

        var registration = Assert.Single(loaded.CompanyRegistrations);
        Assert.Equal(("typed-by-admin", 3, 2), (registration.LicenseKey, registration.BranchId, registration.TerminalNo));
        Assert.Equal(("/reports", "till-7"), (loaded.OutputRoot, loaded.WorkerName));
        // Reading the file as text and not finding the key shows the payload is encrypted rather
        // than plain JSON.
        Assert.DoesNotContain("typed-by-admin", File.ReadAllText(Path.Combine(Folder, "settings.dat")));
        // A leftover "settings.dat.tmp" would mean a save through a temporary file did not finish.
        Assert.False(File.Exists(Path.Combine(Folder, "settings.dat.tmp")));
    }

    [Fact]
    public async Task Missing_file_gives_defaults_and_unreadable_file_fails()
    {
        var defaults = await Store("missing.dat").LoadAsync();
        Assert.Equal(("RptEngineMaui", 0), (defaults.WorkerName, defaults.CompanyRegistrations.Count));

        // The folder may not exist yet if this test runs before any save has created it.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "plain.dat"), """{"WorkerName":"x"}""");
        // ThrowsAnyAsync also accepts subclasses of CryptographicException, because plain JSON
        // cannot be unprotected.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Store("plain.dat").LoadAsync());
    }
}
