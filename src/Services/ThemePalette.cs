using Microsoft.UI.Xaml;
using Windows.UI;

namespace LanmeZa.Services;

/// <summary>
/// Couleurs de l'interface selon le thème clair ou sombre de l'élément qui les demande
/// (les pages construisent leurs lignes en code, hors ThemeResource).
/// </summary>
public static class ThemePalette
{
    /// <summary>
    /// ActualTheme follows the theme that ThemeApplier set on the window content, or the system's.
    /// </summary>
    private static bool Sombre(FrameworkElement element) => element.ActualTheme == ElementTheme.Dark;

    private static Color Choisir(FrameworkElement element, Color clair, Color sombre) => Sombre(element) ? sombre : clair;

    public static Color TextPrimary(FrameworkElement e) => Choisir(e, Color.FromArgb(255, 28, 28, 30), Color.FromArgb(255, 242, 242, 247));
    public static Color TextSecondary(FrameworkElement e) => Choisir(e, Color.FromArgb(255, 108, 108, 114), Color.FromArgb(255, 152, 152, 159));
    public static Color TextTertiary(FrameworkElement e) => Choisir(e, Color.FromArgb(255, 160, 160, 166), Color.FromArgb(255, 99, 99, 104));
    public static Color CardBackground(FrameworkElement e) => Choisir(e, Color.FromArgb(255, 255, 255, 255), Color.FromArgb(255, 38, 39, 43));
    public static Color CardBorder(FrameworkElement e) => Choisir(e, Color.FromArgb(26, 0, 0, 0), Color.FromArgb(31, 255, 255, 255));
    public static Color HoverOverlay(FrameworkElement e) => Choisir(e, Color.FromArgb(13, 0, 0, 0), Color.FromArgb(18, 255, 255, 255));
    /// <summary>The brand teal (#1AA3A6) at about 15 %, as the sidebar's icon pastilles.</summary>
    public static Color SelectedItemBackground(FrameworkElement e) => Choisir(e, Color.FromArgb(38, 26, 163, 166), Color.FromArgb(56, 26, 163, 166));
}
