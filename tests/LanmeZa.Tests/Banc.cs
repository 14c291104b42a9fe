using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using LanmeZa.Services;
using SupabaseFactice;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeZa.Tests;

/// <summary>
/// The test bench: local data in a temporary folder, the Supabase stand-in hosted in-process on
/// 127.0.0.1, and the program's settings pointed at it, before any store is touched.
/// </summary>
public static class Banc
{
    public const string CabinetId = "c0a8e7b4-0001-4d2f-8e3a-000000000001";
    public const string GerantId = "a1f0c6d2-0001-4b7e-9c1a-000000000001";
    public const string GerantEmail = "camille.martin@cabinet.example";
    public const string GerantMotDePasse = "Gerant-2026";
    public const string ComptableId = "a1f0c6d2-0002-4b7e-9c1a-000000000002";
    public const string ComptableEmail = "julien.petit@cabinet.example";
    public const string ComptableMotDePasse = "Comptable-2026";
    public const string StagiaireId = "a1f0c6d2-0003-4b7e-9c1a-000000000003";
    // The other firm of the seed, with its manager.
    public const string AutreCabinetId = "c0a8e7b4-0002-4d2f-8e3a-000000000002";
    public const string AutreGerantEmail = "hugo.durand@durand.example";
    public const string AutreGerantMotDePasse = "Durand-2026";

    public static Serveur Serveur { get; private set; } = null!;
    public static string DossierDonnees { get; private set; } = "";

    [ModuleInitializer]
    internal static void Preparer()
    {
        DossierDonnees = Directory.CreateTempSubdirectory("lanmeza-tests-").FullName;
        // LocalApplicationData is read from XDG_DATA_HOME here: settings, session and local
        // collections all land in the temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DossierDonnees);
        // The firm's zone, east of UTC, so that a local time written without its offset shows.
        Environment.SetEnvironmentVariable("TZ", "Europe/Paris");
        TimeZoneInfo.ClearCachedData();
        Serveur = Serveur.DemarrerAsync("http://127.0.0.1:0").GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("LANMEZA_SUPABASE_URL", Serveur.Url);
        Environment.SetEnvironmentVariable("LANMEZA_SUPABASE_ANON_KEY", "cle-anon-tests");
    }

    /// <summary>In-process only, as the stand-in allows: never over HTTP.</summary>
    public static void AbonnementActif(bool actif) => Serveur.DefinirChamp("cabinets", CabinetId, "actif", actif);

    /// <summary>
    /// A sign-in of another program than this one (a colleague's), over HTTP beside the program's
    /// SupabaseClient: its access token, or null when refused.
    /// </summary>
    public static async Task<string?> JetonAsync(string email, string motDePasse)
    {
        using var http = new HttpClient();
        var reponse = await http.PostAsJsonAsync(Serveur.Url + "/auth/v1/token?grant_type=password", new { email, password = motDePasse });
        return reponse.IsSuccessStatusCode ? (await reponse.Content.ReadFromJsonAsync<JsonObject>())!["access_token"]!.GetValue<string>() : null;
    }

    /// <summary>What a colleague's own program does: inserts a row on its own session.</summary>
    public static async Task InsererEnTantQueAsync(string email, string motDePasse, string table, object ligne)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await JetonAsync(email, motDePasse));
        (await http.PostAsJsonAsync($"{Serveur.Url}/rest/v1/{table}", ligne)).EnsureSuccessStatusCode();
    }

    /// <summary>Waits, at most five seconds, for something a live update brings.</summary>
    public static async Task<bool> AttendreAsync(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        return condition();
    }

    /// <summary>Signs the manager in through the program's own sign-in, on an active firm.</summary>
    public static async Task ConnecterGerantAsync()
    {
        AbonnementActif(true);
        if (AuthManager.Shared.EstConnecte && AuthManager.Shared.UtilisateurId == GerantId) return;
        await AuthManager.Shared.DeconnecterAsync();
        await AuthManager.Shared.ConnecterAsync(GerantEmail, GerantMotDePasse);
        Xunit.Assert.True(AuthManager.Shared.EstConnecte, AuthManager.Shared.ErrorMessage);
    }
}
