/*
 * Maps one VAT declaration row from JSON through JsonPropertyName keys and adds read-only display
 * properties. The balance due is derived from the two VAT amounts, and the due date is parsed and
 * reformatted with French month names.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    public class DeclarationTVASupabase
    {
        [JsonPropertyName("id")]            public string Id          { get; set; } = "";
        [JsonPropertyName("cabinet_id")]   public string CabinetId { get; set; }
        [JsonPropertyName("client_id")]    public string ClientId { get; set; }
        [JsonPropertyName("periode")]      public string? Periode { get; set; }
        [JsonPropertyName("type")]         public string? Type    { get; set; }
        [JsonPropertyName("date_debut")]   public string? DateDebut  { get; set; }
        [JsonPropertyName("date_fin")]     public string? DateFin    { get; set; }
        [JsonPropertyName("date_echeance")] public string? DateEcheance { get; set; }
        [JsonPropertyName("tva_collectee")] public double TvaCollectee { get; set; }
        [JsonPropertyName("tva_deductible")] public double TvaDeductible { get; set; }
        [JsonPropertyName("statut")]       public string? Statut  { get; set; }
        [JsonPropertyName("notes")]        public string? Notes   { get; set; }
        /// <summary>
        /// Nested client object, which stays null when the JSON row has no client key.
        /// </summary>
        [JsonPropertyName("client")]       public ClientSupabase? Client { get; set; }

        /// <summary>
        /// Collected minus deductible, so a credit comes out negative. For example, 1200 collected
        /// and 450 deductible give 750, which TvaAPayerFormatee prints as "750.00 €" with a dot
        /// because of the invariant culture; 300 and 500 give -200.
        /// </summary>
        public double TvaAPayer => TvaCollectee - TvaDeductible;
        public string TvaAPayerFormatee => TvaAPayer.ToString("F2", CultureInfo.InvariantCulture) + " €";
        public string DateEcheanceFormatee
        {
            get
            {
                // A missing date gives the placeholder text and unparsable text is returned
                // unchanged. A parsed date is shifted to local time and printed with French month
                // names.
                if (string.IsNullOrEmpty(DateEcheance)) return "Pas de date";
                if (!DateTime.TryParse(DateEcheance, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var d)) return DateEcheance;
                return d.ToLocalTime().ToString("d MMM yyyy", new CultureInfo("fr-FR"));
            }
        }
    }
}
