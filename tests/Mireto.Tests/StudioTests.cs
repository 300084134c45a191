/*
 * Tests that start the Studio app through MauiProgram's service container, take the window it
 * creates, and check the topmost modal page's labels and tap recognizers. The constructor points
 * HOME at a fresh temporary directory and sets en-US as the UI culture, and Dispose restores both
 * and deletes the directory. Tests set trial state by writing a .mireto_trial file of name=count
 * lines before starting the app.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Mireto.Protector;
using Mireto.Studio.Maui;
using Pelrira.License.Views;
using Xunit;

namespace Mireto.Tests;

// The app as MauiProgram joins it, with the window made as the platform makes it, and the trial
// file in a temporary home. HOME is the process's, so every test that reads it stands here.
public class StudioTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty home directory.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("mireto-home").FullName;
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly CultureInfo _oldCulture = CultureInfo.CurrentUICulture;

    public StudioTests()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        // The expected label texts are English, so the culture is fixed regardless of the
        // machine's settings.
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
    }

    public void Dispose()
    {
        // If HOME was unset before, passing null removes it again instead of leaving the temporary
        // path.
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        CultureInfo.CurrentUICulture = _oldCulture;
        Directory.Delete(_home, true);
    }

    private static Window Start()
    {
        var app = MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
        // No activation state is passed in, so the window is built as it would be on a plain
        // launch.
        return (Window)app.CreateWindow(null);
    }

    private static Page? TopPage(Window window)
    {
        var page = window.Navigation.ModalStack.LastOrDefault();
        // The license screen may be wrapped in a NavigationPage, so its current page is the one
        // that is checked. The result is null when no modal is shown.
        return page is NavigationPage nav ? nav.CurrentPage : page;
    }

    /// <summary>
    /// Labels come in visual-tree order, which is the order the expected arrays list. Text may be
    /// null.
    /// </summary>
    private static string?[] Labels(Page page) => page.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToArray();

    private static (View View, TapGestureRecognizer Recognizer)[] TapTargets(Page page) =>
        page.GetVisualTreeDescendants().OfType<View>()
            .SelectMany(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Select(r => (v, r))).ToArray();

    [Fact]
    public void LicenseScreen_ShowsSevenCardsWithTrialStatus()
    {
        // No trial file exists yet, so this returns the full per-category limit.
        int limit = TrialCounter.GetRemainingUses("java");
        // java uses exactly the limit and shows Trial expired. go goes one past it and shows
        // License required. rust has used 3, so limit - 3 remain. The unlisted categories show the
        // full limit.
        File.WriteAllText(Path.Combine(_home, ".mireto_trial"), $"java={limit}\ngo={limit + 1}\nrust=3\n");

        var page = TopPage(Start());

        Assert.IsType<LicenseSelectPage>(page);
        string left = $"Trial: {limit} uses left";
        Assert.Equal(new[]
        {
            "🔒", "License Management", "Select a language category",
            ".NET / C#", left, "PZS-N", ">",
            "Java", "Trial expired", "PZS-J", ">",
            "C/C++", left, "PZS-C", ">",
            "Go", "License required", "PZS-G", ">",
            "Rust", $"Trial: {limit - 3} uses left", "PZS-R", ">",
            "Swift", left, "PZS-S", ">",
            "Dart / Flutter", left, "PZS-D", ">",
            "Close",
        }, Labels(page!));
    }

    [Fact]
    public void LicenseScreen_SpeaksJapaneseUnderJapaneseCulture()
    {
        CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
        File.WriteAllText(Path.Combine(_home, ".mireto_trial"), "java=1000\n");

        var labels = Labels(TopPage(Start())!);

        // Index 0 is the lock icon, so the title and subtitle sit at 1 and 2.
        Assert.Equal(new[] { "ライセンス管理", "対象の言語カテゴリを選択してください" }, labels[1..3]);
        Assert.Equal("閉じる", labels[^1]);
        Assert.Contains("要ライセンス登録", labels);
        Assert.Contains($"試用版: 残り {TrialCounter.GetRemainingUses("go")} 回", labels);
    }

    [Fact]
    public void TappingACard_PushesTheLicensePageForItsCode()
    {
        var window = Start();
        var card = TapTargets(TopPage(window)!).Single(t => t.View.GetVisualTreeDescendants().OfType<Label>().Any(l => l.Text == "PZS-J"));

        card.Recognizer.Command!.Execute(null);

        var page = Assert.IsType<MainPage>(TopPage(window));
        Assert.Contains(Labels(page), text => text!.Contains("PZS-J"));
        // The license page is pushed inside the existing modal's navigation rather than opened as
        // a second modal.
        Assert.Single(window.Navigation.ModalStack);
    }

    [Fact]
    public void Close_PopsTheModalScreen()
    {
        var window = Start();
        // Close is the only tap target without a Command. Its handler runs from the Tapped event,
        // which only the non-public SendTapped raises.
        var close = TapTargets(TopPage(window)!).Single(t => t.Recognizer.Command == null);

        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(close.Recognizer, [close.View, null]);

        Assert.Empty(window.Navigation.ModalStack);
    }

    [Fact]
    public void TrialCounter_CountsEachCategoryFromTheTrialFile()
    {
        Assert.False(TrialCounter.IsLicensed());
        int limit = TrialCounter.GetRemainingUses("java");
        Assert.True(limit > 0);

        // go=2 leaves limit - 2. java=limit leaves 0. native=limit+4 gives -4, so the count is not
        // clamped at zero. rust is absent and keeps the full limit.
        File.WriteAllText(Path.Combine(_home, ".mireto_trial"), $"go=2\njava={limit}\nnative={limit + 4}\n");

        Assert.Equal(limit - 2, TrialCounter.GetRemainingUses("go"));
        Assert.Equal(0, TrialCounter.GetRemainingUses("java"));
        Assert.Equal(-4, TrialCounter.GetRemainingUses("native"));
        Assert.Equal(limit, TrialCounter.GetRemainingUses("rust"));
    }
}
