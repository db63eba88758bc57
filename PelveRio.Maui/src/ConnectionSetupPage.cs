/*
 * Setup form that takes a global and an optional tenant connection string and saves them through
 * ClientConnectionConfiguration. The Save button starts disabled. It is enabled only after the
 * first OnAppearing finishes the update check, whose messages go into _updateStatus. A successful
 * save tells the user to reopen the app and then quits. Validation and I/O failures are shown in
 * the status label instead.
 */
using Microsoft.Maui.Controls;
using PelveRio.Maui.Platforms.Windows;

namespace PelveRio.Maui;

public sealed class ConnectionSetupPage : ContentPage
{
    private readonly Label _updateStatus = new();
    /// <summary>
    /// Makes sure the update check runs once per page instance, even if the page appears again.
    /// </summary>
    private bool _checkedForUpdates;
    private readonly Button _save;

    public ConnectionSetupPage(ClientConnectionConfiguration configuration)
    {
        Title = "Connect this reporting engine";
        var global = new Entry { Placeholder = "Global database connection string", IsPassword = true };
        var tenant = new Entry { Placeholder = "Tenant connection string (optional)", IsPassword = true };
        var status = new Label();
        _save = new Button { Text = "Save configuration", IsEnabled = false };
        _save.Clicked += async (_, _) =>
        {
            // Disabled while saving so repeated clicks cannot start overlapping writes.
            _save.IsEnabled = false;
            try
            {
                // Input is trimmed. An empty Global becomes "" and fails validation, and a
                // whitespace-only tenant becomes "" and is skipped.
                await configuration.SaveAsync(global.Text?.Trim() ?? "", tenant.Text?.Trim());
                await DisplayAlertAsync(
                    "Configuration saved",
                    "Close and reopen the app to start the reporting engine.",
                    "Close app");
                Application.Current?.Quit();
            }
            catch (ArgumentException)
            {
                status.Text = "Enter a valid PostgreSQL connection string with Host, Database and Username.";
            }
            catch (Exception)
            {
                status.Text = "Could not save the configuration. Check access to the configuration folder.";
            }
            finally { _save.IsEnabled = true; }
        };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 32,
                Spacing = 16,
                MaximumWidthRequest = 760,
                Children =
                {
                    new Label
                    {
                        Text = "Set up this client PC",
                        FontSize = 28,
                    },
                    new Label
                    {
                        Text = "Ask your Scepter administrator for the database connection details. Leave the tenant connection blank to use the global server credentials.",
                    },
                    global,
                    tenant,
                    _save,
                    status,
                    _updateStatus,
                    new Label { Text = "Alternatively, your administrator can provision connections.json at:" },
                    new Label { Text = configuration.FilePath },
                    new Label { Text = "Connection details are stored in your Windows user profile and preserved during updates." },
                },
            },
        };
    }

    /// <summary>
    /// The flag is set before the await, so an OnAppearing that arrives while the check is still
    /// running returns at once and does not start a second check.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_checkedForUpdates)
            return;
        _checkedForUpdates = true;
        await StartupUpdater.CheckAsync(message => _updateStatus.Text = message);
        // Save becomes available only after CheckAsync completes.
        _save.IsEnabled = true;
    }
}
