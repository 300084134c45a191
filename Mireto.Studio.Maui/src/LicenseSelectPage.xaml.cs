/*
 * Builds one tappable card per entry of a fixed category table and appends each card to
 * ContentArea, below the heading labels. The constructor first localizes the fixed texts, and
 * BuildCards then reads the same Localization.Instance.IsJapanese flag for card names and status
 * texts. Each status comes from TrialCounter: a licensed result takes precedence, and otherwise
 * the category's remaining-use count picks one of three texts and colors. Tapping a card pushes a
 * license page for that product code, and the close button pops a modal page.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Mireto.Protector;
using Mireto.Studio.Maui.Models;
using Pelrira.License.Services;
using Pelrira.License.ViewModels;
using Pelrira.License.Views;

namespace Mireto.Studio.Maui;

/// <summary>
/// ライセンス対象の言語カテゴリを選択するページ。
/// 7カテゴリ（.NET / Java / C-C++ / Go / Rust / Swift / Dart-Flutter）。
/// </summary>
public partial class LicenseSelectPage : ContentPage
{
    /// <summary>
    /// Code is the key passed to TrialCounter.GetRemainingUses, ProductCode is shown on the card
    /// and handed to the license page, and JName or EName is chosen by language. Card order follows
    /// table order.
    /// </summary>
    private static readonly (string Code, string ProductCode, string JName, string EName)[] Categories =
    [
        ("dotnet",  "PZS-N", ".NET / C#",      ".NET / C#"),
        ("java",    "PZS-J", "Java",            "Java"),
        ("native",  "PZS-C", "C/C++",           "C/C++"),
        ("go",      "PZS-G", "Go",              "Go"),
        ("rust",    "PZS-R", "Rust",            "Rust"),
        ("swift",   "PZS-S", "Swift",           "Swift"),
        ("flutter", "PZS-D", "Dart / Flutter",  "Dart / Flutter"),
    ];

    public LicenseSelectPage()
    {
        // This call must come first, because it creates TitleLabel, SubtitleLabel, CloseLabel and
        // ContentArea, which the following lines use.
        InitializeComponent();

        var loc          = Localization.Instance;
        TitleLabel.Text    = loc.IsJapanese ? "ライセンス管理"                : "License Management";
        SubtitleLabel.Text = loc.IsJapanese ? "対象の言語カテゴリを選択してください" : "Select a language category";
        CloseLabel.Text    = loc.IsJapanese ? "閉じる" : "Close";

        // Cards are appended after the title and subtitle already in ContentArea, so they appear
        // below them.
        BuildCards();
    }

    private void BuildCards()
    {
        var loc = Localization.Instance;
        foreach (var (code, productCode, jName, eName) in Categories)
        {
            var name = loc.IsJapanese ? jName : eName;

            string statusText;
            Color  statusColor;

            // This check takes no category, so when it is true every card shows Licensed and
            // GetRemainingUses is never called.
            if (TrialCounter.IsLicensed())
            {
                statusText  = loc.IsJapanese ? "ライセンス済"           : "Licensed";
                statusColor = Color.FromArgb("#4ADE80");
            }
            else
            {
                var remaining = TrialCounter.GetRemainingUses(code);
                // A negative count means License required and zero means Trial expired. A positive
                // count such as 3 gives "Trial: 3 uses left" in blue.
                if (remaining < 0)
                {
                    statusText  = loc.IsJapanese ? "要ライセンス登録"   : "License required";
                    statusColor = Color.FromArgb("#F87171");
                }
                else if (remaining == 0)
                {
                    statusText  = loc.IsJapanese ? "試用終了"           : "Trial expired";
                    statusColor = Color.FromArgb("#F87171");
                }
                else
                {
                    statusText  = loc.IsJapanese ? $"試用版: 残り {remaining} 回"
                                                 : $"Trial: {remaining} uses left";
                    statusColor = Color.FromArgb("#60A5FA");
                }
            }

            var card = MakeCard(name, productCode, statusText, statusColor);
            ContentArea.Children.Add(card);
        }
    }

    private Border MakeCard(string name, string productCode, string status, Color statusColor)
    {
        // A two-by-two layout with the name at top left, the status at top right, the product code
        // at bottom left and the arrow at bottom right. The star column takes the leftover width,
        // and the auto column fits the status text.
        var grid = new Grid
        {
            ColumnDefinitions = [new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)],
            RowDefinitions    = [new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)],
            RowSpacing        = 2,
        };

        var nameLbl   = new Label { Text = name,   FontSize = 17, FontAttributes = FontAttributes.Bold };
        // A dynamic resource keeps the color bound to the theme key, so the color follows changes
        // to that resource.
        nameLbl.SetDynamicResource(Label.TextColorProperty, "TextPrimary");
        Grid.SetRow(nameLbl,   0); Grid.SetColumn(nameLbl,   0);

        // The status color is a fixed value, not a resource, so it does not change with the theme.
        var statusLbl = new Label { Text = status, TextColor = statusColor, FontSize = 14, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.End, FontAttributes = FontAttributes.Bold };
        Grid.SetRow(statusLbl, 0); Grid.SetColumn(statusLbl, 1);

        var codeLbl   = new Label { Text = productCode, FontSize = 12, FontFamily = "Consolas" };
        codeLbl.SetDynamicResource(Label.TextColorProperty, "TextMuted");
        Grid.SetRow(codeLbl, 1); Grid.SetColumn(codeLbl, 0);

        var arrow = new Label { Text = ">", FontSize = 17, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.End };
        arrow.SetDynamicResource(Label.TextColorProperty, "BorderNormal");
        Grid.SetRow(arrow, 1); Grid.SetColumn(arrow, 1);

        grid.Children.Add(nameLbl);
        grid.Children.Add(statusLbl);
        grid.Children.Add(codeLbl);
        grid.Children.Add(arrow);

        var border = new Border
        {
            StrokeShape     = new RoundRectangle { CornerRadius = 6 },
            StrokeThickness = 1,
            Padding         = new Thickness(16, 14),
            Content         = grid,
        };
        border.SetDynamicResource(Border.StrokeProperty,          "CardBorder");
        border.SetDynamicResource(VisualElement.BackgroundColorProperty, "CardBg");

        border.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await OpenLicensePage(productCode)) });

        return border;
    }

    private async System.Threading.Tasks.Task OpenLicensePage(string productCode)
    {
        // Each tap creates a new view model and a new page for the tapped product code.
        var vm   = new MainViewModel(new LicenseApiClient(), productCode, isDesktop: true);
        var page = new MainPage(vm);
        await Navigation.PushAsync(page);
    }

    /// <summary>
    /// The Tapped event requires an async void handler. PopModalAsync removes the topmost modal
    /// page, so this page is expected to be shown modally.
    /// </summary>
    private async void OnClose(object sender, System.EventArgs e)
        => await Navigation.PopModalAsync();
}
