/*
 * Describes a stored document and turns its category into display data: a glyph, a hex colour, and
 * two brushes built from that colour at full and reduced alpha. Null or unknown categories fall to
 * the default arm of each switch.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace LanmeZa.Models
{
    public class DocumentSupabase
    {
        [JsonPropertyName("id")]          public string Id { get; set; } = "";
        [JsonPropertyName("cabinet_id")] public string CabinetId { get; set; }
        [JsonPropertyName("nom")]         public string Nom { get; set; } = "";
        [JsonPropertyName("categorie")]   public string Categorie { get; set; }
        [JsonPropertyName("note")]        public string Note { get; set; }
        [JsonPropertyName("taille")]      public string Taille { get; set; }
        [JsonPropertyName("storage_path")] public string StoragePath { get; set; }
        [JsonPropertyName("date_ajout")] public string DateAjout { get; set; }

        public string DateAjoutFormatee
        {
            get
            {
                // An empty value gives an empty string and unparsable text passes through.
                // Otherwise the date is shown in local time in French format.
                if (string.IsNullOrEmpty(DateAjout)) return "";
                if (!DateTime.TryParse(DateAjout, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var d)) return DateAjout;
                return d.ToLocalTime().ToString("d MMM yyyy", new CultureInfo("fr-FR"));
            }
        }

        /// <summary>
        /// Category strings must match exactly, accents and case included; any other value gets the
        /// default glyph.
        /// </summary>
        public string CategorieGlyph => Categorie switch
        {
            "Procédures"    => "\uE9D5",
            "RH"            => "\uE77B", // Person
            "Modèles"       => "\uE8A5", // Document
            "Réglementaire" => "\uE825",
            _               => "\uE8A5", // Document (Documents génériques)
        };

        public string CategorieCouleurHex => Categorie switch
        {
            "Procédures"    => "#4A90D9",
            "RH"            => "#AF52DE",
            "Modèles"       => "#FF9500",
            "Réglementaire" => "#FF3B30",
            _               => "#8E8E93",
        };

        /// <summary>
        /// Both brushes are rebuilt on every read from CategorieCouleurHex, so changing a colour in
        /// that table changes both.
        /// </summary>
        public Brush CategorieBrush => PinceauHex(CategorieCouleurHex, 255);
        public Brush CategorieFondBrush => PinceauHex(CategorieCouleurHex, 38); // ~15 % d'opacité

        /// <summary>
        /// Expects six hex digits after an optional '#'. For example, "#4A90D9" with alpha 38
        /// yields ARGB (38, 74, 144, 217). A shorter string makes the slicing throw.
        /// </summary>
        private static Brush PinceauHex(string hex, byte alpha)
        {
            hex = hex.TrimStart('#');
            var r = Convert.ToByte(hex[..2], 16);
            var g = Convert.ToByte(hex.Substring(2, 2), 16);
            var b = Convert.ToByte(hex.Substring(4, 2), 16);
            return new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
        }
    }
}
