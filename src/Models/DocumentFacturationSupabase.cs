/*
 * Models an invoicing document and its lines. Each LigneDocument computes its own HT, VAT and TTC
 * amounts. The document sums those when it has lines, and otherwise falls back to the stored
 * montant_ht and montant_ttc columns, so totals are still available for rows read without line
 * detail.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    public class LigneDocument
    {
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        /// <summary>
        /// The defaults give a new line a quantity of one and a rate of 20. Tva is a percentage,
        /// not a fraction.
        /// </summary>
        [JsonPropertyName("quantite")]    public double Quantite { get; set; } = 1;
        [JsonPropertyName("prix_unitaire")] public double PrixUnitaire { get; set; }
        [JsonPropertyName("tva")]         public double Tva { get; set; } = 20;

        /// <summary>
        /// Example: 3 × 50 gives 150 HT, 150 × 20 / 100 gives 30 of VAT, and the TTC total is 180.
        /// </summary>
        public double TotalHT => Quantite * PrixUnitaire;
        public double TotalTVA => TotalHT * Tva / 100.0;
        public double TotalTTC => TotalHT + TotalTVA;
    }

    public class DocumentFacturationSupabase
    {
        [JsonPropertyName("id")]             public string Id { get; set; } = "";
        [JsonPropertyName("cabinet_id")]      public string CabinetId { get; set; }
        [JsonPropertyName("numero")]          public string Numero { get; set; } = "";
        [JsonPropertyName("type")]            public string Type { get; set; } = "Facture";
        [JsonPropertyName("statut")]          public string Statut { get; set; } = "Brouillon";
        /// <summary>
        /// Titre and Lignes have no explicit JSON name, so their keys depend on the serializer's
        /// naming policy.
        /// </summary>
        public string Titre { get; set; } = "";
        [JsonPropertyName("date_creation")]   public string DateCreation { get; set; }
        [JsonPropertyName("date_echeance")]   public string DateEcheance { get; set; }
        [JsonPropertyName("client_nom")]      public string ClientNom { get; set; }
        [JsonPropertyName("client_email")]    public string ClientEmail { get; set; }
        [JsonPropertyName("client_adresse")]  public string ClientAdresse { get; set; }
        public List<LigneDocument> Lignes { get; set; } = new();
        [JsonPropertyName("notes")]          public string Notes { get; set; }
        [JsonPropertyName("document_origine_id")] public string DocumentOrigineId { get; set; }
        [JsonPropertyName("dossier_id")]     public string DossierId { get; set; }
        [JsonPropertyName("montant_ht")]     public double MontantHt { get; set; }
        [JsonPropertyName("montant_ttc")]    public double MontantTtc { get; set; }

        /// <summary>
        /// The Lignes.Count check picks the source for all three totals. With no lines, MontantHt
        /// 100 and MontantTtc 120, TotalTVA is the difference, 20.
        /// </summary>
        public double TotalHT => Lignes.Count > 0 ? Lignes.Sum(l => l.TotalHT) : MontantHt;
        public double TotalTVA => Lignes.Count > 0 ? Lignes.Sum(l => l.TotalTVA) : (MontantTtc - MontantHt);
        public double TotalTTC => Lignes.Count > 0 ? Lignes.Sum(l => l.TotalTTC) : MontantTtc;
        /// <summary>
        /// The invariant culture gives a dot separator, so 180 becomes "180.00 €".
        /// </summary>
        public string TotalTTCFormate => TotalTTC.ToString("F2", CultureInfo.InvariantCulture) + " €";
        public string DateCreationFormatee
        {
            get
            {
                // An empty date gives an empty string and unparsable text is shown as is.
                // Otherwise the date is shown in local time in French format.
                if (string.IsNullOrEmpty(DateCreation)) return "";
                if (!DateTime.TryParse(DateCreation, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var d)) return DateCreation;
                return d.ToLocalTime().ToString("d MMM yyyy", new CultureInfo("fr-FR"));
            }
        }
    }
}
