/*
 * Builds a client's detail page in code: a header with name, initials, company and a status
 * picker; a left column with contact and notes cards; and a right column with cards for the
 * client's dossiers and appels. OnNavigatedTo drives the flow. It reads the client from the
 * navigation parameter, then fills the header and the synchronous cards. Next it awaits the shared
 * dossier store, which is loaded only when empty, and the appel store. Only then does it add the
 * right-column cards and the count pills. The _chargementInitial flag keeps OnStatutChanged from
 * saving the status while the header programmatically selects it. Every card goes through Carte,
 * which frames a titled section with an optional link button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;
using Windows.UI.Text;
using FontWeights = Microsoft.UI.Text.FontWeights;

namespace LanmeZa.Views;

/// <summary>
/// Fiche détaillée d'un client : coordonnées, dossiers et appels liés.
/// </summary>
public sealed partial class ClientFichePage : Page
{
    /// <summary>
    /// Client being displayed, taken from the navigation parameter. OnStatutChanged mutates its
    /// Statut in place before saving it through the client store.
    /// </summary>
    private ClientSupabase? _client;
    private readonly ClientStore _clientStore = ClientStore.Shared;
    private readonly DossierStore _dossierStore = DossierStore.Shared;
    private readonly AppelStore _appelStore = AppelStore.Shared;
    /// <summary>
    /// While true, OnStatutChanged ignores selection events. It starts true, so a selection raised
    /// before any client is loaded is also ignored.
    /// </summary>
    private bool _chargementInitial = true;

    public ClientFichePage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        _client = e.Parameter as ClientSupabase;
        // A parameter that is not a ClientSupabase returns before the columns are cleared, so
        // whatever the page already showed stays in place.
        if (_client == null)
        {
            return;
        }

        // Set before RemplirEnTete because assigning StatutBox.SelectedItem raises
        // SelectionChanged. Without the flag, simply opening the page would write the status back
        // through ModifierAsync.
        _chargementInitial = true;
        RemplirEnTete();

        // Both columns are rebuilt from scratch, so navigating to the same page instance again
        // does not stack duplicate cards.
        ColonneGauche.Children.Clear();
        ColonneDroite.Children.Clear();

        // Carte rapide synchrone pendant le chargement des données
        ColonneGauche.Children.Add(CarteCoordonnees());
        if (!string.IsNullOrWhiteSpace(_client.Notes))
        {
            ColonneGauche.Children.Add(CarteNotes());
        }
        // Cleared once the header and picker are set, so from here on a status picked by the user
        // is saved. The awaits below do not touch the picker.
        _chargementInitial = false;

        // Dossiers (rechargés si le store est vide)
        if (_dossierStore.Dossiers.Count == 0 &&
            !string.IsNullOrEmpty(AuthManager.Shared.CabinetId))
        {
            await _dossierStore.ChargerAsync(AuthManager.Shared.CabinetId);
        }

        var dossiers = _dossierStore.Dossiers
            .Where(d => d.ClientId == _client.Id)
            .ToList();
        ColonneDroite.Children.Add(CarteDossiers(dossiers));

        // Appels du client
        await _appelStore.ChargerAsync(_client.Id);
        var appels = _appelStore.Appels.ToList();
        ColonneDroite.Children.Add(CarteAppels(appels));

        // The pills count full lists, so a client with 8 appels shows "8 appels" even though the
        // card lists only five.
        RemplirMeta(dossiers.Count, appels.Count);
    }

    // MARK: - En-tête

    private void RemplirEnTete()
    {
        if (_client == null)
        {
            return;
        }

        NomText.Text = _client.NomComplet;
        EntrepriseHeaderText.Text = string.IsNullOrWhiteSpace(_client.Entreprise)
            ? "Aucune entreprise renseignée"
            : _client.Entreprise;

        // Takes the first letter of the first name and of the last name, uppercased: "marie" and
        // "dupont" give "MD". An empty part contributes nothing, so an empty Nom gives just "M".
        InitialesText.Text =
            (_client.Prenom.Length > 0 ? _client.Prenom.Substring(0, 1).ToUpperInvariant() : "") +
            (_client.Nom.Length > 0 ? _client.Nom.Substring(0, 1).ToUpperInvariant() : "");

        // Normalizes only the displayed value. An unrecognised status such as "Archivé" is shown
        // and coloured as "En cours", while _client.Statut itself stays unchanged.
        var statut = StatutConnu(_client.Statut);
        StatutBox.SelectedItem = statut;
        AppliquerCouleurStatut(statut);
    }

    private void RemplirMeta(int dossiers, int appels)
    {
        MetaPanel.Children.Clear();
        // Singular for 0 and 1, plural above: 0 gives "0 dossier", 1 gives "1 dossier", 3 gives "3
        // dossiers".
        MetaPanel.Children.Add(Pastille("\uE8B7", $"{dossiers} dossier{(dossiers > 1 ? "s" : "")}"));
        MetaPanel.Children.Add(Pastille("\uE717", $"{appels} appel{(appels > 1 ? "s" : "")}"));
    }

    private Border Pastille(string glyph, string texte)
    {
        // Pill made of an icon and a label in the secondary text colour, over that same colour at
        // 10 % opacity.
        var contenu = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        contenu.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontSize = 11,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
            VerticalAlignment = VerticalAlignment.Center
        });
        contenu.Children.Add(new TextBlock
        {
            Text = texte,
            FontSize = 12,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
            VerticalAlignment = VerticalAlignment.Center
        });
        return new Border
        {
            Padding = new Thickness(10, 5, 10, 5),
            CornerRadius = new CornerRadius(12),
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.TextSecondary(this), 0.1)),
            Child = contenu
        };
    }

    private static string StatutConnu(string statut)
    {
        return statut is "En cours" or "En attente" or "Urgent" or "Terminé" ? statut : "En cours";
    }

    private static string CouleurStatutHex(string statut)
    {
        // Unknown statuses fall back to the same blue as "En cours", matching StatutConnu's
        // fallback, so picker and colour agree.
        return statut switch
        {
            "En cours" => "#4A8FD9",
            "En attente" => "#FF9500",
            "Urgent" => "#FF3B30",
            "Terminé" => "#33C759",
            _ => "#4A8FD9"
        };
    }

    private void AppliquerCouleurStatut(string statut)
    {
        // One status colour drives three opacities: 16 % for the avatar fill, full strength for
        // the initials and 35 % for the header card border.
        var couleur = TortadorUI.Hex(CouleurStatutHex(statut));
        AvatarBorder.Background = TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.16));
        InitialesText.Foreground = TortadorUI.Brush(couleur);
        EnteteCard.BorderBrush = TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.35));
    }

    // MARK: - Cartes

    private Border Carte(string glyph, string titre, UIElement contenu, string? action = null, RoutedEventHandler? onAction = null)
    {
        // Header grid: the title takes the star column, and the action link sits in the auto-width
        // right column. The link is added only when both the text and the handler are supplied.
        var stack = new StackPanel { Spacing = 12 };

        var entete = new Grid();
        entete.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        entete.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titreStack = TortadorUI.SectionLabel(this, glyph, titre.ToUpperInvariant());
        Grid.SetColumn(titreStack, 0);
        entete.Children.Add(titreStack);

        if (action != null && onAction != null)
        {
            var bouton = new HyperlinkButton { Content = action, Padding = new Thickness(0) };
            bouton.Click += onAction;
            Grid.SetColumn(bouton, 1);
            entete.Children.Add(bouton);
        }

        stack.Children.Add(entete);
        stack.Children.Add(contenu);

        return new Border
        {
            Padding = new Thickness(18),
            CornerRadius = new CornerRadius(16),
            Background = TortadorUI.Brush(ThemePalette.CardBackground(this)),
            BorderBrush = TortadorUI.Brush(ThemePalette.CardBorder(this)),
            BorderThickness = new Thickness(1),
            Child = stack
        };
    }

    private Border CarteCoordonnees()
    {
        var lignes = new StackPanel();
        // Each tuple holds an icon glyph, a label and a possibly null value. A null or blank value
        // is shown as a dash.
        var paires = new[]
        {
            ("\uE715", "Email", _client?.Email),
            ("\uE717", "Téléphone", _client?.Telephone),
            ("\uE821", "Entreprise", _client?.Entreprise),
            ("\uE77B", "Responsable", _client?.Responsable)
        };
        for (var i = 0; i < paires.Length; i++)
        {
            var (glyph, label, valeur) = paires[i];
            lignes.Children.Add(TortadorUI.LigneInfo(this, glyph, label, string.IsNullOrWhiteSpace(valeur) ? "—" : valeur));
            // A divider goes only between rows, so the four rows get three dividers.
            if (i < paires.Length - 1)
            {
                lignes.Children.Add(TortadorUI.Divider(this, 34));
            }
        }
        return Carte("\uE77B", "Coordonnées", lignes);
    }

    private Border CarteNotes()
    {
        // Called only when Notes is non-blank, since OnNavigatedTo checks first; the empty-string
        // fallback just guards the null-conditional access.
        var texte = new TextBlock
        {
            Text = _client?.Notes ?? "",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this))
        };
        return Carte("\uE70B", "Notes", texte);
    }

    private Border CarteDossiers(List<DossierSupabase> dossiers)
    {
        // An empty list still produces the card, with a placeholder line instead of rows.
        if (dossiers.Count == 0)
        {
            return Carte("\uE8B7", "Dossiers", TexteVide("Aucun dossier pour le moment"));
        }

        var liste = new StackPanel { Spacing = 8 };
        foreach (var dossier in dossiers)
        {
            liste.Children.Add(LigneDossier(dossier));
        }
        return Carte("\uE8B7", "Dossiers", liste);
    }

    private Border LigneDossier(DossierSupabase dossier)
    {
        // The icon tint and status text colour come from the dossier's status. An empty or unknown
        // status falls back to blue, and the text below then reads "En cours".
        var couleur = TortadorUI.Hex(CouleurStatutHex(dossier.Statut));

        var grille = new Grid { ColumnSpacing = 12 };
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var puce = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(8),
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(couleur, 0.14)),
            Child = new FontIcon
            {
                Glyph = "\uE8B7",
                FontSize = 14,
                Foreground = TortadorUI.Brush(couleur),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Grid.SetColumn(puce, 0);

        var infos = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        infos.Children.Add(new TextBlock
        {
            Text = dossier.TitreAffiche,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        infos.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(dossier.Statut) ? "En cours" : dossier.Statut,
            FontSize = 11,
            Foreground = TortadorUI.Brush(couleur)
        });
        Grid.SetColumn(infos, 1);

        var fleche = new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = TortadorUI.Brush(ThemePalette.TextTertiary(this))
        };
        Grid.SetColumn(fleche, 2);

        grille.Children.Add(puce);
        grille.Children.Add(infos);
        grille.Children.Add(fleche);

        var ligne = new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(10),
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.TextSecondary(this), 0.06)),
            Child = grille
        };
        // Hover swaps in the theme overlay, and exit restores exactly the initial 6 % tint, so the
        // two lambdas must stay in sync with the Background set above.
        ligne.PointerEntered += (_, _) => ligne.Background = TortadorUI.Brush(ThemePalette.HoverOverlay(this));
        ligne.PointerExited += (_, _) => ligne.Background = TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.TextSecondary(this), 0.06));
        // Tapping opens that dossier's detail page, with the dossier object as the navigation
        // parameter.
        ligne.Tapped += (_, _) => Frame.Navigate(typeof(DossierDetailPage), dossier);

        return ligne;
    }

    private Border CarteAppels(List<AppelSupabase> appels)
    {
        if (appels.Count == 0)
        {
            return Carte("\uE717", "Appels & transcriptions", TexteVide("Aucun appel enregistré"));
        }

        var liste = new StackPanel { Spacing = 8 };
        // Only the first five appels, in store order, are rendered. With more than five, a "Voir
        // les N" link opening AppelsPage for this client is added: 8 appels give five rows and
        // "Voir les 8".
        foreach (var appel in appels.Take(5))
        {
            liste.Children.Add(LigneAppel(appel));
        }

        if (appels.Count > 5)
        {
            return Carte("\uE717", "Appels & transcriptions", liste, $"Voir les {appels.Count}",
                (_, _) => Frame.Navigate(typeof(AppelsPage), _client?.Id));
        }

        return Carte("\uE717", "Appels & transcriptions", liste);
    }

    private Border LigneAppel(AppelSupabase appel)
    {
        var urgent = appel.EstUrgent;
        // Urgent appels use red for the icon, badge and audio bar; the others use the shared teal.
        var couleur = TortadorUI.Hex(urgent ? "#FF3B30" : TortadorUI.TealHex);

        var stack = new StackPanel { Spacing = 6 };

        var entete = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        entete.Children.Add(new FontIcon
        {
            Glyph = urgent ? "\uE7BA" : "\uE717",
            FontSize = 11,
            Foreground = TortadorUI.Brush(couleur),
            VerticalAlignment = VerticalAlignment.Center
        });
        entete.Children.Add(new TextBlock
        {
            Text = appel.DateFormatee,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        entete.Children.Add(new TextBlock
        {
            Text = appel.DureeTexte,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = TortadorUI.Brush(ThemePalette.TextTertiary(this))
        });
        if (urgent)
        {
            entete.Children.Add(TortadorUI.Badge("URGENT", "#FF3B30", 9));
        }
        stack.Children.Add(entete);

        // A null summary is treated as empty after trimming and shown as an italic placeholder in
        // the tertiary colour.
        var resume = (appel.ResumeIA ?? "").Trim();
        stack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(resume) ? "Pas de résumé pour cet appel" : resume,
            FontSize = 12,
            MaxLines = 3,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontStyle = string.IsNullOrEmpty(resume) ? FontStyle.Italic : FontStyle.Normal,
            Foreground = TortadorUI.Brush(string.IsNullOrEmpty(resume)
                ? ThemePalette.TextTertiary(this)
                : ThemePalette.TextSecondary(this))
        });

        // An audio bar is added only when a URL exists. It receives the appel id and the same
        // urgency colour as the header.
        if (!string.IsNullOrEmpty(appel.AudioUrl))
        {
            stack.Children.Add(new BarreAudio(this, appel.Id, appel.AudioUrl!, urgent ? "#FF3B30" : TortadorUI.TealHex));
        }

        var transcription = (appel.Transcription ?? "").Trim();
        if (transcription.Length > 0)
        {
            // The transcription area starts collapsed and is scroll-capped at 260 pixels of
            // height. It is built only when the trimmed transcription is non-empty.
            var zone = new Border { Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            zone.Child = new ScrollViewer
            {
                MaxHeight = 260,
                Content = Transcription.Bulles(this, transcription)
            };

            var bascule = new HyperlinkButton { Content = "Voir la transcription", Padding = new Thickness(0), FontSize = 12 };
            bascule.Click += (_, _) =>
            {
                // The new state and label are derived from the visibility before the toggle: a
                // visible zone collapses and the link reverts to "Voir la transcription".
                var visible = zone.Visibility == Visibility.Visible;
                zone.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
                bascule.Content = visible ? "Voir la transcription" : "Masquer la transcription";
            };

            stack.Children.Add(bascule);
            stack.Children.Add(zone);
        }

        var carte = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.TextSecondary(this), 0.06)),
            Child = stack
        };
        carte.PointerEntered += (_, _) => carte.Background = TortadorUI.Brush(ThemePalette.HoverOverlay(this));
        carte.PointerExited += (_, _) => carte.Background = TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.TextSecondary(this), 0.06));
        // Double-tapping opens the client's full appels list rather than this single appel.
        carte.DoubleTapped += (_, _) => Frame.Navigate(typeof(AppelsPage), _client?.Id);

        return carte;
    }

    private TextBlock TexteVide(string texte)
    {
        return new TextBlock
        {
            Text = texte,
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 6),
            Foreground = TortadorUI.Brush(ThemePalette.TextTertiary(this))
        };
    }

    // MARK: - Actions

    private async void OnStatutChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips events raised while the header is being filled, and any event when no client is
        // loaded.
        if (_chargementInitial || _client == null)
        {
            return;
        }
        // A selection that is not a string falls back to the current status, so the equality check
        // below then returns without saving.
        var nouveau = StatutBox.SelectedItem as string ?? _client.Statut;
        if (nouveau == _client.Statut)
        {
            return;
        }
        // The model and the colours change before the save is awaited, so the header reflects the
        // new status immediately.
        _client.Statut = nouveau;
        AppliquerCouleurStatut(nouveau);
        await _clientStore.ModifierAsync(_client);
    }

    private void OnModifierClick(object sender, RoutedEventArgs e)
    {
        // Passes the same client instance on to the edit page.
        Frame.Navigate(typeof(ClientDetailPage), _client);
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        Frame.GoBack();
    }
}
