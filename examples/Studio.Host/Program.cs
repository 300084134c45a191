// Does the MAUI platform's part for Mireto Studio, which has no platform on these machines: makes
// the app and its window, prints the page on top, then taps each argument in turn (a product code
// taps that card, "close" taps Close) and prints the page on top after each tap.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Mireto.Studio.Maui;

var app = MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
var window = (Window)app.CreateWindow(null);
Print();
foreach (var arg in args)
{
    Console.WriteLine($"> tap {arg}");
    // Close is the one tap target with an event instead of a command; a card holds its code's label.
    var target = TopPage()?.GetVisualTreeDescendants().OfType<View>()
        .SelectMany(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Select(r => (View: v, Recognizer: r)))
        .FirstOrDefault(t => arg == "close"
            ? t.Recognizer.Command == null
            : t.View.GetVisualTreeDescendants().OfType<Label>().Any(l => l.Text == arg));
    if (target?.Recognizer == null)
    {
        Console.Error.WriteLine($"nothing to tap for '{arg}'");
        return 1;
    }
    if (target.Value.Recognizer.Command is { } command)
        command.Execute(target.Value.Recognizer.CommandParameter);
    else
        typeof(TapGestureRecognizer)
            .GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(target.Value.Recognizer, [target.Value.View, null]);
    Print();
}
return 0;

Page? TopPage()
{
    var page = window.Navigation.ModalStack.LastOrDefault();
    return page is NavigationPage nav ? nav.CurrentPage : page;
}

void Print()
{
    var page = TopPage();
    if (page == null)
    {
        Console.WriteLine("(no modal page)");
        return;
    }
    Console.WriteLine($"[{page.GetType().Name}]");
    foreach (var label in page.GetVisualTreeDescendants().OfType<Label>())
        Console.WriteLine(label.Text);
}
