/*
 * Builds a settings screen whose side menu comes from a fixed item table, filtered by the current
 * user's role and grouped into titled sections. Tapping a menu pill calls Selectionner, which
 * restyles every pill and shows only the panel for that item. When the page loads, the panels are
 * filled from AuthManager.Shared and SettingsStore.Current. User changes are written back to
 * SettingsStore.Current, and each is persisted with SettingsStore.SaveAsync. The theme and accent
 * pickers are rebuilt after each choice so that the highlight follows the stored value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class ParametresPage : Page
{
    /// <summary>
    /// One menu entry. Its Id links it to an entry in Sections and to a panel in Selectionner, and
    /// an empty RolesAutorises array means the entry is open to every role.
    /// </summary>
    private sealed record ParametresItem(int Id, string Glyph, string Titre, string ColorHex, string[] RolesAutorises)
    {
        /// <summary>
        /// An empty list allows any role; otherwise the role must match exactly. For example, item
        /// 5 with { "gerant" } is shown only when Role is "gerant".
        /// </summary>
        public bool EstAutorise(string role) => RolesAutorises.Length == 0 || RolesAutorises.Contains(role);
    }

    private readonly AuthManager _auth = AuthManager.Shared;
    /// <summary>
    /// Maps each shown item's Id to its pill Border. BuildMenu fills it and Selectionner walks it
    /// to restyle, so it holds only the items allowed for the current role.
    /// </summary>
    private readonly Dictionary<int, Border> _boutons = new();
    /// <summary>
    /// -1 means nothing has been selected yet; only Selectionner sets it.
    /// </summary>
    private int _selection = -1;

    /// <summary>
    /// Each Id here must match the ids listed in Sections and the id == n checks in Selectionner.
    /// Selectionner looks up a pill's colour with First by Id, so every key in _boutons must exist
    /// in this table.
    /// </summary>
    private static readonly ParametresItem[] TousLesItems =
    {
        new(0, "\uE77B", "Mon profil",       "#4A8FD9", Array.Empty<string>()),
        new(1, "\uE790", "Apparence",        "#AF52DE", Array.Empty<string>()),
        new(2, "\uEA8F", "Notifications",    "#FF3B30", Array.Empty<string>()),
        new(3, "\uE72E", "Sécurité",         "#FF9500", Array.Empty<string>()),
        new(4, "\uE898", "Données",          "#33C759", Array.Empty<string>()),
        new(5, "\uE821", "Mon cabinet",      "#1AA3A6", new[] { "gerant" }),
        new(6, "\uE8C7", "Abonnement",       "#7C6FF0", new[] { "gerant" }),
        new(7, "\uE946", "À propos",         "#9A9CA3", Array.Empty<string>()),
    };

    /// <summary>
    /// Each header is followed by the Ids it groups. BuildMenu skips a header when the role filter
    /// leaves none of its items, so non-"gerant" users never see CABINET.
    /// </summary>
    private static readonly (string, int[])[] Sections =
    {
        ("GÉNÉRAL",            new[] { 0, 1, 2 }),
        ("SÉCURITÉ & DONNÉES", new[] { 3, 4 }),
        ("CABINET",            new[] { 5, 6 }),
        ("INFORMATIONS",       new[] { 7 })
    };

    public ParametresPage()
    {
        InitializeComponent();
        // The page is built in OnLoaded, which stays subscribed. If Loaded is raised again,
        // everything is rebuilt, and the Clear calls in the builders keep content from being
        // duplicated.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        TortadorUI.AppliquerLogo(this, LogoImage, 128);
        TortadorUI.AppliquerLogo(this, AProposLogo, 128);
        BuildMenu();
        RemplirProfil();
        RemplirAPropos();
        RemplirNotifications();
        BuildThemePicker();
        BuildAccentPicker();
        IdentifiantText.Text = string.IsNullOrEmpty(_auth.Email) ? "Non défini" : _auth.Email;
        // The first allowed item in table order is opened. With this table that is always Id 0,
        // since item 0 has no role restriction; if nothing were allowed, no panel visibility would
        // be changed here.
        var premier = ItemsFiltres().FirstOrDefault();
        if (premier != null) Selectionner(premier.Id);
    }

    private IEnumerable<ParametresItem> ItemsFiltres() =>
        TousLesItems.Where(i => i.EstAutorise(_auth.Role));

    // ─── Menu latéral ───
    private void BuildMenu()
    {
        // The panel and the dictionary are both cleared, so a rebuild leaves no stale pills for
        // Selectionner to restyle.
        MenuPanel.Children.Clear();
        _boutons.Clear();
        var autorises = ItemsFiltres().ToList();

        foreach (var (titre, ids) in Sections)
        {
            var items = autorises.Where(i => ids.Contains(i.Id)).ToList();
            // A section with no allowed item is skipped entirely, header included.
            if (items.Count == 0) continue;
            MenuPanel.Children.Add(new TextBlock
            {
                Text = titre, FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = TortadorUI.Brush(ThemePalette.TextTertiary(this)),
                Margin = new Thickness(18, 10, 0, 3)
            });
            foreach (var item in items)
            {
                var border = BuildMenuItem(item);
                _boutons[item.Id] = border;
                MenuPanel.Children.Add(border);
            }
        }
    }

    /// <summary>
    /// The pill is a Border holding a horizontal StackPanel, whose child 0 is the icon Border (with
    /// a FontIcon inside) and whose child 1 is the title TextBlock. Selectionner relies on this
    /// nesting and this child order.
    /// </summary>
    private Border BuildMenuItem(ParametresItem item)
    {
        var c = TortadorUI.Hex(item.ColorHex);
        var icon = new FontIcon { Glyph = item.Glyph, FontSize = 13, Foreground = TortadorUI.Brush(c), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // In the resting state the icon background is the item colour at 0.13 alpha; Selectionner
        // switches it to the full colour when the pill is selected.
        var iconBg = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(7), Background = TortadorUI.Brush(TortadorUI.WithAlpha(c, 0.13)), Child = icon };
        var titre = new TextBlock { Text = item.Titre, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 11, Children = { iconBg, titre } };
        var pill = new Border { Margin = new Thickness(8, 1, 8, 1), Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(9), Background = TortadorUI.Brush(Microsoft.UI.Colors.Transparent), Child = row, Tag = item.Id };
        // The lambda captures this item, so each pill selects its own Id.
        pill.Tapped += (_, _) => Selectionner(item.Id);
        return pill;
    }

    private void Selectionner(int id)
    {
        _selection = id;
        foreach (var (itemId, border) in _boutons)
        {
            // The colour is looked up again from the table by Id, because the pill itself keeps
            // only the Id in Tag.
            var couleur = TortadorUI.Hex(TousLesItems.First(i => i.Id == itemId).ColorHex);
            var selectionne = itemId == id;

            border.Background = TortadorUI.Brush(selectionne ? ThemePalette.SelectedItemBackground(this) : Microsoft.UI.Colors.Transparent);

            // Each pattern check silently skips the restyle if the pill's structure differs from
            // what BuildMenuItem makes.
            if (border.Child is StackPanel pillRow)
            {
                if (pillRow.Children[0] is Border iconBg)
                {
                    iconBg.Background = TortadorUI.Brush(selectionne ? couleur : TortadorUI.WithAlpha(couleur, 0.13));
                    if (iconBg.Child is FontIcon icon)
                        icon.Foreground = TortadorUI.Brush(selectionne ? Microsoft.UI.Colors.White : couleur);
                }
                if (pillRow.Children[1] is TextBlock titreText)
                {
                    titreText.FontWeight = selectionne ? FontWeights.SemiBold : FontWeights.Normal;
                    titreText.Foreground = TortadorUI.Brush(selectionne ? ThemePalette.TextPrimary(this) : ThemePalette.TextSecondary(this));
                }
            }
        }

        // Exactly one panel is made visible, the one matching id; an id outside 0–7 would collapse
        // all eight panels.
        PanelProfil.Visibility      = Vis(id == 0);
        PanelApparence.Visibility   = Vis(id == 1);
        PanelNotifications.Visibility = Vis(id == 2);
        PanelSecurite.Visibility    = Vis(id == 3);
        PanelDonnees.Visibility     = Vis(id == 4);
        PanelCabinet.Visibility     = Vis(id == 5);
        PanelAbonnement.Visibility  = Vis(id == 6);
        PanelAPropos.Visibility     = Vis(id == 7);
    }

    private static Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    // ─── Mon profil ───
    private void RemplirProfil()
    {
        // A single role colour is shared by the avatar and the badge, and no badge is shown when
        // Role is empty.
        var couleur = TortadorUI.RoleColorHex(_auth.Role);
        ProfilAvatarHost.Child = TortadorUI.Avatar(_auth.Initiales, couleur, 80, 30);
        ProfilNomText.Text = _auth.NomComplet;
        ProfilCabinetText.Text = _auth.NomCabinet;
        ProfilRoleHost.Child = string.IsNullOrEmpty(_auth.Role) ? null : TortadorUI.Badge(TortadorUI.RoleLabel(_auth.Role), couleur, 11);

        ProfilEmailText.Text = _auth.Email;
        // The phone number comes from local settings rather than from AuthManager, and it is the
        // only profile field saved back.
        ProfilTelephoneBox.Text = SettingsStore.Current.ProfilTelephone;

        ProfilInfosPanel.Children.Clear();
        // An empty first or last name is shown as "-" so that the row is never blank.
        ProfilInfosPanel.Children.Add(TortadorUI.LigneInfo(this, "\uE77B", "Prénom", string.IsNullOrEmpty(_auth.Prenom) ? "-" : _auth.Prenom));
        ProfilInfosPanel.Children.Add(TortadorUI.Divider(this, 14));
        ProfilInfosPanel.Children.Add(TortadorUI.LigneInfo(this, "\uE77B", "Nom", string.IsNullOrEmpty(_auth.Nom) ? "-" : _auth.Nom));
        ProfilInfosPanel.Children.Add(TortadorUI.Divider(this, 14));
        ProfilInfosPanel.Children.Add(TortadorUI.LigneInfo(this, "\uE8D7", "Rôle", TortadorUI.RoleLabel(_auth.Role)));
    }

    private async void OnEnregistrerProfilClick(object sender, RoutedEventArgs e)
    {
        SettingsStore.Current.ProfilTelephone = ProfilTelephoneBox.Text;
        await SettingsStore.SaveAsync();
        ProfilSuccesText.Visibility = Visibility.Visible;
        // This one-shot timer hides the confirmation after 2 seconds and stops itself in Tick, so
        // it fires only once.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) => { ProfilSuccesText.Visibility = Visibility.Collapsed; timer.Stop(); };
        timer.Start();
    }

    // ─── À propos ───
    private void RemplirAPropos()
    {
        // The panel is cleared before the three rows and their dividers are added, so a repeated
        // Loaded does not stack them.
        AProposInfosPanel.Children.Clear();
        AProposInfosPanel.Children.Add(TortadorUI.LigneInfo(this, "\uE946", "Version", "1.0.0"));
        AProposInfosPanel.Children.Add(TortadorUI.Divider(this, 14));
        AProposInfosPanel.Children.Add(TortadorUI.LigneInfo(this, "\uE77B", "Développé par", "Claire Martin"));
        AProposInfosPanel.Children.Add(TortadorUI.Divider(this, 14));
        AProposInfosPanel.Children.Add(TortadorUI.LigneInfo(this, "\uE787", "Année", "2026"));
    }

    // ─── Notifications ───
    private bool _chargementNotifs;

    private void RemplirNotifications()
    {
        _chargementNotifs = true;
        NotifEcheancesToggle.IsOn = SettingsStore.Current.NotifEcheances;
        NotifTachesToggle.IsOn = SettingsStore.Current.NotifTaches;
        NotifMessagesToggle.IsOn = SettingsStore.Current.NotifMessages;
        // Assigning the slider may raise OnRappelChanged. The label is then refreshed directly as
        // well, so it is correct even if no event fired.
        RappelSlider.Value = SettingsStore.Current.RappelJours;
        MajRappelLabel(SettingsStore.Current.RappelJours);
        _chargementNotifs = false;
    }

    private void MajRappelLabel(int jours)
    {
        // This builds the plural form, so 1 gives "1 jour" and 3 gives "3 jours"; 0 gives "0
        // jour".
        RappelLabel.Text = $"Rappeler les échéances {jours} jour{(jours > 1 ? "s" : "")} avant";
    }

    /// <summary>
    /// Every toggle shares this handler, which writes all three switches at once, so it does not
    /// matter which toggle raised the event.
    /// </summary>
    private async void OnNotifToggled(object sender, RoutedEventArgs e)
    {
        if (_chargementNotifs) return;
        SettingsStore.Current.NotifEcheances = NotifEcheancesToggle.IsOn;
        SettingsStore.Current.NotifTaches = NotifTachesToggle.IsOn;
        SettingsStore.Current.NotifMessages = NotifMessagesToggle.IsOn;
        await SettingsStore.SaveAsync();
    }

    private async void OnRappelChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The slider's double value is rounded to whole days, so 2.6 becomes 3. Math.Round rounds
        // halves to even by default, so 2.5 becomes 2.
        var jours = (int)Math.Round(e.NewValue);
        // The label is refreshed even while loading, and the null check covers a call made before
        // the RappelLabel field is assigned.
        if (RappelLabel != null) MajRappelLabel(jours);
        if (_chargementNotifs) return;
        SettingsStore.Current.RappelJours = jours;
        await SettingsStore.SaveAsync();
    }

    // ─── Apparence ───
    private void BuildThemePicker()
    {
        ThemePanel.Children.Clear();
        // The selected theme pill is filled with the current accent colour, which is why
        // OnAccentSelected also rebuilds this picker.
        var couleur = TortadorUI.Hex(SettingsStore.AccentHex(SettingsStore.Current.Accent));

        foreach (var theme in SettingsStore.Themes)
        {
            var selectionne = SettingsStore.Current.Theme == theme;
            var background = selectionne ? TortadorUI.Brush(couleur) : TortadorUI.Brush(ThemePalette.CardBackground(this));

            var pill = new Border { Padding = new Thickness(16, 8, 16, 8), CornerRadius = new CornerRadius(8), Background = background, BorderBrush = TortadorUI.Brush(ThemePalette.CardBorder(this)), BorderThickness = new Thickness(1), Tag = theme,
                Child = new TextBlock { Text = theme, FontSize = 13, FontWeight = selectionne ? FontWeights.SemiBold : FontWeights.Normal, Foreground = selectionne ? TortadorUI.Brush(Microsoft.UI.Colors.White) : TortadorUI.Brush(ThemePalette.TextPrimary(this)) }
            };
            pill.Tapped += (_, _) => OnThemeSelected(theme);
            ThemePanel.Children.Add(pill);
        }
    }

    private async void OnThemeSelected(string theme)
    {
        SettingsStore.Current.Theme = theme;
        await SettingsStore.SaveAsync();
        // The theme is applied only when the main window has a FrameworkElement as its content.
        // Either way, the choice has already been saved.
        if (App.MainAppWindow?.Content is FrameworkElement contenu)
            ThemeApplier.ApplyTheme(contenu, theme);
        BuildThemePicker();
    }

    private void BuildAccentPicker()
    {
        AccentPanel.Children.Clear();
        foreach (var accent in SettingsStore.Accents)
        {
            var selectionne = SettingsStore.Current.Accent == accent;
            var couleur = TortadorUI.Hex(SettingsStore.AccentHex(accent));
            // This is a round disc of 34×34 with radius 17. Only the stored accent gets a 2-pixel
            // white ring.
            var disque = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
                Background = TortadorUI.Brush(couleur),
                BorderBrush = selectionne ? TortadorUI.Brush(Microsoft.UI.Colors.White) : TortadorUI.Brush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(selectionne ? 2 : 0),
                Tag = accent
            };
            ToolTipService.SetToolTip(disque, accent);
            disque.Tapped += (_, _) => OnAccentSelected(accent);
            AccentPanel.Children.Add(disque);
        }
    }

    private async void OnAccentSelected(string accent)
    {
        SettingsStore.Current.Accent = accent;
        await SettingsStore.SaveAsync();
        ThemeApplier.ApplyAccent(accent);
        // Both pickers are rebuilt: the accent ring moves, and the selected theme pill is
        // repainted in the new accent.
        BuildAccentPicker();
        BuildThemePicker();
    }

    // ─── Sécurité ───
    private async void OnChangerMDPClick(object sender, RoutedEventArgs e)
    {
        SecuriteMessageText.Visibility = Visibility.Visible;
        // The checks run in order: mismatched or empty new passwords first, then length. For
        // example, "abc12" (5 characters) is refused by the second check.
        if (NouveauMDPBox.Password != ConfirmMDPBox.Password || string.IsNullOrEmpty(NouveauMDPBox.Password))
        {
            AfficherMessageSecurite("Les mots de passe ne correspondent pas.", erreur: true);
            return;
        }
        if (NouveauMDPBox.Password.Length < 6)
        {
            AfficherMessageSecurite("Le nouveau mot de passe doit contenir au moins 6 caractères.", erreur: true);
            return;
        }
        // The button is disabled only after local validation passes, and it is re-enabled on every
        // path after the network calls.
        ChangerMDPButton.IsEnabled = false;
        // The current password is checked first, by signing in to the same account with it: a
        // wrong one is refused and leaves the session as it was.
        try { await SupabaseClient.Shared.SignInAsync(AuthManager.Shared.Email, AncienMDPBox.Password); }
        catch (Exception ex)
        {
            ChangerMDPButton.IsEnabled = true;
            // Only a SupabaseAuthException is reported as a wrong current password; any other
            // exception gets the generic failure message.
            AfficherMessageSecurite(ex is SupabaseAuthException ? "Le mot de passe actuel est incorrect."
                : "Échec de la mise à jour du mot de passe.", erreur: true);
            return;
        }
        // The update is reached only after sign-in with the current password has succeeded.
        var succes = await SupabaseClient.Shared.UpdatePasswordAsync(NouveauMDPBox.Password);
        ChangerMDPButton.IsEnabled = true;
        if (succes)
        {
            AfficherMessageSecurite("Mot de passe modifié avec succès !", erreur: false);
            // The three boxes are cleared only on success; on failure, the typed values stay in
            // place for a retry.
            AncienMDPBox.Password = "";
            NouveauMDPBox.Password = "";
            ConfirmMDPBox.Password = "";
        }
        else
        {
            AfficherMessageSecurite("Échec de la mise à jour du mot de passe.", erreur: true);
        }
    }

    private void AfficherMessageSecurite(string texte, bool erreur)
    {
        SecuriteMessageText.Text = texte;
        // Red marks an error and green a success; these are the same hex values used for the
        // Notifications and Données menu items.
        SecuriteMessageText.Foreground = TortadorUI.Brush(erreur ? "#FF3B30" : "#33C759");
        SecuriteMessageText.Visibility = Visibility.Visible;
    }

    // ─── Données ───
    private void OnExportCsvClick(object sender, RoutedEventArgs e) => AfficherExportIndisponible("CSV");
    private void OnExportPdfClick(object sender, RoutedEventArgs e) => AfficherExportIndisponible("PDF");

    /// <summary>
    /// The CSV and PDF buttons share this method and differ only in the format name put into the
    /// message.
    /// </summary>
    private void AfficherExportIndisponible(string format)
    {
        ExportMessageText.Text = "L'export " + format + " n'est pas encore disponible.";
        ExportMessageText.Visibility = Visibility.Visible;
    }

    private async void OnReinitialiserClick(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = "Réinitialiser les données locales ?",
            Content = "Les préférences et la session enregistrées sur cet appareil seront supprimées définitivement. Les données du cabinet hébergées sur Supabase ne sont pas touchées.",
            PrimaryButtonText = "Réinitialiser",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };
        // The dialog's default button is Annuler, so pressing Enter cancels the reset.
        var resultat = await dialog.ShowAsync();
        if (resultat == ContentDialogResult.Primary)
        {
            // Settings are reset and saved before sign-out, so the stored file already holds the
            // defaults when the session ends.
            SettingsStore.Reset();
            await SettingsStore.SaveAsync();
            await _auth.DeconnecterAsync();
        }
    }

    /// <summary>
    /// Sign-out is wired to a Tapped event rather than a Click, hence the TappedRoutedEventArgs
    /// parameter.
    /// </summary>
    private async void OnDeconnecterClick(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        await _auth.DeconnecterAsync();
    }
}
