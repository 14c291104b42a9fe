/*
 * Builds the dashboard page entirely in code. When the page loads, it shows a time-based greeting,
 * today's French date and the cabinet name. It then draws zero-count KPI cards and empty status
 * columns. If a cabinet id is present, it fetches clients and dossiers together and redraws the
 * KPIs and the four status columns from the results. The KPI counts and the columns both go
 * through Filtrer, so they group statuses the same way. Tapping a KPI card switches the shell
 * section, and tapping a dossier row opens its detail page through DossierStore.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Globalization;
using LanmeZa.Models;
using LanmeZa.Services;
using WinUIColor = Windows.UI.Color;

namespace LanmeZa.Views;

public sealed partial class DashboardPage : Page
{
    /// <summary>
    /// Supplies the French day and month names for the date line and the casing rule used when
    /// capitalising it.
    /// </summary>
    private static readonly CultureInfo Fr = new("fr-FR");
    private readonly AuthManager _auth = AuthManager.Shared;
    private readonly SupabaseClient _client = SupabaseClient.Shared;

    public DashboardPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Salutation + date
        string prenom = _auth.Prenom;
        // Hours 0–11 give "Bonjour", 12–17 give "Bon après-midi" and 18–23 give "Bonsoir". An
        // empty first name drops the comma, so the greeting reads "Bonjour 👋".
        int hour = DateTime.Now.Hour;
        string salutCore = string.IsNullOrEmpty(prenom) ? "" : $", {prenom}";
        GreetingText.Text = hour < 12 ? $"Bonjour{salutCore} 👋"
            : hour < 18 ? $"Bon après-midi{salutCore} 👋" : $"Bonsoir{salutCore} 👋";
        string dateStr = DateTime.Now.ToString("dddd d MMMM yyyy", Fr);
        // French day names come out in lower case, so only the first character is raised: "lundi
        // …" becomes "Lundi …". This format never yields an empty string, so indexing [0] is fine.
        DateText.Text = char.ToUpper(dateStr[0], Fr) + dateStr[1..];
        CabinetText.Text = _auth.NomCabinet;
        CabinetBadge.Visibility = string.IsNullOrEmpty(_auth.NomCabinet) ? Visibility.Collapsed : Visibility.Visible;

        // The placeholders appear straight away and stay in place when there is no cabinet or the
        // fetch below fails.
        BuildKpis(0, 0, 0, 0);
        BuildColonnes(new List<DossierDash>());

        // Without a cabinet id nothing is queried and the loading ring is never shown.
        if (string.IsNullOrEmpty(_auth.CabinetId)) return;

        LoadingRing.IsActive = true;
        LoadingRing.Visibility = Visibility.Visible;
        try
        {
            // Both requests start before either is awaited, so they run at the same time; awaiting
            // them one after the other only collects the results.
            var clientsTask = _client.SelectAsync<ClientSupabase>("clients", "*",
                new Dictionary<string, string> { ["cabinet_id"] = _auth.CabinetId! });
            var dossiersTask = _client.SelectAsync<DossierDash>("dossiers", "id,titre,statut,responsable",
                new Dictionary<string, string> { ["cabinet_id"] = _auth.CabinetId! });
            var clients = await clientsTask;
            var dossiers = await dossiersTask;

            // Using the same Filtrer as the columns keeps the Urgents and Terminés cards equal to
            // the matching column badges.
            int nbUrgents = Filtrer(dossiers, "urgent").Count;
            int nbTermines = Filtrer(dossiers, "termine").Count;
            BuildKpis(clients.Count, dossiers.Count, nbUrgents, nbTermines);
            BuildColonnes(dossiers);
            UrgentBadge.Visibility = nbUrgents > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Adds an "s" only above one: 1 gives "1 urgent" and 3 gives "3 urgents". At 0 the
            // badge is collapsed anyway.
            UrgentText.Text = $"{nbUrgents} urgent{(nbUrgents > 1 ? "s" : "")}";
        }
        catch { /* silencieux */ }
        finally
        {
            // Runs on success and on any failure. Errors are swallowed by the empty catch, so a
            // failed load just leaves the zero placeholders.
            LoadingRing.IsActive = false;
            LoadingRing.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Each key matches both the stored code and the French label, for example "termine" or
    /// "Terminé". An unknown key gives an empty list. A dossier whose status fits none of the four
    /// keys still counts in the Dossiers total but appears in no column.
    /// </summary>
    private static List<DossierDash> Filtrer(List<DossierDash> dossiers, string cle) => cle switch
    {
        "en_cours" => dossiers.Where(d => d.Statut is "en_cours" or "En cours").ToList(),
        "en_attente" => dossiers.Where(d => d.Statut is "en_attente" or "En attente").ToList(),
        "urgent" => dossiers.Where(d => d.Statut is "urgent" or "Urgent").ToList(),
        "termine" => dossiers.Where(d => d.Statut is "termine" or "Terminé").ToList(),
        _ => new List<DossierDash>(),
    };

    // ---------------------- KPIs ----------------------
    private void BuildKpis(int clients, int dossiers, int urgents, int termines)
    {
        // OnLoaded calls this twice, so clearing first replaces the placeholder cards instead of
        // stacking new ones after them.
        KpiGrid.Children.Clear();
        // The first argument is the KpiGrid column. The Urgents and Terminés cards lead to the
        // same Dossiers section as the Dossiers card.
        Kpi(0, "\uE716", clients, "Clients", "#1AA3A6", SidebarItem.Clients);
        Kpi(1, "\uE8B7", dossiers, "Dossiers", "#4A8FD9", SidebarItem.Dossiers);
        Kpi(2, "\uE7BA", urgents, "Urgents", "#FF3B30", SidebarItem.Dossiers);
        Kpi(3, "\uE73E", termines, "Terminés", "#33C759", SidebarItem.Dossiers);
    }

    private void Kpi(int colonne, string glyph, int valeur, string titre, string couleurHex, SidebarItem cible)
    {
        // One colour drives the whole card: the icon background at 0.14 alpha, the border at 0.2
        // and the hover fill at 0.1.
        var couleur = TortadorUI.Hex(couleurHex);

        var pile = new StackPanel { Spacing = 10 };
        var icone = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Left,
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.14)),
            Child = new FontIcon { Glyph = glyph, FontSize = 16, Foreground = TortadorUI.Brush(couleur), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        pile.Children.Add(icone);
        pile.Children.Add(new TextBlock { Text = valeur.ToString(CultureInfo.InvariantCulture), FontSize = 34, FontWeight = FontWeights.Bold });
        pile.Children.Add(new TextBlock { Text = titre, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });

        // Kept in a variable so PointerExited can restore exactly the background the card was
        // built with.
        var fondNormal = TortadorUI.Brush(ThemePalette.CardBackground(this));
        var carte = new Border
        {
            Padding = new Thickness(18), CornerRadius = new CornerRadius(16), Background = fondNormal,
            BorderBrush = TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.2)), BorderThickness = new Thickness(1),
            Child = pile
        };
        carte.PointerEntered += (_, _) => carte.Background = TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.1));
        carte.PointerExited += (_, _) => carte.Background = fondNormal;
        // If no shell page is current, the tap does nothing.
        carte.Tapped += (_, _) => ShellPage.Courant?.NaviguerVers(cible);
        Grid.SetColumn(carte, colonne);
        KpiGrid.Children.Add(carte);
    }

    // ---------------------- Colonnes dossiers ----------------------
    private void BuildColonnes(List<DossierDash> dossiers)
    {
        // Cleared for the same reason as in BuildKpis, since this also runs once empty and again
        // with data.
        ColonnesGrid.Children.Clear();
        // The array order sets the column index, 0 to 3, left to right.
        var colonnes = new (string Titre, string Cle, string CouleurHex)[]
        {
            ("En attente", "en_attente", "#FF9500"),
            ("En cours", "en_cours", "#1AA3A6"),
            ("Urgents", "urgent", "#FF3B30"),
            ("Terminés", "termine", "#33C759"),
        };
        for (int i = 0; i < colonnes.Length; i++)
        {
            var (titre, cle, couleurHex) = colonnes[i];
            var bloc = Colonne(titre, couleurHex, Filtrer(dossiers, cle));
            Grid.SetColumn(bloc, i);
            ColonnesGrid.Children.Add(bloc);
        }
    }

    private Border Colonne(string titre, string couleurHex, List<DossierDash> dossiers)
    {
        var couleur = TortadorUI.Hex(couleurHex);

        var pile = new StackPanel { Spacing = 12 };
        var entete = new Grid();
        entete.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        entete.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titreEntete = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titreEntete.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = TortadorUI.Brush(couleur), VerticalAlignment = VerticalAlignment.Center });
        titreEntete.Children.Add(new TextBlock { Text = titre, FontSize = 13, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(titreEntete, 0);
        entete.Children.Add(titreEntete);
        var badge = new Border
        {
            Padding = new Thickness(7, 3, 7, 3), CornerRadius = new CornerRadius(9),
            Background = TortadorUI.Brush(couleur),
            Child = new TextBlock { Text = dossiers.Count.ToString(CultureInfo.InvariantCulture), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = TortadorUI.Brush(Microsoft.UI.Colors.White) }
        };
        Grid.SetColumn(badge, 1);
        entete.Children.Add(badge);
        pile.Children.Add(entete);
        pile.Children.Add(TortadorUI.Divider(this, 0));

        // An empty status shows a centred "Aucun dossier" note instead of an empty scroll area.
        if (dossiers.Count == 0)
        {
            pile.Children.Add(new TextBlock { Text = "Aucun dossier", FontSize = 12, Margin = new Thickness(0, 16, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Center, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) });
        }
        else
        {
            var lignes = new StackPanel();
            foreach (var dossier in dossiers)
                lignes.Children.Add(LigneDossier(dossier));
            // Capping the height at 360 makes a long column scroll inside its card instead of
            // stretching the whole row.
            var defilement = new ScrollViewer { MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = lignes };
            pile.Children.Add(defilement);
        }

        var carte = new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(16) };
        carte.VerticalAlignment = VerticalAlignment.Top;
        carte.Background = TortadorUI.Brush(ThemePalette.CardBackground(this));
        carte.BorderBrush = TortadorUI.Brush(ThemePalette.CardBorder(this));
        carte.BorderThickness = new Thickness(1);
        carte.Child = pile;
        return carte;
    }

    private StackPanel LigneDossier(DossierDash dossier)
    {
        var pile = new StackPanel { Spacing = 2 };
        pile.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(dossier.Titre) ? "Sans titre" : dossier.Titre,
            FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The responsible-person line is left out when blank, so rows can differ in height.
        if (!string.IsNullOrWhiteSpace(dossier.Responsable))
        {
            pile.Children.Add(new TextBlock
            {
                Text = dossier.Responsable, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this))
            });
        }

        var ligne = new Border { Padding = new Thickness(6, 8, 6, 8), CornerRadius = new CornerRadius(8), Child = pile };
        ligne.PointerEntered += (_, _) => ligne.Background = TortadorUI.Brush(ThemePalette.HoverOverlay(this));
        // Clearing to null returns the row to transparent, showing the card behind it.
        ligne.PointerExited += (_, _) => ligne.Background = null;
        // Only the id is captured. The detail page receives the store's full dossier, not this
        // lighter dashboard row.
        ligne.Tapped += (_, _) => OuvrirDossier(dossier.Id);

        var conteneur = new StackPanel();
        conteneur.Children.Add(ligne);
        conteneur.Children.Add(TortadorUI.Divider(this, 0));
        return conteneur;
    }

    private async void OuvrirDossier(string dossierId)
    {
        var store = DossierStore.Shared;
        // The store is loaded only when it is empty and a cabinet id exists. A store that is
        // filled but stale is searched as it stands.
        if (store.Dossiers.Count == 0 && !string.IsNullOrEmpty(_auth.CabinetId))
            await store.ChargerAsync(_auth.CabinetId!);
        // If no dossier with this id is found, the user is sent to the Dossiers list instead of a
        // detail page.
        var dossier = store.Dossiers.FirstOrDefault(d => d.Id == dossierId);
        if (dossier is not null)
            Frame.Navigate(typeof(DossierDetailPage), dossier);
        else
            ShellPage.Courant?.NaviguerVers(SidebarItem.Dossiers);
    }
}
