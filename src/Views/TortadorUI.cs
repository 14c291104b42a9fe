/*
 * Builds the app's shared WinUI visual pieces in code (avatars, badges, cards, info rows, chips,
 * empty and error states, the plan-limit panel) and provides small colour and text helpers they
 * rely on. Every colour enters as a "#RRGGBB" string, goes through Hex, may be made translucent
 * with WithAlpha, and is wrapped in a new SolidColorBrush. Theme-dependent pieces take a
 * FrameworkElement and ask ThemePalette for colours once, when they are built. Each factory
 * returns a fresh element tree, so the caller owns it and must add it to a parent itself.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using LanmeZa.Services;
using Windows.UI;

namespace LanmeZa.Views
{
    /// <summary>
    /// Stateless static factory: each call creates new controls, and nothing is cached or shared
    /// between calls.
    /// </summary>
    public static class TortadorUI
    {
        public const string TealHex = "#1AA3A6";

        /// <summary>
        /// Loads a packaged asset whose file name contains the requested size, so a size of 64
        /// loads "logo-64.png" from the app's Assets folder.
        /// </summary>
        public static void AppliquerLogo(FrameworkElement contexte, Image cible, int taille)
        {
            var uri = $"ms-appx:///Assets/logo-{taille}.png";
            cible.Source = new BitmapImage(new Uri(uri));
        }

        // "#RRGGBB" -> Windows.UI.Color.
        public static Color Hex(string hex)
        {
            // Removes a leading '#' and, for an eight-character AARRGGBB value, drops the alpha
            // pair, so the result is always opaque. Example: "#1AA3A6" gives r=0x1A=26,
            // g=0xA3=163, b=0xA6=166. Input shorter than six hex digits makes Substring throw, and
            // non-hex characters make Convert.ToByte throw.
            hex = hex.TrimStart('#');
            if (hex.Length == 8) hex = hex.Substring(2);
            byte r = Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = Convert.ToByte(hex.Substring(4, 2), 16);
            return Color.FromArgb(255, r, g, b);
        }

        // Même couleur avec une opacité donnée (0..1).
        public static Color WithAlpha(Color c, double opacity)
        {
            // Opacity is scaled to 0..255, clamped, then truncated by the byte cast. Example: 0.14
            // gives 35.7, stored as 35.
            return Color.FromArgb((byte)Math.Clamp(opacity * 255d, 0d, 255d), c.R, c.G, c.B);
        }

        public static SolidColorBrush Brush(string hex) => new SolidColorBrush(Hex(hex));
        public static SolidColorBrush Brush(Color c) => new SolidColorBrush(c);

        /// <summary>
        /// Unknown or null roles fall back to grey, and "gerant" and "rh" share the same purple.
        /// </summary>
        public static string RoleColorHex(string? role) => role switch
        {
            "gerant" => "#8C59D9",
            "comptable" => "#4A8FD9",
            "stagiaire" => "#33C759",
            "secretaire" => "#FF9400",
            "rh" => "#8C59D9",
            _ => "#9A9CA3"
        };

        /// <summary>
        /// Unlisted non-empty roles are shown with only their first letter capitalised, so "admin"
        /// becomes "Admin". Null or empty gives "".
        /// </summary>
        public static string RoleLabel(string? role) => role switch
        {
            "gerant" => "Gérant",
            "comptable" => "Comptable",
            "rh" => "RH",
            "stagiaire" => "Stagiaire",
            "secretaire" => "Secrétaire",
            _ => (role ?? "").Length > 0
                ? char.ToUpperInvariant(role![0]) + role.Substring(1)
                : ""
        };

        public static string Initiales(string? prenom, string? nom)
        {
            // Takes the first character of each part in upper case, and a missing part contributes
            // nothing. ("jean", "dupont") gives "JD", and ("", "dupont") gives "D".
            var p = string.IsNullOrEmpty(prenom) ? "" : prenom!.Substring(0, 1).ToUpperInvariant();
            var n = string.IsNullOrEmpty(nom) ? "" : nom!.Substring(0, 1).ToUpperInvariant();
            var s = p + n;
            // When both parts are null or empty, "?" is returned so the avatar never shows a blank
            // circle.
            return s.Length > 0 ? s : "?";
        }

        // Avatar circulaire : fond couleur à 14 %, texte couleur pleine.
        public static Border Avatar(string initiales, string colorHex, double taille = 64, double fontSize = 22)
        {
            var color = Hex(colorHex);
            var border = new Border
            {
                Width = taille,
                Height = taille,
                CornerRadius = new CornerRadius(taille / 2),
                Background = Brush(WithAlpha(color, 0.14))
            };
            border.Child = new TextBlock
            {
                Text = initiales,
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(color),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return border;
        }

        // Badge/pastille : fond dérivé du code couleur, texte couleur pleine.
        public static Border Badge(string texte, string colorHex, double fontSize = 11)
        {
            var color = Hex(colorHex);
            // Tint 0.13 gives an alpha of 33. Left alignment keeps the pill as wide as its text
            // rather than stretching it across the parent.
            var border = new Border
            {
                Padding = new Thickness(10, 4, 10, 4),
                CornerRadius = new CornerRadius(11),
                Background = Brush(WithAlpha(color, 0.13)),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            border.Child = new TextBlock
            {
                Text = texte,
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush(color)
            };
            return border;
        }

        // Encart carte standard : radius 12, fond/bordure selon light/dark.
        public static Border Card(FrameworkElement contexte, UIElement contenu, double padding = 0)
        {
            // Background and border colours are read from the context's current theme at build
            // time, so a card built before a theme switch keeps its old colours until it is
            // rebuilt.
            return new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Brush(ThemePalette.CardBackground(contexte)),
                BorderBrush = Brush(ThemePalette.CardBorder(contexte)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(padding),
                Child = contenu
            };
        }

        // En-tête de section : icône + titre, couleur secondaire.
        public static StackPanel SectionLabel(FrameworkElement contexte, string glyph, string titre)
        {
            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            var icon = new FontIcon
            {
                Glyph = glyph,
                FontSize = 12,
                Foreground = Brush(ThemePalette.TextSecondary(contexte)),
                VerticalAlignment = VerticalAlignment.Center
            };
            sp.Children.Add(icon);
            sp.Children.Add(new TextBlock
            {
                Text = titre,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush(ThemePalette.TextSecondary(contexte)),
                VerticalAlignment = VerticalAlignment.Center
            });
            return sp;
        }

        // Ligne icône + libellé + valeur (sélectionnable).
        public static Grid LigneInfo(FrameworkElement contexte, string glyph, string label, string valeur)
        {
            // The icon and label columns size to their content, and the star column takes the
            // remaining width, where the value is right-aligned.
            var grid = new Grid
            {
                ColumnSpacing = 12,
                Padding = new Thickness(14, 10, 14, 10)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var icon = new FontIcon
            {
                Glyph = glyph,
                FontSize = 13,
                Foreground = Brush(ThemePalette.TextSecondary(contexte)),
                Width = 20,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 0);

            var lab = new TextBlock
            {
                Text = label,
                FontSize = 13,
                Foreground = Brush(ThemePalette.TextSecondary(contexte)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(lab, 1);

            var val = new TextBlock
            {
                Text = valeur,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                IsTextSelectionEnabled = true
            };
            Grid.SetColumn(val, 2);

            grid.Children.Add(icon);
            grid.Children.Add(lab);
            grid.Children.Add(val);
            return grid;
        }

        // Filet diviseur — décalé de `leftInset` px.
        public static Border Divider(FrameworkElement contexte, double leftInset = 0)
        {
            // The left inset lets the line start after an icon column, for example between
            // LigneInfo rows inside a card.
            var b = new Border
            {
                Height = 1,
                Margin = new Thickness(leftInset, 0, 0, 0),
                Background = Brush(ThemePalette.CardBorder(contexte))
            };
            return b;
        }

        // État vide : icône + message secondaire, sur fond carte.
        public static Border EtatVide(FrameworkElement contexte, string glyph, string texte)
        {
            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 14)
            };
            var icon = new FontIcon
            {
                Glyph = glyph,
                FontSize = 14,
                Foreground = Brush(ThemePalette.TextSecondary(contexte))
            };
            var msg = new TextBlock
            {
                Text = texte,
                FontSize = 13,
                Foreground = Brush(ThemePalette.TextSecondary(contexte))
            };
            sp.Children.Add(icon);
            sp.Children.Add(msg);
            // Wrapped in a Card with zero padding. The vertical breathing room comes from the
            // StackPanel's 14-pixel top and bottom margin.
            return Card(contexte, sp);
        }

        // Message succès/erreur teinté (fond 7 %).
        public static Border Message(string texte, bool estErreur)
        {
            // Red for errors and green for success. The same colour drives the icon, the text and
            // the 7% background, which is alpha 17.
            var couleur = Hex(estErreur ? "#FF3B30" : "#33C759");
            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            var icon = new FontIcon
            {
                Glyph = estErreur ? "\uEA39" : "\uE930", // ErrorBadge / SkypeCircleCheck
                FontSize = 14,
                Foreground = Brush(couleur)
            };
            var txt = new TextBlock
            {
                Text = texte,
                FontSize = 12,
                Foreground = Brush(couleur),
                TextWrapping = TextWrapping.Wrap
            };
            sp.Children.Add(icon);
            sp.Children.Add(txt);
            return new Border
            {
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(8),
                Background = Brush(WithAlpha(couleur, 0.07)),
                Child = sp
            };
        }

        // Chip de segment cliquable.
        public static Border Chip(FrameworkElement contexte, string titre, bool estSelectionne, string colorHex, Action onTap)
        {
            var color = Hex(colorHex);
            // The unselected chip keeps a one-pixel transparent border, so switching selection
            // changes only colours and never the chip's size.
            var border = new Border
            {
                Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(14),
                Background = estSelectionne
                    ? Brush(WithAlpha(color, 0.15))
                    : Brush(WithAlpha(ThemePalette.TextSecondary(contexte), 0.1)),
                BorderBrush = estSelectionne
                    ? Brush(WithAlpha(color, 0.35))
                    : Brush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(1)
            };
            border.Child = new TextBlock
            {
                Text = titre,
                FontSize = 12,
                FontWeight = estSelectionne ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = estSelectionne ? Brush(color) : Brush(ThemePalette.TextSecondary(contexte))
            };
            // The handler runs on every tap and is never detached. Refreshing the selection state
            // is left to the caller, for example by rebuilding the chips.
            border.Tapped += (_, _) => onTap();
            return border;
        }

        // Bloc limite de formule.
        public static StackPanel LimiteFormule(string glyph, string titre, string message)
        {
            // The panel uses the teal brand colour regardless of theme, with the icon on a 10%
            // tint inside a 64-pixel circle.
            var color = Hex(TealHex);
            var sp = new StackPanel
            {
                Spacing = 14,
                Padding = new Thickness(32),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            sp.Children.Add(new Border
            {
                Width = 64,
                Height = 64,
                CornerRadius = new CornerRadius(32),
                Background = Brush(WithAlpha(color, 0.1)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new FontIcon
                {
                    Glyph = glyph,
                    FontSize = 24,
                    Foreground = Brush(color),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            sp.Children.Add(new TextBlock
            {
                Text = titre,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            sp.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 12,
                MaxWidth = 320,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Opacity = 0.7,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // The link opens its NavigateUri through the system when clicked, so no click handler
            // is needed.
            var lien = new HyperlinkButton
            {
                Content = "Voir les formules sur formules.example",
                NavigateUri = new Uri("https://formules.example"),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            sp.Children.Add(lien);
            return sp;
        }

        // Copier un texte dans le presse-papier.
        public static void Copier(string texte)
        {
            // The package holds only plain text, and setting it replaces whatever the clipboard
            // held before.
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(texte);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        }
    }
}
