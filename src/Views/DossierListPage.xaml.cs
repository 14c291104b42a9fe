/*
 * Shows the cabinet's dossiers as a list that can be filtered by status, plus the entry point for
 * creating a new one. On first load, the shared DossierStore is filled only if it is empty and the
 * user has a cabinet id. After that, every redraw reads from that cached list. Status chips and
 * rows are rebuilt in code each time: a chip click changes _filtreStatut, rebuilds the chips and
 * then re-renders the rows. Tapping a row opens the detail page, and the add button checks the
 * plan's dossier limit first.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LanmeZa.Models;
using LanmeZa.Services;
using Windows.UI;

namespace LanmeZa.Views;

public sealed partial class DossierListPage : Page
{
    /// <summary>
    /// Null means no filter, so the "Tous" chip is highlighted. Otherwise it holds one of the
    /// Statuts values and only dossiers with that effective status are listed.
    /// </summary>
    private string? _filtreStatut;
    private readonly DossierStore _store = DossierStore.Shared;
    private readonly AuthManager _auth = AuthManager.Shared;

    /// <summary>
    /// Sets the order of the status chips after "Tous". These strings must match the cases in
    /// CouleurStatutHex and the status values compared in AfficherDossiers.
    /// </summary>
    private static readonly string[] Statuts = { "En cours", "En attente", "Urgent", "Terminé" };

    public DossierListPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Runs on each Loaded event but fetches data only while the store holds no dossiers. An empty
    /// store with no cabinet id skips the fetch and renders the empty state.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        BuildFiltres();
        if (_store.Dossiers.Count == 0 && !string.IsNullOrEmpty(_auth.CabinetId))
        {
            LoadingRing.IsActive = true;
            LoadingRing.Visibility = Visibility.Visible;
            await _store.ChargerAsync(_auth.CabinetId);
            LoadingRing.IsActive = false;
            LoadingRing.Visibility = Visibility.Collapsed;
        }
        AfficherDossiers();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Affiche immédiatement depuis le cache
        if (e.NavigationMode == Microsoft.UI.Xaml.Navigation.NavigationMode.Back)
            AfficherDossiers();
    }

    /// <summary>
    /// Clears and recreates every chip, so the highlighted one always matches _filtreStatut.
    /// Clicking the active status chip again turns the filter off: with "Urgent" selected, tapping
    /// "Urgent" sets the filter to null and "Tous" becomes highlighted.
    /// </summary>
    private void BuildFiltres()
    {
        FiltresPanel.Children.Clear();
        FiltresPanel.Children.Add(TortadorUI.Chip(this, "Tous", _filtreStatut == null, TortadorUI.TealHex, () =>
        {
            _filtreStatut = null;
            BuildFiltres();
            AfficherDossiers();
        }));

        foreach (var statut in Statuts)
        {
            FiltresPanel.Children.Add(TortadorUI.Chip(this, statut, _filtreStatut == statut, CouleurStatutHex(statut), () =>
            {
                _filtreStatut = _filtreStatut == statut ? null : statut;
                BuildFiltres();
                AfficherDossiers();
            }));
        }
    }

    private void AfficherDossiers()
    {
        // The title counts the whole store, not the filtered rows. With 10 dossiers and 3 marked
        // "Urgent", filtering on "Urgent" shows 3 rows under "Dossiers (10)".
        TitreText.Text = $"Dossiers ({_store.Dossiers.Count})";

        var filtered = _store.Dossiers
            .Where(d => _filtreStatut == null || (string.IsNullOrEmpty(d.Statut) ? "En cours" : d.Statut) == _filtreStatut)
            .ToList();

        DossiersPanel.Children.Clear();
        // Exactly one of the empty-state panel and the scrolling list is visible, depending on
        // whether any dossier passed the filter.
        EtatVidePanel.Visibility = filtered.Any() ? Visibility.Collapsed : Visibility.Visible;
        ListeScroll.Visibility = filtered.Any() ? Visibility.Visible : Visibility.Collapsed;

        foreach (var dossier in filtered)
            DossiersPanel.Children.Add(LigneDossier(dossier));
    }

    private Border LigneDossier(DossierSupabase dossier)
    {
        // A dossier whose Client is null gets the default colour from CouleurClientHex, so the
        // icon still has a tint.
        var clientColor = TortadorUI.Hex(CouleurClientHex(dossier.Client?.Statut));
        // An empty or null status is shown and coloured as "En cours", and the filter in
        // AfficherDossiers lists it under "En cours" too.
        var statut = string.IsNullOrEmpty(dossier.Statut) ? "En cours" : dossier.Statut;

        // Three columns: a fixed-size icon, the title and client text taking the remaining width,
        // and the status and responsible person sized to their content.
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 10, 16, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Icône avec couleur client
        var iconBorder = new Border
        {
            Width = 40, Height = 40,
            CornerRadius = new CornerRadius(10),
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(clientColor, 0.15))
        };
        var icon = new FontIcon
        {
            Glyph = "\uE8B7",
            FontSize = 16,
            Foreground = TortadorUI.Brush(clientColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconBorder.Child = icon;
        Grid.SetColumn(iconBorder, 0);

        // Infos centrales : titre + client
        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // Uses Titre first, then Nom, then a placeholder when both are null.
        info.Children.Add(new TextBlock
        {
            Text = dossier.Titre ?? dossier.Nom ?? "Dossier sans titre",
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        info.Children.Add(new TextBlock
        {
            Text = dossier.Client == null ? "Client non chargé" : dossier.Client.NomComplet,
            FontSize = 11,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this))
        });
        Grid.SetColumn(info, 1);

        // Statut + responsable à droite
        var right = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        var badge = TortadorUI.Badge(statut, CouleurStatutHex(statut), 11);
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        right.Children.Add(badge);
        right.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(dossier.Responsable) ? "Aucun responsable" : dossier.Responsable,
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this))
        });
        Grid.SetColumn(right, 2);

        grid.Children.Add(iconBorder);
        grid.Children.Add(info);
        grid.Children.Add(right);

        var ligne = new Border
        {
            Margin = new Thickness(8, 0, 8, 0),
            CornerRadius = new CornerRadius(8),
            Child = grid
        };
        // The hover background is set on enter and cleared on exit, so the row returns to
        // transparent.
        ligne.PointerEntered += (_, _) => ligne.Background = TortadorUI.Brush(ThemePalette.HoverOverlay(this));
        ligne.PointerExited += (_, _) => ligne.Background = null;
        // The dossier object itself is passed as the navigation parameter to the detail page.
        ligne.Tapped += (_, _) => Frame.Navigate(typeof(DossierDetailPage), dossier);
        return ligne;
    }

    private async void OnAjouterClick(object sender, RoutedEventArgs e)
    {
        // The limit applies only when a plan id is set and MaxDossiers is positive, so a value of
        // 0 means no check here. With MaxDossiers 5 and 5 dossiers loaded, the dialog is shown and
        // navigation is skipped.
        if (!string.IsNullOrEmpty(_auth.PlanId) && _auth.MaxDossiers > 0 && _store.Dossiers.Count >= _auth.MaxDossiers)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Content = TortadorUI.LimiteFormule("", "Limite de dossiers atteinte",
                    $"Votre formule {(string.IsNullOrEmpty(_auth.PlanId) ? "actuelle" : _auth.PlanId)} autorise jusqu'à {_auth.MaxDossiers} dossier(s). Passez à une formule supérieure pour en créer davantage."),
                CloseButtonText = "Fermer"
            };
            await dialog.ShowAsync();
            return;
        }
        // A null parameter opens the form with no existing dossier.
        Frame.Navigate(typeof(DossierFormPage), null);
    }

    /// <summary>
    /// Any status not listed, including unknown values, gets the same blue as "En cours".
    /// </summary>
    private static string CouleurStatutHex(string statut) => statut switch
    {
        "En cours" => "#4A90D9",
        "En attente" => "#FF9500",
        "Urgent" => "#FF3B30",
        "Terminé" => "#33C759",
        _ => "#4A90D9"
    };

    /// <summary>
    /// Accepts both accented and unaccented spellings of the finished statuses. Null or
    /// unrecognised client statuses fall back to the last colour.
    /// </summary>
    private static string CouleurClientHex(string? statutClient) => statutClient switch
    {
        "Terminé" or "Termine" or "Validé" or "Valide" => "#33C759",
        "En attente" => "#FF9500",
        "Urgent" => "#FF3B30",
        "En cours" => "#4A8FD9",
        _ => "#01696F"
    };
}
