/*
 * WinUI page code-behind with no logic beyond loading its XAML.
 */
namespace RalmeRo.App.Views
{
    using global::Microsoft.UI.Xaml.Controls;

    /// <summary>
    /// AccountPage
    /// </summary>
    public sealed partial class AccountPage : Page
    {
        public AccountPage()
        {
            // Builds the page's controls from its XAML markup; they don't exist before this call.
            this.InitializeComponent();
        }
    }
}
