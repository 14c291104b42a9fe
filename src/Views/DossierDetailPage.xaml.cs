/*
 * Shows one dossier's details and manages its attached files and its list of missing pieces. On
 * navigation the page takes the dossier passed as parameter and swaps in the store's copy with the
 * same Id. It fills the header, info and pieces panels, then awaits the file store's load for that
 * dossier before drawing the files. The missing-pieces list is saved by sending every dossier
 * field back through the store's ModifierAsync, and the local array changes only after that save
 * succeeds. Files are drawn as cards or rows, filtered by a search text, each with a context menu
 * whose actions redraw after success or show the store's error message in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using LanmeZa.Models;
using LanmeZa.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT;
using WinRT.Interop;

namespace LanmeZa.Views;

public sealed partial class DossierDetailPage : Page
{
    /// <summary>
    /// Current dossier, null until navigation; the handlers that read its fields return early when
    /// it is null.
    /// </summary>
    private DossierSupabase? _dossier;
    private readonly DossierStore _store = DossierStore.Shared;
    /// <summary>
    /// The page keeps no file list of its own: every redraw reads _fichiers.Fichiers, which
    /// ChargerAsync, UploadAsync, RenommerAsync and SupprimerAsync are awaited before.
    /// </summary>
    private readonly FichierDossierStore _fichiers = FichierDossierStore.Shared;
    /// <summary>
    /// French culture, so the due date's month name in "d MMM yyyy" is written in French.
    /// </summary>
    private static readonly CultureInfo Fr = new("fr-FR");
    /// <summary>
    /// Search text typed by the user; empty or whitespace-only means no filter.
    /// </summary>
    private string _recherche = "";
    /// <summary>
    /// Either "grille" or "liste"; AfficherFichiers only tests for "grille", so any other value
    /// shows the list view.
    /// </summary>
    private string _vueMode = "grille";

    public DossierDetailPage()
    {
        this.InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _dossier = e.Parameter as DossierSupabase;
        // Back from the form, the parameter is still the object first given: the store holds the
        // saved copy.
        if (_dossier != null) _dossier = _store.Dossiers.FirstOrDefault(d => d.Id == _dossier.Id) ?? _dossier;
        if (_dossier is DossierSupabase dossier)
        {
            // The view mode is read from settings on every navigation, so a mode chosen on one
            // dossier carries over to the next one opened.
            _vueMode = SettingsStore.Current.DossierVueMode;

            // The fallbacks apply only to null, so an empty Titre is shown as empty rather than
            // falling through to Nom.
            TitreText.Text = dossier.Titre ?? dossier.Nom ?? "Dossier sans titre";
            // Shows the company when it is non-empty, otherwise the client's full name.
            ClientText.Text = dossier.Client == null ? "Client non chargé" : (string.IsNullOrEmpty(dossier.Client.Entreprise) ? dossier.Client.NomComplet : dossier.Client.Entreprise);

            // Header, infos and pieces come only from the dossier object, so they are drawn before
            // the file load and are visible while the loading panel shows.
            BuildVueMode();
            AfficherInfos();
            AfficherPieces();

            ChargementPanel.Visibility = Visibility.Visible;
            // AfficherFichiers runs only after this await, so it draws the list that ChargerAsync
            // filled for this dossier's Id.
            await _fichiers.ChargerAsync(dossier.Id);
            ChargementPanel.Visibility = Visibility.Collapsed;
            AfficherFichiers();
        }
    }

    /// <summary>
    /// Rebuilds the info panel from scratch on each call: a row with status badge, responsable and
    /// due date, then description and notes when they have text.
    /// </summary>
    private void AfficherInfos()
    {
        if (_dossier == null) return;
        InfosPanel.Children.Clear();

        // An empty or null status is shown as "En cours", which also selects that status's colour
        // below.
        var statut = string.IsNullOrEmpty(_dossier.Statut) ? "En cours" : _dossier.Statut!;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(TortadorUI.Badge(statut, CouleurStatutHex(statut), 11));
        row.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(_dossier.Responsable) ? "Aucun responsable" : _dossier.Responsable!, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });

        string echeanceStr;
        // The stored date is parsed with the invariant culture and adjusted to UTC, then turned
        // back to local time for display; null or unparsable text shows a dash.
        if (DateTime.TryParse(_dossier.Echeance, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var ech))
            echeanceStr = ech.ToLocalTime().ToString("d MMM yyyy", Fr);
        else
            echeanceStr = "—";
        row.Children.Add(new TextBlock { Text = $"· Échéance : {echeanceStr}", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });
        InfosPanel.Children.Add(row);

        // Whitespace-only description or notes add no line at all.
        if (!string.IsNullOrWhiteSpace(_dossier.Description))
            InfosPanel.Children.Add(new TextBlock { Text = _dossier.Description, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(_dossier.Notes))
            InfosPanel.Children.Add(new TextBlock { Text = _dossier.Notes, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });
    }

    /// <summary>
    /// Exact, case-sensitive match on the status label; any unknown label gets the same colour as
    /// "En cours".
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
    /// Switches the header between its all-present and missing states and rebuilds one removable
    /// chip per label; a null dossier is treated as an empty list.
    /// </summary>
    private void AfficherPieces()
    {
        var pieces = _dossier?.PiecesManquantes ?? Array.Empty<string>();
        // Cleared before the empty check, so removing the last label leaves no stale chip behind.
        PiecesPanel.Children.Clear();

        if (pieces.Length == 0)
        {
            PiecesIcon.Glyph = "\uE930";
            PiecesIcon.Foreground = TortadorUI.Brush("#33C759");
            PiecesHeaderText.Text = "Toutes les pièces sont présentes";
            PiecesHeaderText.FontWeight = Microsoft.UI.Text.FontWeights.Normal;
            PiecesHeaderText.Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this));
            return;
        }

        PiecesIcon.Glyph = "\uE7BA";
        PiecesIcon.Foreground = TortadorUI.Brush("#FF9500");
        // The count is the array length, e.g. three labels give "Pièces manquantes (3)".
        PiecesHeaderText.Text = $"Pièces manquantes ({pieces.Length})";
        PiecesHeaderText.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        // The primary text colour replaces the all-present state's secondary one; a null brush
        // would draw the header transparent.
        PiecesHeaderText.Foreground = TortadorUI.Brush(ThemePalette.TextPrimary(this));

        // Labels are not deduplicated here, so a repeated label gets one chip per occurrence.
        foreach (var piece in pieces)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            row.Children.Add(new TextBlock { Text = piece, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });

            var removeBtn = new HyperlinkButton
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 11 },
                Padding = new Thickness(2, 0, 0, 0),
                MinWidth = 0
            };
            ToolTipService.SetToolTip(removeBtn, "Pièce reçue");
            // Each chip's button removes its own label.
            removeBtn.Click += async (_, _) => await RetirerPieceAsync(piece);
            row.Children.Add(removeBtn);

            PiecesPanel.Children.Add(new Border
            {
                Padding = new Thickness(10, 3, 6, 3),
                CornerRadius = new CornerRadius(12),
                Background = TortadorUI.Brush(TortadorUI.WithAlpha(TortadorUI.Hex("#FF9500"), 0.1)),
                BorderBrush = TortadorUI.Brush(TortadorUI.WithAlpha(TortadorUI.Hex("#FF9500"), 0.3)),
                BorderThickness = new Thickness(1),
                Child = row
            });
        }
    }

    /// <summary>
    /// Drops every entry equal to the label, not just one: ["A","B","A"] with "A" removed saves
    /// ["B"]. The chips are redrawn only after a successful save; on failure EnregistrerPiecesAsync
    /// has already shown the error and the old chips stay.
    /// </summary>
    private async Task RetirerPieceAsync(string piece)
    {
        if (_dossier == null) return;
        var nouvelleListe = (_dossier.PiecesManquantes ?? Array.Empty<string>()).Where(p => p != piece).ToList();
        if (!await EnregistrerPiecesAsync(nouvelleListe)) return;
        AfficherPieces();
    }

    /// <summary>
    /// Appends the trimmed text as a new label; cancelling or leaving the box blank changes
    /// nothing, and an existing identical label is not checked for.
    /// </summary>
    private async void OnAjouterPieceClick(object sender, RoutedEventArgs e)
    {
        if (_dossier == null) return;
        var input = new TextBox { PlaceholderText = "Ex: Relevé bancaire mars", Width = 320 };
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = "Ajouter une pièce manquante",
            Content = input,
            PrimaryButtonText = "Ajouter",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(input.Text))
        {
            var nouvelleListe = (_dossier.PiecesManquantes ?? Array.Empty<string>()).ToList();
            nouvelleListe.Add(input.Text.Trim());
            if (!await EnregistrerPiecesAsync(nouvelleListe)) return;
            AfficherPieces();
        }
    }

    /// <summary>
    /// ModifierAsync takes the whole record, so every other field is re-sent from _dossier as it
    /// stands alongside the new list. Returns false after showing the store's error (or a fallback)
    /// when the save fails, leaving _dossier unchanged.
    /// </summary>
    private async Task<bool> EnregistrerPiecesAsync(List<string> pieces)
    {
        if (_dossier == null) return false;
        var ok = await _store.ModifierAsync(
            _dossier.Id,
            _dossier.Titre,
            _dossier.ClientId,
            _dossier.Description,
            _dossier.Statut,
            _dossier.Responsable,
            DateTime.TryParse(_dossier.Echeance, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var echeance) ? echeance : null,
            pieces,
            _dossier.Notes);
        if (!ok)
        {
            await AfficherErreurAsync(_store.ErrorMessage ?? "Enregistrement impossible.");
            return false;
        }

        // Updated only after success, so AfficherPieces always draws what was saved.
        _dossier.PiecesManquantes = pieces.ToArray();
        return true;
    }

    /// <summary>
    /// Rebuilds the two-segment view toggle: the first segment rounds its left corners, the second
    /// its right, so they read as one control, and the selected one gets a teal fill with a white
    /// icon.
    /// </summary>
    private void BuildVueMode()
    {
        VueModePanel.Children.Clear();

        var modes = new[] { ("grille", "\uE8B9"), ("liste", "\uEA37") };
        for (int i = 0; i < modes.Length; i++)
        {
            // Deconstructing into loop-local variables gives each tap handler its own mode value.
            var (mode, glyph) = modes[i];
            bool isSelected = _vueMode == mode;
            var btn = new Border
            {
                Padding = new Thickness(10, 7, 10, 7),
                CornerRadius = i == 0 ? new CornerRadius(8, 0, 0, 8) : new CornerRadius(0, 8, 8, 0),
                Background = isSelected ? TortadorUI.Brush(TortadorUI.TealHex) : TortadorUI.Brush(ThemePalette.CardBackground(this)),
                BorderBrush = TortadorUI.Brush(ThemePalette.CardBorder(this)),
                BorderThickness = new Thickness(1),
                Child = new FontIcon
                {
                    Glyph = glyph,
                    FontSize = 13,
                    Foreground = isSelected ? TortadorUI.Brush(Colors.White) : TortadorUI.Brush(ThemePalette.TextPrimary(this)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // Saves the choice to settings before redrawing; the redraw replaces both segments,
            // including the one just tapped, then redraws the files in the new mode.
            btn.Tapped += async (_, _) =>
            {
                _vueMode = mode;
                SettingsStore.Current.DossierVueMode = mode;
                await SettingsStore.SaveAsync();
                BuildVueMode();
                AfficherFichiers();
            };
            VueModePanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// Redraws on every text change, so filtering follows each keystroke.
    /// </summary>
    private void OnRechercheChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        _recherche = sender.Text ?? "";
        AfficherFichiers();
    }

    /// <summary>
    /// Case-insensitive substring match on the file name, e.g. "rel" matches "Relevé.pdf"; returns
    /// a new list in both branches.
    /// </summary>
    private List<FichierDossier> FichiersFiltres() =>
        string.IsNullOrWhiteSpace(_recherche)
            ? _fichiers.Fichiers.ToList()
            : _fichiers.Fichiers.Where(f => f.Nom.Contains(_recherche, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Clears both containers each time and fills only the one for the current mode, hiding the
    /// other, so switching modes never shows leftovers.
    /// </summary>
    private void AfficherFichiers()
    {
        var fichiers = FichiersFiltres();
        FichiersGrille.Children.Clear();
        FichiersListe.Children.Clear();

        if (fichiers.Count == 0)
        {
            FichiersScroll.Visibility = Visibility.Collapsed;
            EtatVidePanel.Visibility = Visibility.Visible;
            // No search text means the dossier itself has no files, so the add button is offered;
            // with a search it is a no-match message that repeats the query.
            bool isEmpty = string.IsNullOrWhiteSpace(_recherche);
            EtatVideTitre.Text = isEmpty ? "Aucun fichier" : "Aucun résultat";
            EtatVideMessage.Text = isEmpty ? "Ajoutez des pièces justificatives à ce dossier." : $"Aucun fichier ne correspond à « {_recherche} »";
            EtatVideBouton.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        EtatVidePanel.Visibility = Visibility.Collapsed;
        FichiersScroll.Visibility = Visibility.Visible;
        bool grille = _vueMode == "grille";
        FichiersGrille.Visibility = grille ? Visibility.Visible : Visibility.Collapsed;
        FichiersListe.Visibility = grille ? Visibility.Collapsed : Visibility.Visible;

        foreach (var fichier in fichiers)
        {
            if (grille)
                FichiersGrille.Children.Add(CarteFichier(fichier));
            else
                FichiersListe.Children.Add(LigneFichier(fichier));
        }
    }

    /// <summary>
    /// Grid card: a tinted square with the file's icon, the name on up to two lines, and the size
    /// when known.
    /// </summary>
    private Border CarteFichier(FichierDossier fichier)
    {
        // Both the icon and its tinted background and border derive from this one colour, at 8%
        // and 15% alpha.
        var color = TortadorUI.Hex(fichier.IconColorHex);

        var panel = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new Border
        {
            Width = 90, Height = 90,
            CornerRadius = new CornerRadius(14),
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(color, 0.08)),
            BorderBrush = TortadorUI.Brush(TortadorUI.WithAlpha(color, 0.15)),
            BorderThickness = new Thickness(1),
            Child = new FontIcon { Glyph = fichier.Glyph, FontSize = 34, Foreground = TortadorUI.Brush(color), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        panel.Children.Add(new TextBlock
        {
            Text = fichier.Nom,
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            MaxLines = 2,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center
        });
        if (!string.IsNullOrEmpty(fichier.TailleFormatee))
            panel.Children.Add(new TextBlock { Text = fichier.TailleFormatee, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });

        // The right and bottom margins space cards apart inside the grid container.
        var carte = new Border
        {
            Margin = new Thickness(0, 0, 14, 14),
            Padding = new Thickness(8, 10, 8, 10),
            CornerRadius = new CornerRadius(12),
            Background = TortadorUI.Brush(ThemePalette.CardBackground(this)),
            BorderBrush = TortadorUI.Brush(ThemePalette.CardBorder(this)),
            BorderThickness = new Thickness(1),
            Child = panel,
            ContextFlyout = MenuFichier(fichier)
        };
        // Double-tap and the menu's "Aperçu" item both go through OuvrirAsync.
        carte.DoubleTapped += async (_, _) => await OuvrirAsync(fichier);
        return carte;
    }

    /// <summary>
    /// List row in three columns, auto, star and auto, so the middle column takes the leftover
    /// width and the name trims with an ellipsis instead of pushing the chevron out.
    /// </summary>
    private Border LigneFichier(FichierDossier fichier)
    {
        var color = TortadorUI.Hex(fichier.IconColorHex);

        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(10, 8, 10, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icone = new Border
        {
            Width = 36, Height = 36,
            CornerRadius = new CornerRadius(8),
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(color, 0.1)),
            Child = new FontIcon { Glyph = fichier.Glyph, FontSize = 16, Foreground = TortadorUI.Brush(color), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        Grid.SetColumn(icone, 0);

        var infos = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        infos.Children.Add(new TextBlock { Text = fichier.Nom, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Size and date are each omitted when empty, so the meta line can hold zero, one or two
        // items.
        if (!string.IsNullOrEmpty(fichier.TailleFormatee))
            meta.Children.Add(new TextBlock { Text = fichier.TailleFormatee, FontSize = 11, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });
        if (!string.IsNullOrEmpty(fichier.DateFormatee))
            meta.Children.Add(new TextBlock { Text = fichier.DateFormatee, FontSize = 11, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });
        infos.Children.Add(meta);
        Grid.SetColumn(infos, 1);

        var chevron = new FontIcon { Glyph = "\uE76C" /* ChevronRight */, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Foreground = TortadorUI.Brush(ThemePalette.TextTertiary(this)) };
        Grid.SetColumn(chevron, 2);

        grid.Children.Add(icone);
        grid.Children.Add(infos);
        grid.Children.Add(chevron);

        var ligne = new Border
        {
            CornerRadius = new CornerRadius(8),
            Child = grid,
            ContextFlyout = MenuFichier(fichier)
        };
        // The hover tint is set on enter and removed on exit by setting the background back to
        // null.
        ligne.PointerEntered += (_, _) => ligne.Background = TortadorUI.Brush(ThemePalette.HoverOverlay(this));
        ligne.PointerExited += (_, _) => ligne.Background = null;
        ligne.DoubleTapped += async (_, _) => await OuvrirAsync(fichier);
        return ligne;
    }

    /// <summary>
    /// Builds a separate menu per file, so each item's handler is bound to that file.
    /// </summary>
    private MenuFlyout MenuFichier(FichierDossier fichier)
    {
        var menu = new MenuFlyout();
        var ouvrir = new MenuFlyoutItem { Text = "Aperçu", Icon = new FontIcon { Glyph = "\uE890" } };
        ouvrir.Click += async (_, _) => await OuvrirAsync(fichier);
        var reveler = new MenuFlyoutItem { Text = "Révéler dans l'Explorateur", Icon = new FontIcon { Glyph = "\uE838" } };
        reveler.Click += async (_, _) => await RevelerAsync(fichier);
        var renommer = new MenuFlyoutItem { Text = "Renommer", Icon = new FontIcon { Glyph = "\uE8AC" } };
        renommer.Click += async (_, _) => await RenommerAsync(fichier);
        var supprimer = new MenuFlyoutItem { Text = "Supprimer", Icon = new FontIcon { Glyph = "\uE74D" } };
        supprimer.Click += async (_, _) => await SupprimerAsync(fichier);
        menu.Items.Add(ouvrir);
        menu.Items.Add(reveler);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(renommer);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(supprimer);
        return menu;
    }

    /// <summary>
    /// Gets a local path for the file from the store, then hands it to the shell to open with the
    /// default app; a null path means the download failed and an error dialog is shown instead.
    /// </summary>
    private async Task OuvrirAsync(FichierDossier fichier)
    {
        var chemin = await _fichiers.TelechargerLocalementAsync(fichier);
        if (chemin == null) { await AfficherErreurAsync(_fichiers.ErrorMessage ?? "Impossible d'ouvrir ce fichier."); return; }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(chemin) { UseShellExecute = true });
    }

    private async Task RevelerAsync(FichierDossier fichier)
    {
        var chemin = await _fichiers.TelechargerLocalementAsync(fichier);
        if (chemin == null) { await AfficherErreurAsync(_fichiers.ErrorMessage ?? "Impossible d'ouvrir ce fichier."); return; }
        // Explorer's /select switch opens the containing folder with the file highlighted; the
        // path is quoted so spaces do not split it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{chemin}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// The box starts with the current name; the new name is trimmed, a blank name or cancel does
    /// nothing, and the list is redrawn only on success.
    /// </summary>
    private async Task RenommerAsync(FichierDossier fichier)
    {
        var input = new TextBox { Text = fichier.Nom, Width = 320 };
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = "Renommer",
            Content = input,
            PrimaryButtonText = "OK",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(input.Text))
        {
            if (await _fichiers.RenommerAsync(fichier, input.Text.Trim()))
                AfficherFichiers();
            else
                await AfficherErreurAsync(_fichiers.ErrorMessage ?? "Renommage impossible.");
        }
    }

    /// <summary>
    /// The default button is Close, so pressing Enter cancels instead of deleting.
    /// </summary>
    private async Task SupprimerAsync(FichierDossier fichier)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = "Supprimer ce fichier ?",
            Content = fichier.Nom,
            PrimaryButtonText = "Supprimer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            if (await _fichiers.SupprimerAsync(fichier))
                AfficherFichiers();
            else
                await AfficherErreurAsync(_fichiers.ErrorMessage ?? "Suppression impossible.");
        }
    }

    /// <summary>
    /// Requires both a dossier and the main window, whose handle the desktop file picker must be
    /// given before it can show.
    /// </summary>
    private async void OnAjouterFichierClick(object sender, RoutedEventArgs e)
    {
        if (_dossier == null || App.MainAppWindow == null) return;

        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainAppWindow));
        // "*" lets any file type be picked.
        picker.FileTypeFilter.Add("*");
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;

        var fichiers = await picker.PickMultipleFilesAsync();
        if (fichiers == null || fichiers.Count == 0) return;

        // The loading panel's text is swapped for upload wording and restored after, so later
        // loads show the default text again.
        ChargementText.Text = "Upload en cours...";
        ChargementPanel.Visibility = Visibility.Visible;
        FichiersScroll.Visibility = Visibility.Collapsed;
        EtatVidePanel.Visibility = Visibility.Collapsed;

        // Uploads run one after another, each awaited before the next, all into this dossier's
        // cabinet and Id.
        foreach (var fichier in fichiers)
            await _fichiers.UploadAsync(_dossier.CabinetId, _dossier.Id, fichier.Path);

        ChargementPanel.Visibility = Visibility.Collapsed;
        ChargementText.Text = "Chargement...";
        AfficherFichiers();

        // ErrorMessage is read once after the loop, so a batch shows at most one dialog; it is
        // then cleared so the same message is not shown again later.
        if (_fichiers.ErrorMessage != null)
        {
            await AfficherErreurAsync(_fichiers.ErrorMessage);
            _fichiers.ErrorMessage = null;
        }
    }

    /// <summary>
    /// The dialog needs this page's XamlRoot to know where to show.
    /// </summary>
    private async Task AfficherErreurAsync(string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = "Erreur",
            Content = message,
            CloseButtonText = "OK"
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Passes the dossier shown here; on return, OnNavigatedTo replaces it with the store's saved
    /// copy.
    /// </summary>
    private void OnModifierClick(object sender, RoutedEventArgs e)
    {
        this.Frame.Navigate(typeof(DossierFormPage), _dossier);
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        this.Frame.GoBack();
    }
}
