/*
 * Lists billing documents (Devis, Facture, Avoir) from FacturationStore, with a stats strip, type
 * filter chips and a context menu on each row. On load, the chips are built, documents are fetched
 * if the store is empty, and Afficher redraws the stats and the list. Each action that changes a
 * document goes through the store and then calls Afficher, which rebuilds every row from scratch.
 * The selected type is held in _filtreType, which both the chips and the list query read.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class FacturationPage : Page
{
    /// <summary>
    /// Chip order follows this array. The strings must match DocumentFacturationSupabase.Type
    /// exactly, since filtering uses ==, and CouleurTypeHex and GlyphType switch on the same
    /// values.
    /// </summary>
    private static readonly string[] Types = { "Devis", "Facture", "Avoir" };
    /// <summary>
    /// Null means the "Tous" chip is active; otherwise it holds one of Types.
    /// </summary>
    private string? _filtreType;
    private readonly FacturationStore _store = FacturationStore.Shared;
    /// <summary>
    /// This page never loads _dossierStore, so NomDossier finds a dossier name only if Dossiers is
    /// already filled.
    /// </summary>
    private readonly DossierStore _dossierStore = DossierStore.Shared;

    public FacturationPage()
    {
        InitializeComponent();
        // Chips and the first fetch wait for Loaded, so the named XAML elements they fill already
        // exist.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        BuildFiltres();
        // The fetch runs only while the store holds no documents; a store that already has
        // documents is shown as is, without reloading.
        if (_store.Documents.Count == 0) await _store.ChargerAsync();
        Afficher();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A back navigation redraws the list from the store's current state, because OnLoaded only
        // fetches when the store is empty.
        if (e.NavigationMode == NavigationMode.Back) Afficher();
    }

    // ── Stats ──

    private void BuildStats()
    {
        // Afficher calls BuildStats on every redraw, so old cells must be cleared first or they
        // would pile up. Values go in columns 0, 2 and 4 and separators in 1 and 3, so StatsGrid
        // needs at least five columns.
        StatsGrid.Children.Clear();
        // F0 rounds to whole euros, so 1234.56 shows as "1235 €". The totals cover the whole store
        // and ignore the type filter.
        Ajouter(0, "Encaissé", $"{_store.TotalEncaisse:F0} €", "#33C759");
        Separateur(1);
        Ajouter(2, "En attente", $"{_store.TotalEnAttente:F0} €", "#FF9500");
        Separateur(3);
        Ajouter(4, "Documents", _store.Documents.Count.ToString(CultureInfo.InvariantCulture), "#4A8FD9");

        void Ajouter(int colonne, string titre, string valeur, string couleurHex)
        {
            var p = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            p.Children.Add(new TextBlock { Text = valeur, FontSize = 15, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, Foreground = TortadorUI.Brush(couleurHex) });
            p.Children.Add(new TextBlock { Text = titre, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });
            Grid.SetColumn(p, colonne);
            StatsGrid.Children.Add(p);
        }

        void Separateur(int colonne)
        {
            var sep = new Border { Width = 1, Margin = new Thickness(0, 12, 0, 12), Background = TortadorUI.Brush(ThemePalette.CardBorder(this)) };
            Grid.SetColumn(sep, colonne);
            StatsGrid.Children.Add(sep);
        }
    }

    // ── Filtres ──

    private void BuildFiltres()
    {
        FiltresPanel.Children.Clear();
        // "Tous" is shown as selected only when no type is set, and clicking it clears the filter.
        FiltresPanel.Children.Add(TortadorUI.Chip(this, "Tous", _filtreType == null, TortadorUI.TealHex, () => { _filtreType = null; BuildFiltres(); Afficher(); }));
        foreach (var type in Types)
        {
            FiltresPanel.Children.Add(TortadorUI.Chip(this, type, _filtreType == type, CouleurTypeHex(type), () =>
            {
                // Clicking the chip that is already selected turns it off. For example, with
                // "Facture" active, clicking "Facture" sets the filter back to null and every
                // document shows.
                _filtreType = _filtreType == type ? null : type;
                // Chips are rebuilt rather than updated, since the selected state is passed to
                // TortadorUI.Chip only when it is created.
                BuildFiltres();
                Afficher();
            }));
        }
    }

    // ── Liste ──

    private void Afficher()
    {
        BuildStats();
        // Documents are filtered, then sorted newest first by DateCreation. ToList takes one
        // snapshot, so the empty-state check and the loop see the same items.
        var filtres = _store.Documents.Where(d => _filtreType == null || d.Type == _filtreType).OrderByDescending(d => d.DateCreation).ToList();
        int total = _store.Documents.Count;
        // The subtitle counts the whole store, not the filtered list. With 5 documents and an
        // "Avoir" filter matching 1, it still reads "5 documents"; 0 and 1 stay singular.
        SousTitreText.Text = $"{total} document{(total > 1 ? "s" : "")}";
        DocumentsPanel.Children.Clear();
        // The empty state appears whenever the filter matches nothing, even if the store has
        // documents.
        EtatVidePanel.Visibility = filtres.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListeScroll.Visibility = filtres.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var doc in filtres) DocumentsPanel.Children.Add(LigneDocument(doc));
    }

    private Border LigneDocument(DocumentFacturationSupabase doc)
    {
        var couleur = TortadorUI.Hex(CouleurTypeHex(doc.Type));
        // A null or empty Statut is shown as "Brouillon", which also falls to the grey default in
        // CouleurStatutHex.
        var statut = string.IsNullOrEmpty(doc.Statut) ? "Brouillon" : doc.Statut;
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(14, 8, 14, 8) };
        // Column layout: a fixed 28 px for the icon, the remaining width for the text, and auto
        // width for the total and badge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Icône gauche.
        var icon = new FontIcon { Glyph = GlyphType(doc.Type), FontSize = 14, Foreground = TortadorUI.Brush(couleur), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 0);

        // Infos centre.
        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = doc.Numero, FontSize = 13, FontWeight = FontWeights.SemiBold });

        var clientLigne = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        clientLigne.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(doc.ClientNom) ? "Sans client" : doc.ClientNom,
            FontSize = 11, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });
        var nomDossier = NomDossier(doc);
        // The dossier icon and name are added only when the document's DossierId matches a loaded
        // dossier.
        if (nomDossier != null)
        {
            clientLigne.Children.Add(new FontIcon { Glyph = "\uE8B7", FontSize = 9, VerticalAlignment = VerticalAlignment.Center, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });
            clientLigne.Children.Add(new TextBlock { Text = nomDossier, FontSize = 11, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });
        }
        info.Children.Add(clientLigne);
        Grid.SetColumn(info, 1);

        // Total droite.
        var droite = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        droite.Children.Add(new TextBlock { Text = doc.TotalTTCFormate, FontSize = 12, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right });
        var badge = TortadorUI.Badge(statut, CouleurStatutHex(statut), 10);
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        droite.Children.Add(badge);
        Grid.SetColumn(droite, 2);

        grid.Children.Add(icon);
        grid.Children.Add(info);
        grid.Children.Add(droite);

        // Each row gets its own flyout when it is built, so the menu items capture this row's
        // document.
        var ligne = new Border { Margin = new Thickness(8, 0, 8, 0), CornerRadius = new CornerRadius(8), Child = grid, ContextFlyout = MenuDocument(doc) };
        ligne.PointerEntered += (_, _) => ligne.Background = TortadorUI.Brush(ThemePalette.HoverOverlay(this));
        ligne.PointerExited += (_, _) => ligne.Background = null;
        // Frame! assumes the page is hosted in a Frame; the document object itself is passed as
        // the navigation parameter.
        ligne.Tapped += (_, _) => Frame!.Navigate(typeof(FactureDetailPage), doc);
        return ligne;
    }

    // ── Menus ──

    private MenuFlyout MenuDocument(DocumentFacturationSupabase doc)
    {
        var flyout = new MenuFlyout();
        var ajouterDossier = new MenuFlyoutItem { Text = "Ajouter à un dossier", Icon = new FontIcon { Glyph = "\uE8B7" } };
        ajouterDossier.Click += async (_, _) => await AjouterAuDossierAsync(doc);
        // Sending is disabled when the client email is blank, because the item's enabled state is
        // fixed when the menu is built.
        var email = new MenuFlyoutItem { Text = "Envoyer par email", Icon = new FontIcon { Glyph = "\uE715" }, IsEnabled = !string.IsNullOrWhiteSpace(doc.ClientEmail) };
        email.Click += async (_, _) => await EnvoyerParEmailAsync(doc);
        var supprimer = new MenuFlyoutItem { Text = "Supprimer", Icon = new FontIcon { Glyph = "\uE74D" } };
        supprimer.Click += async (_, _) => await SupprimerAsync(doc);
        flyout.Items.Add(ajouterDossier);
        flyout.Items.Add(email);
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(supprimer);
        return flyout;
    }

    private string? NomDossier(DocumentFacturationSupabase doc)
    {
        if (string.IsNullOrEmpty(doc.DossierId)) return null;
        var d = _dossierStore.Dossiers.FirstOrDefault(x => x.Id == doc.DossierId);
        // Titre is preferred and Nom is used when Titre is blank; null means there is no dossier
        // id or no matching dossier.
        return d == null ? null : (string.IsNullOrWhiteSpace(d.Titre) ? d.Nom : d.Titre);
    }

    // ── Actions ──

    private async void OnNouveauClick(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag supplies the document type; a click without a string Tag does
        // nothing.
        if ((sender as MenuFlyoutItem)?.Tag is not string type) return;
        // The number is generated before the dialog so it can be shown in the dialog.
        var numero = _store.GenererNumero(type);
        var nomClient = new TextBox { Header = "Nom du client" };
        var email = new TextBox { Header = "Email" };
        var panel = new StackPanel { Spacing = 12, Width = 340 };
        panel.Children.Add(TortadorUI.LigneInfo(this, GlyphType(type), "Numéro", numero));
        panel.Children.Add(TortadorUI.LigneInfo(this, "\uE7C3", "Type", type));
        panel.Children.Add(nomClient);
        panel.Children.Add(email);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = $"Nouveau {type.ToLowerInvariant()}", Content = panel,
            PrimaryButtonText = "Créer", CloseButtonText = "Annuler", DefaultButton = ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The document is created only after the user confirms; a null result ends the action
        // silently.
        var doc = await _store.CreerAsync(type, numero);
        if (doc == null) return;
        // Client fields are set on the returned object and stored by a second save, so CreerAsync
        // itself receives only type and number.
        doc.ClientNom = nomClient.Text;
        doc.ClientEmail = email.Text;
        await _store.EnregistrerAsync(doc);
        // The list is refreshed before navigating, so going back shows the new row.
        Afficher();
        Frame!.Navigate(typeof(FactureDetailPage), doc);
    }

    private async Task AjouterAuDossierAsync(DocumentFacturationSupabase doc)
    {
        // The picker is given the client name as its starting text, or "" when the name is null.
        var dossier = await DossierPickerDialog.ChoisirAsync(XamlRoot, doc.ClientNom ?? "");
        if (dossier == null) return;
        doc.DossierId = dossier.Id;
        await _store.EnregistrerAsync(doc);
        Afficher();
    }

    private async Task EnvoyerParEmailAsync(DocumentFacturationSupabase doc)
    {
        // Lines are loaded first so the generated PDF includes them.
        doc.Lignes = await _store.ChargerLignesAsync(doc.Id);
        var chemin = DevisPdfService.Generer(doc);
        ShareService.PartagerDevis(doc, chemin);
        // Once sharing returns, the status becomes "Envoyé" and is saved, and the redraw shows a
        // blue badge.
        doc.Statut = "Envoyé";
        await _store.EnregistrerAsync(doc);
        Afficher();
    }

    private async Task SupprimerAsync(DocumentFacturationSupabase doc)
    {
        // Close is the default button, so pressing Enter cancels the deletion.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = "Supprimer ce document ?", Content = doc.Numero,
            PrimaryButtonText = "Supprimer", CloseButtonText = "Annuler", DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await _store.SupprimerAsync(doc.Id);
        Afficher();
    }

    // ── Helpers ──

    private static string CouleurTypeHex(string type) => type switch
    {
        "Devis" => "#4A8FD9",
        "Facture" => "#01696F",
        "Avoir" => "#FF9400",
        _ => "#9A9CA3"
    };

    /// <summary>
    /// Any unknown type falls to the default arm, just as in CouleurTypeHex.
    /// </summary>
    private static string GlyphType(string type) => type switch
    {
        "Devis" => "",
        "Facture" => "",
        "Avoir" => "",
        _ => ""
    };

    /// <summary>
    /// Status strings must match exactly: "Payé" and "Accepté" are green, the three failure states
    /// are red, and "Brouillon" or any other value is grey.
    /// </summary>
    private static string CouleurStatutHex(string statut) => statut switch
    {
        "Envoyé" => "#4A8FD9",
        "Payé" or "Accepté" => "#33C759",
        "En retard" or "Annulé" or "Refusé" => "#FF3B30",
        _ => "#9A9CA3"
    };
}
