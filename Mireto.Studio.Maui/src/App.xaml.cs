using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Mireto.Studio.Maui;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The licence screen is shown modally over an empty root page, so that its Close can pop it.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var root = new ContentPage();
        var window = new Window(root);
        _ = root.Navigation.PushModalAsync(new NavigationPage(new LicenseSelectPage()));
        return window;
    }
}
