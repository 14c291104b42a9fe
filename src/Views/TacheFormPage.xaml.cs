/*
 * Builds a form page that creates or edits a dated event, choosing the mode from the navigation
 * parameter: a TacheSupabase means edit, and a DateTime or anything else means create.
 * OnNavigatedTo fills the fields and draws the priority and status pill rows from the static
 * tables. It then enables or disables saving and loads clients into the combo box, with "Aucun" at
 * index 0. Each tap stores its choice in _priorite or _statut and redraws that row. Saving joins
 * date and time into a deadline, maps the combo index to a client id and calls the shared store,
 * going back only when the store reports success.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;
using Windows.UI;

namespace LanmeZa.Views;

public sealed partial class TacheFormPage : Page
{
    // (titre, glyphe, hex)
    private static readonly (string Titre, string Glyph, string Hex)[] Priorites =
    {
        ("Basse", "\uE96E", "#9A9CA3"),
        ("Normale", "\uE946", "#4A8FD9"),
        ("Haute", "\uE96D", "#FF9400"),
        ("Urgente", "\uE7BA", "#FF3B30"),
        ("RDV", "\uE787", "#1AA3A6"),
    };

    /// <summary>
    /// Same shape as Priorites; the Statut strings are what _statut holds and what is sent to the
    /// store.
    /// </summary>
    private static readonly (string Statut, string Glyph, string Hex)[] Statuts =
    {
        ("À faire", "\uE823", "#9A9CA3"),
        ("En cours", "\uE895", "#FF9500"),
        ("Terminée", "\uE73E", "#1AA3A6"),
    };

    private readonly TacheStore _store = TacheStore.Shared;
    private readonly ClientStore _clientStore = ClientStore.Shared;
    /// <summary>
    /// Stays null in create mode; saving and deleting both branch on it.
    /// </summary>
    private TacheSupabase? _existing;
    /// <summary>
    /// Matched to table titles by exact string equality, so an existing value absent from a table
    /// highlights no pill but is still saved unchanged unless the user taps one.
    /// </summary>
    private string _priorite = "Normale";
    private string _statut = "À faire";
    /// <summary>
    /// Kept in the same order as the combo box items shifted by one, because index 0 is "Aucun".
    /// </summary>
    private List<ClientSupabase> _clients = new();

    public TacheFormPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _existing = e.Parameter as TacheSupabase;

        if (_existing is not null)
        {
            TitleText.Text = "Modifier l'événement";
            SousTitreText.Visibility = Visibility.Visible;
            EnregistrerButton.Content = "Enregistrer";
            SupprimerButton.Visibility = Visibility.Visible;
            TitreBox.Text = _existing.Titre ?? "";
            NotesBox.Text = _existing.Notes ?? "";
            // A null or empty stored value falls back to the same defaults as a new event.
            _priorite = string.IsNullOrEmpty(_existing.Priorite) ? "Normale" : _existing.Priorite!;
            _statut = string.IsNullOrEmpty(_existing.Statut) ? "À faire" : _existing.Statut!;
            // A missing or unparseable deadline shows the current date and time instead.
            var d = ParseDate(_existing.Deadline) ?? DateTime.Now;
            DatePicker.Date = d;
            HeurePicker.Time = d.TimeOfDay;
        }
        else
        {
            TitleText.Text = "Nouvel événement";
            EnregistrerButton.Content = "Ajouter";
            // A DateTime parameter only preselects the day; the time always starts at the current
            // time.
            var d = e.Parameter is DateTime dt ? dt : DateTime.Now;
            DatePicker.Date = d;
            HeurePicker.Time = DateTime.Now.TimeOfDay;
        }

        BuildPriorites();
        BuildStatuts();
        // Runs after TitreBox is filled, so an edited event with a title starts with saving
        // enabled.
        MajValidite();
        // Runs last, so the combo box is still empty while clients load; the save handler copes
        // with that.
        await ChargerClientsAsync();
    }

    private async Task ChargerClientsAsync()
    {
        // The store is asked to load only when its list is empty; a non-empty list is reused as
        // is.
        if (_clientStore.Clients.Count == 0) await _clientStore.ChargerAsync();
        _clients = _clientStore.Clients.ToList();

        ClientBox.Items.Clear();
        ClientBox.Items.Add("Aucun");
        foreach (var c in _clients)
            ClientBox.Items.Add($"{c.Prenom} {c.Nom}".Trim());

        // FindIndex gives -1 for an unknown client id, which becomes 0 ("Aucun"); a client at list
        // position 2 becomes combo index 3.
        var idx = _existing?.ClientId is null
            ? 0
            : _clients.FindIndex(c => c.Id == _existing.ClientId) + 1;
        ClientBox.SelectedIndex = Math.Max(0, idx);
    }

    private void BuildPriorites()
    {
        PrioritePanel.Children.Clear();
        // Each tuple becomes one tappable pill, selected when its title equals _priorite.
        foreach (var (titre, glyph, hex) in Priorites)
        {
            var couleur = TortadorUI.Hex(hex);
            var isOn = _priorite == titre;

            // When selected, the circle is filled solid with a white icon; otherwise it is a 12%
            // tint with an icon in the full colour.
            var pastille = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = isOn ? TortadorUI.Brush(couleur) : TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.12)),
                Child = new FontIcon
                {
                    Glyph = glyph, FontSize = 15,
                    Foreground = isOn ? TortadorUI.Brush(Microsoft.UI.Colors.White) : TortadorUI.Brush(couleur),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };

            var colonne = new StackPanel
            {
                Spacing = 5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    pastille,
                    new TextBlock
                    {
                        Text = titre, FontSize = 11,
                        FontWeight = isOn ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = isOn ? TortadorUI.Brush(couleur) : TortadorUI.Brush(ThemePalette.TextSecondary(this)),
                    },
                },
            };

            // When selected, the pill gets an 8% tint, a 40% border and a thicker 1.5 edge;
            // otherwise it uses the theme card colours.
            var pill = new Border
            {
                Width = 92, Padding = new Thickness(0, 12, 0, 12),
                CornerRadius = new CornerRadius(10),
                Background = isOn ? TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.08)) : TortadorUI.Brush(ThemePalette.CardBackground(this)),
                BorderBrush = isOn ? TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.4)) : TortadorUI.Brush(ThemePalette.CardBorder(this)),
                BorderThickness = new Thickness(isOn ? 1.5 : 1),
                Child = colonne,
            };
            // The whole panel is rebuilt so only one pill shows as selected.
            pill.Tapped += (_, _) => { _priorite = titre; BuildPriorites(); };
            PrioritePanel.Children.Add(pill);
        }
    }

    private void BuildStatuts()
    {
        StatutPanel.Children.Clear();
        foreach (var (statut, glyph, hex) in Statuts)
        {
            var couleur = TortadorUI.Hex(hex);
            var isOn = _statut == statut;
            var pill = new Border
            {
                Width = 150, Padding = new Thickness(0, 10, 0, 10),
                CornerRadius = new CornerRadius(9),
                Background = isOn ? TortadorUI.Brush(couleur) : TortadorUI.Brush(ThemePalette.CardBackground(this)),
                BorderBrush = isOn ? TortadorUI.Brush(Microsoft.UI.Colors.Transparent) : TortadorUI.Brush(ThemePalette.CardBorder(this)),
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new FontIcon { Glyph = glyph, FontSize = 13, Foreground = isOn ? TortadorUI.Brush(Microsoft.UI.Colors.White) : TortadorUI.Brush(couleur) },
                        new TextBlock { Text = statut, FontSize = 12, FontWeight = isOn ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal, Foreground = isOn ? TortadorUI.Brush(Microsoft.UI.Colors.White) : TortadorUI.Brush(ThemePalette.TextPrimary(this)) },
                    },
                },
            };
            // Each foreach iteration has its own statut variable, so every pill's lambda sets its
            // own status before the row is redrawn.
            pill.Tapped += (_, _) => { _statut = statut; BuildStatuts(); };
            StatutPanel.Children.Add(pill);
        }
    }

    private void OnTitreChanged(object sender, TextChangedEventArgs e) => MajValidite();

    private void MajValidite()
    {
        // A title that is only whitespace keeps the button disabled.
        EnregistrerButton.IsEnabled = !string.IsNullOrWhiteSpace(TitreBox.Text);
    }

    private async void OnEnregistrerClick(object sender, RoutedEventArgs e)
    {
        var titre = TitreBox.Text.Trim();
        // The trimmed title is what gets saved, so an empty result stops here.
        if (string.IsNullOrEmpty(titre)) return;

        // With no date picked, today is used.
        var date = DatePicker.Date?.DateTime ?? DateTime.Today;
        // The day at midnight plus the picker time; for example, 14:30 gives that day at 14:30.
        var deadline = date.Date.Add(HeurePicker.Time);

        // Until the clients have loaded the box selects nothing (-1), and the event keeps its client.
        string? clientId = ClientBox.SelectedIndex < 0 ? _existing?.ClientId : null;
        // Index 0 ("Aucun") leaves clientId null and clears the client. Index k maps to _clients[k
        // - 1], and the bounds check skips any index past the list.
        if (ClientBox.SelectedIndex > 0 && ClientBox.SelectedIndex - 1 < _clients.Count)
            clientId = _clients[ClientBox.SelectedIndex - 1].Id;

        bool ok;
        if (_existing is not null)
            ok = await _store.ModifierAsync(_existing.Id, titre, NotesBox.Text, deadline, _priorite, _statut, clientId);
        else
            ok = await _store.AjouterAsync(titre, NotesBox.Text, deadline, _priorite, _statut, clientId);

        // On failure the page stays open with the inputs kept.
        if (ok) Frame.GoBack();
    }

    private async void OnSupprimerClick(object sender, RoutedEventArgs e)
    {
        if (_existing is null) return;
        // Close is the default button, so pressing Enter cancels rather than deletes.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Supprimer cet événement ?",
            Content = "Cette action est irréversible.",
            PrimaryButtonText = "Supprimer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close,
        };
        var res = await dlg.ShowAsync();
        // Cancelling or dismissing the dialog returns without calling the store.
        if (res != ContentDialogResult.Primary) return;
        var ok = await _store.SupprimerAsync(_existing.Id);
        // As with saving, a failed delete leaves the page open.
        if (ok) Frame.GoBack();
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();

    private static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // The string is parsed with invariant culture and converted to UTC when it carries an
        // offset, then shown in local time. A string without an offset stays Unspecified, which
        // ToLocalTime treats as UTC.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d)
            ? d.ToLocalTime()
            : null;
    }
}
