using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LanmeZa.Services;

/// <summary>
/// Accès HTTP à Supabase (Auth, PostgREST, Storage, fonctions de bord), sans SDK.
/// L'adresse et la clé anonyme viennent des réglages (variables d'environnement
/// LANMEZA_SUPABASE_URL et LANMEZA_SUPABASE_ANON_KEY), jamais d'une adresse figée ici.
/// </summary>
public sealed class SupabaseClient
{
    public static SupabaseClient Shared { get; } = new();

    private const string UrlParDefaut = "https://realtime-projet.example";

    /// <summary>
    /// Columns are snake_case: a class without attributes (MessagesStore's UserProfileRow) maps
    /// CabinetId to cabinet_id all the same; attributes win where a class has them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http = new();
    private SupabaseSession? _session;
    /// <summary>When the access token stops being valid, from the session's expires_in.</summary>
    private DateTime _expiration;
    /// <summary>One refresh at a time: the server takes each refresh token only once.</summary>
    private readonly SemaphoreSlim _rafraichissement = new(1, 1);

    /// <summary>Adresse du serveur, sans barre finale ; RealtimeClient s'y connecte aussi.</summary>
    public string UrlBase { get; }
    public string CleAnon { get; }
    /// <summary>Jeton d'accès de la session ouverte, null hors connexion.</summary>
    public string? JetonCourant => _session?.AccessToken;

    /// <summary>
    /// The session kept on disk at sign-in, so that the next start can restore it.
    /// </summary>
    private static string FichierSession => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeZa", "session.json");

    private SupabaseClient()
    {
        UrlBase = (Environment.GetEnvironmentVariable("LANMEZA_SUPABASE_URL") is { Length: > 0 } url ? url : UrlParDefaut).TrimEnd('/');
        CleAnon = Environment.GetEnvironmentVariable("LANMEZA_SUPABASE_ANON_KEY") ?? "";
    }

    // ── Auth ───────────────────────────────────────────────────────────────

    public async Task<SupabaseSession> SignInAsync(string email, string password)
    {
        var session = await DemanderJetonAsync("password", new { email, password });
        await GarderSessionAsync(session);
        return session;
    }

    /// <summary>
    /// Exchanges the refresh token kept at the last sign-in for a new session; null when none is
    /// kept or the server refuses it (the kept one is then forgotten).
    /// </summary>
    public async Task<SupabaseSession?> RefreshSessionAsync()
    {
        if (!File.Exists(FichierSession)) return null;
        var gardee = JsonSerializer.Deserialize<SupabaseSession>(await File.ReadAllTextAsync(FichierSession));
        if (string.IsNullOrEmpty(gardee?.RefreshToken)) return null;
        try
        {
            var session = await DemanderJetonAsync("refresh_token", new { refresh_token = gardee.RefreshToken });
            await GarderSessionAsync(session);
            return session;
        }
        catch (SupabaseAuthException)
        {
            OublierSession();
            return null;
        }
    }

    public async Task SignOutAsync()
    {
        // The server may already have dropped the session: signing out locally is what matters.
        if (_session != null)
        {
            try { await EnvoyerAsync(HttpMethod.Post, "/auth/v1/logout", null); } catch { }
        }
        OublierSession();
    }

    public async Task<bool> UpdatePasswordAsync(string newPassword)
    {
        try
        {
            using var reponse = await EnvoyerAsync(HttpMethod.Put, "/auth/v1/user", new { password = newPassword });
            return reponse.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private async Task<SupabaseSession> DemanderJetonAsync(string grantType, object corps)
    {
        using var reponse = await EnvoyerAsync(HttpMethod.Post, $"/auth/v1/token?grant_type={grantType}", corps, jeton: CleAnon);
        var texte = await reponse.Content.ReadAsStringAsync();
        if (!reponse.IsSuccessStatusCode)
            throw new SupabaseAuthException(MessageErreur(texte) ?? $"Erreur d'authentification ({(int)reponse.StatusCode})");
        return JsonSerializer.Deserialize<SupabaseSession>(texte, Json)
               ?? throw new SupabaseAuthException("Réponse d'authentification vide");
    }

    private async Task GarderSessionAsync(SupabaseSession session)
    {
        _session = session;
        _expiration = DateTime.UtcNow.AddSeconds(session.ExpiresIn);
        Directory.CreateDirectory(Path.GetDirectoryName(FichierSession)!);
        await File.WriteAllTextAsync(FichierSession, JsonSerializer.Serialize(session));
    }

    /// <summary>
    /// Once the access token has expired, the refresh token is exchanged for a new session, kept
    /// as sign-in keeps it; a refused exchange fails the call that needed it.
    /// </summary>
    private async Task RafraichirSiExpireAsync()
    {
        if (_session == null || DateTime.UtcNow < _expiration) return;
        await _rafraichissement.WaitAsync();
        try
        {
            if (_session != null && DateTime.UtcNow >= _expiration)
                await GarderSessionAsync(await DemanderJetonAsync("refresh_token", new { refresh_token = _session.RefreshToken }));
        }
        finally { _rafraichissement.Release(); }
    }

    private void OublierSession()
    {
        _session = null;
        try { if (File.Exists(FichierSession)) File.Delete(FichierSession); } catch { }
    }

    /// <summary>Auth and the functions answer with one of these fields on failure.</summary>
    private static string? MessageErreur(string texte)
    {
        try
        {
            using var doc = JsonDocument.Parse(texte);
            foreach (var champ in new[] { "error_description", "msg", "message", "error" })
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty(champ, out var v) && v.ValueKind == JsonValueKind.String)
                    return v.GetString();
        }
        catch (JsonException) { }
        return null;
    }

    // ── PostgREST ──────────────────────────────────────────────────────────

    public async Task<List<T>> SelectAsync<T>(string table, string columns = "*",
        Dictionary<string, string>? filters = null, string? order = null)
    {
        var requete = $"/rest/v1/{table}?select={Uri.EscapeDataString(columns)}{Filtres(filters)}";
        if (!string.IsNullOrEmpty(order)) requete += "&order=" + Uri.EscapeDataString(order);
        using var reponse = await EnvoyerAsync(HttpMethod.Get, requete, null);
        return await LireLignesAsync<T>(reponse);
    }

    /// <summary>Inserts one object or a list of them and returns the rows as stored.</summary>
    public async Task<List<T>> InsertAsync<T>(string table, object payload)
    {
        using var reponse = await EnvoyerAsync(HttpMethod.Post, $"/rest/v1/{table}", payload, representation: true);
        return await LireLignesAsync<T>(reponse);
    }

    public Task UpdateAsync(string table, string column, string value, object payload)
        => UpdateAsync(table, new Dictionary<string, string> { [column] = value }, payload);

    public async Task UpdateAsync(string table, Dictionary<string, string> filters, object payload)
    {
        using var reponse = await EnvoyerAsync(HttpMethod.Patch, $"/rest/v1/{table}?{Filtres(filters).TrimStart('&')}", payload);
        await VerifierAsync(reponse);
    }

    public Task DeleteAsync(string table, string column, string value)
        => DeleteAsync(table, new Dictionary<string, string> { [column] = value });

    public async Task DeleteAsync(string table, Dictionary<string, string> filters)
    {
        using var reponse = await EnvoyerAsync(HttpMethod.Delete, $"/rest/v1/{table}?{Filtres(filters).TrimStart('&')}", null);
        await VerifierAsync(reponse);
    }

    private static string Filtres(Dictionary<string, string>? filters)
        => filters == null ? "" : string.Concat(filters.Select(f =>
            $"&{Uri.EscapeDataString(f.Key)}=eq.{Uri.EscapeDataString(f.Value ?? "")}"));

    private static async Task<List<T>> LireLignesAsync<T>(HttpResponseMessage reponse)
    {
        await VerifierAsync(reponse);
        var texte = await reponse.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(texte) ? new List<T>() : JsonSerializer.Deserialize<List<T>>(texte, Json) ?? new List<T>();
    }

    private static async Task VerifierAsync(HttpResponseMessage reponse)
    {
        if (reponse.IsSuccessStatusCode) return;
        var texte = await reponse.Content.ReadAsStringAsync();
        throw new HttpRequestException(MessageErreur(texte) ?? $"Erreur serveur ({(int)reponse.StatusCode})");
    }

    // ── Storage ────────────────────────────────────────────────────────────

    public async Task<bool> UploadFileAsync(string bucket, string path, byte[] contenu, string contentType)
    {
        await RafraichirSiExpireAsync();
        using var requete = Requete(HttpMethod.Post, $"/storage/v1/object/{bucket}/{CheminStockage(path)}");
        requete.Content = new ByteArrayContent(contenu);
        requete.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var reponse = await _http.SendAsync(requete);
        return reponse.IsSuccessStatusCode;
    }

    public async Task<byte[]> DownloadFileAsync(string bucket, string path)
    {
        using var reponse = await EnvoyerAsync(HttpMethod.Get, $"/storage/v1/object/{bucket}/{CheminStockage(path)}", null);
        await VerifierAsync(reponse);
        return await reponse.Content.ReadAsByteArrayAsync();
    }

    public async Task<bool> DeleteFileAsync(string bucket, string path)
    {
        using var reponse = await EnvoyerAsync(HttpMethod.Delete, $"/storage/v1/object/{bucket}/{CheminStockage(path)}", null);
        return reponse.IsSuccessStatusCode;
    }

    private static string CheminStockage(string path)
        => string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    // ── Fonctions de bord ──────────────────────────────────────────────────

    /// <summary>
    /// Returns the function's body whatever its status, so that the caller can read the
    /// function's own `{"error": …}` message.
    /// </summary>
    public async Task<string?> InvokeFunctionAsync(string name, object body)
    {
        using var reponse = await EnvoyerAsync(HttpMethod.Post, $"/functions/v1/{name}", body);
        return await reponse.Content.ReadAsStringAsync();
    }

    // ── HTTP ───────────────────────────────────────────────────────────────

    private HttpRequestMessage Requete(HttpMethod methode, string chemin, string? jeton = null)
    {
        var requete = new HttpRequestMessage(methode, UrlBase + chemin);
        requete.Headers.Add("apikey", CleAnon);
        // Without a session the anon key stands as the bearer, as Supabase expects.
        requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton ?? JetonCourant ?? CleAnon);
        return requete;
    }

    private async Task<HttpResponseMessage> EnvoyerAsync(HttpMethod methode, string chemin, object? corps,
        bool representation = false, string? jeton = null)
    {
        // Auth's own calls carry the anon key and need no session.
        if (jeton == null) await RafraichirSiExpireAsync();
        using var requete = Requete(methode, chemin, jeton);
        if (representation) requete.Headers.Add("Prefer", "return=representation");
        if (corps != null)
            requete.Content = new StringContent(JsonSerializer.Serialize(corps, Json), Encoding.UTF8, "application/json");
        return await _http.SendAsync(requete);
    }
}
