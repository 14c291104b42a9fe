/*
 * Lists the VAT declarations held by TvaStore.Shared as cards built in code, each showing period,
 * client and type, due date, amount and status. OnLoaded fetches only when the shared collection
 * is empty and then calls Afficher, which rebuilds the whole list from the store. Tapping a card
 * opens DeclarationTvaFormPage with that declaration, and the add button opens the same page with
 * no parameter.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>Déclarations de TVA du cabinet : période, client, type, TVA due, échéance, statut.</summary>
public sealed partial class TvaPage : Page
{
    private readonly TvaStore _store = TvaStore.Shared;

    public TvaPage()
    {
        InitializeComponent();
        // Loaded fires each time the page enters the visual tree, so the load check and the redraw
        // run on every visit.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The form saves through the same shared store, which reloads itself: coming back shows
        // the change without a fetch here.
        if (_store.Declarations.Count == 0)
        {
            // This is reached only when the collection is empty, so a firm with no declarations,
            // or whose last load failed, fetches again at each visit.
            LoadingRing.IsActive = true;
            LoadingRing.Visibility = Visibility.Visible;
            await _store.ChargerAsync();
            LoadingRing.IsActive = false;
            LoadingRing.Visibility = Visibility.Collapsed;
        }
        Afficher();
    }

    private void Afficher()
    {
        var nombre = _store.Declarations.Count;
        SousTitreText.Text = nombre == 0 ? "Aucune déclaration" : $"{nombre} déclaration{(nombre > 1 ? "s" : "")}";
        EtatVidePanel.Children.Clear();
        // The store's error replaces the empty-state text. When declarations are listed this panel
        // is hidden, so the error is not shown.
        EtatVidePanel.Children.Add(TortadorUI.EtatVide(this, "\uE94C", _store.ErrorMessage ?? "Aucune déclaration de TVA"));
        EtatVidePanel.Visibility = nombre == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListeScroll.Visibility = nombre == 0 ? Visibility.Collapsed : Visibility.Visible;

        DeclarationsPanel.Children.Clear();
        foreach (var declaration in _store.Declarations)
            DeclarationsPanel.Children.Add(LigneDeclaration(declaration));
    }

    private Border LigneDeclaration(DeclarationTVASupabase declaration)
    {
        // A missing status is displayed, and colored, as "À déposer".
        var statut = string.IsNullOrEmpty(declaration.Statut) ? "À déposer" : declaration.Statut!;
        var grille = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 12, 16, 12) };
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var infos = new StackPanel { Spacing = 2 };
        infos.Children.Add(new TextBlock { Text = declaration.Periode ?? "", FontSize = 14, FontWeight = FontWeights.SemiBold });
        infos.Children.Add(new TextBlock
        {
            Text = $"{declaration.Client?.NomComplet ?? "Client inconnu"} · {declaration.Type}",
            FontSize = 12,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
        });
        infos.Children.Add(new TextBlock
        {
            Text = "Échéance : " + declaration.DateEcheanceFormatee,
            FontSize = 11,
            Foreground = TortadorUI.Brush(ThemePalette.TextTertiary(this)),
        });

        // A negative amount is a VAT credit: it shows in green.
        var droite = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        // Zero counts as due and shows amber, like a positive amount.
        droite.Children.Add(new TextBlock
        {
            Text = declaration.TvaAPayerFormatee,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = TortadorUI.Brush(declaration.TvaAPayer < 0 ? "#33C759" : "#E0A72E"),
        });
        var badge = TortadorUI.Badge(statut, CouleurStatutHex(statut), 10);
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        droite.Children.Add(badge);
        Grid.SetColumn(droite, 1);

        grille.Children.Add(infos);
        grille.Children.Add(droite);
        var carte = TortadorUI.Card(this, grille);
        // Hovering swaps the background for the overlay color and leaving restores the card color;
        // both are read from the theme at that moment.
        carte.PointerEntered += (_, _) => carte.Background = TortadorUI.Brush(ThemePalette.HoverOverlay(this));
        carte.PointerExited += (_, _) => carte.Background = TortadorUI.Brush(ThemePalette.CardBackground(this));
        // The declaration object itself is passed, so the form receives the row already loaded
        // with its client.
        carte.Tapped += (_, _) => Frame.Navigate(typeof(DeclarationTvaFormPage), declaration);
        return carte;
    }

    /// <summary>
    /// Any other status, including one spelled differently, falls back to grey.
    /// </summary>
    private static string CouleurStatutHex(string statut) => statut switch
    {
        "À déposer" => "#FF9500",
        "Déposée" => "#4A8FD9",
        "Payée" => "#33C759",
        _ => "#9A9CA3",
    };

    private void OnAjouterClick(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(DeclarationTvaFormPage));
}
