/*
 * Shows the calls held by AppelStore.Shared, either the whole firm's or one client's, drawing one
 * card per call in code. OnNavigatedTo derives the scope from the navigation parameter and reloads
 * the store only when it has never loaded or holds another scope. It then calls Afficher, which
 * rebuilds every card from the store's current list. Each card's buttons call the store to toggle
 * urgency, link a dossier or delete, and then call Afficher again, so the page always redraws from
 * the store rather than patching a single card.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>
/// Appels enregistrés : tous ceux du cabinet (barre latérale) ou ceux d'un client (fiche client,
/// l'identifiant du client en paramètre), avec urgence, dossier lié, résumé, enregistrement et
/// transcription.
/// </summary>
public sealed partial class AppelsPage : Page
{
    private readonly AppelStore _store = AppelStore.Shared;
    /// <summary>
    /// Null means the firm-wide list; otherwise this is the id of the client whose calls are shown,
    /// compared with the store's PerimetreClientId.
    /// </summary>
    private string? _clientId;

    public AppelsPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // An empty string, or a parameter that is not a string, means the firm-wide list.
        _clientId = string.IsNullOrEmpty(e.Parameter as string) ? null : (string)e.Parameter;
        // The client is looked up in ClientStore's loaded list; if it is not there, the title
        // stays "Appels" even though the list is still limited to that client.
        var client = ClientStore.Shared.Clients.FirstOrDefault(c => c.Id == _clientId);
        TitreText.Text = client == null ? "Appels" : $"Appels de {client.NomComplet}";
        RetourButton.Visibility = _clientId == null ? Visibility.Collapsed : Visibility.Visible;

        // The shared store keeps its last scope: coming back to the same list does not fetch it
        // again, switching between the firm's calls and one client's does.
        if (!_store.ChargementFait || _store.PerimetreClientId != _clientId)
        {
            LoadingRing.IsActive = true;
            LoadingRing.Visibility = Visibility.Visible;
            await _store.ChargerAsync(_clientId);
            LoadingRing.IsActive = false;
            LoadingRing.Visibility = Visibility.Collapsed;
        }
        Afficher();
    }

    private void Afficher()
    {
        var nombre = _store.Appels.Count;
        // The plural starts at two: 1 gives "1 appel", 3 gives "3 appels".
        SousTitreText.Text = nombre == 0 ? "Aucun appel" : $"{nombre} appel{(nombre > 1 ? "s" : "")}";
        ErreurText.Text = _store.ErrorMessage ?? "";
        ErreurText.Visibility = string.IsNullOrEmpty(_store.ErrorMessage) ? Visibility.Collapsed : Visibility.Visible;

        EtatVidePanel.Children.Clear();
        EtatVidePanel.Children.Add(TortadorUI.EtatVide(this, "\uE717", "Aucun appel enregistré"));
        EtatVidePanel.Visibility = nombre == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListeScroll.Visibility = nombre == 0 ? Visibility.Collapsed : Visibility.Visible;

        AppelsPanel.Children.Clear();
        foreach (var appel in _store.Appels)
            AppelsPanel.Children.Add(CarteAppel(appel));
    }

    private Border CarteAppel(AppelSupabase appel)
    {
        // The urgency is read once, when the card is built. The toggle below sends its opposite,
        // and the Afficher call that follows builds a fresh card from the store.
        var urgent = appel.EstUrgent;
        var couleurHex = urgent ? "#FF3B30" : TortadorUI.TealHex;
        var pile = new StackPanel { Spacing = 8 };

        var entete = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        entete.Children.Add(new FontIcon { Glyph = urgent ? "\uE7BA" : "\uE717", FontSize = 12, Foreground = TortadorUI.Brush(couleurHex) });
        entete.Children.Add(new TextBlock { Text = appel.DateFormatee, FontSize = 13, FontWeight = FontWeights.SemiBold });
        entete.Children.Add(new TextBlock { Text = appel.DureeTexte, FontSize = 12, Foreground = TortadorUI.Brush(ThemePalette.TextTertiary(this)) });
        if (urgent) entete.Children.Add(TortadorUI.Badge("URGENT", "#FF3B30", 9));
        pile.Children.Add(entete);

        // The pattern takes the name only when it is a non-empty string; a missing client or an
        // empty name shows a dash.
        pile.Children.Add(TortadorUI.LigneInfo(this, "\uE77B", "Client", appel.Client?.NomComplet is { Length: > 0 } nom ? nom : "—"));
        pile.Children.Add(TortadorUI.LigneInfo(this, "\uE8B7", "Dossier", appel.Dossier?.TitreAffiche ?? "Aucun dossier lié"));

        var resume = (appel.ResumeIA ?? "").Trim();
        pile.Children.Add(new TextBlock
        {
            Text = resume.Length == 0 ? "Pas de résumé pour cet appel" : resume,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = TortadorUI.Brush(resume.Length == 0 ? ThemePalette.TextTertiary(this) : ThemePalette.TextSecondary(this)),
        });

        if (!string.IsNullOrEmpty(appel.AudioUrl))
            pile.Children.Add(new BarreAudio(this, appel.Id, appel.AudioUrl!, couleurHex));

        var transcription = (appel.Transcription ?? "").Trim();
        if (transcription.Length > 0)
        {
            // The transcription starts hidden, in a scroller capped at 320 high; the link below
            // flips its visibility and its own caption.
            var zone = new ScrollViewer { MaxHeight = 320, Visibility = Visibility.Collapsed, Content = Transcription.Bulles(this, transcription) };
            var bascule = new HyperlinkButton { Content = "Voir la transcription", Padding = new Thickness(0), FontSize = 12 };
            bascule.Click += (_, _) =>
            {
                var visible = zone.Visibility == Visibility.Visible;
                zone.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
                bascule.Content = visible ? "Voir la transcription" : "Masquer la transcription";
            };
            pile.Children.Add(bascule);
            pile.Children.Add(zone);
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var boutonUrgent = new Button { Content = urgent ? "Retirer l'urgence" : "Marquer urgent" };
        boutonUrgent.Click += async (_, _) =>
        {
            await _store.ToggleUrgentAsync(appel.Id, !urgent);
            // Afficher runs once the await returns, whatever the store's result, and any error the
            // store recorded then appears in ErreurText.
            Afficher();
        };
        var boutonDossier = new Button { Content = appel.DossierId == null ? "Lier à un dossier" : "Changer de dossier" };
        boutonDossier.Click += async (_, _) =>
        {
            // The search starts from the client's name, so that their dossiers come first.
            var dossier = await DossierPickerDialog.ChoisirAsync(XamlRoot, appel.Client?.NomComplet ?? "");
            // A closed or cancelled picker gives null, and nothing is changed.
            if (dossier == null) return;
            await _store.LierDossierAsync(appel.Id, dossier.Id);
            Afficher();
        };
        var boutonSupprimer = new Button { Content = "Supprimer" };
        boutonSupprimer.Click += async (_, _) => await SupprimerAsync(appel);
        actions.Children.Add(boutonUrgent);
        actions.Children.Add(boutonDossier);
        actions.Children.Add(boutonSupprimer);
        pile.Children.Add(actions);

        var carte = TortadorUI.Card(this, pile, 14);
        // Urgent cards get a red border at 35 % opacity instead of the card's usual border.
        if (urgent) carte.BorderBrush = TortadorUI.Brush(TortadorUI.WithAlpha(TortadorUI.Hex("#FF3B30"), 0.35));
        return carte;
    }

    private async Task SupprimerAsync(AppelSupabase appel)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Supprimer cet appel ?",
            Content = "L'appel, son résumé et sa transcription seront supprimés définitivement.",
            PrimaryButtonText = "Supprimer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the primary button deletes; the close button is the default, so pressing Enter
        // cancels.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await _store.SupprimerAsync(appel.Id);
        Afficher();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // The frame may have no previous page, and then the click does nothing.
        if (Frame.CanGoBack) Frame.GoBack();
    }
}
