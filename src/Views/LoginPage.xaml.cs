/*
 * Drives a sign-in screen that shows either a password form or a biometric button, depending on
 * whether an account is remembered and biometrics are available. On load it fills in the
 * remembered email and checks availability, then starts biometric sign-in at once when both
 * conditions hold. Both paths end in ConnecterAsync, which calls the shared AuthManager and then
 * reads its ErrorMessage. A successful password sign-in is stored for later, and a refused
 * biometric one clears the stored account. The three flags are the state MajBoutons reads to set
 * visibility and enabled state, so every handler that changes them calls it afterwards.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>
/// Écran de connexion natif — s'adapte selon les identifiants mémorisés et le mode biométrique.
/// </summary>
public sealed partial class LoginPage : Page
{
    /// <summary>
    /// Set from storage on load and afterwards only ever lowered to false, so once dropped the page
    /// stays on the password form until it is loaded again.
    /// </summary>
    bool _compteMemorise;
    bool _biometrieDisponible;
    /// <summary>
    /// Blocks a second biometric prompt while one is pending; it also disables the biometric button
    /// and switches its label.
    /// </summary>
    bool _biometrieEnCours;

    readonly AuthManager _auth = AuthManager.Shared;

    public LoginPage()
    {
        InitializeComponent();
        Loaded += OnPageLoaded;
    }

    async void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        TortadorUI.AppliquerLogo(this, LogoImage, 256);
        AfficherEtatAbonnement();

        var email = BiometrieService.EmailMemorise();
        _compteMemorise = BiometrieService.ACompteMemorise();
        if (_compteMemorise && !string.IsNullOrEmpty(email))
            IdentifiantBox.Text = email;

        _biometrieDisponible = await BiometrieService.EstDisponibleAsync();
        MajBoutons();

        // Reconnexion immédiate par la biométrie
        if (_compteMemorise && _biometrieDisponible)
            await ConnexionBiometriqueAsync();
    }

    void MajBoutons()
    {
        var compteBio = _compteMemorise && _biometrieDisponible;
        MotDePassePanel.Visibility = compteBio ? Visibility.Collapsed : Visibility.Visible;
        BiometrieButton.Visibility = compteBio ? Visibility.Visible : Visibility.Collapsed;
        MotDePasseLink.Visibility = compteBio ? Visibility.Visible : Visibility.Collapsed;
        ConnecterButton.Visibility = compteBio ? Visibility.Collapsed : Visibility.Visible;
        // Only the identifier is checked for whitespace, so a password made only of spaces still
        // enables the button; an empty password does not.
        ConnecterButton.IsEnabled = !_auth.IsLoading &&
            !string.IsNullOrWhiteSpace(IdentifiantBox.Text) &&
            !string.IsNullOrEmpty(MotDePasseBox.Password);
        BiometrieButton.IsEnabled = !_biometrieEnCours;
        BiometrieText.Text = _biometrieEnCours ? "Vérification…" : "Connexion biométrique";
    }

    void AfficherEtatAbonnement()
    {
        if (!string.IsNullOrEmpty(_auth.ErrorMessage))
        {
            ErrorText.Text = _auth.ErrorMessage;
            ErreurPanel.Visibility = Visibility.Visible;
        }
        else ErreurPanel.Visibility = Visibility.Collapsed;
        AbonnementButton.Visibility = _auth.AbonnementBloque ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Événements ────────────────────────────────────────────────────

    void OnIdentifiantChanged(object sender, TextChangedEventArgs e)
    {
        // Changer d'identifiant invalide la reconnexion biométrique
        var email = BiometrieService.EmailMemorise();
        // Any edit that makes the text differ from the stored email, even deleting a single
        // character, drops the remembered mode and clears the password; typing the email back does
        // not restore it.
        if (_compteMemorise && IdentifiantBox.Text != email)
        {
            _compteMemorise = false;
            MotDePasseBox.Password = "";
        }
        MajBoutons();
    }

    void OnMotDePasseChanged(object sender, RoutedEventArgs e) => MajBoutons();

    void OnUtiliserMotDePasseClick(object sender, RoutedEventArgs e)
    {
        _compteMemorise = false;
        MotDePasseBox.Password = "";
        MajBoutons();
    }

    async void OnConnecterClick(object sender, RoutedEventArgs e)
        => await ConnecterAsync(IdentifiantBox.Text, MotDePasseBox.Password, memoriser: true);

    async void OnBiometrieClick(object sender, RoutedEventArgs e)
        => await ConnexionBiometriqueAsync();

    async Task ConnexionBiometriqueAsync()
    {
        // The automatic call from OnPageLoaded and a button click could otherwise both open the
        // prompt.
        if (_biometrieEnCours) return;
        _biometrieEnCours = true;
        MajBoutons();

        var verifie = await BiometrieService.VerifierAsync("Connexion à Vélia");
        // Cleared before the sign-in so the final MajBoutons re-enables the button; ConnecterAsync
        // disables it directly in the meantime.
        _biometrieEnCours = false;
        if (!verifie)
        {
            // Authentification échouée/annulée : reste sur l'écran de connexion
            _compteMemorise = false;
            MotDePasseBox.Password = "";
            MajBoutons();
            return;
        }

        // A missing stored password is sent as an empty string; if the server refuses it, the
        // stored account is forgotten.
        var mdp = BiometrieService.MotDePasseMemorise() ?? "";
        await ConnecterAsync(IdentifiantBox.Text, mdp, memoriser: false);
    }

    async Task ConnecterAsync(string identifiant, string motDePasse, bool memoriser)
    {
        // The buttons are disabled here directly rather than through MajBoutons, which would
        // re-enable the biometric button because its flag is already false.
        ErreurPanel.Visibility = Visibility.Collapsed;
        AbonnementButton.Visibility = Visibility.Collapsed;
        LoadingRing.IsActive = true;
        LoadingRing.Visibility = Visibility.Visible;
        ConnecterText.Text = "Connexion…";
        ConnecterButton.IsEnabled = false;
        BiometrieButton.IsEnabled = false;

        await _auth.ConnecterAsync(identifiant, motDePasse);

        LoadingRing.IsActive = false;
        LoadingRing.Visibility = Visibility.Collapsed;
        ConnecterText.Text = "Se connecter";

        // Success is judged only by ErrorMessage being null; an empty but non-null message counts
        // as a failure here, yet AfficherEtatAbonnement hides it because it tests for null or
        // empty.
        if (_auth.ErrorMessage == null)
        {
            if (memoriser)
                BiometrieService.Memoriser(identifiant, motDePasse);
        }
        else
        {
            // Identifiants refusés : on repasse sur la connexion classique
            if (!memoriser)
                BiometrieService.Oublier();
            // The stored state is read again, so after Oublier the page falls back to the password
            // form; a refused password entry stays on that form, since the stored account no longer
            // matches what was typed.
            _compteMemorise = _compteMemorise && BiometrieService.ACompteMemorise();
        }

        // Shows the new error and subscription state, then restores the buttons now that loading
        // is over.
        AfficherEtatAbonnement();
        MajBoutons();
    }

    void OnOuvrirTortadorClick(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://abonnement.example") { UseShellExecute = true });
}
