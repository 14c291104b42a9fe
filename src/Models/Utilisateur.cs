/*
 * Maps one row of the utilisateurs table. It has no logic, and every column except Id may be null.
 */
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    /// <summary>Membre du cabinet (table utilisateurs).</summary>
    public class Utilisateur
    {
        /// <summary>
        /// EquipeStore inserts the account id returned at account creation here, so the row and the
        /// sign-in account share it.
        /// </summary>
        [JsonPropertyName("id")]                        public string Id { get; set; } = "";
        [JsonPropertyName("cabinet_id")]                public string? CabinetId { get; set; }
        [JsonPropertyName("nom")]                       public string? Nom { get; set; }
        [JsonPropertyName("prenom")]                    public string? Prenom { get; set; }
        [JsonPropertyName("role")]                      public string? Role { get; set; }
        [JsonPropertyName("email")]                     public string? Email { get; set; }
        [JsonPropertyName("actif")]                     public bool? Actif { get; set; }
        [JsonPropertyName("username")]                  public string? Username { get; set; }
        /// <summary>
        /// Kept as raw text; nothing here parses it.
        /// </summary>
        [JsonPropertyName("date_expiration_stagiaire")] public string? DateExpirationStagiaire { get; set; }
    }
}
