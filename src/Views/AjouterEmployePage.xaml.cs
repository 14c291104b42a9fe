using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>
/// Ajout d'un membre de l'équipe : son compte de connexion (fonction `smart-action`) et sa fiche
/// du cabinet, dans la limite de la formule.
/// </summary>
public sealed partial class AjouterEmployePage : Page
{
    private readonly EquipeStore _store = EquipeStore.Shared;

    public AjouterEmployePage()
    {
        InitializeComponent();
    }

    private void OnChampChanged(object sender, TextChangedEventArgs e) => MajBouton();
    private void OnMotDePasseChanged(object sender, RoutedEventArgs e) => MajBouton();

    private void MajBouton()
    {
        CreerButton.IsEnabled = !string.IsNullOrWhiteSpace(PrenomBox.Text)
            && !string.IsNullOrWhiteSpace(NomBox.Text)
            && EmailBox.Text.Contains('@')
            && MotDePasseBox.Password.Length >= 6;
    }

    private async void OnCreerClick(object sender, RoutedEventArgs e)
    {
        CreerButton.IsEnabled = false;
        MessagePanel.Children.Clear();
        var ok = await _store.AjouterEmployeAsync(PrenomBox.Text.Trim(), NomBox.Text.Trim(), EmailBox.Text.Trim(),
            RoleBox.SelectedItem as string ?? "comptable", MotDePasseBox.Password);
        if (ok)
        {
            Frame.GoBack();
            return;
        }
        // The form keeps what was typed, so that a refused e-mail can be corrected.
        MessagePanel.Children.Add(TortadorUI.Message(_store.ErrorMessage ?? "Erreur lors de la création du compte.", estErreur: true));
        MajBouton();
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();
}
