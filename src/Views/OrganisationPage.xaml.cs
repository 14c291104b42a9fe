/*
 * Shows a cabinet's team as member cards that can be filtered by role, and a form of cabinet
 * identity fields, with a two-button segment switching between them. On load it builds the segment
 * and role chips and fills the form from the current settings. It fetches the team only when a
 * cabinet id is known and the store holds no members; coming back by Back navigation reloads it.
 * The chosen tab and role filter live in fields, and each tap rebuilds the affected controls from
 * them. Each edit of a cabinet box copies all six boxes into the settings and saves them, unless
 * the form is being filled.
 */
using System.Linq;
using LanmeZa.Models;
using LanmeZa.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Text;

namespace LanmeZa.Views;

/// Page Organisation du cabinet
/// Deux onglets : Équipe (cartes des membres + filtres + ajouter) et Cabinet (identité du cabinet)
public sealed partial class OrganisationPage : Page
{
    /// <summary>
    /// Member list read by AfficherEquipe; OnLoaded skips fetching when it already holds members.
    /// </summary>
    private readonly EquipeStore _store = EquipeStore.Shared;
    private int _onglet; // 0 = Équipe, 1 = Cabinet
    /// <summary>
    /// Either "Tous", meaning no filtering, or a role key compared as-is with Utilisateur.Role.
    /// </summary>
    private string _roleFiltre = "Tous";
    /// <summary>
    /// Tells OnCabinetFieldChanged to ignore the TextChanged events raised while RemplirCabinet
    /// writes the boxes.
    /// </summary>
    private bool _chargementCabinet;
    /// <summary>
    /// Array order is chip order; every entry but "Tous" is a role key shown through
    /// TortadorUI.RoleLabel.
    /// </summary>
    private static readonly string[] Roles = { "Tous", "gerant", "comptable", "stagiaire" };

    public OrganisationPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Segment, chips and form are built before the await, so they appear while the team loads;
    /// AfficherEquipe still runs without a cabinet id and then shows the empty panel.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        BuildSegment();
        BuildFiltres();
        RemplirCabinet();

        var cabinetId = AuthManager.Shared.CabinetId;
        if (!string.IsNullOrEmpty(cabinetId) && _store.Employes.Count == 0)
        {
            LoadingRing.IsActive = true;
            LoadingRing.Visibility = Visibility.Visible;
            await _store.ChargerAsync(cabinetId);
            LoadingRing.IsActive = false;
            LoadingRing.Visibility = Visibility.Collapsed;
        }
        AfficherEquipe();
    }

    /// <summary>
    /// Unlike OnLoaded, this reloads even when members are already held, so changes made on the
    /// detail or add pages show up.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Rafraîchir au retour d'une autre page
        if (e.NavigationMode != NavigationMode.Back)
            return;
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId))
            return;
        await _store.ChargerAsync(cabinetId);
        AfficherEquipe();
    }

    // ------------------------------------------------------------------ segment

    private void BuildSegment()
    {
        // The segment is rebuilt on each tap, so old borders must go first.
        SegmentPanel.Children.Clear();
        var items = new[] { "Équipe", "Cabinet" };
        for (var i = 0; i < items.Length; i++)
        {
            // Each lambda captures its own copy; capturing i would give every tap the value i has
            // after the loop.
            var index = i;
            var selected = _onglet == i;
            var border = new Border
            {
                Padding = new Thickness(18, 7, 18, 7),
                Background = TortadorUI.Brush(selected
                    ? TortadorUI.Hex(SettingsStore.AccentHex(SettingsStore.Current.Accent))
                    : ThemePalette.CardBackground(this)),
                BorderBrush = TortadorUI.Brush(ThemePalette.CardBorder(this)),
                BorderThickness = new Thickness(1),
                CornerRadius = i == 0 ? new CornerRadius(8, 0, 0, 8) : new CornerRadius(0, 8, 8, 0),
                Child = new TextBlock
                {
                    Text = items[i], FontSize = 13,
                    FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = selected ? TortadorUI.Brush(Microsoft.UI.Colors.White) : TortadorUI.Brush(ThemePalette.TextPrimary(this))
                }
            };
            // Visibility is switched here directly; the rebuild only repaints which button looks
            // selected.
            border.Tapped += (_, _) =>
            {
                _onglet = index;
                EquipeRoot.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
                CabinetRoot.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
                BuildSegment();
            };
            SegmentPanel.Children.Add(border);
        }
    }

    // ------------------------------------------------------------------ filtres rôle

    private void BuildFiltres()
    {
        FiltresPanel.Children.Clear();
        foreach (var role in Roles)
        {
            // The chip list is rebuilt on each selection to refresh the selected state.
            var label = role == "Tous" ? "Tous" : TortadorUI.RoleLabel(role);
            FiltresPanel.Children.Add(TortadorUI.Chip(this, label, _roleFiltre == role, "#4A8FD9", () =>
            {
                // Chips are rebuilt to move the highlight, then cards are redrawn with the new
                // filter.
                _roleFiltre = role;
                BuildFiltres();
                AfficherEquipe();
            }));
        }
    }

    // ------------------------------------------------------------------ équipe

    private void AfficherEquipe()
    {
        // A null Role becomes "", which matches no role key, so such members appear only under
        // "Tous".
        var filtres = _store.Employes
            .Where(u => _roleFiltre == "Tous" || (u.Role ?? "") == _roleFiltre)
            .ToList();

        // Counts use the whole team, not the filtered list: with 3 members and one matching the
        // filter, the header says "3 membres" while one card shows; 0 or 1 gives the singular
        // "membre".
        var total = _store.Employes.Count;
        MembresCountText.Text = $"{total} membre{(total > 1 ? "s" : "")}";
        // Actif is compared with true, so a null value counts as not active.
        ActifsCountText.Text = $"{_store.Employes.Count(u => u.Actif == true)} actifs";

        CartesGrid.Children.Clear();
        // The empty panel also appears when the team has members but none match the role filter.
        EmptyPanel.Visibility = filtres.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CartesScroll.Visibility = filtres.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        foreach (var employe in filtres)
            CartesGrid.Children.Add(CarteEmploye(employe));
    }

    /// <summary>
    /// The tap handler passes the Utilisateur object itself as the navigation parameter to
    /// EmployeDetailPage.
    /// </summary>
    private Border CarteEmploye(Utilisateur employe)
    {
        var roleHex = TortadorUI.RoleColorHex(employe.Role);
        var stack = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(TortadorUI.Avatar(TortadorUI.Initiales(employe.Prenom, employe.Nom), roleHex, 64, 22));
        stack.Children.Add(new TextBlock
        {
            Text = $"{employe.Prenom} {employe.Nom}".Trim(), FontSize = 13,
            FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = employe.Email, FontSize = 11,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
            TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center
        });
        var badge = TortadorUI.Badge(TortadorUI.RoleLabel(employe.Role), roleHex, 10);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(badge);

        var carte = new Border
        {
            Margin = new Thickness(0, 0, 16, 16), Padding = new Thickness(16),
            CornerRadius = new CornerRadius(14),
            Background = TortadorUI.Brush(ThemePalette.CardBackground(this)),
            BorderBrush = TortadorUI.Brush(ThemePalette.CardBorder(this)),
            BorderThickness = new Thickness(1),
            Child = stack
        };
        carte.Tapped += (_, _) => Frame.Navigate(typeof(EmployeDetailPage), employe);
        // Hovering swaps in the selected-item background and leaving restores the card background.
        carte.PointerEntered += (s, e) => carte.Background =
            TortadorUI.Brush(ThemePalette.SelectedItemBackground(this));
        carte.PointerExited += (s, e) => carte.Background =
            TortadorUI.Brush(ThemePalette.CardBackground(this));
        return carte;
    }

    /// <summary>
    /// Coming back from this page by Back reloads the team in OnNavigatedTo.
    /// </summary>
    private void OnAjouterClick(object sender, RoutedEventArgs e)
        => Frame.Navigate(typeof(AjouterEmployePage));

    // ------------------------------------------------------------------ cabinet

    private void RemplirCabinet()
    {
        // Must stay true until the boxes' TextChanged events, raised asynchronously, have run, and
        // be reset afterwards, otherwise later user edits would be ignored.
        _chargementCabinet = true;
        var s = SettingsStore.Current;
        // An empty or null saved name falls back to the cabinet name held by AuthManager.
        CabinetNomBox.Text = string.IsNullOrEmpty(s.CabinetNom) ? AuthManager.Shared.NomCabinet : s.CabinetNom;
        CabinetSiretBox.Text = s.CabinetSiret;
        CabinetTvaBox.Text = s.CabinetTva;
        CabinetAdresseBox.Text = s.CabinetAdresse;
        CabinetTelephoneBox.Text = s.CabinetTelephone;
        CabinetEmailBox.Text = s.CabinetEmail;
        // Queued behind those events, at low priority, so they still find the flag set.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => _chargementCabinet = false);
    }

    /// <summary>
    /// Whichever box changed, all six values are written back, so the settings always mirror the
    /// whole form.
    /// </summary>
    private async void OnCabinetFieldChanged(object sender, TextChangedEventArgs e)
    {
        if (_chargementCabinet) return;
        var s = SettingsStore.Current;
        s.CabinetNom = CabinetNomBox.Text;
        s.CabinetSiret = CabinetSiretBox.Text;
        s.CabinetTva = CabinetTvaBox.Text;
        s.CabinetAdresse = CabinetAdresseBox.Text;
        s.CabinetTelephone = CabinetTelephoneBox.Text;
        s.CabinetEmail = CabinetEmailBox.Text;
        // Runs after every keystroke once loading is over, so each change is saved at once.
        await SettingsStore.SaveAsync();
    }
}
