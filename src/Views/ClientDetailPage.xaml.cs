/*
 * Edits an existing client or creates a new one, then returns to the previous page. A client
 * object passed as the navigation parameter puts the page in edit mode, filling the boxes and
 * showing the delete button; otherwise it stays in create mode. Saving is enabled only while Nom
 * and Prenom are not blank. Save and delete both go through the shared ClientStore, then navigate
 * back.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class ClientDetailPage : Page
{
    private readonly ClientStore _store = ClientStore.Shared;
    private ClientSupabase? _existing;

    public ClientDetailPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _existing = e.Parameter as ClientSupabase;
        if (_existing != null)
        {
            TitleText.Text = "Modifier le client";
            NomBox.Text = _existing.Nom;
            PrenomBox.Text = _existing.Prenom;
            EmailBox.Text = _existing.Email;
            TelephoneBox.Text = _existing.Telephone;
            EntrepriseBox.Text = _existing.Entreprise;
            ResponsableBox.Text = _existing.Responsable;
            NotesBox.Text = _existing.Notes;
            // Unknown statut values are replaced by "En cours", so "Archivé" would show as "En
            // cours".
            StatutBox.SelectedItem = StatutConnu(_existing.Statut);
            SupprimerButton.Visibility = Visibility.Visible;
        }
        else
        {
            TitleText.Text = "Nouveau client";
        }
        // Runs after the boxes are filled, so edit mode starts enabled when both names exist,
        // while create mode starts disabled.
        MettreAJourBoutonEnregistrer();
    }

    private static string StatutConnu(string statut) => statut switch
    {
        "En cours" => statut,
        "En attente" => statut,
        "Urgent" => statut,
        "Terminé" => statut,
        _ => "En cours"
    };

    private void OnChampObligatoireChanged(object sender, TextChangedEventArgs e) =>
        MettreAJourBoutonEnregistrer();

    private void MettreAJourBoutonEnregistrer()
    {
        // Whitespace counts as empty, so a Nom of "  " keeps saving disabled.
        EnregistrerButton.IsEnabled =
            !string.IsNullOrWhiteSpace(NomBox.Text) &&
            !string.IsNullOrWhiteSpace(PrenomBox.Text);
    }

    private async void OnEnregistrerClick(object sender, RoutedEventArgs e)
    {
        // With no selection the statut falls back to "En cours".
        var statut = StatutBox.SelectedItem as string ?? "En cours";

        if (_existing != null)
        {
            // The passed object is changed before ModifierAsync is awaited, so it holds the new
            // values even if that call throws.
            _existing.Nom = NomBox.Text;
            _existing.Prenom = PrenomBox.Text;
            _existing.Email = EmailBox.Text;
            _existing.Telephone = TelephoneBox.Text;
            _existing.Entreprise = EntrepriseBox.Text;
            _existing.Statut = statut;
            _existing.Responsable = ResponsableBox.Text;
            _existing.Notes = NotesBox.Text;
            await _store.ModifierAsync(_existing);
        }
        else
        {
            await _store.AjouterAsync(
                NomBox.Text,
                PrenomBox.Text,
                EmailBox.Text,
                TelephoneBox.Text,
                EntrepriseBox.Text,
                statut,
                ResponsableBox.Text,
                NotesBox.Text);
        }

        Frame.GoBack();
    }

    private async void OnSupprimerClick(object sender, RoutedEventArgs e)
    {
        if (_existing == null)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Supprimer ce client ?",
            Content = $"{_existing.NomComplet} et sa fiche seront supprimés définitivement.",
            PrimaryButtonText = "Supprimer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };

        // Any result other than Primary, including closing the dialog, leaves the client
        // untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await _store.SupprimerAsync(_existing);
        // The first GoBack leaves this page. If that lands on ClientFichePage, a second GoBack
        // also leaves the sheet of the deleted client.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }

        if (Frame.CanGoBack && Frame.CurrentSourcePageType == typeof(ClientFichePage))
        {
            Frame.GoBack();
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();
}
