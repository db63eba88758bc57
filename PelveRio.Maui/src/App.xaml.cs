/*
 * Builds the single app window, choosing its first page by whether a client connection is
 * configured. The constructor keeps the service provider so CreateWindow can resolve pages later,
 * and tries to turn on Windows startup.
 */
using Microsoft.Extensions.DependencyInjection;
using PelveRio.Maui.Platforms.Windows;

namespace PelveRio.Maui;

public partial class App : Application
{
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
        try
        {
            WindowsStartupManager.EnsureStartupEnabled();
        }
        catch (Exception)
        {
            // Startup registration is best-effort; failures must not prevent the client from
            // launching (e.g., the current user blocked registry writes).
        }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var connection = _services.GetRequiredService<ClientConnectionConfiguration>();
        // The setup page is built directly and receives the same resolved connection instance,
        // while the main page comes from the container.
        Page root = connection.IsConfigured
            ? _services.GetRequiredService<MainPage>()
            : new ConnectionSetupPage(connection);
        // Wrapping the page in a NavigationPage gives it a navigation stack for pushing further
        // pages.
        return new Window(new NavigationPage(root))
        {
            Title = "PelveRio",
            Width = 1180,
            Height = 760,
            MinimumWidth = 920,
            MinimumHeight = 640
        };
    }
}
