using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanmeZa.Services;
using LanmeZa.Views;

namespace LanmeZa;

/// <summary>
/// Démarrage : préférences, thème et accent, restauration de la session, puis l'écran de
/// connexion ou la coquille selon l'état de connexion, suivi ensuite à chaque changement.
/// </summary>
public partial class App : Application
{
    /// <summary>Fenêtre principale (Windows Hello, partage, sélecteurs de fichiers).</summary>
    public static Window? MainAppWindow { get; private set; }

    private readonly Frame _racine = new();

    public App()
    {
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainAppWindow = new Window { Title = "LanmeZa", Content = _racine };

        await SettingsStore.LoadAsync();
        ThemeApplier.ApplyTheme(_racine, SettingsStore.Current.Theme);
        ThemeApplier.ApplyAccent(SettingsStore.Current.Accent);
        MainAppWindow.Activate();

        await AuthManager.Shared.VerifierSessionAsync();
        AfficherEcran();
        // Subscribed after the restore so that its own change does not navigate a second time.
        AuthManager.Shared.PropertyChanged += SurChangementAuth;
    }

    private void SurChangementAuth(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AuthManager.EstConnecte)) return;
        // Signing out closes the live messages; the next session opens them again from
        // MessagesPage.
        if (!AuthManager.Shared.EstConnecte) _ = MessagesStore.Shared.ArreterTempsReelAsync();
        MainAppWindow?.DispatcherQueue.TryEnqueue(AfficherEcran);
    }

    private void AfficherEcran()
    {
        _racine.Navigate(AuthManager.Shared.EstConnecte ? typeof(ShellPage) : typeof(LoginPage));
        // No way back from the shell to the sign-in screen, nor the other way round.
        _racine.BackStack.Clear();
    }
}
