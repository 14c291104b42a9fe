/*
 * Remembers one account for automatic sign-in and asks Windows Hello to confirm the user before it
 * is used. The email is kept as plain text and the password as DPAPI-protected bytes, both in a
 * LanmeZa folder under the user's local application data. ACompteMemorise reports an account only
 * when both files exist. Each method catches every exception and returns null or false, or does
 * nothing, so callers never see an error.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

using Windows.Security.Credentials.UI;
using WinRT.Interop;

namespace LanmeZa.Services
{
    /// <summary>
    /// Reconnaissance faciale Windows Hello (Microsoft) et mémorisation sécurisée
    /// du compte — l'équivalent du FaceID Apple (LocalAuthentication/Keychain).
    /// </summary>
    public static class BiometrieService
    {
        private static readonly string DossierTortador =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeZa");

        private static string FichierEmail => Path.Combine(DossierTortador, "compte.txt");
        private static string FichierMotDePasse => Path.Combine(DossierTortador, "compte.dat");

        /// <summary>Email mémorisé pour la connexion automatique.</summary>
        public static string EmailMemorise()
        {
            // A missing or unreadable file gives null, which ACompteMemorise treats as no account.
            try { return File.Exists(FichierEmail) ? File.ReadAllText(FichierEmail) : null; }
            catch { return null; }
        }

        public static bool ACompteMemorise()
            => !string.IsNullOrEmpty(EmailMemorise()) && File.Exists(FichierMotDePasse);

        /// <summary>Mémorise email + mot de passe (mot de passe chiffré par Windows DPAPI).</summary>
        public static void Memoriser(string email, string motDePasse)
        {
            try
            {
                Directory.CreateDirectory(DossierTortador);
                // The email is written first, so a failure in the password step leaves compte.txt
                // updated while compte.dat keeps whatever it held.
                File.WriteAllText(FichierEmail, email);
                // CurrentUser scope means only the same Windows user account can unprotect these
                // bytes; no extra entropy is added.
                var protege = System.Security.Cryptography.ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(motDePasse), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(FichierMotDePasse, protege);
            }
            catch { }
        }

        public static string MotDePasseMemorise()
        {
            try
            {
                if (!File.Exists(FichierMotDePasse)) return null;
                // Unprotect throws when the bytes belong to another user or have been altered, and
                // the catch turns that into null.
                var clair = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(FichierMotDePasse), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(clair);
            }
            catch { return null; }
        }

        public static void Oublier()
        {
            try
            {
                if (File.Exists(FichierEmail)) File.Delete(FichierEmail);
                if (File.Exists(FichierMotDePasse)) File.Delete(FichierMotDePasse);
            }
            catch { }
        }

        /// <summary>Windows Hello disponible (visage, empreinte ou code PIN).</summary>
        public static async Task<bool> EstDisponibleAsync()
        {
            try
            {
                var dispo = await UserConsentVerifier.CheckAvailabilityAsync();
                // Only Available counts. A missing, disabled or unconfigured device gives false.
                return dispo == UserConsentVerifierAvailability.Available;
            }
            catch { return false; }
        }

        /// <summary>Demande à Windows Hello de confirmer l'identité de l'utilisateur.</summary>
        public static async Task<bool> VerifierAsync(string message)
        {
            try
            {
                // The prompt is tied to the main window's handle, so with no window no
                // verification is asked for.
                if (App.MainAppWindow == null) return false;
                var hwnd = WindowNative.GetWindowHandle(App.MainAppWindow);
                // UserConsentVerifierInterop, de la projection du SDK Windows, est la manière d'appeler
                // RequestVerificationForWindowAsync depuis une app de bureau.
                var result = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(hwnd, message);
                // Any outcome other than Verified, such as a cancelled prompt, gives false.
                return result == UserConsentVerificationResult.Verified;
            }
            catch { return false; }
        }
    }
}
