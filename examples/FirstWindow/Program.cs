// Does the host's part: starts the client, asks its application for the window and prints which
// page opened. With no connections.json this is the connection setup page.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using PelveRio.Maui;

var mauiApp = MauiProgram.CreateMauiApp();
var application = (Application)mauiApp.Services.GetRequiredService<IApplication>();
var window = (Window)((IApplication)application).CreateWindow(null);
var page = window.Page is NavigationPage navigation ? navigation.CurrentPage : window.Page;
Console.WriteLine($"Opened: {page?.GetType().Name}");
