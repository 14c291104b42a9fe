/*
 * Shows the shared client store as a list that can be filtered by search text and by status chip,
 * and builds each row in code rather than from a template. When the page loads, it builds the
 * chips and fetches clients if the store is still empty. It then calls Afficher, which rebuilds
 * every row from the current filter state. Chip clicks, search edits and back navigation all go
 * through that same rebuild. Tapping a row opens ClientFichePage for that client.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>Clients — liste avec recherche, filtres statuts, accès fiche d'identité.</summary>
public sealed partial class ClientListPage : Page
{
    /// <summary>
    /// The order here sets the order of the chips, and each value must equal a client's Statut
    /// exactly for that filter to match.
    /// </summary>
    private static readonly string[] Statuts = { "En cours", "En attente", "Urgent", "Terminé" };

    private readonly ClientStore _store = ClientStore.Shared;
    private string _recherche = "";
    /// <summary>
    /// Null means no status filter, which is the state of the "Tous" chip.
    /// </summary>
    private string? _filtreStatut;

    public ClientListPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// The store is shared, so it is only fetched while it holds no clients and later loads reuse
    /// what is already there.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        BuildFiltres();
        if (_store.Clients.Count == 0)
        {
            LoadingRing.IsActive = true;
            LoadingRing.Visibility = Visibility.Visible;
            await _store.ChargerAsync();
            LoadingRing.IsActive = false;
            LoadingRing.Visibility = Visibility.Collapsed;
        }
        Afficher();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Rafraîchit la liste à nouveau au retour sur la page (sauvegarde sync).
        if (e.NavigationMode == NavigationMode.Back)
            Afficher();
    }

    private void BuildFiltres()
    {
        // Every chip is recreated on each click so that only the current filter shows as selected.
        FiltresPanel.Children.Clear();
        FiltresPanel.Children.Add(TortadorUI.Chip(this, "Tous", _filtreStatut == null, TortadorUI.TealHex,
            () => { _filtreStatut = null; BuildFiltres(); Afficher(); }));
        foreach (var statut in Statuts)
        {
            FiltresPanel.Children.Add(TortadorUI.Chip(this, statut, _filtreStatut == statut,
                CouleurStatutHex(statut), () =>
                {
                    // Clicking the chip that is already selected clears the filter: with "Urgent"
                    // active, clicking "Urgent" sets null, while clicking "Terminé" switches to
                    // it.
                    _filtreStatut = _filtreStatut == statut ? null : statut;
                    BuildFiltres();
                    Afficher();
                }));
        }
    }

    private void OnRechercheChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        _recherche = sender.Text ?? "";
        Afficher();
    }

    private void Afficher()
    {
        // The count is the store's total, not the number left after filtering.
        TitreText.Text = $"Clients ({_store.Clients.Count})";

        // A blank search matches everyone; otherwise the full name or the company must contain the
        // text, ignoring case, so "dup" matches "Dupont". The status test is exact equality, so a
        // client with an empty Statut shows as "En cours" but is matched only by "Tous".
        var filtres = _store.Clients.Where(c =>
            (string.IsNullOrWhiteSpace(_recherche)
               || c.NomComplet.Contains(_recherche, StringComparison.OrdinalIgnoreCase)
               || (c.Entreprise ?? "").Contains(_recherche, StringComparison.OrdinalIgnoreCase))
            && (_filtreStatut == null || c.Statut == _filtreStatut))
            .ToList();

        ClientsPanel.Children.Clear();

        // The empty-state panel and the scroll list are shown one at a time, never both together.
        EtatVidePanel.Visibility = filtres.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListeScroll.Visibility = filtres.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        foreach (var client in filtres)
            ClientsPanel.Children.Add(LigneClient(client));
    }

    private Border LigneClient(ClientSupabase client)
    {
        // An empty status falls back to "En cours" for both the badge text and the colour.
        var statut = string.IsNullOrEmpty(client.Statut) ? "En cours" : client.Statut!;
        var couleur = CouleurStatutHex(statut);

        // The columns are: avatar at its natural size, name and company filling the middle, and
        // status and Responsable aligned right.
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 8, 16, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var avatar = TortadorUI.Avatar(TortadorUI.Initiales(client.Prenom, client.Nom), couleur, 40, 14);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(avatar, 0);

        var infos = new StackPanel { Spacing = 2 };
        infos.VerticalAlignment = VerticalAlignment.Center;
        infos.Children.Add(new TextBlock { Text = client.NomComplet, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        infos.Children.Add(new TextBlock
        {
            Text = client.Entreprise ?? "",
            FontSize = 11,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
        });
        Grid.SetColumn(infos, 1);

        var droite = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        var badge = TortadorUI.Badge(statut, couleur, 11);
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        droite.Children.Add(badge);
        droite.Children.Add(new TextBlock
        {
            Text = client.Responsable ?? "",
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
        });
        Grid.SetColumn(droite, 2);

        grid.Children.Add(avatar);
        grid.Children.Add(infos);
        grid.Children.Add(droite);

        var ligne = new Border { Margin = new Thickness(8, 0, 8, 0), CornerRadius = new CornerRadius(8), Child = grid };

        ligne.PointerEntered += (_, _) => ligne.Background = TortadorUI.Brush(ThemePalette.HoverOverlay(this));
        // Setting the background to null removes the hover tint again.
        ligne.PointerExited += (_, _) => ligne.Background = null;
        ligne.Tapped += (_, _) =>
            Frame.Navigate(typeof(ClientFichePage), client);

        return ligne;
    }

    private void OnAjouterClick(object sender, RoutedEventArgs e)
    {
        // No parameter is passed, unlike a row tap.
        Frame.Navigate(typeof(ClientDetailPage));
    }

    /// <summary>
    /// Any status outside the four known ones gets the grey fallback.
    /// </summary>
    private static string CouleurStatutHex(string statut) => statut switch
    {
        "En cours" => "#4A8FD9",
        "En attente" => "#FF9500",
        "Urgent" => "#FF3B30",
        "Terminé" => "#33C759",
        _ => "#9A9CA3",
    };
}
