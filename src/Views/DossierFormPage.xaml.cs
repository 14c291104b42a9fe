/*
 * Creates or edits a dossier, depending on the navigation parameter. A dossier object fills the
 * form for editing, a client id string preselects and locks that client, and any other parameter
 * starts a blank form. OnNavigatedTo stores the edited dossier or the client id in fields, and
 * OnLoaded later reads them to select the client once the client list is available. Missing
 * documents are kept in _pieces and redrawn as rows after each change. Saving and deleting go
 * through the shared dossier store, then go back on success or show the store's error message.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class DossierFormPage : Page
{
    private readonly DossierStore _store = DossierStore.Shared;
    private readonly ClientStore _clientStore = ClientStore.Shared;
    /// <summary>
    /// Working list of missing documents, handed to the store as it stands when saving; duplicate
    /// texts are allowed.
    /// </summary>
    private readonly List<string> _pieces = new();
    private DossierSupabase? _existing;
    private string? _clientIdPreselectionne;

    public DossierFormPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The shared client list is loaded only when empty, so a list already filled elsewhere is
        // reused as is.
        if (_clientStore.Clients.Count == 0)
            await _clientStore.ChargerAsync();

        ClientBox.ItemsSource = _clientStore.Clients;

        // An edited dossier's client takes priority over a preselected id. If the id matches no
        // loaded client, nothing is selected and saving does nothing until a client is chosen.
        var idAPreselectionner = _existing?.ClientId ?? _clientIdPreselectionne;
        if (idAPreselectionner != null)
        {
            var client = _clientStore.Clients.FirstOrDefault(x => x.Id == idAPreselectionner);
            if (client != null)
                ClientBox.SelectedItem = client;
            // Only the preselected-client case locks the box; when editing, the client can still
            // be changed.
            if (_clientIdPreselectionne != null)
                ClientBox.IsEnabled = false;
        }
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        if (e.Parameter is DossierSupabase dossier)
        {
            _existing = dossier;
            TitleText.Text = "Modifier le dossier";
            EnregistrerButton.Content = "Enregistrer";
            SupprimerButton.Visibility = Visibility.Visible;

            TitreBox.Text = dossier.Titre ?? "";
            DescriptionBox.Text = dossier.Description ?? "";
            // Any status other than the four listed, including null, is shown as "En cours".
            StatutBox.SelectedItem = dossier.Statut is "En cours" or "En attente" or "Urgent" or "Terminé"
                ? dossier.Statut
                : "En cours";
            ResponsableBox.Text = dossier.Responsable ?? "";
            NotesBox.Text = dossier.Notes ?? "";
            if (dossier.PiecesManquantes != null)
                _pieces.AddRange(dossier.PiecesManquantes);
            RebuildPieces();
            // A null or unparseable due date leaves the picker at its default value.
            if (DateTime.TryParse(dossier.Echeance, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal, out var ech))
            {
                EcheancePicker.Date = ech;
            }
        }
        else if (e.Parameter is string preselectedClientId)
        {
            _clientIdPreselectionne = preselectedClientId;
            TitleText.Text = "Nouveau dossier";
            EcheancePicker.Date = DateTime.Now;
        }
        else
        {
            TitleText.Text = "Nouveau dossier";
            EcheancePicker.Date = DateTime.Now;
        }
    }

    private void RebuildPieces()
    {
        PiecesPanel.Children.Clear();
        // Each row's delete button captures its own text, so the row-building loop can be rerun
        // from scratch after any change.
        foreach (var piece in _pieces.ToList())
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock { Text = piece, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 0);

            var deleteButton = new Button { Content = "✕" };
            // Remove drops the first equal string. With two identical entries, either button
            // removes one of them and the redraw shows one left.
            deleteButton.Click += (_, _) => { _pieces.Remove(piece); RebuildPieces(); };
            Grid.SetColumn(deleteButton, 1);

            row.Children.Add(label);
            row.Children.Add(deleteButton);
            PiecesPanel.Children.Add(row);
        }
    }

    private void OnAjouterPieceClick(object sender, RoutedEventArgs e)
    {
        var text = NouvellePieceBox.Text.Trim();
        // Input that is empty after trimming adds nothing and leaves the box untouched.
        if (string.IsNullOrEmpty(text)) return;
        _pieces.Add(text);
        NouvellePieceBox.Text = "";
        RebuildPieces();
    }

    private async void OnEnregistrerClick(object sender, RoutedEventArgs e)
    {
        var titre = TitreBox.Text.Trim();
        // Without a title or a selected client, the click does nothing and shows no message.
        if (string.IsNullOrEmpty(titre) || ClientBox.SelectedItem is not ClientSupabase client) return;

        // Blank optional fields are sent as null, while non-blank text is sent untrimmed.
        var description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text;
        var statut = StatutBox.SelectedItem as string ?? "En cours";
        var responsable = string.IsNullOrWhiteSpace(ResponsableBox.Text) ? null : ResponsableBox.Text;
        DateTime? echeance = EcheancePicker.Date?.DateTime;
        var notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text;

        // Hides any earlier error before the new attempt, so a success leaves no stale message.
        ErrorText.Visibility = Visibility.Collapsed;

        // A dossier loaded for editing is updated by its id; otherwise a new one is created with
        // the same values.
        var ok = _existing != null
            ? await _store.ModifierAsync(_existing.Id, titre, client.Id, description, statut, responsable, echeance, _pieces, notes)
            : await _store.AjouterAsync(titre, client.Id, description, statut, responsable, echeance, _pieces, notes);

        if (ok)
        {
            Frame.GoBack();
        }
        else
        {
            ErrorText.Text = _store.ErrorMessage ?? "Erreur lors de l'enregistrement";
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private async void OnSupprimerClick(object sender, RoutedEventArgs e)
    {
        if (_existing == null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Supprimer ce dossier ?",
            Content = $"« {_existing.TitreAffiche} » sera supprimé définitivement.",
            PrimaryButtonText = "Supprimer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };
        // Close is the default button, so only an explicit click on Supprimer deletes.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // A failed delete keeps the page open and shows the store's error.
            var ok = await _store.SupprimerAsync(_existing.Id);
            if (ok)
                Frame.GoBack();
            else
            {
                ErrorText.Text = _store.ErrorMessage ?? "Erreur lors de la suppression";
                ErrorText.Visibility = Visibility.Visible;
            }
            // As ClientDetailPage does: landing on the deleted dossier's own page, leave it too.
            if (ok && Frame.CanGoBack && Frame.CurrentSourcePageType == typeof(DossierDetailPage))
                Frame.GoBack();
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();
}
