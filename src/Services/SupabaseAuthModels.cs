/*
 * JSON shapes of a Supabase Auth session and its user, bound to the snake_case field names, plus
 * the exception type for authentication failures.
 */
using System.Text.Json.Serialization;

namespace LanmeZa.Services;

public sealed class SupabaseSession
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
    [JsonPropertyName("token_type")] public string TokenType { get; set; } = "";
    /// <summary>
    /// Left at 0 when the field is absent.
    /// </summary>
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    /// <summary>
    /// Null when the response carries no user object.
    /// </summary>
    [JsonPropertyName("user")] public SupabaseUser? User { get; set; }
}

public sealed class SupabaseUser
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("email")] public string? Email { get; set; }
}

public sealed class SupabaseAuthException : Exception
{
    public SupabaseAuthException(string message) : base(message) { }
}
