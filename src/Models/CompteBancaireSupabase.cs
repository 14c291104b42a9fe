using System.Globalization;
using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    /// <summary>Compte bancaire d'un client, conservé localement (StockageLocal).</summary>
    public class CompteBancaireSupabase
    {
        [JsonPropertyName("id")]         public string Id { get; set; } = "";
        [JsonPropertyName("cabinet_id")] public string? CabinetId { get; set; }
        [JsonPropertyName("client_id")]  public string? ClientId { get; set; }
        [JsonPropertyName("banque")]     public string? Banque { get; set; }
        [JsonPropertyName("numero")]     public string? Numero { get; set; }
        [JsonPropertyName("iban")]       public string? Iban { get; set; }
        [JsonPropertyName("bic")]        public string? Bic { get; set; }
        [JsonPropertyName("solde")]      public double Solde { get; set; }
        /// <summary>
        /// Linked from ClientStore when loaded; the client itself is not written with the account.
        /// </summary>
        [JsonIgnore]                     public ClientSupabase? Client { get; set; }

        /// <summary>Invariant culture, so "1250.00 €" with a dot whatever the locale.</summary>
        public string SoldeFormate => Solde.ToString("F2", CultureInfo.InvariantCulture) + " €";
        /// <summary>Red below zero, green otherwise, as the transactions' amounts.</summary>
        public Microsoft.UI.Xaml.Media.Brush SoldeBrush => new Microsoft.UI.Xaml.Media.SolidColorBrush(
            Solde < 0 ? Windows.UI.Color.FromArgb(255, 255, 59, 48) : Windows.UI.Color.FromArgb(255, 51, 199, 89));
        public string ClientAffiche => Client?.NomComplet is { Length: > 0 } nom ? nom : "Client inconnu";
        public string BanqueAffichee => string.IsNullOrWhiteSpace(Banque) ? "Banque inconnue" : Banque!;
    }
}
