using System.Globalization;
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    /// <summary>Conversation avec un collègue, dérivée des messages par MessagesStore.</summary>
    public class Conversation
    {
        /// <summary>Identifiant du collègue.</summary>
        public string Id { get; set; } = "";
        public string Contact { get; set; } = "";
        public string DernierMessage { get; set; } = "";
        public DateTime DateDernierMessage { get; set; } = DateTime.MinValue;
        public int NonLus { get; set; }
        public bool ADesNonLus => NonLus > 0;
    }

    /// <summary>Message interne (table messages).</summary>
    public class ChatMessageRecord
    {
        [JsonPropertyName("id")]              public string Id { get; set; } = "";
        [JsonPropertyName("cabinet_id")]      public string? CabinetId { get; set; }
        [JsonPropertyName("expediteur_id")]   public string? ExpediteurId { get; set; }
        [JsonPropertyName("destinataire_id")] public string? DestinataireId { get; set; }
        [JsonPropertyName("contenu")]         public string? Contenu { get; set; }
        [JsonPropertyName("lu")]              public bool? Lu { get; set; }
        [JsonPropertyName("created_at")]      public string? CreatedAt { get; set; }

        /// <summary>Set by the store from the signed-in user; not a column.</summary>
        [JsonIgnore] public bool EstDeMoi { get; set; }

        /// <summary>
        /// In UTC; a missing or unreadable date gives DateTime.MinValue, which sorts first.
        /// </summary>
        public DateTime CreatedAtDate =>
            DateTime.TryParse(CreatedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d : DateTime.MinValue;
    }
}
