/*
 * Builds a read-only reporting dashboard from four shared stores of clients, dossiers, tasks and
 * fiscal deadlines. When the page loads it fills any store that is still empty, then runs each
 * section builder in turn. Every builder clears its own panel before adding controls, so calling
 * one again replaces its content rather than appending to it. The deadline window helper feeds
 * both the deadline KPI card and the deadline list, and the period chips hold their selection in a
 * single field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>
/// Vue Reporting / KPIs.
/// </summary>
public sealed partial class ReportingPage : Page
{
    /// <summary>
    /// Shared instances, so data already loaded elsewhere in the app is reused here instead of
    /// being fetched again.
    /// </summary>
    private readonly ClientStore _clientStore = ClientStore.Shared;
    private readonly DossierStore _dossierStore = DossierStore.Shared;
    private readonly TacheStore _tacheStore = TacheStore.Shared;
    private readonly EcheanceStore _echeanceStore = EcheanceStore.Shared;

    /// <summary>
    /// The order of this array sets the row order in the dossier-by-status section, and each entry
    /// is matched exactly against Dossier.Statut.
    /// </summary>
    private static readonly string[] Statuts = { "En cours", "En attente", "Terminé", "Archivé" };
    private static readonly string[] Periodes = { "Ce mois", "Ce trimestre", "Cette année" };
    /// <summary>
    /// Must equal one of the Periodes entries for a chip to show as selected; only BuildPeriodes
    /// reads it.
    /// </summary>
    private string _periode = "Ce mois";

    public ReportingPage()
    {
        InitializeComponent();
        // Data loading and building happen on Loaded rather than in the constructor, so the stores
        // are awaited only once the page is in the visual tree.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// async void, so if a store load throws, the ring is still cleared by the finally block but
    /// none of the Build calls run.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadingRing.IsActive = true;
        try
        {
            // A store that is already populated is not reloaded, so revisiting the page shows the
            // data it already holds.
            if (_clientStore.Clients.Count == 0)
                await _clientStore.ChargerAsync();

            // Dossiers are loaded only when a cabinet id is available; otherwise the list stays
            // empty and the dossier sections show their empty state.
            if (_dossierStore.Dossiers.Count == 0 && !string.IsNullOrEmpty(AuthManager.Shared.CabinetId))
                await _dossierStore.ChargerAsync(AuthManager.Shared.CabinetId);

            if (_tacheStore.Taches.Count == 0)
                await _tacheStore.ChargerAsync();

            if (_echeanceStore.Echeances.Count == 0)
                await _echeanceStore.ChargerAsync();
        }
        finally
        {
            LoadingRing.IsActive = false;
        }

        // Builders run only after every load has finished, because each one reads the store
        // collections synchronously.
        BuildPeriodes();
        BuildKpis();
        BuildDossiersParStatut();
        BuildTachesStats();
        BuildProchainesEcheances();
    }

    // MARK: - Périodes

    private void BuildPeriodes()
    {
        PeriodePanel.Children.Clear();
        foreach (var periode in Periodes)
        {
            // Each click stores the chosen period and rebuilds the chips so the highlight moves to
            // it; no other section is rebuilt here.
            PeriodePanel.Children.Add(TortadorUI.Chip(this, periode, _periode == periode, TortadorUI.TealHex, () =>
            {
                _periode = periode;
                BuildPeriodes();
            }));
        }
    }

    // MARK: - KPI cards

    private void BuildKpis()
    {
        // Counts both the "en_cours" and "En cours" spellings as active.
        var dossiersActifs = _dossierStore.Dossiers.Count(d => d.Statut == "en_cours" || d.Statut == "En cours");
        // Any task whose status is not exactly "Terminée" counts, including tasks with an empty
        // status.
        var tachesCount = _tacheStore.Taches.Count(t => t.Statut != "Terminée");

        KpiPanel.ItemsSource = new[]
        {
            MakeKpiCard("Clients", _clientStore.Clients.Count.ToString(), "total", "#4A90D9"),
            MakeKpiCard("Dossiers actifs", dossiersActifs.ToString(), "en cours", "#FF9500"),
            MakeKpiCard("Tâches", tachesCount.ToString(), "en attente", "#34C759"),
            MakeKpiCard("Échéances", EcheancesProchaines().Count.ToString(), "dans 30 jours", "#FF3B30"),
        };
    }

    // MARK: - Dossiers par statut

    private void BuildDossiersParStatut()
    {
        DossiersStatutPanel.Children.Clear();
        var total = _dossierStore.Dossiers.Count;

        // With no dossiers, every bar would have Maximum 0, so a single placeholder text is shown
        // instead.
        if (total == 0)
        {
            DossiersStatutPanel.Children.Add(new TextBlock { Text = "Aucun dossier", Opacity = 0.6 });
            return;
        }

        foreach (var statut in Statuts)
        {
            // Exact string match, so a dossier whose status is not one of the four Statuts entries
            // appears in no row but still counts in total.
            var count = _dossierStore.Dossiers.Count(d => d.Statut == statut);

            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

            var labelTb = new TextBlock { Text = statut, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(labelTb, 0);

            // Fill is count over total; for example 3 dossiers of 12 fill a quarter of the bar.
            var progressBar = new ProgressBar
            {
                Value = count,
                Maximum = total,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = TortadorUI.Brush(CouleurStatutHex(statut)),
            };
            Grid.SetColumn(progressBar, 1);

            var countTb = new TextBlock { Text = count.ToString(), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(countTb, 2);

            grid.Children.Add(labelTb);
            grid.Children.Add(progressBar);
            grid.Children.Add(countTb);

            DossiersStatutPanel.Children.Add(grid);
        }
    }

    // MARK: - Tâches stats

    private void BuildTachesStats()
    {
        TachesStatPanel.Children.Clear();

        var terminees = _tacheStore.Taches.Count(t => t.Statut == "Terminée");
        var enCours = _tacheStore.Taches.Count(t => t.Statut == "En cours");
        // A task can be counted both here and in the finished or in-progress count, so the three
        // figures need not add up to total.
        var enRetard = _tacheStore.Taches.Count(t => t.EstEnRetard);
        var total = _tacheStore.Taches.Count;

        TachesStatPanel.Children.Add(MakeTacheStat("Terminées", terminees, "#34C759"));
        TachesStatPanel.Children.Add(MakeTacheStat("En cours", enCours, "#4A90D9"));
        TachesStatPanel.Children.Add(MakeTacheStat("En retard", enRetard, "#FF3B30"));

        // Maximum stays at least 1 so the bar never has a zero range; with no tasks it is hidden
        // anyway.
        TachesProgressBar.Maximum = total == 0 ? 1 : total;
        TachesProgressBar.Value = terminees;
        TachesProgressBar.Visibility = total == 0 ? Visibility.Collapsed : Visibility.Visible;

        if (total == 0)
        {
            TachesPourcentageText.Visibility = Visibility.Collapsed;
        }
        else
        {
            // The cast truncates, so 7 finished out of 9 gives 77.7 and shows 77%.
            var pct = (int)((double)terminees / total * 100);
            TachesPourcentageText.Text = $"{pct}% des tâches complétées";
            TachesPourcentageText.Visibility = Visibility.Visible;
        }
    }

    // MARK: - Prochaines échéances

    private void BuildProchainesEcheances()
    {
        ProchainesEcheancesPanel.Children.Clear();
        var prochaines = EcheancesProchaines();

        if (prochaines.Count == 0)
        {
            ProchainesEcheancesPanel.Children.Add(new TextBlock
            {
                Text = "Aucune échéance dans les 30 prochains jours",
                FontSize = 13,
                Opacity = 0.6,
            });
            return;
        }

        // The list shows at most the five nearest deadlines, while the KPI card counts all of
        // them.
        foreach (var echeance in prochaines.Take(5))
        {
            // Small round marker: 8 by 8 with corner radius 4 draws a circle.
            var dot = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
                Background = TortadorUI.Brush(TortadorUI.WithAlpha(TortadorUI.Hex("#FF3B30"), 0.8)),
            };

            var titleTb = new TextBlock
            {
                Text = echeance.TitreAffiche,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var dateTb = new TextBlock
            {
                Text = echeance.DateFormatee,
                FontSize = 11,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var grid = new Grid
            {
                ColumnSpacing = 8,
                Padding = new Thickness(0, 2, 0, 2),
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumn(dot, 0);
            Grid.SetColumn(titleTb, 1);
            Grid.SetColumn(dateTb, 2);

            grid.Children.Add(dot);
            grid.Children.Add(titleTb);
            grid.Children.Add(dateTb);

            ProchainesEcheancesPanel.Children.Add(grid);
        }
    }

    // MARK: - Helpers

    private List<EcheanceFiscaleSupabase> EcheancesProchaines()
    {
        // The window starts at the current time, not midnight, so a deadline earlier today is
        // already excluded.
        var maintenant = DateTime.Now;
        var dans30Jours = maintenant.AddDays(30);

        // Each date is parsed once and paired with its deadline, so the filter and the sort reuse
        // the same value; entries whose date is missing or unparseable are dropped.
        return _echeanceStore.Echeances
            .Select(e => (echeance: e, date: DateEcheance(e)))
            .Where(x => x.date.HasValue && x.date.Value >= maintenant && x.date.Value <= dans30Jours)
            .OrderBy(x => x.date.Value)
            .Select(x => x.echeance)
            .ToList();
    }

    private static DateTime? DateEcheance(EcheanceFiscaleSupabase echeance)
    {
        if (string.IsNullOrEmpty(echeance.DateEcheance)) return null;
        // Parsed with the invariant culture and moved to UTC, so a string carrying an offset
        // becomes an absolute instant, then converted to local time for comparison with
        // DateTime.Now.
        if (!DateTime.TryParse(echeance.DateEcheance, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal, out var date)) return null;
        return date.ToLocalTime();
    }

    /// <summary>
    /// Any status outside the four known ones gets the same grey as "Archivé".
    /// </summary>
    private static string CouleurStatutHex(string statut) => statut switch
    {
        "En cours" => "#4A90D9",
        "En attente" => "#FF9500",
        "Terminé" => "#34C759",
        "Archivé" => "#8E8E93",
        _ => "#8E8E93",
    };

    /// <summary>
    /// Returns a stacked large coloured number above a small dimmed label.
    /// </summary>
    private static StackPanel MakeTacheStat(string label, int count, string colorHex)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock
        {
            Text = count.ToString(),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(ColorFromHex(colorHex)),
        });
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Opacity = 0.7 });
        return panel;
    }

    /// <summary>
    /// The value text is drawn in the full colour, and the card background reuses that colour at
    /// alpha 20 out of 255, about 8% opacity.
    /// </summary>
    private static Border MakeKpiCard(string titre, string valeur, string sousTitre, string colorHex)
    {
        var color = ColorFromHex(colorHex);

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(new TextBlock
        {
            Text = valeur,
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(color),
        });
        content.Children.Add(new TextBlock
        {
            Text = titre,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
        });
        content.Children.Add(new TextBlock
        {
            Text = sousTitre,
            FontSize = 11,
            Opacity = 0.6,
        });

        var card = new Border
        {
            Width = 180,
            Padding = new Thickness(18),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(20, color.R, color.G, color.B)),
            Child = content,
        };

        return card;
    }

    /// <summary>
    /// Expects six hex digits for red, green and blue, each pair parsed in base 16; for example
    /// "#4A90D9" gives 74, 144, 217 with full alpha, and a shorter string throws.
    /// </summary>
    private static Windows.UI.Color ColorFromHex(string hex)
    {
        // Strips every leading '#', so both "#4A90D9" and "4A90D9" are accepted.
        hex = hex.TrimStart('#');
        byte r = Convert.ToByte(hex[..2], 16);
        byte g = Convert.ToByte(hex.Substring(2, 2), 16);
        byte b = Convert.ToByte(hex.Substring(4, 2), 16);
        return Windows.UI.Color.FromArgb(255, r, g, b);
    }
}
