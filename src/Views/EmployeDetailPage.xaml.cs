/*
 * Shows one employee's record, which arrives as the navigation parameter, and lets the user edit
 * it, manage the weekly schedule and absences, reset the password and delete the account.
 * OnNavigatedTo fills the static parts, applies the current user's rights, then waits for the
 * shared EquipeStore to reload before drawing the schedule and absence lists from that store's
 * collections. Each add or delete handler calls the store and then redraws its list from scratch.
 * The add dialogs are built in code, and their state lives in local variables captured by lambdas.
 * Password and account operations go through SupabaseAdminService, and every error goes to the one
 * message panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>
/// Vignette « employé » : carte de visite, planning, absences + suppression.
/// Le planning reprend les horaires de Supabase : une ligne par
/// jour ouvré, matin / pause / après-midi.
/// </summary>
public sealed partial class EmployeDetailPage : Page
{
    /// <summary>
    /// Blue used for the schedule cards, the selected day chips and the "conge" absence type.
    /// </summary>
    private const string BleuPlanning = "#4A8FD9";

    /// <summary>
    /// Index 0 is Monday, so a day number from 1 (Monday) to 7 (Sunday) is read at index day − 1.
    /// </summary>
    private static readonly string[] NomsJours = { "Lundi", "Mardi", "Mercredi", "Jeudi", "Vendredi", "Samedi", "Dimanche" };
    /// <summary>
    /// Short labels for the day chips in the schedule dialog, with the same Monday-first order as
    /// NomsJours.
    /// </summary>
    private static readonly string[] NomsJoursCourts = { "Lun", "Mar", "Mer", "Jeu", "Ven", "Sam", "Dim" };
    /// <summary>
    /// Stays null when navigation passed something other than a Utilisateur, and every handler
    /// returns early in that case.
    /// </summary>
    private Utilisateur? _employe;
    /// <summary>
    /// Shared store, so the Horaires and Conges it holds belong to whichever employee was loaded
    /// last, not to this page alone.
    /// </summary>
    private readonly EquipeStore _store = EquipeStore.Shared;
    /// <summary>
    /// Empty until a password is generated; the copy and save handlers do nothing while it is
    /// empty.
    /// </summary>
    private string _motDePasseGenere = "";

    public EmployeDetailPage() => InitializeComponent();

    /// <summary>
    /// async void because it is a framework override; code after the await runs once the store
    /// reload has finished.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _employe = e.Parameter as Utilisateur;
        // Without an employee the page keeps its empty XAML and loads nothing.
        if (_employe is null)
        {
            return;
        }

        var couleur = TortadorUI.RoleColorHex(_employe.Role);

        // En-tête.
        TitleText.Text = $"{_employe.Prenom} {_employe.Nom}".Trim();
        RoleText.Text = TortadorUI.RoleLabel(_employe.Role);
        // Only an explicit false shows "Inactif"; a null Actif is shown as active, which matches
        // the toggle default below.
        ActifBadgeHost.Child = _employe.Actif == false
            ? TortadorUI.Badge("Inactif", "#FF3B30", 10)
            : TortadorUI.Badge("Actif", "#33C759", 10);

        // Carte de visite.
        AvatarHost.Child = TortadorUI.Avatar(TortadorUI.Initiales(_employe.Prenom, _employe.Nom), couleur, 72, 26);
        RoleBadgeHost.Child = TortadorUI.Badge(TortadorUI.RoleLabel(_employe.Role), couleur, 11);

        // Libellés de section.
        ContactLabelHost.Children.Add(TortadorUI.SectionLabel(this, "\uE77B", "Contact"));
        FicheLabelHost.Children.Add(TortadorUI.SectionLabel(this, "\uE70F", "Fiche"));
        PlanningLabelHost.Children.Add(TortadorUI.SectionLabel(this, "\uE917", "Planning de la semaine"));
        CongesLabelHost.Children.Add(TortadorUI.SectionLabel(this, "\uE787", "Absences & Congés"));
        SecuriteLabelHost.Children.Add(TortadorUI.SectionLabel(this, "\uE72E", "Sécurité"));
        DangerLabelHost.Children.Add(TortadorUI.SectionLabel(this, "\uE7BA", "Zone dangereuse"));

        RemplirContact();

        // Fiche.
        NomCompletText.Text = $"{_employe.Prenom} {_employe.Nom}".Trim();
        PrenomBox.Text = _employe.Prenom;
        NomBox.Text = _employe.Nom;
        // Any role other than the three offered by the combo box is shown as "comptable", so
        // saving without touching the box stores "comptable" for that employee.
        RoleBox.SelectedItem = _employe.Role is "gerant" or "comptable" or "stagiaire"
            ? _employe.Role
            : "comptable";
        ActifToggle.IsOn = _employe.Actif ?? true;

        // Runs before the await, so the controls are locked or unlocked before the schedule data
        // arrives.
        AppliquerDroits();

        // Planning et absences viennent de Supabase : on les recharge.
        await _store.ChargerPlanningAsync(_employe.Id);
        // These two methods read the shared store, so they must run after the reload and not
        // before.
        AfficherHoraires();
        AfficherConges();
    }

    /// <summary>
    /// Seul le gérant change le rôle, la sécurité et l'état actif (jamais le
    /// sien) ; les coordonnées sont modifiables par le gérant ou par l'employé
    /// lui-même ; la suppression est réservée au gérant, hors son propre compte.
    /// </summary>
    private void AppliquerDroits()
    {
        // Role and identity are read from AuthManager's shared state each time this method runs.
        var gerant = AuthManager.Shared.Role == "gerant";
        var lui = _employe?.Id == AuthManager.Shared.UtilisateurId;

        RoleBox.IsEnabled = gerant;
        // A manager cannot deactivate their own account, but can still change their own role
        // through RoleBox.
        ActifToggle.IsEnabled = gerant && !lui;
        RoleVerrouText.Visibility = gerant ? Visibility.Collapsed : Visibility.Visible;

        bool coordonnees = gerant || lui;
        PrenomBox.IsEnabled = coordonnees;
        NomBox.IsEnabled = coordonnees;
        EnregistrerButton.IsEnabled = coordonnees;

        // The security card appears for a manager even on their own record; only the danger card
        // also excludes the manager's own account.
        SecuriteCard.Visibility = gerant ? Visibility.Visible : Visibility.Collapsed;
        DangerCard.Visibility = gerant && !lui ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RemplirContact()
    {
        if (_employe is null)
        {
            return;
        }

        // Clears first so that a second call rebuilds the contact rows instead of adding them
        // twice.
        ContactPanel.Children.Clear();
        ContactPanel.Children.Add(TortadorUI.LigneInfo(this, "\uE715", "Email", _employe.Email));
        ContactPanel.Children.Add(TortadorUI.Divider(this, 44));
        // An empty or null username is shown as a dash, so the row is always present.
        ContactPanel.Children.Add(TortadorUI.LigneInfo(this, "\uE8C8", "Identifiant", string.IsNullOrEmpty(_employe.Username) ? "—" : _employe.Username!));
        // The end-of-internship row and its divider appear only when that date is set.
        if (!string.IsNullOrEmpty(_employe.DateExpirationStagiaire))
        {
            ContactPanel.Children.Add(TortadorUI.Divider(this, 44));
            ContactPanel.Children.Add(TortadorUI.LigneInfo(this, "\uE787", "Fin de stage", _employe.DateExpirationStagiaire!));
        }
    }

    /// <summary>Planning : un bloc par jour, une ligne par plage.</summary>
    private void AfficherHoraires()
    {
        // Rebuilt from scratch every time, including after each delete, so it always mirrors the
        // store's current Horaires.
        HorairesPanel.Children.Clear();
        if (_store.Horaires.Count == 0)
        {
            HorairesPanel.Children.Add(TortadorUI.EtatVide(this, "\uE917", "Aucun horaire défini"));
            return;
        }

        // One card per weekday number in ascending order, so Monday (1) comes before Sunday (7)
        // whatever order the store uses.
        foreach (var groupe in _store.Horaires.GroupBy(h => h.JourSemaine).OrderBy(g => g.Key))
        {
            HorairesPanel.Children.Add(CarteJour(groupe.Key, groupe.ToList()));
        }
    }

    /// <summary>
    /// Draws one day: a tinted header with the day name and an hour total, then one row per slot,
    /// each preceded by a divider.
    /// </summary>
    private Border CarteJour(int jour, List<HoraireSupabase> horaires)
    {
        var couleur = TortadorUI.Hex(BleuPlanning);
        var pile = new StackPanel();

        // En-tête du jour.
        var entete = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Padding = new Thickness(14, 9, 14, 9),
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.07)),
        };
        // NomJour clamps out-of-range numbers, so a stray 0 or 8 still gets a label and does not
        // throw.
        var nomJour = new TextBlock
        {
            Text = NomJour(jour),
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = TortadorUI.Brush(couleur),
        };
        Grid.SetColumn(nomJour, 0);
        entete.Children.Add(nomJour);

        // Total d'heures du premier créneau du jour, affiché à l'extrême droite.
        if (horaires.Count > 0)
        {
            // Only the first slot feeds the total, so on a day with two slots the header ignores
            // the second one.
            var totalText = new TextBlock
            {
                Text = TotalHeures(horaires[0]),
                FontSize = 11,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
            };
            Grid.SetColumn(totalText, 1);
            entete.Children.Add(totalText);
        }

        pile.Children.Add(entete);

        // Une ligne par plage horaire du jour.
        foreach (var h in horaires)
        {
            pile.Children.Add(TortadorUI.Divider(this));
            var ligne = new Grid { Padding = new Thickness(14, 10, 14, 10) };
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The pause is shown as the span from the end of the morning to the start of the
            // afternoon; it is not stored as a field of its own.
            var matin = Plage("Matin", $"{h.HeureDebut} – {h.HeureFinMatin}", HorizontalAlignment.Left);
            Grid.SetColumn(matin, 0);
            var pause = Plage("Pause", $"{h.HeureFinMatin} – {h.HeureDebutAprem}", HorizontalAlignment.Center, secondaire: true);
            Grid.SetColumn(pause, 1);
            var apremBloc = Plage("Après-midi", $"{h.HeureDebutAprem} – {h.HeureFin}", HorizontalAlignment.Right);
            Grid.SetColumn(apremBloc, 2);

            var supprimer = new Button
            {
                Content = new FontIcon { Glyph = "\uE74D", FontSize = 12 },
                Foreground = TortadorUI.Brush("#FF3B30"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The lambda captures this row's h, so each button deletes its own slot; the whole
            // list is then redrawn from the store.
            supprimer.Click += async (_, _) =>
            {
                await _store.SupprimerHoraireAsync(h.Id);
                AfficherHoraires();
            };
            Grid.SetColumn(supprimer, 3);

            ligne.Children.Add(matin);
            ligne.Children.Add(pause);
            ligne.Children.Add(apremBloc);
            ligne.Children.Add(supprimer);
            pile.Children.Add(ligne);
        }

        return TortadorUI.Card(this, pile, padding: 0);
    }

    /// <summary>
    /// Two stacked texts, a caption and a value; secondaire gives the value a smaller,
    /// normal-weight, secondary-colour style, which the pause uses.
    /// </summary>
    private StackPanel Plage(string titre, string valeur, HorizontalAlignment alignement, bool secondaire = false)
    {
        var pile = new StackPanel { Spacing = 2, HorizontalAlignment = alignement };
        pile.Children.Add(new TextBlock
        {
            Text = titre,
            FontSize = 10,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
            HorizontalAlignment = alignement,
        });
        pile.Children.Add(new TextBlock
        {
            Text = valeur,
            FontSize = secondaire ? 11 : 13,
            FontWeight = secondaire ? Microsoft.UI.Text.FontWeights.Normal : Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = secondaire ? TortadorUI.Brush(ThemePalette.TextSecondary(this)) : TortadorUI.Brush(ThemePalette.TextPrimary(this)),
            HorizontalAlignment = alignement,
        });
        return pile;
    }

    // ------------------------------------------------------------------
    // Absences & congés
    // ------------------------------------------------------------------

    private void AfficherConges()
    {
        // Same clear-and-rebuild pattern as the schedule: the empty state replaces the card when
        // there are no absences.
        CongesPanel.Children.Clear();
        if (_store.Conges.Count == 0)
        {
            CongesPanel.Children.Add(TortadorUI.EtatVide(this, "\uE787", "Aucune absence enregistrée"));
            return;
        }

        var pile = new StackPanel();
        // A snapshot list gives an index for the divider test and keeps the loop off the store's
        // live collection.
        var conges = _store.Conges.ToList();
        for (int i = 0; i < conges.Count; i++)
        {
            // Declared inside the loop, so each delete lambda below captures its own absence.
            var c = conges[i];
            var ligne = new Grid
            {
                Padding = new Thickness(14, 10, 14, 10),
                ColumnSpacing = 10,
            };
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Both the label and the colour fall back to defaults for types they do not list, so
            // an unknown type still shows a badge.
            var badge = TortadorUI.Badge(LabelConge(c.Type), CouleurCongeHex(c.Type), 10);
            Grid.SetColumn(badge, 0);

            var bloc = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            bloc.Children.Add(new TextBlock
            {
                Text = $"{FormatDate(c.DateDebut)} → {FormatDate(c.DateFin)}",
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            });
            bloc.Children.Add(new TextBlock
            {
                Text = DureeConge(c.DateDebut, c.DateFin),
                FontSize = 11,
                Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
            });
            Grid.SetColumn(bloc, 1);

            // Icon and colour depend only on Approuve; the tooltip text comes from the model's
            // StatutAffiche.
            var statut = new FontIcon
            {
                Glyph = c.Approuve ? "\uE930" : "\uE823",   // Approuvé / en attente
                FontSize = 13,
                Foreground = TortadorUI.Brush(c.Approuve ? "#33C759" : "#FF9500"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTipService.SetToolTip(statut, c.StatutAffiche);
            Grid.SetColumn(statut, 2);

            var supprimer = new Button
            {
                Content = new FontIcon { Glyph = "\uE74D", FontSize = 12 },
                Foreground = TortadorUI.Brush("#FF3B30"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            supprimer.Click += async (_, _) =>
            {
                await _store.SupprimerCongeAsync(c.Id);
                AfficherConges();
            };
            Grid.SetColumn(supprimer, 3);

            ligne.Children.Add(badge);
            ligne.Children.Add(bloc);
            ligne.Children.Add(statut);
            ligne.Children.Add(supprimer);
            pile.Children.Add(ligne);

            // Dividers go only between rows: three absences give two dividers and none below the
            // last.
            if (i < conges.Count - 1)
            {
                pile.Children.Add(TortadorUI.Divider(this, leftInset: 14));
            }
        }

        CongesPanel.Children.Add(TortadorUI.Card(this, pile, padding: 0));
    }

    /// <summary>
    /// Builds an add-absence dialog in code, checks the dates after it closes, saves through the
    /// store and then redraws the list or shows the store's error.
    /// </summary>
    private async void OnAjouterCongeClick(object sender, TappedRoutedEventArgs e)
    {
        // Saving needs the cabinet id, so nothing opens for an employee without one.
        if (_employe is null || string.IsNullOrEmpty(_employe.CabinetId))
        {
            return;
        }

        // Choix du motif : identifiant enregistré + libellé affiché.
        var types = new[]
        {
            ("conge", "Congé payé"),
            ("maladie", "Arrêt maladie"),
            ("formation", "Formation"),
            ("autre", "Autre"),
        };
        // Only the labels go into the combo box; the selected index maps back to the stored id in
        // types.
        var typeBox = new ComboBox
        {
            Header = "Motif",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        foreach (var (_, libelle) in types)
        {
            typeBox.Items.Add(libelle);
        }
        typeBox.SelectedIndex = 0;

        // The starting range of today to today + 7 matches the default that reinitialiserDates
        // gives the first motif, "conge".
        var debutPicker = new CalendarDatePicker
        {
            Header = "Date de début",
            Date = DateTimeOffset.Now,
        };
        var finPicker = new CalendarDatePicker
        {
            Header = "Date de fin",
            Date = DateTimeOffset.Now.AddDays(7),
        };
        var dureeText = new TextBlock
        {
            FontSize = 12,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
        };

        // La durée n'est affichée que lorsque les deux dates sont posées.
        void actualiserDuree()
        {
            // Clearing a date in the picker leaves the date null, and the duration text is then
            // blanked.
            if (debutPicker.Date is null || finPicker.Date is null)
            {
                dureeText.Text = "";
                return;
            }
            // Counts both ends: the same day gives diff 0 and "1 jour", and a range seven days
            // apart gives "8 jours".
            var diff = (finPicker.Date.Value.Date - debutPicker.Date.Value.Date).Days;
            dureeText.Text = $"{diff + 1} jour{(diff > 0 ? "s" : "")}";
        }

        // Changing the motif discards any dates already picked and resets both to today plus the
        // type's default length.
        void reinitialiserDates(string motif)
        {
            // Une durée par défaut raisonnable selon le type.
            int jours = motif == "maladie" ? 3 : motif == "formation" ? 2 : 7;
            debutPicker.Date = DateTimeOffset.Now;
            finPicker.Date = DateTimeOffset.Now.AddDays(jours);
            actualiserDuree();
        }

        typeBox.SelectionChanged += (_, _) =>
        {
            // Math.Max guards the −1 index the combo reports when nothing is selected, falling
            // back to the first type.
            var motif = types[Math.Max(0, typeBox.SelectedIndex)].Item1;
            reinitialiserDates(motif);
        };
        debutPicker.DateChanged += (_, _) => actualiserDuree();
        finPicker.DateChanged += (_, _) => actualiserDuree();
        // The initial call shows the duration before the user changes anything.
        actualiserDuree();

        var pile = new StackPanel
        {
            Spacing = 12,
            Width = 340,
        };
        pile.Children.Add(typeBox);
        pile.Children.Add(debutPicker);
        pile.Children.Add(finPicker);
        pile.Children.Add(dureeText);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Ajouter une absence",
            Content = pile,
            PrimaryButtonText = "Ajouter",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary,
        };

        // The dialog does not validate, so these checks run only after it closes and an invalid
        // entry means reopening it.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        if (debutPicker.Date is null || finPicker.Date is null)
        {
            return;
        }
        // Compares dates without their time parts, so a range that starts and ends on the same day
        // is allowed.
        if (finPicker.Date.Value.Date < debutPicker.Date.Value.Date)
        {
            AfficherMessage("La date de fin précède la date de début.", erreur: true);
            return;
        }

        var typeId = types[Math.Max(0, typeBox.SelectedIndex)].Item1;

        // Dates are sent as invariant-culture year-month-day strings; on success the list is
        // redrawn from the store, which is expected to hold the new absence.
        if (await _store.AjouterCongeAsync(
            _employe.CabinetId,
            _employe.Id,
            typeId,
            debutPicker.Date.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            finPicker.Date.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)))
        {
            AfficherConges();
        }
        else
        {
            AfficherMessage(_store.ErrorMessage ?? "Erreur lors de l'ajout de l'absence.", erreur: true);
        }
    }

    /// <summary>
    /// Une ligne du formulaire d'ajout d'horaire (<see cref="OnAjouterHoraireClick"/>)
    /// : pictogramme coloré dans un carré arrondi, libellé, puis un ou deux
    /// champs empilés à droite. <c>champ2</c>, quand il existe, est placé
    /// sous le premier champ.
    /// </summary>
    private Border LignePlage(string glyph, string couleurHex, string libelle, TextBox champ, TextBox? champ2 = null)
    {
        // The tile behind the icon uses the same colour at 12 % opacity.
        var couleur = TortadorUI.Hex(couleurHex);
        var ligne = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(14, 10, 14, 10),
        };
        ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var pastille = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(8),
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.12)),
            Child = new FontIcon
            {
                Glyph = glyph,
                FontSize = 14,
                Foreground = TortadorUI.Brush(couleur),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid.SetColumn(pastille, 0);

        var texte = new TextBlock
        {
            Text = libelle,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(texte, 1);

        // The right column stacks the one or two fields; the pause row uses it for the end of the
        // morning and the restart time.
        var colonne = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        colonne.Children.Add(champ);
        if (champ2 is not null)
        {
            colonne.Children.Add(champ2);
        }
        Grid.SetColumn(colonne, 2);

        ligne.Children.Add(pastille);
        ligne.Children.Add(texte);
        ligne.Children.Add(colonne);
        return TortadorUI.Card(this, ligne, padding: 0);
    }

    // ------------------------------------------------------------------
    // Équipe : horaires, fiche et sécurité
    // ------------------------------------------------------------------

    /// <summary>
    /// Formulaire d'ajout d'horaire : une ligne par plage (matin, pause,
    /// après-midi). Par défaut le créneau ne vaut que pour un jour ;
    /// l'interrupteur « toute la semaine » permet de cocher plusieurs jours
    /// et de créer le créneau pour chacun d'un seul coup.
    /// </summary>
    private async void OnAjouterHoraireClick(object sender, TappedRoutedEventArgs e)
    {
        // Same guard as the absence dialog: the cabinet id is required to save a slot.
        if (_employe is null || string.IsNullOrEmpty(_employe.CabinetId))
        {
            return;
        }

        // Par défaut le créneau ne vaut que pour un jour (Lundi).
        int jourSelectionne = 1; // 1 = lun. … 7 = dim. (convention du planning).
        // Days ticked in week mode; turning the switch off and on keeps this set.
        var joursMultiples = new HashSet<int>();
        bool toutLaSemaine = false;

        var debutMatin = new TextBox { Text = "09:00", Width = 90, TextAlignment = TextAlignment.Left };
        var finMatin = new TextBox { Text = "12:30", Width = 90, TextAlignment = TextAlignment.Left };
        var debutAprem = new TextBox { Text = "13:30", Width = 90, TextAlignment = TextAlignment.Left };
        var finAprem = new TextBox { Text = "18:00", Width = 90, TextAlignment = TextAlignment.Left };

        var resume = new TextBlock
        {
            FontSize = 11,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
            TextWrapping = TextWrapping.Wrap,
        };

        // Reads the current field texts each time it runs, so it is wired to every field, the
        // toggle and each chip tap.
        void actualiserResume()
        {
            string cible = toutLaSemaine ? "Jours sélectionnés" : NomJour(jourSelectionne);
            resume.Text = $"{cible} : {debutMatin.Text}–{finMatin.Text}  ·  Pause {finMatin.Text}–{debutAprem.Text}  ·  {debutAprem.Text}–{finAprem.Text}";
        }

        var joursPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Rebuilds all seven chips, because each chip's colours are fixed when it is created and
        // depend on the current selection state.
        void reconstruireJours()
        {
            joursPanel.Children.Clear();
            for (int j = 1; j <= 7; j++)
            {
                // A copy per iteration: the for loop's j is one shared variable, so without it
                // every chip's tap handler would see 8 once the loop ends.
                var jour = j;
                bool actif = toutLaSemaine ? joursMultiples.Contains(jour) : jourSelectionne == jour;
                // Mini « calendrier » : jour de la semaine abrégé au-dessus
                // du numéro du jour dans le mois.
                var bloc = new StackPanel { Spacing = 2 };
                bloc.Children.Add(new TextBlock
                {
                    Text = NomsJoursCourts[jour - 1],
                    FontSize = 10,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = actif ? TortadorUI.Brush(Microsoft.UI.Colors.White) : TortadorUI.Brush(ThemePalette.TextPrimary(this)),
                });
                bloc.Children.Add(new TextBlock
                {
                    Text = NumeroDuJour(jour).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = 14,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = actif ? TortadorUI.Brush(Microsoft.UI.Colors.White) : TortadorUI.Brush(ThemePalette.TextPrimary(this)),
                });
                // A chip is filled with the planning blue when selected and otherwise uses the
                // theme's selected-item background.
                var chip = new Border
                {
                    Width = 46,
                    Padding = new Thickness(0, 10, 0, 10),
                    CornerRadius = new CornerRadius(10),
                    Background = actif
                        ? TortadorUI.Brush(BleuPlanning)
                        : TortadorUI.Brush(ThemePalette.SelectedItemBackground(this)),
                    Child = bloc,
                };
                chip.Tapped += (_, _) =>
                {
                    if (toutLaSemaine)
                    {
                        // HashSet.Add returns false when the day is already in the set, so a tap
                        // on a ticked day removes it.
                        if (!joursMultiples.Add(jour))
                        {
                            joursMultiples.Remove(jour);
                        }
                    }
                    else
                    {
                        jourSelectionne = jour;
                    }
                    // The chip is redrawn, not restyled, so the new selection colours show up.
                    reconstruireJours();
                    actualiserResume();
                };
                joursPanel.Children.Add(chip);
            }
        }

        var toggleSemaine = new ToggleSwitch
        {
            Header = "Appliquer à toute la semaine",
            IsOn = false,
        };
        toggleSemaine.Toggled += (_, _) =>
        {
            toutLaSemaine = toggleSemaine.IsOn;
            reconstruireJours();
            actualiserResume();
        };

        // Typing in any of the four time fields refreshes the summary line.
        foreach (var tb in new[] { debutMatin, finMatin, debutAprem, finAprem })
        {
            tb.TextChanged += (_, __) => actualiserResume();
        }

        reconstruireJours();
        actualiserResume();

        var pile = new StackPanel { Spacing = 16, Width = 420 };
        pile.Children.Add(toggleSemaine);
        pile.Children.Add(joursPanel);
        pile.Children.Add(LignePlage("\uE706", BleuPlanning, "Début matin", debutMatin));
        // The pause row takes two fields: the end of the morning above the restart time.
        pile.Children.Add(LignePlage("\uEC0E", "#FF9500", "Pause déjeuner (fin matin / reprise)", finMatin, debutAprem));
        pile.Children.Add(LignePlage("\uE708", "#AF52DE", "Fin après-midi", finAprem));
        pile.Children.Add(resume);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Nouvel horaire",
            Content = new ScrollViewer { Content = pile, MaxHeight = 460 },
            PrimaryButtonText = "Ajouter",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary,
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Jour unique (mode par défaut) ou tous les jours cochés (mode semaine).
        var jours = toutLaSemaine
            ? joursMultiples.OrderBy(j => j).ToList()
            : new List<int> { jourSelectionne };

        // Week mode with no day ticked closes without saving anything and without a message.
        if (jours.Count == 0)
        {
            return;
        }

        // One store call per day, each awaited before the next; the four texts are sent as typed,
        // and the list is redrawn once after the last call.
        foreach (var jour in jours)
        {
            await _store.AjouterHoraireAsync(
                _employe.CabinetId,
                _employe.Id,
                jour,
                debutMatin.Text,
                finMatin.Text,
                debutAprem.Text,
                finAprem.Text);
        }

        AfficherHoraires();
    }

    /// <summary>
    /// Numéro du jour dans le mois (1-31) pour un jour de semaine (1–7) de la
    /// semaine courante.
    /// </summary>
    private static int NumeroDuJour(int jourSemaine)
    {
        // DayOfWeek counts Sunday as 0, so (value + 6) % 7 turns Monday into 0 and Sunday into 6.
        var today = DateTime.Today;
        int delta = ((int)today.DayOfWeek + 6) % 7; // Lundi=0 … Dimanche=6
        var lundi = today.AddDays(-delta);
        // If today is Wednesday the 15th, delta is 2 and Monday is the 13th, so jourSemaine 5
        // gives 17. Near a month boundary the result can wrap, for example to 1.
        return lundi.AddDays(jourSemaine - 1).Day;
    }

    /// <summary>
    /// Keeps the password in a field for the copy and save handlers, hides the generate button and
    /// resets the copy label.
    /// </summary>
    private void OnGenererMDPClick(object sender, RoutedEventArgs e)
    {
        _motDePasseGenere = GenererMotDePasse();
        MDPText.Text = _motDePasseGenere;
        MDPPanel.Visibility = Visibility.Visible;
        GenererMDPButton.Visibility = Visibility.Collapsed;
        CopierMDPButton.Content = "Copier";
    }

    /// <summary>
    /// The label switches to "Copié" until the next generation resets it.
    /// </summary>
    private void OnCopierMDPClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_motDePasseGenere))
        {
            return;
        }

        TortadorUI.Copier(_motDePasseGenere);
        CopierMDPButton.Content = "Copié";
    }

    /// <summary>
    /// Enregistre le mot de passe généré pour l'employé.
    /// </summary>
    private async void OnSauverMDPClick(object sender, RoutedEventArgs e)
    {
        // Needs a generated password; saving does not clear it, so it can be saved again.
        if (_employe is null || string.IsNullOrEmpty(_motDePasseGenere))
            return;

        // Disabled during the call so repeated clicks don't send overlapping requests; finally
        // turns it back on after success or failure.
        SauverMDPButton.IsEnabled = false;

        try
        {
            await SupabaseAdminService.ResetPasswordAsync(_employe.Id, _motDePasseGenere);
            AfficherMessage("Mot de passe mis à jour avec succès.", erreur: false);
        }
        catch (Exception ex)
        {
            AfficherMessage("Erreur : " + ex.Message, erreur: true);
        }
        finally
        {
            SauverMDPButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Always 9 characters: 6 letters, 2 digits and 1 symbol, mixed so the positions are not fixed.
    /// </summary>
    private static string GenererMotDePasse()
    {
        // 9 caractères : 6 minuscules/majuscules, 2 chiffres, 1 spécial.
        const string lettres = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        const string chiffres = "0123456789";
        const string speciaux = "!@#$";

        var caracteres = new List<char>();

        // RandomNumberGenerator.GetInt32 draws an index from 0 up to the set's length, exclusive.
        for (int i = 0; i < 6; i++) caracteres.Add(lettres[RandomNumberGenerator.GetInt32(lettres.Length)]);
        for (int i = 0; i < 2; i++) caracteres.Add(chiffres[RandomNumberGenerator.GetInt32(chiffres.Length)]);
        caracteres.Add(speciaux[RandomNumberGenerator.GetInt32(speciaux.Length)]);

        // Enumerable.OrderBy computes each key once, so sorting on random keys shuffles the
        // composition fixed above.
        return new string(caracteres.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray());
    }

    /// <summary>
    /// Sends the form values and goes back only on success; on failure the page stays and shows the
    /// store's message or a default one.
    /// </summary>
    private async void OnEnregistrerClick(object sender, RoutedEventArgs e)
    {
        if (_employe is null) return;

        // Falls back to the employee's current role when the combo box has no string selected.
        var role = RoleBox.SelectedItem as string ?? _employe.Role;
        if (await _store.ModifierAsync(_employe.Id, NomBox.Text, PrenomBox.Text, role, ActifToggle.IsOn))
        {
            Frame.GoBack();
        }
        else
        {
            AfficherMessage(_store.ErrorMessage ?? "Erreur lors de l'enregistrement.", erreur: true);
        }
    }

    /// <summary>
    /// Asks for confirmation, deletes the account through the admin service and then the record
    /// through the store, and goes back once both have finished.
    /// </summary>
    private async void OnSupprimerClick(object sender, RoutedEventArgs e)
    {
        if (_employe is null) return;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Supprimer {_employe.Prenom} {_employe.Nom} ?",
            Content = "Le compte et la fiche de cet employé seront supprimés définitivement.",
            PrimaryButtonText = "Supprimer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close,
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        try
        {
            // The account is deleted first; if this call throws, the store record is left
            // untouched and the error is shown.
            await SupabaseAdminService.DeleteUserAsync(_employe.Id);
            await _store.SupprimerEmployeAsync(_employe.Id);
            Frame.GoBack();
        }
        catch (Exception ex)
        {
            AfficherMessage("Erreur suppression : " + ex.Message, erreur: true);
        }
    }

    /// <summary>
    /// Replaces any earlier message, so only one message is visible at a time.
    /// </summary>
    private void AfficherMessage(string texte, bool erreur)
    {
        MessagesPanel.Children.Clear();
        MessagesPanel.Children.Add(TortadorUI.Message(texte, erreur));
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Passe d'"HH:mm" aux minutes ; toute valeur mal formée ("9h",
    /// "9:5:0"...) donne 0.
    /// </summary>
    internal static int Minutes(string s)
    {
        // "09:30" gives 570; "9h" gives one piece and "9:5:0" three, so both return 0.
        var morceaux = s.Split(':');
        if (morceaux.Length != 2
            || !int.TryParse(morceaux[0], out var heures)
            || !int.TryParse(morceaux[1], out var minutes))
        {
            return 0;
        }
        return heures * 60 + minutes;
    }

    /// <summary>
    /// Clamps the index: 0 or below gives Lundi, and 8 or above gives Dimanche.
    /// </summary>
    private static string NomJour(int j) => NomsJours[Math.Clamp(j - 1, 0, 6)];

    /// <summary>Total d'heures travaillées d'un créneau (matin + après-midi),
    /// utilisé par <see cref="CarteJour"/>.</summary>
    private static string TotalHeures(HoraireSupabase h)
    {
        // Morning plus afternoon: 09:00–12:30 and 13:30–18:00 give 210 + 270 = 480 minutes. A
        // negative sum, from reversed times, is clamped to 0.
        var totalMinutes = Math.Max(0, Minutes(h.HeureFinMatin) - Minutes(h.HeureDebut)
                         + (Minutes(h.HeureFin) - Minutes(h.HeureDebutAprem)));
        var heures = totalMinutes / 60;
        var minutes = totalMinutes % 60;
        // 480 minutes shows "8h" and 450 shows "7h30"; the minutes always take two digits.
        return minutes > 0 ? $"{heures}h{minutes:D2}" : $"{heures}h";
    }

    /// <summary>
    /// "rtt" has a label here but no choice in the add dialog; "autre" and unknown types both
    /// become "Autre".
    /// </summary>
    private static string LabelConge(string type) => type switch
    {
        "conge" => "Congé",
        "maladie" => "Maladie",
        "formation" => "Formation",
        "rtt" => "RTT",
        _ => "Autre",
    };

    /// <summary>
    /// Types without a case of their own, "rtt" included, get the default colour.
    /// </summary>
    private static string CouleurCongeHex(string type) => type switch
    {
        "conge" => BleuPlanning,
        "maladie" => "#FF3B30",
        "formation" => "#8C59D9",
        _ => "#FF9500",
    };

    /// <summary>
    /// Changes year-month-day text to day/month/two-digit year; text that does not parse is shown
    /// unchanged.
    /// </summary>
    private static string FormatDate(string s)
    {
        if (DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d))
        {
            return d.ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture);
        }
        return s;
    }

    /// <summary>
    /// Counts both ends like the dialog's duration, so the same start and end give "1 jour"; if
    /// either date fails to parse, the result is empty.
    /// </summary>
    private static string DureeConge(string debut, string fin)
    {
        if (!DateTime.TryParseExact(debut, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d1)) return "";
        if (!DateTime.TryParseExact(fin, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d2)) return "";
        var jours = (d2 - d1).Days;
        return $"{jours + 1} jour{(jours > 0 ? "s" : "")}";
    }
}
