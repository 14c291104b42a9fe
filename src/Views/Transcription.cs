/*
 * Turns a raw call transcript into a column of chat bubbles. Bulles asks Decouper to split the
 * text into speaker turns, then builds one bubble per turn with Bulle; when no labelled line is
 * found, it shows the whole text as a single selectable block instead. Speaker labels are matched
 * against two fixed lists, and each bubble's colours come from the teal accent or from the theme
 * palette of the given element.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>
/// Parsing propre de la transcription de l'appel (source :
/// supabase/functions/voice-bridge/transcript-log.js) — pendant Windows de
/// Sources/TortadorApp/Views/Components/Transcription.swift.
/// Format : une ligne par tour, "agent: …" / "bot: …" (Vélia) et
/// "user: …" / "caller: …" (correspondant). Une ligne sans étiquette
/// reconnue est rattachée au tour précédent.
/// </summary>
public static class Transcription
{
    /// <summary>
    /// Entries must stay lowercase: labels are trimmed and lowercased before lookup, so "Bot" and
    /// "BOT " both match.
    /// </summary>
    private static readonly string[] PrefixesAgent = ["agent", "assistant", "vélia", "tortador", "bot", "ia"];
    private static readonly string[] PrefixesClient = ["user", "client", "caller", "appelant", "utilisateur"];

    /// <summary>
    /// Texte is a mutable field so continuation lines can be appended to the last turn while
    /// parsing.
    /// </summary>
    private sealed class Tour
    {
        public bool EstAgent;
        public string Texte = "";
    }

    public static UIElement Bulles(FrameworkElement contexte, string transcription)
    {
        var tours = Decouper(transcription);
        // Format non reconnu → TextBlock brut, jamais de perte d'information.
        if (tours.Count == 0)
        {
            return new TextBlock
            {
                Text = transcription.Trim(),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(contexte))
            };
        }

        var pile = new StackPanel { Spacing = 8 };
        foreach (var tour in tours)
            pile.Children.Add(Bulle(contexte, tour));
        return pile;
    }

    private static List<Tour> Decouper(string transcription)
    {
        var tours = new List<Tour>();
        foreach (var ligneBrute in transcription.Split('\n'))
        {
            var ligne = ligneBrute.Trim('\r', ' ', '\t');
            if (ligne.Length == 0) continue;

            // Only text before the first colon counts as a label; a line with no colon, or one
            // starting with a colon, gets an empty label and is treated as continuation. Example:
            // "Caller: oui: merci" gives a client turn "oui: merci".
            var deuxPoints = ligne.IndexOf(':');
            var etiquette = deuxPoints > 0 ? ligne[..deuxPoints].Trim().ToLowerInvariant() : "";
            var estAgent = PrefixesAgent.Contains(etiquette);
            var estClient = PrefixesClient.Contains(etiquette);

            // Unlabelled lines seen before the first recognised turn are dropped, though a
            // transcript with no recognised label at all still reaches the raw fallback in Bulles.
            if (estAgent || estClient)
                tours.Add(new Tour { EstAgent = estAgent, Texte = ligne[(deuxPoints + 1)..].Trim() });
            else if (tours.Count > 0)
                tours[^1].Texte = (tours[^1].Texte + " " + ligne).Trim();
        }

        // Turns whose text stayed empty, such as a lone "user:" line with no follow-up, are
        // removed here.
        return tours.Where(t => t.Texte.Length > 0).ToList();
    }

    private static StackPanel Bulle(FrameworkElement contexte, Tour tour)
    {
        var accent = TortadorUI.Hex(TortadorUI.TealHex); // teal Vélia, identique à la vue iOS
        var estAgent = tour.EstAgent;

        // Agent turns align right and client turns left, each capped at 460 wide, with a small
        // speaker name above the bordered text.
        return new StackPanel
        {
            Spacing = 3,
            MaxWidth = 460,
            HorizontalAlignment = estAgent ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Children =
            {
                new TextBlock
                {
                    Text = estAgent ? "Vélia" : "Client",
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = estAgent ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    Foreground = estAgent
                        ? TortadorUI.Brush(TortadorUI.WithAlpha(accent, 0.85))
                        : TortadorUI.Brush(ThemePalette.TextSecondary(contexte))
                },
                new Border
                {
                    Padding = new Thickness(11, 8, 11, 8),
                    CornerRadius = new CornerRadius(12),
                    Background = estAgent
                        ? TortadorUI.Brush(TortadorUI.WithAlpha(accent, 0.16))
                        : TortadorUI.Brush(TortadorUI.WithAlpha(ThemePalette.TextSecondary(contexte), 0.14)),
                    BorderBrush = estAgent
                        ? TortadorUI.Brush(TortadorUI.WithAlpha(accent, 0.3))
                        : TortadorUI.Brush(ThemePalette.CardBorder(contexte)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = tour.Texte,
                        FontSize = 12.5,
                        TextWrapping = TextWrapping.Wrap,
                        IsTextSelectionEnabled = true,
                        Foreground = TortadorUI.Brush(ThemePalette.TextPrimary(contexte))
                    }
                }
            }
        };
    }
}
