/*
 * Shows one billing document received as the navigation parameter and lets the user edit its
 * status, client fields, notes and lines, keeping the total labels in step with every edit.
 * OnNavigatedTo fills the form, loads the lines from the shared store and builds one row of boxes
 * per line. Each row's handlers write straight into the line object held in _doc.Lignes, so there
 * is no separate editing copy. Saving copies the form back into _doc, sums the line totals into
 * the header amounts, and then stores the document before its lines. Convert and duplicate open a
 * fresh instance of this page on the document the store returns.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class FactureDetailPage : Page
{
    /// <summary>
    /// Every load, save, convert, duplicate and delete call goes through this one shared store
    /// instance.
    /// </summary>
    private readonly FacturationStore _store = FacturationStore.Shared;
    /// <summary>
    /// Stays null until navigation supplies a DocumentFacturationSupabase, and each handler returns
    /// early while it is null.
    /// </summary>
    private DocumentFacturationSupabase? _doc;

    public FactureDetailPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter of any other type leaves _doc null, so the form keeps its XAML defaults and
        // no lines are loaded.
        _doc = e.Parameter as DocumentFacturationSupabase;
        if (_doc == null) return;

        TitleText.Text = _doc.Numero;
        TypeIcon.Glyph = GlyphType(_doc.Type);
        TypeIcon.Foreground = TortadorUI.Brush(CouleurTypeHex(_doc.Type));
        DatesText.Text = TexteDates(_doc);

        // The status is selected by its string value, which is the same form the save handler
        // reads back.
        StatutBox.SelectedItem = _doc.Statut;
        ClientNomBox.Text = _doc.ClientNom ?? "";
        ClientEmailBox.Text = _doc.ClientEmail ?? "";
        ClientAdresseBox.Text = _doc.ClientAdresse ?? "";
        NotesBox.Text = _doc.Notes ?? "";

        // Conversion is offered only for the "Devis" type.
        ConvertirItem.Visibility = _doc.Type == "Devis" ? Visibility.Visible : Visibility.Collapsed;

        // The header fields are already shown while this await runs, so the lines appear after
        // them.
        var lignes = await _store.ChargerLignesAsync(_doc.Id);
        // An empty result is replaced by one blank line so the editor always shows a row. That
        // blank line is passed to the store on save unless the user removes it.
        _doc.Lignes = lignes.Count > 0 ? lignes : new List<LigneDocument> { new() };
        RebuildLignes();
        UpdateTotaux();
    }

    /// <summary>
    /// The due date is parsed with the invariant culture, normalised to UTC and then converted to
    /// local time before French long-date formatting. A null or unparseable value shows a dash
    /// instead.
    /// </summary>
    private static string TexteDates(DocumentFacturationSupabase doc)
    {
        var date = doc.DateCreationFormatee;
        string echeance;
        if (DateTime.TryParse(doc.DateEcheance, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
            echeance = dt.ToLocalTime().ToString("d MMMM yyyy", Fr);
        else
            echeance = "—";
        return $"{date}  ·  Échéance : {echeance}";
    }

    /// <summary>
    /// Rows capture their own line object, so after adding or removing a line the whole panel is
    /// rebuilt rather than patched.
    /// </summary>
    private void RebuildLignes()
    {
        LignesPanel.Children.Clear();
        if (_doc == null) return;

        // Iterates a snapshot so that changes to _doc.Lignes cannot invalidate the enumeration.
        foreach (var ligne in _doc.Lignes.ToList())
        {
            // The columns are description (star width), quantity, unit price, rate, line total and
            // the delete button, in that order.
            var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(14, 6, 14, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

            // This is created before the boxes so that their handlers can refresh it.
            var totalText = new TextBlock
            {
                Text = Euro(ligne.TotalHT),
                FontSize = 12,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            var descBox = new TextBox { PlaceholderText = "Description", Text = ligne.Description };
            // A description change does not affect any amount, so no totals are refreshed.
            descBox.TextChanged += (_, _) =>
            {
                ligne.Description = descBox.Text;
            };
            Grid.SetColumn(descBox, 0);

            var qteBox = new TextBox { Text = ligne.Quantite.ToString(System.Globalization.CultureInfo.InvariantCulture), TextAlignment = TextAlignment.Left };
            // Input is parsed with the invariant culture and no thousands separator (here and for
            // the price and rate), so a comma decimal such as "2,5" does not parse and the line
            // keeps its last valid value while the displayed text stays as typed.
            qteBox.TextChanged += (_, _) =>
            {
                if (double.TryParse(qteBox.Text, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var q))
                    ligne.Quantite = q;
                // Refreshed even when parsing fails, so the label keeps showing the total from the
                // last valid value.
                totalText.Text = Euro(ligne.TotalHT);
                UpdateTotaux();
            };
            Grid.SetColumn(qteBox, 1);

            var prixBox = new TextBox { Text = ligne.PrixUnitaire.ToString(System.Globalization.CultureInfo.InvariantCulture), TextAlignment = TextAlignment.Right };
            prixBox.TextChanged += (_, _) =>
            {
                if (double.TryParse(prixBox.Text, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var p))
                    ligne.PrixUnitaire = p;
                totalText.Text = Euro(ligne.TotalHT);
                UpdateTotaux();
            };
            Grid.SetColumn(prixBox, 2);

            var tvaBox = new TextBox { Text = ligne.Tva.ToString(System.Globalization.CultureInfo.InvariantCulture), TextAlignment = TextAlignment.Left };
            tvaBox.TextChanged += (_, _) =>
            {
                if (double.TryParse(tvaBox.Text, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var t))
                    ligne.Tva = t;
                // Only the document totals are refreshed here; this row's label, which shows
                // TotalHT, is left unchanged.
                UpdateTotaux();
            };
            Grid.SetColumn(tvaBox, 3);

            Grid.SetColumn(totalText, 4);

            var supprBtn = new Button
            {
                Content = new FontIcon { Glyph = "\uE74D", FontSize = 9 },
                Padding = new Thickness(6),
                Background = null,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            supprBtn.Click += (_, _) =>
            {
                // Removes the line by reference, and the rebuild then drops its row and divider.
                _doc.Lignes.Remove(ligne);
                RebuildLignes();
                UpdateTotaux();
            };
            Grid.SetColumn(supprBtn, 5);

            grid.Children.Add(descBox);
            grid.Children.Add(qteBox);
            grid.Children.Add(prixBox);
            grid.Children.Add(tvaBox);
            grid.Children.Add(totalText);
            grid.Children.Add(supprBtn);

            LignesPanel.Children.Add(grid);
            LignesPanel.Children.Add(TortadorUI.Divider(this, 0));
        }
    }

    /// <summary>
    /// Reads the totals computed on the document itself, so it must run after every change to a
    /// line.
    /// </summary>
    private void UpdateTotaux()
    {
        if (_doc == null) return;
        TotalHTText.Text = Euro(_doc.TotalHT);
        TotalTVAText.Text = Euro(_doc.TotalTVA);
        TotalTTCText.Text = Euro(_doc.TotalTTC);
    }

    /// <summary>
    /// For example, 1234.5 becomes "1234.50 €", with a point decimal and no thousands separator.
    /// </summary>
    private static string Euro(double valeur) => valeur.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " €";

    private void OnAjouterLigneClick(object sender, RoutedEventArgs e)
    {
        _doc?.Lignes.Add(new LigneDocument());
        RebuildLignes();
        UpdateTotaux();
    }

    private async void OnEnregistrerClick(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        // If nothing is selected, the previous status is kept.
        _doc.Statut = StatutBox.SelectedItem as string ?? _doc.Statut;
        _doc.ClientNom = ClientNomBox.Text;
        _doc.ClientEmail = ClientEmailBox.Text;
        _doc.ClientAdresse = ClientAdresseBox.Text;
        _doc.Notes = NotesBox.Text;
        // These stored amounts are recomputed only here, so they match the lines only after a
        // save.
        _doc.MontantHt = _doc.Lignes.Sum(l => l.TotalHT);
        _doc.MontantTtc = _doc.Lignes.Sum(l => l.TotalTTC);

        // The header is stored before its lines, and the page goes back only after both awaits
        // finish.
        await _store.EnregistrerAsync(_doc);
        await _store.EnregistrerLignesAsync(_doc.Id, _doc.Lignes);
        Frame.GoBack();
    }

    private async void OnConvertirClick(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        var facture = await _store.ConvertirEnFactureAsync(_doc);
        // When the store returns null, the user stays on the current document.
        if (facture != null)
            Frame.Navigate(typeof(FactureDetailPage), facture);
    }

    private async void OnDupliquerClick(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        var copie = await _store.DupliquerAsync(_doc);
        if (copie != null)
            Frame.Navigate(typeof(FactureDetailPage), copie);
    }

    private async void OnSupprimerClick(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        // Close is the default button, so pressing Enter cancels rather than deletes.
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = "Supprimer ce document ?",
            Content = _doc.Numero,
            PrimaryButtonText = "Supprimer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            var ok = await _store.SupprimerAsync(_doc.Id);
            // When deletion reports failure, the page stays open with the document.
            if (ok) Frame.GoBack();
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();

    // ---- Formatage ----

    private static readonly System.Globalization.CultureInfo Fr = new("fr-FR");

    /// <summary>
    /// Any unrecognised type falls back to the last colour.
    /// </summary>
    private static string CouleurTypeHex(string type) => type switch
    {
        "Devis" => "#4A8FD9",
        "Facture" => "#01696F",
        "Avoir" => "#FF9400",
        _ => "#9A9CA3"
    };

    /// <summary>
    /// Any unrecognised type falls back to the last glyph.
    /// </summary>
    private static string GlyphType(string type) => type switch
    {
        "Devis" => "\uE8A5",
        "Facture" => "\uE8C4",
        "Avoir" => "\uE8AF",
        _ => "\uE7C3"
    };
}
