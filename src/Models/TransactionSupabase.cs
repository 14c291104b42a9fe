/*
 * Maps a bank transaction and adds display helpers: a signed amount string, a French date, a brush
 * chosen by direction and an opacity for rows with Pointee set.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    public class TransactionSupabase
    {
        [JsonPropertyName("id")]             public string Id        { get; set; } = "";
        [JsonPropertyName("compte_id")]      public string CompteId { get; set; }
        [JsonPropertyName("libelle")]        public string? Libelle   { get; set; }
        [JsonPropertyName("montant")]        public double Montant   { get; set; }
        [JsonPropertyName("is_debit")]       public bool IsDebit   { get; set; }
        [JsonPropertyName("date")]           public string? Date     { get; set; }
        [JsonPropertyName("pointee")]        public bool Pointee   { get; set; }

        /// <summary>
        /// The sign comes from IsDebit, not from Montant: 42.5 with IsDebit true prints "-42.50 €".
        /// </summary>
        public string MontantFormate => (IsDebit ? "-" : "+") + Montant.ToString("F2", CultureInfo.InvariantCulture) + " €";
        public string DateFormatee
        {
            get
            {
                // An empty value gives an empty string and unparsable text is echoed. Otherwise
                // the date is shown in local time in French format.
                if (string.IsNullOrEmpty(Date)) return "";
                if (!DateTime.TryParse(Date, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var d)) return Date;
                return d.ToLocalTime().ToString("d MMM yyyy", new CultureInfo("fr-FR"));
            }
        }
        /// <summary>
        /// A new brush is built on each read, with one colour for debits and another for credits.
        /// </summary>
        public Microsoft.UI.Xaml.Media.Brush MontantBrush => new Microsoft.UI.Xaml.Media.SolidColorBrush(
            IsDebit ? Windows.UI.Color.FromArgb(255, 255, 59, 48) : Windows.UI.Color.FromArgb(255, 51, 199, 89));
        /// <summary>
        /// Rows with Pointee set are dimmed to an opacity of 0.6.
        /// </summary>
        public double OpacitePointee => Pointee ? 0.6 : 1.0;
    }
}
