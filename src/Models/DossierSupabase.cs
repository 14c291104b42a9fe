using System.Text.Json.Serialization;

namespace LanmeZa.Models
{
    /// <summary>Dossier du cabinet (table dossiers), avec son client embarqué.</summary>
    public class DossierSupabase
    {
        [JsonPropertyName("id")]                public string Id { get; set; } = "";
        [JsonPropertyName("cabinet_id")]        public string? CabinetId { get; set; }
        [JsonPropertyName("client_id")]         public string? ClientId { get; set; }
        [JsonPropertyName("titre")]             public string? Titre { get; set; }
        [JsonPropertyName("nom")]               public string? Nom { get; set; }
        [JsonPropertyName("description")]       public string? Description { get; set; }
        [JsonPropertyName("statut")]            public string? Statut { get; set; }
        [JsonPropertyName("responsable")]       public string? Responsable { get; set; }
        [JsonPropertyName("echeance")]          public string? Echeance { get; set; }
        [JsonPropertyName("pieces_manquantes")] public string[]? PiecesManquantes { get; set; }
        [JsonPropertyName("notes")]             public string? Notes { get; set; }
        /// <summary>Rempli par le select `client:clients(*)`.</summary>
        [JsonPropertyName("client")]            public ClientSupabase? Client { get; set; }

        /// <summary>
        /// The title, else the older name column, else the same "Sans titre" as the dashboard.
        /// </summary>
        public string TitreAffiche => !string.IsNullOrWhiteSpace(Titre) ? Titre!
            : !string.IsNullOrWhiteSpace(Nom) ? Nom! : "Sans titre";
    }

    /// <summary>Projection légère du tableau de bord : `id,titre,statut,responsable`.</summary>
    public class DossierDash
    {
        [JsonPropertyName("id")]          public string Id { get; set; } = "";
        [JsonPropertyName("titre")]       public string? Titre { get; set; }
        [JsonPropertyName("statut")]      public string? Statut { get; set; }
        [JsonPropertyName("responsable")] public string? Responsable { get; set; }
    }
}
