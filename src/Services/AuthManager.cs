/*
 * Holds the signed-in user's session, profile and plan limits in one shared instance as observable
 * properties. Sign-in or session refresh goes through the shared client, then loads the user row
 * from "utilisateurs", the firm row from "cabinets" and the limits from "plans", in that order. A
 * missing or inactive firm sets AbonnementBloque, and the caller then signs out. Signing out
 * resets every field. The caller then sets AbonnementBloque and the error message again, so the UI
 * still shows why access was refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace LanmeZa.Services;

/// <summary>
/// Gestionnaire d'authentification.
/// Gère la connexion, déconnexion et le profil utilisateur.
/// </summary>
public sealed partial class AuthManager : ObservableObject
{
    /// <summary>
    /// The constructor is private, so this is the only instance, and every view sees the same
    /// state.
    /// </summary>
    public static AuthManager Shared { get; } = new();
    public const string MessageAbonnementInactif = "Vous n'avez aucun abonnement actif. Abonnez-vous sur abonnement.example pour accéder à l'application.";

    /// <summary>
    /// Uses the client's shared instance, so sign-in and sign-out here act on the same session that
    /// the client's other callers use.
    /// </summary>
    private readonly SupabaseClient _client = SupabaseClient.Shared;

    private AuthManager()
    {
    }

    // ── État de connexion ──────────────────────────────────────────────────
    [ObservableProperty]
    private bool estConnecte;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private bool isSessionReady;

    /// <summary>
    /// Set only by ChargerProfilAsync and read right after it by the two sign-in paths, which then
    /// sign the user out.
    /// </summary>
    [ObservableProperty]
    private bool abonnementBloque;

    // ── Profil utilisateur ─────────────────────────────────────────────────
    [ObservableProperty]
    private string? utilisateurId;

    [ObservableProperty]
    private string? cabinetId;

    [ObservableProperty]
    private string nom = "";

    [ObservableProperty]
    private string prenom = "";

    [ObservableProperty]
    private string email = "";

    [ObservableProperty]
    private string role = "";

    [ObservableProperty]
    private string nomCabinet = "";
    
    [ObservableProperty]
    private string? planId;

    [ObservableProperty]
    private int maxComptables;

    [ObservableProperty]
    private int maxDossiers;

    [ObservableProperty]
    private int maxFichiersMo;

    [ObservableProperty]
    private bool aiAssistant;

    [ObservableProperty]
    private bool multiCabinet;

    [ObservableProperty]
    private bool supportPrioritaire;

    // ── Propriétés calculées ───────────────────────────────────────────────
    public string NomComplet =>
        $"{Prenom} {Nom}".Trim() is { Length: > 0 } complete ? complete : "Comptable";

    /// <summary>
    /// Takes the first letter of Prenom and of Nom, upper-cased. For example, "jean" and "" give
    /// "J", and two empty names give "?".
    /// </summary>
    public string Initiales
    {
        get
        {
            var p = Prenom.Length > 0 ? Prenom[..1] : "";
            var n = Nom.Length > 0    ? Nom[..1]    : "";
            var r = (p + n).ToUpperInvariant();
            return r.Length > 0 ? r : "?";
        }
    }

    // ── Méthodes ───────────────────────────────────────────────────────────

    public async Task VerifierSessionAsync()
    {
        // Restores an existing session at start-up without asking for credentials.
        try
        {
            var session = await _client.RefreshSessionAsync();
            if (session?.User is { } user)
            {
                UtilisateurId = user.Id;
                Email = user.Email ?? "";
                await ChargerProfilAsync(user.Id);
                // The profile load has flagged the firm as inactive, so the session is ended.
                // AbonnementBloque must be set after DeconnecterAsync, because that method clears
                // it.
                if (AbonnementBloque)
                {
                    await DeconnecterAsync();
                    AbonnementBloque = true;
                    ErrorMessage = MessageAbonnementInactif;
                    return;
                }
                EstConnecte = true;
            }
            else
            {
                EstConnecte = false;
            }
        }
        catch
        {
            // Clears only the identifiers. Names and limits loaded before the failure keep their
            // values.
            EstConnecte = false;
            UtilisateurId = null;
            CabinetId = null;
        }
        finally
        {
            // Runs on every outcome, including the early return for a blocked subscription.
            IsSessionReady = true;
        }
    }

    /// <summary>
    /// Failures are reported through ErrorMessage and are not thrown to the caller. IsLoading stays
    /// true for the whole call.
    /// </summary>
    public async Task ConnecterAsync(string username, string motDePasse)
    {
        IsLoading     = true;
        ErrorMessage  = null;
        AbonnementBloque = false;

        try
        {
            var session = await _client.SignInAsync(username, motDePasse);
            UtilisateurId = session.User?.Id;
            Email         = session.User?.Email ?? "";

            // When the session has no user id, no profile is loaded and EstConnecte is still set
            // to true below.
            if (UtilisateurId is { } uid)
                await ChargerProfilAsync(uid);

            if (AbonnementBloque)
            {
                // Same order as in VerifierSessionAsync: sign out first, then restore the flag and
                // the message that sign-out cleared.
                await DeconnecterAsync();
                AbonnementBloque = true;
                ErrorMessage     = MessageAbonnementInactif;
                return;
            }

            EstConnecte = true;
        }
        catch (SupabaseAuthException ex)
        {
            // Messages are matched on lowercased keywords; "password" and "credentials" are tested
            // first, so the usual "Invalid login credentials" shows the password text.
            var lower = ex.Message.ToLowerInvariant();
            if (lower.Contains("password") || lower.Contains("credentials"))
                ErrorMessage = "Mot de passe incorrect";
            else if (lower.Contains("invalid") || lower.Contains("email"))
                ErrorMessage = "Adresse email invalide ou non autorisée";
            else
                ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            // Any other failure, including one from the profile sign-out above, shows the raw
            // message.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The local state is cleared only after SignOutAsync completes. If it throws, every field
    /// keeps its value.
    /// </summary>
    public async Task DeconnecterAsync()
    {
        await _client.SignOutAsync();

        EstConnecte   = false;
        UtilisateurId = null;
        CabinetId     = null;
        Nom           = "";
        Prenom        = "";
        Email         = "";
        Role          = "";
        NomCabinet    = "";
        PlanId         = null;
        MaxComptables  = 0;
        MaxDossiers    = 0;
        MaxFichiersMo  = 0;
        AiAssistant    = false;
        MultiCabinet   = false;
        SupportPrioritaire = false;
        // This reset is why both sign-in paths set the flag again after calling this method.
        AbonnementBloque = false;
    }

    /// <summary>
    /// Fills the profile fields for one user id. Only the cabinet check can block access; other
    /// failures leave the user unblocked.
    /// </summary>
    private async Task ChargerProfilAsync(string userId)
    {
        // Reset first so a block from an earlier attempt does not carry over.
        AbonnementBloque = false;
        try
        {
            // Charger le profil utilisateur
            var profils = await _client.SelectAsync<Models.Utilisateur>(
                "utilisateurs",
                columns: "cabinet_id,nom,prenom,role",
                filters: new Dictionary<string, string> { ["id"] = userId }
            );

            // With no matching row, the profile fields keep their previous values and access is
            // not blocked.
            if (profils.Count > 0)
            {
                var profil = profils[0];
                CabinetId = profil.CabinetId;
                Nom       = profil.Nom   ?? "";
                Prenom    = profil.Prenom ?? "";
                Role      = profil.Role  ?? "";

                // Charger le nom du cabinet
                if (!string.IsNullOrEmpty(profil.CabinetId))
                {
                    var cabinets = await _client.SelectAsync<CabinetRow>(
                        "cabinets",
                        columns: "nom,actif,plan",
                        filters: new Dictionary<string, string> { ["id"] = profil.CabinetId }
                    );

                    var cabinet = cabinets.Count > 0 ? cabinets[0] : null;
                    NomCabinet = cabinet?.Nom ?? "";

                    // Blocks when the firm row is missing, or when actif is false or null.
                    // NomCabinet is already set, but PlanId and the limits are skipped.
                    if (cabinet?.Actif != true)
                    {
                        AbonnementBloque = true;
                        return;
                    }

                    // PlanId is stored even when empty, but the limits are only fetched for a
                    // non-empty id.
                    PlanId = cabinet.Plan;
                    if (!string.IsNullOrEmpty(cabinet.Plan))
                        await ChargerPlanAsync(cabinet.Plan);
                }
            }
        }
        catch { /* Profil non critique — continuer sans */ }
    }

    /// <summary>
    /// A missing plan row or a failed query leaves all six limits at their previous values, which
    /// are zero after a sign-out.
    /// </summary>
    private async Task ChargerPlanAsync(string planId)
    {
        try
        {
            var plans = await _client.SelectAsync<PlanRow>(
                "plans",
                columns: "max_comptables,max_dossiers,max_fichiers_mo,ai_assistant,multi_cabinet,support_prioritaire",
                filters: new Dictionary<string, string> { ["id"] = planId }
            );

            var plan = plans.Count > 0 ? plans[0] : null;
            if (plan == null) return;

            MaxComptables      = plan.MaxComptables;
            MaxDossiers        = plan.MaxDossiers;
            MaxFichiersMo      = plan.MaxFichiersMo;
            AiAssistant        = plan.AiAssistant;
            MultiCabinet       = plan.MultiCabinet;
            SupportPrioritaire = plan.SupportPrioritaire;
        }
        catch { /* Plan non critique */ }
    }

    // Lignes de table Supabase
    private sealed class CabinetRow
    {
        [JsonPropertyName("nom")] public string? Nom { get; set; }
        /// <summary>
        /// Nullable so that a null or absent value counts as inactive in ChargerProfilAsync.
        /// </summary>
        [JsonPropertyName("actif")] public bool? Actif { get; set; }
        [JsonPropertyName("plan")] public string? Plan { get; set; }
    }

    private sealed class PlanRow
    {
        /// <summary>
        /// These properties match the six columns selected in ChargerPlanAsync.
        /// </summary>
        [JsonPropertyName("max_comptables")] public int MaxComptables { get; set; }
        [JsonPropertyName("max_dossiers")] public int MaxDossiers { get; set; }
        [JsonPropertyName("max_fichiers_mo")] public int MaxFichiersMo { get; set; }
        [JsonPropertyName("ai_assistant")] public bool AiAssistant { get; set; }
        [JsonPropertyName("multi_cabinet")] public bool MultiCabinet { get; set; }
        [JsonPropertyName("support_prioritaire")] public bool SupportPrioritaire { get; set; }
    }
}
