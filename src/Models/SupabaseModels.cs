/*
 * Maps two Supabase rows and adds computed display properties. RendezVous keeps its date and time
 * as text and exposes a parsed day. FichierDossier derives an extension from the file name and
 * uses it to pick a glyph and colour; it also formats the byte size and creation timestamp in
 * French.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    /// <summary>Rendez-vous côté Supabase.</summary>
    public class RendezVous
    {
        [JsonPropertyName("id")]               public string Id               { get; set; } = "";
        [JsonPropertyName("date")]             public string Date             { get; set; } = "";
        [JsonPropertyName("heure")]            public string Heure            { get; set; } = "";
        [JsonPropertyName("nom_client")]       public string? NomClient        { get; set; }
        [JsonPropertyName("telephone")]        public string? Telephone        { get; set; }   
        [JsonPropertyName("statut")]           public string? Statut           { get; set; }
        [JsonPropertyName("utilisateur_id")]   public string? UtilisateurId    { get; set; }

        // Computed
        public string NomAffiche => !string.IsNullOrWhiteSpace(NomClient) ? NomClient! : "Client inconnu";
        /// <summary>
        /// The date must be exactly "yyyy-MM-dd". Any other shape, including one with a time
        /// suffix, gives null rather than an exception.
        /// </summary>
        public DateTime? DateJour
            => DateTime.TryParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
               ? d : null;
    }

    /// <summary>Fichier rattaché à un dossier côté Supabase.</summary>
    public class FichierDossier
    {
        [JsonPropertyName("id")]            public string Id             { get; set; } = "";
        [JsonPropertyName("dossier_id")]    public string DossierId     { get; set; }
        [JsonPropertyName("cabinet_id")]    public string CabinetId     { get; set; }
        [JsonPropertyName("nom")]           public string Nom            { get; set; } = "";
        [JsonPropertyName("storage_path")]  public string StoragePath   { get; set; } = "";
        [JsonPropertyName("taille_octets")] public long? TailleOctets  { get; set; }
        [JsonPropertyName("type_mime")]     public string? TypeMime     { get; set; }
        [JsonPropertyName("created_at")]    public string? CreatedAt    { get; set; }

        /// <summary>
        /// The extension is lower-cased without its dot, so "Rapport.PDF" gives "pdf". A name with
        /// no extension gives an empty string, which falls to the default glyph and colour.
        /// </summary>
        public string Extension => Path.GetExtension(Nom).TrimStart('.').ToLowerInvariant();

        /// <summary>
        /// pdf and doc files share a glyph, so only the colour tells them apart.
        /// </summary>
        public string Glyph => Extension switch
        {
            "pdf"           => "\uE8A5", // Document
            "png" or "jpg" or "jpeg" or "heic" => "\uEB9F", // Photo
            "xls" or "xlsx" => "\uE9F9", // XLS
            "doc" or "docx" => "\uE8A5", // Doc
            _               => "\uE7C3", // Page
        };

        public string IconColorHex => Extension switch
        {
            "pdf"           => "#D92626", // Rouge
            "png" or "jpg" or "jpeg" or "heic" => "#4A8FD9", // Bleu
            "xls" or "xlsx" => "#219A4D", // Vert
            "doc" or "docx" => "#264DCC", // Bleu foncé
            _               => "#01696F", // Teal
        };

        /// <summary>
        /// Uses steps of 1024: 500 gives "500 o", 1536 gives "1.5 Ko" and 2621440 gives "2.5 Mo".
        /// The decimal separator follows the current culture, and a null size gives an empty
        /// string.
        /// </summary>
        public string TailleFormatee
        {
            get
            {
                if (TailleOctets == null) return "";
                var o = TailleOctets.Value;
                if (o < 1024) return $"{o} o";
                if (o < 1024 * 1024) return $"{o / 1024.0:F1} Ko";
                return $"{o / (1024.0 * 1024.0):F1} Mo";
            }
        }

        public string DateFormatee
        {
            get
            {
                // A null, empty or unparsable CreatedAt gives an empty string, whereas the other
                // models echo unparsable text.
                if (!DateTime.TryParse(CreatedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var d)) return "";
                return d.ToLocalTime().ToString("d MMM yyyy", new CultureInfo("fr-FR"));
            }
        }
    }

}
