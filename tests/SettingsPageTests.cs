/*
 * Checks that the settings page, when its load button is clicked, reads the saved registrations
 * from an encrypted settings store and validates each licence against the shared global database.
 * The test stores one registration with a licence key the database is expected not to know. It
 * then waits for the page to report it is idle and checks three things: the status warning, the
 * single picker entry and the registration count.
 */
using Microsoft.Maui.Controls;
using PelveRio.Maui;
using PelveRio.Runtime;

namespace PelveRio.Tests;

/// <summary>
/// Joins the xUnit "db" collection so the Databases fixture is shared and the test does not run in
/// parallel with other tests in that collection.
/// </summary>
[Collection("db")]
public sealed class SettingsPageTests(Databases db)
{
    [Fact]
    public async Task Load_shows_saved_registrations_and_refuses_an_unknown_licence()
    {
        // A new GUID folder per run keeps the settings file and key ring apart from other runs.
        var folder = Path.Combine(Path.GetTempPath(), "pelverio-page", Guid.NewGuid().ToString("N"));
        var store = new ReportingEngineSettingsStore(Path.Combine(folder, "settings.dat"), new DataProtectionSettingsCrypto(Path.Combine(folder, "keys")));
        await store.SaveAsync(new ReportingEngineSettings { CompanyRegistrations = [new() { LicenseKey = "unknown-key", BranchId = 4, TerminalNo = 2 }] }, default);
        var options = new ReportingEngineOptions { GlobalConnectionString = db.Global };
        var page = new SettingsPage(store, new ConfigChangeAuthorizationService(options), options);

        ((IButtonController)page.FindByName<Button>("LoadButton")).SendClicked();
        var status = page.FindByName<Label>("StatusLabel");
        // The click handler finishes asynchronously, so the test polls the busy label up to 100
        // times at 50 ms (about 5 seconds). The asserts run even if "Ready" never appears.
        for (var i = 0; i < 100 && page.FindByName<Label>("BusyLabel").Text != "Ready"; i++)
            await Task.Delay(50);

        Assert.StartsWith("1 saved company license(s) could not be validated", status.Text);
        // An entry whose licence failed validation is still listed, with a "license not validated"
        // marker and its branch and terminal.
        Assert.Equal("Company 1 (license not validated) · Branch 4 · Terminal 2", Assert.Single(page.FindByName<Picker>("RegistrationPicker").Items));
        Assert.Equal("1 registered company", page.FindByName<Label>("RegistrationCountLabel").Text);
    }
}
