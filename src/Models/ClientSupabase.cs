using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    /// <summary>Client du cabinet (table clients).</summary>
    public class ClientSupabase
    {
        private string _nom = "";
        private string _prenom = "";

        [JsonPropertyName("id")]          public string Id { get; set; } = "";
        [JsonPropertyName("cabinet_id")]  public string? CabinetId { get; set; }
        /// <summary>
        /// A null column reads as "": the client sheet takes the first letter of both names.
        /// </summary>
        [JsonPropertyName("nom")]         public string Nom { get => _nom; set => _nom = value ?? ""; }
        [JsonPropertyName("prenom")]      public string Prenom { get => _prenom; set => _prenom = value ?? ""; }
        [JsonPropertyName("email")]       public string? Email { get; set; }
        [JsonPropertyName("telephone")]   public string? Telephone { get; set; }
        [JsonPropertyName("entreprise")]  public string? Entreprise { get; set; }
        [JsonPropertyName("statut")]      public string? Statut { get; set; }
        [JsonPropertyName("responsable")] public string? Responsable { get; set; }
        [JsonPropertyName("notes")]       public string? Notes { get; set; }

        public string NomComplet => $"{Prenom} {Nom}".Trim();

        /// <summary>
        /// Several ComboBoxes list the clients without a DisplayMemberPath; they show this text.
        /// </summary>
        public override string ToString() => NomComplet;
    }
}
