using System.Text.Json;

namespace LanmeZa.Services;

/// <summary>
/// Administration via la fonction de bord `smart-action` (service_role côté
/// serveur) — principalement la suppression d'un compte utilisateur Auth, qui
/// ne peut pas passer par PostgREST.
/// </summary>
public static class SupabaseAdminService
{
    /// <summary>
    /// Supprime un compte auth.users côté serveur. Exception avec le message
    /// d'erreur serveur en cas d'échec (compte introuvable, droits, etc.).
    /// </summary>
    public static async Task DeleteUserAsync(string userId)
    {
        var json = await SupabaseClient.Shared.InvokeFunctionAsync("smart-action",
            new { action = "delete_user", user_id = userId });
        // The call can succeed at transport level yet report failure in its body, hence the
        // explicit check.
        ThrowIfEdgeError(json);
    }

    /// <summary>
    /// Réinitialise le mot de passe d'un compte via la fonction de bord
    /// `smart-action` (service_role côté serveur).
    /// </summary>
    public static async Task ResetPasswordAsync(string userId, string newPassword)
    {
        var json = await SupabaseClient.Shared.InvokeFunctionAsync("smart-action",
            new { action = "reset_password", user_id = userId, new_password = newPassword });
        ThrowIfEdgeError(json);
    }

    /// <summary>
    /// Crée le compte de connexion d'un nouvel employé via `smart-action` et
    /// renvoie son identifiant, qui sert aussi d'id à sa ligne utilisateurs.
    /// </summary>
    public static async Task<string> CreateUserAsync(string email, string password)
    {
        var json = await SupabaseClient.Shared.InvokeFunctionAsync("smart-action",
            new { action = "create_user", email, password });
        ThrowIfEdgeError(json);
        using var doc = JsonDocument.Parse(json!);
        return doc.RootElement.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// La fonction `smart-action` peut renvoyer un corps `{"error": "..."}` —
    /// c'est alors le seul indicateur d'échec, converti ici en exception.
    /// </summary>
    private static void ThrowIfEdgeError(string? json)
    {
        // An empty body counts as success.
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var err)
                && err.ValueKind == JsonValueKind.String)
            {
                var message = err.GetString();
                if (!string.IsNullOrEmpty(message))
                    throw new InvalidOperationException(message);
            }
        }
        catch (JsonException) { }
    }
}
