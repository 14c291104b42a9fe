namespace LanmeZa.Views;

using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

/// <summary>
/// Page temporaire quasi vide. Elle affiche simplement le nom de la section
/// passe a la navigation.
/// </summary>
public sealed partial class PlaceholderPage : Page
{
    public PlaceholderPage() => InitializeComponent();

    /// <summary>
    /// Any navigation parameter that is not a string, including null, falls back to the fixed "À
    /// venir" label.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
        => TitleText.Text = e.Parameter as string ?? "À venir";
}
