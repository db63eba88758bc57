/*
 * Code-behind for the app shell; its constructor loads the compiled XAML that routes Home to
 * MainPage.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;


namespace PelveRio.Maui;

/// <summary>
/// The Shell is the single-window container that hosts our page(s).
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
