using System.Globalization;
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    /// <summary>Tâche ou événement du calendrier (table taches).</summary>
    public class TacheSupabase
    {
        [JsonPropertyName("id")]         public string Id { get; set; } = "";
        [JsonPropertyName("cabinet_id")] public string? CabinetId { get; set; }
        [JsonPropertyName("titre")]      public string? Titre { get; set; }
        [JsonPropertyName("notes")]      public string? Notes { get; set; }
        [JsonPropertyName("deadline")]   public string? Deadline { get; set; }
        [JsonPropertyName("priorite")]   public string? Priorite { get; set; }
        [JsonPropertyName("statut")]     public string? Statut { get; set; }
        [JsonPropertyName("client_id")]  public string? ClientId { get; set; }

        public string TitreAffiche => string.IsNullOrWhiteSpace(Titre) ? "Sans titre" : Titre!;

        /// <summary>
        /// A deadline already past on a task that is not "Terminée"; no deadline is never late.
        /// </summary>
        public bool EstEnRetard =>
            Statut != "Terminée"
            && DateTime.TryParse(Deadline, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d)
            && d.ToLocalTime() < DateTime.Now;
    }
}
