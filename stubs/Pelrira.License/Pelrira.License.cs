// Stand-in for the maker's Pelrira.License library, which can't be had here: only the members
// that LicenseSelectPage calls. The client reaches no server and activates nothing; the page
// shows the product code it was opened for.
using Microsoft.Maui.Controls;
using Pelrira.License.Services;
using Pelrira.License.ViewModels;

namespace Pelrira.License.Services
{
    public class LicenseApiClient
    {
    }
}

namespace Pelrira.License.ViewModels
{
    public class MainViewModel
    {
        public MainViewModel(LicenseApiClient client, string productCode, bool isDesktop)
            => ProductCode = productCode;

        public string ProductCode { get; }
    }
}

namespace Pelrira.License.Views
{
    public class MainPage : ContentPage
    {
        public MainPage(MainViewModel viewModel)
        {
            BindingContext = viewModel;
            Title = "License";
            Content = new VerticalStackLayout
            {
                Children = { new Label { Text = $"Product code: {viewModel.ProductCode}" } },
            };
        }
    }
}
