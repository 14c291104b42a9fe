/*
 * Drives the cabinet's internal messaging screen: a searchable conversation list on one side, the
 * open conversation's messages on the other, and a badge for the realtime connection. All data
 * lives in the shared MessagesStore singleton; the page only redraws from it. Loaded wires the
 * store's events and loads the list, and Unloaded removes those handlers. Both panels are cleared
 * and rebuilt in full on every change. The selected conversation decides which row is highlighted,
 * which messages are loaded and where a reply is sent.
 */
using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using LanmeZa.Models;
using LanmeZa.Services;
using Windows.System;
using Windows.UI;

namespace LanmeZa.Views;

/// <summary>
/// Messages internes du cabinet, avec état temps réel.
/// </summary>
public sealed partial class MessagesPage : Page
{
    /// <summary>
    /// The open conversation, or null until a row is tapped. EnvoyerAsync refuses to send while it
    /// is null. Rows are matched to it by Id, so a rebuilt Conversation object with the same Id
    /// still shows as selected.
    /// </summary>
    private Conversation? _selection;
    private readonly MessagesStore _store = MessagesStore.Shared;
    /// <summary>
    /// Current search text. Empty or whitespace means the list is not filtered.
    /// </summary>
    private string _recherche = "";
    /// <summary>
    /// Used by both HH:mm formatters, so row times and bubble times render the same way whatever
    /// the machine culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr =
        new System.Globalization.CultureInfo("fr-FR");

    public MessagesPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// The store gets this page's DispatcherQueue before any handler is wired or the realtime
    /// connection is started. The collection handlers are attached before the loads, so changes
    /// raised while loading redraw the page.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _store.Attacher(DispatcherQueue);
        _store.EtatTempsReel += SurEtatTempsReel;
        // A connection already open from an earlier visit sends no new event: show its state now.
        SurEtatTempsReel(_store.TempsReelConnecte);
        _store.Messages.CollectionChanged += SurMessagesChanges;
        _store.Conversations.CollectionChanged += SurConversationsChangees;
        await ChargerConversationsAsync();
        await _store.DemarrerTempsReelAsync();
    }

    /// <summary>
    /// The store is shared and outlives the page, so the same three handlers are detached here.
    /// Otherwise a later visit would add a second set, and this page would keep redrawing. The
    /// realtime connection is left running, and the store is told that no conversation is on
    /// screen.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _store.EtatTempsReel -= SurEtatTempsReel;
        _store.Messages.CollectionChanged -= SurMessagesChanges;
        _store.Conversations.CollectionChanged -= SurConversationsChangees;
        _store.ConversationOuverte = null;
    }

    /// <summary>
    /// Any change to the store's message list redraws the whole chat, not just the item that
    /// changed.
    /// </summary>
    private void SurMessagesChanges(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => AfficherMessages();

    private void SurConversationsChangees(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => AfficherConversations();

    /// <summary>
    /// Exactly one of the two badges is visible at any time.
    /// </summary>
    private void SurEtatTempsReel(bool connecte)
    {
        DirectBadge.Visibility = connecte ? Visibility.Visible : Visibility.Collapsed;
        HorsLigneBadge.Visibility = connecte ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The spinner covers the store load. The list is redrawn afterwards even when nothing changed.
    /// </summary>
    private async Task ChargerConversationsAsync()
    {
        ConversationsRing.IsActive = true;
        ConversationsRing.Visibility = Visibility.Visible;
        await _store.ChargerConversationsAsync();
        ConversationsRing.IsActive = false;
        ConversationsRing.Visibility = Visibility.Collapsed;
        AfficherConversations();
    }

    /// <summary>
    /// Each keystroke refilters the list already held by the store. No reload is made.
    /// </summary>
    private void OnRechercheChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        _recherche = sender.Text ?? "";
        AfficherConversations();
    }

    private async void OnRafraichirClick(object sender, RoutedEventArgs e)
        => await ChargerConversationsAsync();

    /// <summary>
    /// Filtering is a case-insensitive substring match on Contact, so "ma" keeps both "Thomas" and
    /// "Marie". ToList takes a snapshot, so the loop below is not affected if the store's
    /// collection changes mid-draw. An empty result shows the placeholder panel instead of the
    /// scroll area.
    /// </summary>
    private void AfficherConversations()
    {
        var filtre = string.IsNullOrWhiteSpace(_recherche)
            ? _store.Conversations.ToList()
            : _store.Conversations.Where(c =>
                c.Contact.Contains(_recherche, StringComparison.OrdinalIgnoreCase)).ToList();

        ConversationsPanel.Children.Clear();
        ConversationsVidePanel.Visibility = filtre.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ConversationsScroll.Visibility = filtre.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        foreach (var conv in filtre)
            ConversationsPanel.Children.Add(LigneConversation(conv));
    }

    /// <summary>
    /// Builds one row: an initial-letter avatar, the contact name with the last message time, and a
    /// one-line preview. Unread conversations get a red dot, a bolder name and stronger colours.
    /// </summary>
    private Border LigneConversation(Conversation conv)
    {
        var teal = TortadorUI.Hex(TortadorUI.TealHex);
        var selectionne = _selection?.Id == conv.Id;
        var nonLus = conv.ADesNonLus;

        var grille = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, 8, 10, 8) };
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var avatar = new Grid { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center };
        // The circle shows the contact's first character in upper case, or "?" when the contact is
        // empty. It is 36 wide inside a 40 grid and anchored bottom-left, which leaves room for
        // the unread dot at top-right.
        avatar.Children.Add(new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(teal, 0.15)),
            Child = new TextBlock
            {
                Text = string.IsNullOrEmpty(conv.Contact) ? "?" : conv.Contact.Substring(0, 1).ToUpperInvariant(),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = TortadorUI.Brush(teal),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        if (nonLus)
        {
            avatar.Children.Add(new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = TortadorUI.Brush("#FF3B30"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            });
        }
        Grid.SetColumn(avatar, 0);

        var textes = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var ligneNom = new Grid();
        ligneNom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ligneNom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var nom = new TextBlock
        {
            Text = conv.Contact,
            FontSize = 13,
            FontWeight = nonLus ? FontWeights.Bold : FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(nom, 0);
        ligneNom.Children.Add(nom);
        // DateTime.MinValue marks a conversation with no last message date, and its time is then
        // left out. Only hour and minute are shown, never the day.
        if (conv.DateDernierMessage != DateTime.MinValue)
        {
            var date = new TextBlock
            {
                Text = conv.DateDernierMessage.ToLocalTime().ToString("HH:mm", Fr),
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = nonLus
                    ? TortadorUI.Brush(teal)
                    : TortadorUI.Brush(ThemePalette.TextSecondary(this)),
            };
            Grid.SetColumn(date, 1);
            ligneNom.Children.Add(date);
        }
        textes.Children.Add(ligneNom);
        textes.Children.Add(new TextBlock
        {
            Text = conv.DernierMessage,
            FontSize = 11,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = nonLus
                ? TortadorUI.Brush(ThemePalette.TextPrimary(this))
                : TortadorUI.Brush(ThemePalette.TextSecondary(this)),
        });
        Grid.SetColumn(textes, 1);

        grille.Children.Add(avatar);
        grille.Children.Add(textes);

        var ligne = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = selectionne
                ? TortadorUI.Brush(ThemePalette.SelectedItemBackground(this))
                : null,
            Child = grille,
        };
        // The hover handlers read _selection when the event fires, not the selectionne captured at
        // build time. Leaving a row clears only unselected rows, so the selected row keeps its
        // highlight.
        ligne.PointerEntered += (_, _) =>
        {
            if (_selection?.Id != conv.Id)
                ligne.Background = TortadorUI.Brush(ThemePalette.HoverOverlay(this));
        };
        ligne.PointerExited += (_, _) =>
        {
            if (_selection?.Id != conv.Id)
                ligne.Background = null;
        };
        // Tapping opens the conversation this row was built from.
        ligne.Tapped += async (_, _) => await OuvrirConversationAsync(conv);
        return ligne;
    }

    /// <summary>
    /// Selection state, header and list highlight are updated before the message load, so the row
    /// lights up at once. The messages are drawn only after the store has loaded them for conv.Id.
    /// </summary>
    private async Task OuvrirConversationAsync(Conversation conv)
    {
        _selection = conv;
        _store.ConversationOuverte = conv.Id;
        ContactNameText.Text = conv.Contact;
        AucuneSelectionPanel.Visibility = Visibility.Collapsed;
        SaisiePanel.Visibility = Visibility.Visible;
        AfficherConversations();
        ChatRing.IsActive = true;
        ChatRing.Visibility = Visibility.Visible;
        await _store.ChargerMessagesAsync(conv.Id);
        ChatRing.IsActive = false;
        ChatRing.Visibility = Visibility.Collapsed;
        AfficherMessages();
    }

    /// <summary>
    /// EstDeMoi is recomputed for every message on each redraw by comparing ExpediteurId with the
    /// signed-in user's Id, and the result is written onto the store's records. The store's
    /// ErrorMessage is shown or hidden on each redraw.
    /// </summary>
    private void AfficherMessages()
    {
        var monId = AuthManager.Shared.UtilisateurId;
        MessagesPanel.Children.Clear();
        foreach (var message in _store.Messages.ToList())
        {
            message.EstDeMoi = message.ExpediteurId == monId;
            MessagesPanel.Children.Add(Bulle(message));
        }
        AfficherErreur(_store.ErrorMessage);
        // Scrolling to the bottom is queued, so it runs after the new bubbles are added.
        // UpdateLayout refreshes ScrollableHeight before ChangeView jumps to it.
        DispatcherQueue.TryEnqueue(() =>
        {
            MessagesScroll.UpdateLayout();
            MessagesScroll.ChangeView(null, MessagesScroll.ScrollableHeight, null);
        });
    }

    /// <summary>
    /// The user's own messages are right-aligned on solid teal with white text. Others are
    /// left-aligned on a faint tint. Each bubble is capped at 420 wide.
    /// </summary>
    private StackPanel Bulle(ChatMessageRecord message)
    {
        var teal = TortadorUI.Hex(TortadorUI.TealHex);
        var deMoi = message.EstDeMoi;

        var colonne = new StackPanel
        {
            Spacing = 4,
            MaxWidth = 420,
            HorizontalAlignment = deMoi ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        colonne.Children.Add(new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(14),
            Background = deMoi
                ? TortadorUI.Brush(teal)
                : TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.TextSecondary(this), 0.15)),
            Child = new TextBlock
            {
                Text = message.Contenu,
                TextWrapping = TextWrapping.Wrap,
                Foreground = deMoi ? TortadorUI.Brush(Microsoft.UI.Colors.White) : TortadorUI.Brush(ThemePalette.TextPrimary(this)),
            },
        });
        // A message with no creation date gets an empty time line instead of a formatted MinValue.
        colonne.Children.Add(new TextBlock
        {
            Text = message.CreatedAtDate == DateTime.MinValue
                ? "" : message.CreatedAtDate.ToLocalTime().ToString("HH:mm", Fr),
            FontSize = 11,
            HorizontalAlignment = deMoi ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
        });
        return colonne;
    }

    /// <summary>
    /// A null or empty message hides the error text. Any other value is shown as given.
    /// </summary>
    private void AfficherErreur(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            ErreurText.Visibility = Visibility.Collapsed;
            return;
        }
        ErreurText.Text = message;
        ErreurText.Visibility = Visibility.Visible;
    }

    private async void OnEnvoyerClick(object sender, RoutedEventArgs e) => await EnvoyerAsync();

    /// <summary>
    /// Any Enter press sends, because the key's modifiers are not checked.
    /// </summary>
    private async void OnMessageBoxKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
            await EnvoyerAsync();
    }

    /// <summary>
    /// Nothing is sent when no conversation is open or the box holds only whitespace. The box is
    /// cleared before the await, so a second Enter during the send finds it empty and returns. Text
    /// is trimmed, so "  salut " is sent as "salut". The chat is then redrawn from the store.
    /// </summary>
    private async Task EnvoyerAsync()
    {
        if (_selection is null || string.IsNullOrWhiteSpace(NouveauMessageBox.Text)) return;
        var texte = NouveauMessageBox.Text.Trim();
        NouveauMessageBox.Text = "";
        await _store.EnvoyerAsync(_selection.Id, texte);
        AfficherMessages();
    }

    /// <summary>
    /// The recipients offered are the contacts of existing conversations. If the store holds none,
    /// one load is tried first. If it is still empty, an information dialog is shown and nothing is
    /// sent.
    /// </summary>
    private async void OnNouveauMessageClick(object sender, RoutedEventArgs e)
    {
        if (_store.Conversations.Count == 0)
            await _store.ChargerConversationsAsync();

        var conversations = _store.Conversations.ToList();
        if (conversations.Count == 0)
        {
            var vide = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Nouveau message",
                Content = "Aucun collègue disponible dans ce cabinet.",
                CloseButtonText = "Fermer",
            };
            await vide.ShowAsync();
            return;
        }

        var combo = new ComboBox
        {
            Header = "Destinataire",
            PlaceholderText = "Sélectionner…",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        foreach (var conversation in conversations)
            combo.Items.Add(conversation.Contact);
        var messageBox = new TextBox
        {
            Header = "Message",
            Height = 120,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
        };
        var panel = new StackPanel { Spacing = 12, Width = 360 };
        panel.Children.Add(combo);
        panel.Children.Add(messageBox);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Nouveau message",
            Content = panel,
            PrimaryButtonText = "Envoyer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel or close ends here. No recipient or a blank message also ends silently, and the
        // typed text is discarded.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        if (combo.SelectedIndex < 0 || string.IsNullOrWhiteSpace(messageBox.Text)) return;

        // SelectedIndex maps back into conversations because the combo items were added from the
        // same snapshot in the same order. Re-reading _store.Conversations here could point at a
        // different colleague if the list changed while the dialog was open.
        var cible = conversations[combo.SelectedIndex];
        // After sending, the conversation list is reloaded before the target is opened, so the row
        // and its messages reflect the new message.
        await _store.EnvoyerAsync(cible.Id, messageBox.Text.Trim());
        await ChargerConversationsAsync();
        await OuvrirConversationAsync(cible);
    }
}
