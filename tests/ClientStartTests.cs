/*
 * Checks the client's connection setup: strings saved through ClientConnectionConfiguration load
 * back unchanged, a refused save leaves the file as it was, and MauiProgram gives a blank tenant
 * string the global one.
 */
using Microsoft.Extensions.DependencyInjection;
using PelveRio.Maui;
using PelveRio.Runtime;

namespace PelveRio.Tests;

public sealed class ClientStartTests
{
    private const string Global = "Host=db.local;Database=pelverio_global;Username=engine;Password=x";
    private const string Tenant = "Host=tenant.local;Database=shop1;Username=engine";

    /// <summary>
    /// Each call makes a new folder named by a GUID, so a Load there finds no saved file.
    /// </summary>
    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelverio-client", Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task Connection_setup_saves_valid_strings_and_refuses_one_without_username()
    {
        var folder = NewFolder();
        await ClientConnectionConfiguration.Load(folder).SaveAsync(Global, Tenant);

        var loaded = ClientConnectionConfiguration.Load(folder);
        Assert.True(loaded.IsConfigured);
        Assert.Equal((Global, Tenant), (loaded.Connections["ConnectionStrings:Global"], loaded.Connections["ConnectionStrings:Tenant"]));

        var saved = File.ReadAllText(loaded.FilePath);
        // This global string has no Username, so SaveAsync throws ArgumentException, and the file
        // text must match the copy read just before the call.
        await Assert.ThrowsAsync<ArgumentException>(() => loaded.SaveAsync("Host=db.local;Database=pelverio_global", null));
        Assert.Equal(saved, File.ReadAllText(loaded.FilePath));

        // A whitespace tenant string is accepted and still counts as configured.
        await loaded.SaveAsync(Global, "  ");
        Assert.True(ClientConnectionConfiguration.Load(folder).IsConfigured);
        Assert.False(ClientConnectionConfiguration.Load(NewFolder()).IsConfigured);
    }

    [Fact]
    public async Task Start_uses_the_global_string_for_a_blank_tenant()
    {
        var dataHome = NewFolder();
        // Both variables point the local app-data folder at the new folder; .NET on Linux reads
        // XDG_DATA_HOME for it. appData is then built the same way MauiProgram builds it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", dataHome);
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelveRio");
        await ClientConnectionConfiguration.Load(Directory.CreateDirectory(appData).FullName).SaveAsync(Global, "");

        var services = MauiProgram.CreateMauiApp().Services;

        var options = services.GetRequiredService<ReportingEngineOptions>();
        Assert.Equal((Global, Global), (options.GlobalConnectionString, options.TenantConnectionString));
        Assert.True(services.GetRequiredService<ClientConnectionConfiguration>().IsConfigured);
        // The new folder has no settings.dat, so LoadAsync returns default settings with no
        // registrations.
        Assert.Empty((await services.GetRequiredService<ReportingEngineSettingsStore>().LoadAsync()).CompanyRegistrations);
    }
}
