/*
 * Maps one row of echeances_fiscales and adds two display properties. A blank title becomes "Sans
 * titre". The due date is shown in French, in local time, without the hour.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    /// <summary>Échéance fiscale (table echeances_fiscales).</summary>
    public class EcheanceFiscaleSupabase
    {
        [JsonPropertyName("id")]            public string Id { get; set; } = "";
        [JsonPropertyName("cabinet_id")]    public string? CabinetId { get; set; }
        [JsonPropertyName("titre")]         public string? Titre { get; set; }
        [JsonPropertyName("type")]          public string? Type { get; set; }
        [JsonPropertyName("statut")]        public string? Statut { get; set; }
        /// <summary>
        /// Stored as text; EcheanceStore writes it as a round-trip ISO 8601 string from a DateTime.
        /// </summary>
        [JsonPropertyName("date_echeance")] public string? DateEcheance { get; set; }
        [JsonPropertyName("montant")]       public double? Montant { get; set; }
        [JsonPropertyName("client_id")]     public string? ClientId { get; set; }
        [JsonPropertyName("notes")]         public string? Notes { get; set; }

        public string TitreAffiche => string.IsNullOrWhiteSpace(Titre) ? "Sans titre" : Titre!;

        /// <summary>
        /// An empty date gives "Pas de date", unparseable text comes back as is, and otherwise the
        /// date is formatted as day, abbreviated French month and year.
        /// </summary>
        public string DateFormatee
        {
            get
            {
                // Same rules as DeclarationTVASupabase: a placeholder when empty, the raw text when
                // it does not parse.
                if (string.IsNullOrEmpty(DateEcheance)) return "Pas de date";
                // AdjustToUniversal brings an offset to UTC first, so ToLocalTime gives the local
                // date.
                if (!DateTime.TryParse(DateEcheance, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var d)) return DateEcheance;
                return d.ToLocalTime().ToString("d MMM yyyy", new CultureInfo("fr-FR"));
            }
        }
    }
}
