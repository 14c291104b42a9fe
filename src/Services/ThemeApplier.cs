using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace LanmeZa.Services;

/// <summary>Applique le thème et la couleur d'accent choisis dans les paramètres.</summary>
public static class ThemeApplier
{
    /// <summary>
    /// "Clair" and "Sombre" force a theme; "Système", or any other name, follows Windows.
    /// </summary>
    public static void ApplyTheme(FrameworkElement racine, string theme)
    {
        racine.RequestedTheme = theme switch
        {
            "Clair" => ElementTheme.Light,
            "Sombre" => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
    }

    /// <summary>
    /// Replaces the system accent in the application's resources, which the accent buttons and
    /// toggles read; controls already drawn pick it up when they are built again.
    /// </summary>
    public static void ApplyAccent(string accent)
    {
        var hex = SettingsStore.AccentHex(accent).TrimStart('#');
        var couleur = Color.FromArgb(255,
            Convert.ToByte(hex[..2], 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16));
        var ressources = Application.Current.Resources;
        ressources["SystemAccentColor"] = couleur;
        foreach (var cle in new[] { "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorDark1", "SystemAccentColorDark2" })
            ressources[cle] = couleur;
        ressources["AccentFillColorDefaultBrush"] = new SolidColorBrush(couleur);
        ressources["AccentFillColorSecondaryBrush"] = new SolidColorBrush(Color.FromArgb(230, couleur.R, couleur.G, couleur.B));
        ressources["AccentFillColorTertiaryBrush"] = new SolidColorBrush(Color.FromArgb(204, couleur.R, couleur.G, couleur.B));
    }
}
