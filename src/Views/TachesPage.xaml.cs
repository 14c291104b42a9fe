/*
 * Renders a month calendar of tasks and appointments, plus the list of entries for one selected
 * day, and lets the user filter tasks by status and open forms or dialogs. The page keeps three
 * pieces of state: the displayed month, the selected day and the status filter. Every tap or
 * button changes one of them and then calls BuildCalendrier and/or AfficherJourSelectionne, which
 * rebuild their part of the UI from scratch using the two shared stores. Loading subscribes to
 * appointment changes and starts polling, and unloading undoes both. Task deadlines are strings,
 * so every date comparison goes through ParseDate.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class TachesPage : Page
{
    /// <summary>
    /// French culture used for month and day names and for time formatting; these names come out
    /// lower-case, which is why titles are capitalised by hand.
    /// </summary>
    private static readonly CultureInfo Fr = new("fr-FR");
    /// <summary>
    /// Shared store instances, so task and appointment lists loaded elsewhere are visible here and
    /// survive page re-creation.
    /// </summary>
    private readonly TacheStore _store = TacheStore.Shared;
    private readonly RdvStore _rdvStore = RdvStore.Shared;

    /// <summary>
    /// Always the first day of a month at midnight; AddMonths on day 1 keeps it on day 1, so month
    /// navigation never drifts.
    /// </summary>
    private DateTime _moisAffiche = new(DateTime.Now.Year, DateTime.Now.Month, 1);
    /// <summary>
    /// Compared only through .Date; month navigation leaves it alone, so it can point outside the
    /// displayed month.
    /// </summary>
    private DateTime _jourSelectionne = DateTime.Now.Date;
    /// <summary>
    /// Must hold one of the Filtres labels; FiltreCorrespond treats "Tous" and any unknown value as
    /// "show everything".
    /// </summary>
    private string _filtre = "Tous";

    /// <summary>
    /// Monday-first order, matching the lundi = 0 offset computed in BuildCalendrier.
    /// </summary>
    private static readonly string[] JoursSemaine = { "Lun", "Mar", "Mer", "Jeu", "Ven", "Sam", "Dim" };
    /// <summary>
    /// Each label is both the chip text and the filter key; "Terminées" is plural here but maps to
    /// the singular status "Terminée".
    /// </summary>
    private static readonly string[] Filtres = { "Tous", "À faire", "En cours", "Terminées" };

    public TachesPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // The weekday header and filter chips do not depend on store data, so they are built once
        // here rather than on each load.
        BuildJoursSemaineHeader();
        BuildFiltres();
    }

    /// <summary>
    /// async void event handler: anything thrown after the try block, for example by the
    /// appointment load, is not caught here.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribed before any loading, so every RdvsChanges raised while the page is shown
        // triggers a rebuild.
        _rdvStore.RdvsChanges += OnRdvsChanges;
        try
        {
            // Tasks are fetched only when the shared store is empty, so revisiting the page reuses
            // what is already loaded; load errors are swallowed and the page renders whatever the
            // store holds.
            if (_store.Taches.Count == 0)
                await _store.ChargerAsync();
        }
        catch { }
        // First render shows tasks immediately; appointments fetched below reach the calendar only
        // through the OnRdvsChanges handler, since no rebuild follows the appointment load here.
        BuildCalendrier();
        AfficherJourSelectionne();

        // Without a cabinet id, no appointments are loaded or polled and only tasks are shown.
        var cabinetId = AuthManager.Shared.CabinetId;
        if (!string.IsNullOrEmpty(cabinetId))
        {
            await _rdvStore.ChargerAsync(cabinetId);
            _rdvStore.DemarrerPolling(cabinetId);
        }
    }

    /// <summary>
    /// Mirrors OnLoaded so the shared store stops polling and stops calling back into a page that
    /// is no longer shown.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _rdvStore.RdvsChanges -= OnRdvsChanges;
        _rdvStore.ArreterPolling();
    }

    /// <summary>
    /// Posts the rebuild onto the page's dispatcher queue, so the UI tree is touched on the UI
    /// thread whichever thread raises the event.
    /// </summary>
    private void OnRdvsChanges(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            BuildCalendrier();
            AfficherJourSelectionne();
        });

    // MARK: - Filtres

    private void BuildFiltres()
    {
        // All chips are rebuilt on each selection change; old chips and their Tapped handlers are
        // discarded with them.
        FiltrePanel.Children.Clear();

        foreach (var filtre in Filtres)
        {
            // The selected chip gets a teal background and white semibold text; the others use
            // theme card colours.
            var selected = _filtre == filtre;
            var border = new Border
            {
                Padding = new Thickness(12, 5, 12, 5),
                CornerRadius = new CornerRadius(12),
                Background = selected
                    ? TortadorUI.Brush(TortadorUI.TealHex)
                    : TortadorUI.Brush(ThemePalette.CardBackground(this)),
                BorderBrush = TortadorUI.Brush(ThemePalette.CardBorder(this)),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = filtre,
                    FontSize = 11,
                    FontWeight = selected ? FontWeights.SemiBold : FontWeights.Medium,
                    Foreground = selected ? TortadorUI.Brush(Colors.White) : TortadorUI.Brush(ThemePalette.TextPrimary(this))
                }
            };

            // foreach gives each iteration its own filtre variable, so each chip's handler sets
            // its own label.
            border.Tapped += (_, _) =>
            {
                _filtre = filtre;
                // Chips are rebuilt to move the highlight; the calendar is not rebuilt because its
                // dots ignore the status filter.
                BuildFiltres();
                AfficherJourSelectionne();
            };

            FiltrePanel.Children.Add(border);
        }
    }

    // MARK: - Calendrier

    private void BuildJoursSemaineHeader()
    {
        // Cleared first so a repeated call does not stack duplicate labels; column i receives
        // JoursSemaine[i].
        JoursSemaineGrid.Children.Clear();
        for (int i = 0; i < 7; i++)
        {
            var tb = new TextBlock
            {
                Text = JoursSemaine[i],
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                // Secondaire résolu AU RENDU (s'adapte au thème).
                Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this))
            };
            Grid.SetColumn(tb, i);
            JoursSemaineGrid.Children.Add(tb);
        }
    }

    /// <summary>
    /// Rebuilds the title, the Today button, the grid's rows and columns and every cell, reading
    /// the stores through ConstruireCache.
    /// </summary>
    private void BuildCalendrier()
    {
        var moisStr = _moisAffiche.ToString("MMMM yyyy", Fr);
        // Capitalises only the first character, e.g. "mars …" becomes "Mars …".
        MoisText.Text = char.ToUpper(moisStr[0], Fr) + moisStr[1..];

        var estMoisActuel = _moisAffiche.Year == DateTime.Now.Year
                         && _moisAffiche.Month == DateTime.Now.Month;
        // The Today button only shows when another month is displayed.
        AujourdhuiButton.Visibility = estMoisActuel
            ? Visibility.Collapsed : Visibility.Visible;

        // Rows and columns are cleared as well as children because the row count varies between 4
        // and 6 from month to month.
        CalendrierGrid.Children.Clear();
        CalendrierGrid.RowDefinitions.Clear();
        CalendrierGrid.ColumnDefinitions.Clear();

        // 7 colonnes
        for (int i = 0; i < 7; i++)
            CalendrierGrid.ColumnDefinitions.Add(new ColumnDefinition());

        var premierJour = new DateTime(_moisAffiche.Year, _moisAffiche.Month, 1);
        // DayOfWeek has Sunday = 0; adding 6 mod 7 makes Monday 0 and Sunday 6, e.g. a month
        // starting on Wednesday (3) gives (3+6)%7 = 2 leading empty cells.
        int offsetDepart = ((int)premierJour.DayOfWeek + 6) % 7; // lundi = 0
        int nbJours      = DateTime.DaysInMonth(_moisAffiche.Year, _moisAffiche.Month);
        // Rows needed to fit the leading blanks plus the days, e.g. offset 6 with 31 days gives
        // ceil(37/7) = 6 rows, and offset 0 with 28 days gives 4.
        int nbLignes     = (int)Math.Ceiling((offsetDepart + nbJours) / 7.0);

        for (int i = 0; i < nbLignes; i++)
            CalendrierGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });

        // Built once per render so each cell does a dictionary lookup instead of scanning both
        // stores.
        var evenementsParJour = ConstruireCache();

        for (int i = 0; i < nbLignes * 7; i++)
        {
            // Maps a cell index to a day number, e.g. with offset 2, cells 0 and 1 give -1 and 0
            // (empty) and cell 2 gives day 1.
            int jourCalcule = i - offsetDepart + 1;
            FrameworkElement cell;

            if (jourCalcule < 1 || jourCalcule > nbJours)
            {
                cell = CelluleVide();
            }
            else
            {
                var date = new DateTime(_moisAffiche.Year, _moisAffiche.Month, jourCalcule);
                // Days with no entries get an empty list and therefore no dots.
                evenementsParJour.TryGetValue(date, out var prioritesJour);
                cell = CelluleJour(date, prioritesJour ?? new List<string>());
            }

            // Cells are placed row-major: index 9 goes to row 1, column 2.
            Grid.SetRow(cell, i / 7);
            Grid.SetColumn(cell, i % 7);
            CalendrierGrid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Groups entries by local calendar day: each task adds its priority (defaulting to "Normale")
    /// and each appointment adds the "RDV" marker. Tasks are added first, so when a day has more
    /// than three entries the visible dots favour tasks.
    /// </summary>
    private Dictionary<DateTime, List<string>> ConstruireCache()
    {
        var cache = new Dictionary<DateTime, List<string>>();

        foreach (var t in _store.Taches)
        {
            // Tasks whose deadline is missing or unparseable never appear in the calendar.
            if (ParseDate(t.Deadline) is not DateTime d) continue;
            var key = d.Date;
            // Creates the day's list on its first entry and stores it in the cache in the same
            // expression.
            if (!cache.TryGetValue(key, out var liste))
                cache[key] = liste = new List<string>();
            liste.Add(string.IsNullOrEmpty(t.Priorite) ? "Normale" : t.Priorite);
        }

        foreach (var rdv in _rdvStore.Rdvs)
        {
            // Appointments without a day are skipped.
            if (rdv.DateJour is not DateTime d) continue;
            var key = d.Date;
            if (!cache.TryGetValue(key, out var liste))
                cache[key] = liste = new List<string>();
            liste.Add("RDV");
        }

        return cache;
    }

    /// <summary>
    /// Filler cell outside the month: a faint border only, with no handlers, so it cannot be
    /// selected.
    /// </summary>
    private Border CelluleVide() => new()
    {
        BorderBrush = TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.CardBorder(this), 0.45)),
        BorderThickness = new Thickness(0.5)
    };

    /// <summary>
    /// The flags below are captured by the handlers at build time; this holds because every
    /// selection change rebuilds the whole grid.
    /// </summary>
    private Border CelluleJour(DateTime date, List<string> priorites)
    {
        var teal = TortadorUI.Hex(TortadorUI.TealHex);
        var estSelectionne = date.Date == _jourSelectionne.Date;
        var estAujourdhui   = date.Date == DateTime.Today;
        var estWeekend = date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

        var content = new StackPanel { Spacing = 5, Margin = new Thickness(8, 7, 8, 7) };

        // Today shows its number in a filled teal circle; other days use plain text of the same
        // 22px height so the rows line up.
        if (estAujourdhui)
        {
            var jourBg = new Border
            {
                Width  = 22, Height = 22,
                CornerRadius = new CornerRadius(11),
                Background   = TortadorUI.Brush(teal),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = date.Day.ToString(CultureInfo.InvariantCulture),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = TortadorUI.Brush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            content.Children.Add(jourBg);
        }
        else
        {
            // Weekend text uses secondary -> per-theme, resolved at render.
            content.Children.Add(new TextBlock
            {
                Text = date.Day.ToString(CultureInfo.InvariantCulture),
                FontSize = 12,
                Height = 22,
                Foreground = estWeekend ? TortadorUI.Brush(ThemePalette.TextSecondary(this)) : TortadorUI.Brush(ThemePalette.TextPrimary(this))
            });
        }

        // At most three dots are drawn, then a counter, e.g. five entries give three dots and
        // "+2".
        if (priorites.Count > 0)
        {
            var dotsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3
            };
            foreach (var p in priorites.Take(3))
                dotsPanel.Children.Add(new Ellipse
                {
                    Width = 6, Height = 6,
                    Fill = TortadorUI.Brush(CouleurPrioriteHex(p)),
                    VerticalAlignment = VerticalAlignment.Center
                });

            if (priorites.Count > 3)
                dotsPanel.Children.Add(new TextBlock
                {
                    Text = $"+{priorites.Count - 3}",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
                    VerticalAlignment = VerticalAlignment.Center
                });

            content.Children.Add(dotsPanel);
        }

        // Background precedence is selected, then weekend, then transparent; PointerExited repeats
        // the same expression to restore it after hover.
        var cellule = new Border
        {
            Background = estSelectionne
                ? TortadorUI.Brush(TortadorUI.WithAlpha(teal, 0.1))
                : estWeekend
                    ? TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.TextSecondary(this), 0.06))
                    : TortadorUI.Brush(Colors.Transparent),
            BorderBrush = estSelectionne
                ? TortadorUI.Brush(TortadorUI.WithAlpha(teal, 0.55))
                : TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.CardBorder(this), 0.45)),
            BorderThickness = new Thickness(estSelectionne ? 1.5 : 0.5),
            Child = content
        };

        // Hover never overrides the selection highlight.
        cellule.PointerEntered += (_, _) =>
        {
            if (!estSelectionne)
                cellule.Background = TortadorUI.Brush(ThemePalette.HoverOverlay(this));
        };
        cellule.PointerExited += (_, _) =>
            cellule.Background = estSelectionne
                ? TortadorUI.Brush(TortadorUI.WithAlpha(teal, 0.1))
                : estWeekend
                    ? TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.TextSecondary(this), 0.06))
                    : TortadorUI.Brush(Colors.Transparent);

        // Selecting rebuilds the entire grid so the old cell loses its highlight and the new one
        // gains it.
        cellule.Tapped += (_, _) =>
        {
            _jourSelectionne = date;
            BuildCalendrier();
            AfficherJourSelectionne();
        };

        // Opens the form with a DateTime parameter, whereas LigneTache opens the same page with a
        // task object.
        cellule.DoubleTapped += (_, _) =>
        {
            _jourSelectionne = date;
            Frame.Navigate(typeof(TacheFormPage), date);
        };

        return cellule;
    }

    // MARK: - Événements du jour

    private void AfficherJourSelectionne()
    {
        // Same manual capitalisation as the month title, applied to the weekday name.
        var texte = _jourSelectionne.ToString("dddd d MMMM", Fr);
        JourSelectionneText.Text = char.ToUpper(texte[0], Fr) + texte[1..];

        // Tasks due on the selected day, narrowed by the status filter and ordered by parsed
        // deadline time.
        var taches = _store.Taches
            .Where(t => ParseDate(t.Deadline) is DateTime d && d.Date == _jourSelectionne.Date)
            .Where(FiltreCorrespond)
            .OrderBy(t => ParseDate(t.Deadline))
            .ToList();

        // Appointments ignore the status filter and are always listed after the tasks.
        var rdvs = _rdvStore.RdvsPourJour(_jourSelectionne);
        var total = taches.Count + rdvs.Count;
        // Pluralises by hand: 1 gives "1 événement", 3 gives "3 événements".
        NombreEvenementsText.Text = total == 0 ? "Aucun événement" : $"{total} événement{(total > 1 ? "s" : "")}";

        EvenementsPanel.Children.Clear();
        foreach (var t in taches)
            EvenementsPanel.Children.Add(LigneTache(t));
        foreach (var rdv in rdvs)
            EvenementsPanel.Children.Add(LigneRdv(rdv));

        // Shows either the placeholder or the list, never both.
        var isEmpty = taches.Count == 0 && rdvs.Count == 0;
        AucunEvenementPanel.Visibility = isEmpty
            ? Visibility.Visible : Visibility.Collapsed;
        EvenementsPanel.Visibility = isEmpty
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private Border LigneTache(TacheSupabase tache)
    {
        // An empty status is displayed as "À faire"; the same value drives the strike-through and
        // the status pill.
        var statut = string.IsNullOrEmpty(tache.Statut) ? "À faire" : tache.Statut;
        var terminee = statut == "Terminée";
        var priorite = string.IsNullOrEmpty(tache.Priorite) ? "Normale" : tache.Priorite;

        var grid = new Grid
        {
            ColumnSpacing = 10,
            Padding = new Thickness(10, 9, 10, 9)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var barre = new Border
        {
            Width = 3,
            Margin = new Thickness(0, 4, 0, 4),
            CornerRadius = new CornerRadius(2),
            Background = TortadorUI.Brush(CouleurPrioriteHex(priorite))
        };
        Grid.SetColumn(barre, 0);

        var contenu = new StackPanel { Spacing = 3 };
        var titre = new TextBlock
        {
            Text = tache.TitreAffiche,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = terminee ? TortadorUI.Brush(ThemePalette.TextSecondary(this)) : TortadorUI.Brush(ThemePalette.TextPrimary(this))
        };
        // Strike-through applies only when the application resource exists and is a Style;
        // otherwise a finished task just uses the secondary colour.
        if (terminee && Application.Current.Resources["TexteBarreStyle"] is Style style)
            titre.Style = style;

        contenu.Children.Add(titre);

        var bas = new Grid();
        bas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bas.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The time row appears only when the deadline parses, and shows local time because
        // ParseDate converts it.
        var heureDeadline = ParseDate(tache.Deadline);
        var heurePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (heureDeadline is not null)
        {
            heurePanel.Children.Add(new FontIcon
            {
                Glyph = "\uE823",
                FontSize = 9,
                Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this))
            });
            heurePanel.Children.Add(new TextBlock
            {
                Text = heureDeadline.Value.ToString("HH:mm", Fr),
                FontSize = 10,
                Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this))
            });
        }
        // Time sits in the star column and the pill in the auto column, pushing the pill to the
        // right edge.
        Grid.SetColumn(heurePanel, 0);

        var pastille = PastilleStatut(statut);
        Grid.SetColumn(pastille, 1);

        bas.Children.Add(heurePanel);
        bas.Children.Add(pastille);
        contenu.Children.Add(bas);

        Grid.SetColumn(contenu, 1);

        grid.Children.Add(barre);
        grid.Children.Add(contenu);

        var carte = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = TortadorUI.Brush(ThemePalette.CardBackground(this)),
            BorderBrush = TortadorUI.Brush(ThemePalette.CardBorder(this)),
            BorderThickness = new Thickness(1),
            Child = grid
        };

        // Hover tints the border teal, and exit restores the theme border.
        carte.PointerEntered += (_, _) =>
            carte.BorderBrush = TortadorUI.Brush(TortadorUI.WithAlpha(TortadorUI.Hex(TortadorUI.TealHex), 0.4));
        carte.PointerExited += (_, _) =>
            carte.BorderBrush = TortadorUI.Brush(ThemePalette.CardBorder(this));
        // Tapping opens the form with the task itself as the navigation parameter.
        carte.Tapped += (_, _) => { Frame.Navigate(typeof(TacheFormPage), tache); };

        return carte;
    }

    /// <summary>
    /// Only the exact status "À faire" gets the muted style; "En cours", "Terminée" and any unknown
    /// status get a solid coloured pill with white content.
    /// </summary>
    private Border PastilleStatut(string statut)
    {
        var estAFaire = statut == "À faire";
        var couleur = statut switch
        {
            "En cours" => TortadorUI.Hex("#FF9500"),
            "Terminée" => TortadorUI.Hex("#1AA3A6"),
            _ => TortadorUI.Hex("#9A9CA3")
        };

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        panel.Children.Add(new FontIcon
        {
            Glyph = statut switch { "En cours" => "", "Terminée" => "", _ => "" },
            FontSize = 9,
            Foreground = estAFaire ? TortadorUI.Brush(ThemePalette.TextSecondary(this)) : TortadorUI.Brush(Colors.White)
        });
        panel.Children.Add(new TextBlock
        {
            Text = statut,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = estAFaire ? TortadorUI.Brush(ThemePalette.TextSecondary(this)) : TortadorUI.Brush(Colors.White)
        });

        return new Border
        {
            Padding = new Thickness(7, 3, 7, 3),
            CornerRadius = new CornerRadius(9),
            Background = estAFaire
                ? TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.TextSecondary(this), 0.25))
                : TortadorUI.Brush(couleur),
            Child = panel
        };
    }

    private Border LigneRdv(RendezVous rdv)
    {
        // Appointment rows use a fixed teal accent instead of a priority colour.
        var teal = TortadorUI.Hex(TortadorUI.TealHex);
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, 9, 10, 9) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var barre = new Border
        {
            Width = 3,
            Margin = new Thickness(0, 4, 0, 4),
            CornerRadius = new CornerRadius(2),
            Background = TortadorUI.Brush(teal)
        };
        Grid.SetColumn(barre, 0);

        var contenu = new StackPanel { Spacing = 3 };

        // Nom + icône
        var nomPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var iconBorder = new Border
        {
            Width = 18, Height = 18,
            CornerRadius = new CornerRadius(9),
            Background = TortadorUI.Brush(teal),
            Child = new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 9,
                Foreground = TortadorUI.Brush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        nomPanel.Children.Add(iconBorder);
        nomPanel.Children.Add(new TextBlock
        {
            Text = rdv.NomAffiche,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center
        });
        contenu.Children.Add(nomPanel);

        // Heure + téléphone
        var infoPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        infoPanel.Children.Add(new FontIcon
        {
            Glyph = "\uE823",
            FontSize = 9,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this))
        });
        infoPanel.Children.Add(new TextBlock
        {
            Text = rdv.Heure,
            FontSize = 10,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this))
        });
        // The phone number and its separator are added only when a number is present.
        if (!string.IsNullOrEmpty(rdv.Telephone))
            infoPanel.Children.Add(new TextBlock
            {
                Text = $"· {rdv.Telephone}",
                FontSize = 10,
                Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this))
            });
        contenu.Children.Add(infoPanel);

        Grid.SetColumn(contenu, 1);

        // Badge Vélia
        var badge = new Border
        {
            Padding = new Thickness(7, 3, 7, 3),
            CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Center,
            Background = TortadorUI.Brush(teal),
            Child = new TextBlock
            {
                Text = "Vélia",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = TortadorUI.Brush(Colors.White)
            }
        };
        // The badge goes in the third, auto-sized column, so the name and info column takes the
        // remaining width.
        Grid.SetColumn(badge, 2);

        grid.Children.Add(barre);
        grid.Children.Add(contenu);
        grid.Children.Add(badge);

        var carte = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = TortadorUI.Brush(ThemePalette.CardBackground(this)),
            BorderBrush = TortadorUI.Brush(TortadorUI.WithAlpha(teal, 0.3)),
            BorderThickness = new Thickness(1),
            Child = grid
        };

        carte.Tapped += async (_, _) =>
        {
            // The page is rebuilt only when the dialog reports a change; dismissing it leaves the
            // UI as is.
            var modifie = await RdvDetailDialog.ShowAsync(this, rdv);
            if (modifie)
            {
                BuildCalendrier();
                AfficherJourSelectionne();
            }
        };

        return carte;
    }

    // MARK: - Helpers

    private static string CouleurPrioriteHex(string priorite) => priorite switch
    {
        "Basse"   => "#9A9CA3",
        "Normale" => "#4A8FD9",
        "Haute"   => "#FF9400",
        "Urgente" => "#FF3B30",
        "RDV"     => "#1AA3A6",
        _ => "#4A8FD9"
    };

    /// <summary>
    /// Compares the raw Statut, so this match does not apply the "À faire" default that LigneTache
    /// uses for display.
    /// </summary>
    private bool FiltreCorrespond(TacheSupabase t) => _filtre switch
    {
        "À faire"   => t.Statut == "À faire",
        "En cours"  => t.Statut == "En cours",
        "Terminées" => t.Statut == "Terminée",
        _ => true
    };

    /// <summary>
    /// Null, empty or unparseable input yields null. AdjustToUniversal turns a string with an
    /// offset into UTC; a string without one stays unspecified, and ToLocalTime then treats it as
    /// UTC, so both end up in local time.
    /// </summary>
    private static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal, out var d) ? d.ToLocalTime() : null;
    }

    // MARK: - Events

    private void OnMoisPrecedentClick(object sender, RoutedEventArgs e)
    {
        // Only the month changes; the selected day and its list stay as they were.
        _moisAffiche = _moisAffiche.AddMonths(-1);
        BuildCalendrier();
    }

    private void OnMoisSuivantClick(object sender, RoutedEventArgs e)
    {
        _moisAffiche = _moisAffiche.AddMonths(1);
        BuildCalendrier();
    }

    private void OnAujourdhuiClick(object sender, RoutedEventArgs e)
    {
        // Resets both the month and the selection, so the day list is refreshed too.
        _moisAffiche = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        _jourSelectionne = DateTime.Today;
        BuildCalendrier();
        AfficherJourSelectionne();
    }

    private void OnAjouterClick(object sender, RoutedEventArgs e)
    {
        // Opens the form for the selected day, even when that day lies outside the displayed
        // month.
        Frame.Navigate(typeof(TacheFormPage), _jourSelectionne);
    }
}
