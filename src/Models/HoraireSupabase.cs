/*
 * Maps working-hours and leave rows. HoraireSupabase stores one weekday's schedule as four time
 * strings split into morning and afternoon. CongeSupabase stores a leave period and turns its type
 * code and approval flag into French labels.
 */
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    public class HoraireSupabase
    {
        [JsonPropertyName("id")]            public string Id            { get; set; } = "";
        [JsonPropertyName("cabinet_id")] public string CabinetId { get; set; }
        [JsonPropertyName("utilisateur_id")] public string UtilisateurId { get; set; }
        [JsonPropertyName("jour_semaine")]  public int JourSemaine  { get; set; } // 1=Lundi, 7=Dimanche
        /// <summary>
        /// Times are text such as "09:00" and are not parsed here; the defaults describe a split
        /// working day.
        /// </summary>
        [JsonPropertyName("heure_debut")]   public string HeureDebut   { get; set; } = "09:00";
        [JsonPropertyName("heure_fin_matin")]  public string HeureFinMatin  { get; set; } = "12:30";
        [JsonPropertyName("heure_debut_aprem")] public string HeureDebutAprem { get; set; } = "13:30";
        [JsonPropertyName("heure_fin")]     public string HeureFin     { get; set; } = "18:00";

        /// <summary>
        /// Index 0 is an empty pad so that a weekday number indexes the array directly: 3 gives
        /// "Mercredi".
        /// </summary>
        public static readonly string[] NomsJours = { "", "Lundi", "Mardi", "Mercredi", "Jeudi", "Vendredi", "Samedi", "Dimanche" };
        /// <summary>
        /// Out-of-range values such as 0 or 8 show "?" instead of throwing.
        /// </summary>
        public string NomJour => JourSemaine is >= 1 and <= 7 ? NomsJours[JourSemaine] : "?";
    }

    public class CongeSupabase
    {
        [JsonPropertyName("id")]            public string Id            { get; set; } = "";
        [JsonPropertyName("cabinet_id")] public string CabinetId { get; set; }
        [JsonPropertyName("utilisateur_id")] public string UtilisateurId { get; set; }
        [JsonPropertyName("type")]          public string Type          { get; set; } = "conge";
        [JsonPropertyName("date_debut")]    public string DateDebut    { get; set; } = "";
        [JsonPropertyName("date_fin")]      public string DateFin      { get; set; } = "";
        [JsonPropertyName("approuve")]      public bool Approuve      { get; set; }

        /// <summary>
        /// The known codes are lower-case. Any other code, such as "MALADIE", is shown unchanged.
        /// </summary>
        public string TypeAffiche => Type switch
        {
            "conge"   => "Congé",
            "maladie" => "Arrêt maladie",
            "rtt"     => "RTT",
            _         => Type,
        };

        /// <summary>
        /// A false flag covers every case that is not approved.
        /// </summary>
        public string StatutAffiche => Approuve ? "Approuvé" : "En attente";
    }
}
