/*
 * Maps one row of the appels table, with its client and dossier embedded, to an object and adds
 * text for display. EstUrgent treats a missing flag as false. DateFormatee turns the stored date
 * into French local-time text, and DureeTexte turns seconds into minutes and seconds. All three
 * return a readable value, either "" or the raw text, instead of failing when the data is missing
 * or malformed.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    /// <summary>Appel enregistré (table appels), avec client et dossier embarqués.</summary>
    public class AppelSupabase
    {
        [JsonPropertyName("id")]            public string Id { get; set; } = "";
        [JsonPropertyName("cabinet_id")]    public string? CabinetId { get; set; }
        [JsonPropertyName("client_id")]     public string? ClientId { get; set; }
        [JsonPropertyName("dossier_id")]    public string? DossierId { get; set; }
        /// <summary>
        /// Kept as the server's text; it is parsed only when DateFormatee is read.
        /// </summary>
        [JsonPropertyName("date_appel")]    public string? DateAppel { get; set; }
        /// <summary>Durée en secondes.</summary>
        [JsonPropertyName("duree")]         public int? Duree { get; set; }
        [JsonPropertyName("resume_ia")]     public string? ResumeIA { get; set; }
        [JsonPropertyName("audio_url")]     public string? AudioUrl { get; set; }
        [JsonPropertyName("transcription")] public string? Transcription { get; set; }
        [JsonPropertyName("is_urgent")]     public bool? IsUrgent { get; set; }
        [JsonPropertyName("client")]        public ClientSupabase? Client { get; set; }
        [JsonPropertyName("dossier")]       public DossierSupabase? Dossier { get; set; }

        /// <summary>A null flag counts as not urgent.</summary>
        public bool EstUrgent => IsUrgent == true;

        public string DateFormatee
        {
            get
            {
                if (string.IsNullOrEmpty(DateAppel)) return "";
                // An offset in the text is honoured, so the shown time is the machine's local
                // time. Text that does not parse is returned unchanged rather than hidden.
                if (!DateTime.TryParse(DateAppel, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var d)) return DateAppel;
                return d.ToLocalTime().ToString("d MMM yyyy, HH:mm", new CultureInfo("fr-FR"));
            }
        }

        /// <summary>
        /// 45 gives "45 s", 185 gives "3 min 05"; no duration gives "".
        /// </summary>
        public string DureeTexte => Duree is not int s ? ""
            : s < 60 ? $"{s} s" : $"{s / 60} min {s % 60:D2}";
    }
}
