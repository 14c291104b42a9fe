/*
 * Hosts the app shell: a sidebar menu built from the items the current role may see, and a content
 * frame that shows the page chosen from that menu. On load it fills the role badge and logo,
 * builds the menu, starts loading the cabinet's clients and dossiers without waiting for them, and
 * opens the dashboard. Each sidebar entry is a Border that is registered in a dictionary by its
 * item and reacts to hover and tap. The hover handlers and the tap handler share the
 * selected-border field, so hovering never erases the selection highlight. Other pages can move
 * the shell to a sidebar item through the static instance.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>
/// Coquille principale : barre latérale + zone contenu.
/// Les pages sont instanciées à la demande lors de la navigation.
/// </summary>
public sealed partial class ShellPage : Page
{
    // Expose la page courante pour permettre la navigation depuis d'autres pages
    public static ShellPage? Courant { get; private set; }

    /// <summary>
    /// Shared singletons, so every page that reads these stores sees the same session and loaded
    /// data.
    /// </summary>
    private readonly AuthManager _auth = AuthManager.Shared;
    private readonly ClientStore _clientStore = ClientStore.Shared;
    private readonly DossierStore _dossierStore = DossierStore.Shared;
    private Border? _selectedButton;
    /// <summary>
    /// Maps each displayed sidebar item to its Border so that NaviguerVers can select it
    /// programmatically; items the role may not see are never added.
    /// </summary>
    private readonly Dictionary<SidebarItem, Border> _boutonsParItem = new();

    public ShellPage()
    {
        InitializeComponent();
        // Set on each construction, so it refers to the most recently created shell.
        Courant = this;
        Loaded += OnLoaded;
    }

    /// <summary>Navigue vers un élément de sidebar.</summary>
    public void NaviguerVers(SidebarItem item)
    {
        // Items missing from the menu, because the role is not allowed to see them, are ignored
        // without navigating.
        if (_boutonsParItem.TryGetValue(item, out var border))
            OnMenuItemTapped(border, item);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Known role codes get a display label, for example "rh" becomes "RH"; any other code is
        // shown unchanged.
        RoleBadge.Text = _auth.Role switch { "gerant" => "Gérant", "comptable" => "Comptable", "rh" => "RH", "stagiaire" => "Stagiaire", _ => _auth.Role };
        TortadorUI.AppliquerLogo(this, LogoImage, 128);
        BuildMenu();

        // Charger les données du cabinet (clients, dossiers)
        if (_auth.IsSessionReady && !string.IsNullOrEmpty(_auth.CabinetId))
        {
            _dossierStore.SetCabinetId(_auth.CabinetId);
            // Both loads are started without being awaited, so the dashboard opens immediately and
            // exceptions from these tasks are not observed here.
            _ = _clientStore.ChargerAsync();
            _ = _dossierStore.ChargerAsync(_auth.CabinetId);
        }

        ContentFrame.Navigate(typeof(DashboardPage));
    }

    /// <summary>
    /// Reconstruit le menu latéral selon la liste autorisée du rôle (SidebarItemInfo.EstAutorise).
    /// </summary>
    private void BuildMenu()
    {
        // Both the panel and the dictionary are cleared, so a rebuild leaves no stale buttons or
        // mappings.
        MenuPanel.Children.Clear();
        _boutonsParItem.Clear();
        var role = _auth.Role;
        var autorises = SidebarItemInfo.AllItems.Where(i => i.EstAutorise(role)).ToList();

        foreach (var section in SidebarItemInfo.SectionOrder)
        {
            var items = autorises.Where(i => i.Section() == section).ToList();
            // Sections with no allowed item get no header.
            if (items.Count == 0) continue;
            // Entête de section
            MenuPanel.Children.Add(new TextBlock
            {
                Text = section,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(ThemePalette.TextTertiary(this)),
                Margin = new Thickness(10, section == SidebarItemInfo.SectionOrder[0] ? 4 : 20, 0, 8)
            });
            foreach (var item in items)
                MenuPanel.Children.Add(BuildMenuItem(item));
        }
    }

    private Border BuildMenuItem(SidebarItem item)
    {
        // Only the Dashboard entry starts highlighted, matching the page opened in OnLoaded.
        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 9, 10, 9),
            Tag = item,
            Background = new SolidColorBrush(item == SidebarItem.Dashboard
                ? ThemePalette.SelectedItemBackground(this)
                : Microsoft.UI.Colors.Transparent)
        };

        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Icône dans une pastille arrondie (taille 28, coin 8, fond = couleur de l'icône en transparence)
        var iconColor = ColorFromHex(item.ColorHex());
        var iconBox = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(38, iconColor.R, iconColor.G, iconColor.B))
        };
        var icon = new FontIcon
        {
            Glyph = item.Glyph(),
            FontSize = 13,
            Foreground = new SolidColorBrush(iconColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconBox.Child = icon;
        Grid.SetColumn(iconBox, 0);

        var label = new TextBlock
        {
            Text = item.Label(),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            FontWeight = item == SidebarItem.Dashboard ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(label, 1);

        grid.Children.Add(iconBox);
        grid.Children.Add(label);
        border.Child = grid;

        // Survol / sélection
        border.PointerEntered += (_, _) =>
        {
            // The selected entry keeps its highlight while the pointer is over it.
            if (border != _selectedButton)
                border.Background = new SolidColorBrush(ThemePalette.HoverOverlay(this));
        };
        border.PointerExited += (_, _) =>
        {
            if (border != _selectedButton)
                border.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        };
        // Taps go through the same path as NaviguerVers, so manual and programmatic navigation
        // highlight entries in the same way.
        border.Tapped += (_, _) => OnMenuItemTapped(border, item);

        // Seeds the selection so the first tap can clear the Dashboard highlight.
        if (item == SidebarItem.Dashboard) _selectedButton = border;
        _boutonsParItem[item] = border;
        return border;
    }

    private void OnMenuItemTapped(Border border, SidebarItem item)
    {
        // Désélectionner l'ancien, sélectionner le nouveau
        if (_selectedButton is not null)
            _selectedButton.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

        // The new highlight is applied after the old one is cleared, so tapping the
        // already-selected entry keeps it highlighted.
        border.Background = new SolidColorBrush(ThemePalette.SelectedItemBackground(this));
        _selectedButton = border;

        // Navigation vers la page correspondante
        Type page = item switch
        {
            SidebarItem.Dashboard => typeof(DashboardPage),
            SidebarItem.Clients => typeof(ClientListPage),
            SidebarItem.Dossiers => typeof(DossierListPage),
            SidebarItem.Appels => typeof(AppelsPage),
            SidebarItem.Messages => typeof(MessagesPage),
            SidebarItem.Echeances => typeof(EcheancesPage),
            SidebarItem.Taches => typeof(TachesPage),
            SidebarItem.Facturation => typeof(FacturationPage),
            SidebarItem.Banque => typeof(BanquePage),
            SidebarItem.Tva => typeof(TvaPage),
            SidebarItem.Documents => typeof(DocumentsPage),
            SidebarItem.Reporting => typeof(ReportingPage),
            SidebarItem.Cabinet => typeof(OrganisationPage),
            SidebarItem.Parametres => typeof(ParametresPage),
            _ => typeof(DashboardPage)
        };
        ContentFrame.Navigate(page);
    }

    private static Windows.UI.Color ColorFromHex(string hex)
    {
        // Expects six hex digits after an optional '#'; for example, "#FF8000" gives r=255, g=128
        // and b=0 with alpha fixed at 255. Fewer than six digits makes Substring throw.
        hex = hex.TrimStart('#');
        byte r = Convert.ToByte(hex.Substring(0, 2), 16);
        byte g = Convert.ToByte(hex.Substring(2, 2), 16);
        byte b = Convert.ToByte(hex.Substring(4, 2), 16);
        return Windows.UI.Color.FromArgb(255, r, g, b);
    }
}
