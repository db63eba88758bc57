/*
 * The client's start: loads connections.json from the app-data folder, builds the engine options
 * from it and registers the pages and the engine services that App, MainPage and SettingsPage
 * resolve.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PelveRio.Runtime;

namespace PelveRio.Maui;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelveRio");
        Directory.CreateDirectory(appData);

        var connection = ClientConnectionConfiguration.Load(appData);
        if (connection.Connections is not null)
            builder.Configuration.AddInMemoryCollection(connection.Connections);

        // A blank tenant connection uses the global server credentials, as the setup page says.
        var global = builder.Configuration["ConnectionStrings:Global"] ?? "";
        var tenant = builder.Configuration["ConnectionStrings:Tenant"];
        builder.Services.AddSingleton(connection);
        builder.Services.AddSingleton(new ReportingEngineOptions
        {
            GlobalConnectionString = global,
            TenantConnectionString = string.IsNullOrWhiteSpace(tenant) ? global : tenant,
        });
        builder.Services.AddSingleton<ISettingsCrypto>(new DataProtectionSettingsCrypto(Path.Combine(appData, "keys")));
        builder.Services.AddSingleton(services => new ReportingEngineSettingsStore(
            Path.Combine(appData, "settings.dat"),
            services.GetRequiredService<ISettingsCrypto>()));
        builder.Services.AddSingleton<ReportingEngineRunner>();
        builder.Services.AddSingleton<ConfigChangeAuthorizationService>();
        builder.Services.AddSingleton<MainPage>();
        builder.Services.AddTransient<SettingsPage>();

        return builder.Build();
    }
}
