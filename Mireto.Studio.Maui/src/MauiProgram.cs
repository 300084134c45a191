/*
 * Builds the MauiApp with App as its application class, whose CreateWindow opens the licence
 * screen.
 */
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;

namespace Mireto.Studio.Maui;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}
