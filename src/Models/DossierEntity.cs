/*
 * Plain data classes for case-related records: VAT declarations, tax deadlines, tasks, documents
 * and missing items, plus the DossierStatut enum. They hold no logic and no JSON mappings. Dates
 * are nullable DateTime values rather than the strings used by the Supabase models.
 */
namespace LanmeZa.Models
{
    /// <summary>
    /// The underlying values follow declaration order, starting with EnCours as 0.
    /// </summary>
    public enum DossierStatut { EnCours, EnAttente, Urgent, Termine }

    public class DeclarationTVA
    {
        public string? Id { get; set; } = "";
        public DateTime? DateCreation { get; set; }
        public DateTime? DateDebut { get; set; }
        public DateTime? DateFin { get; set; }
        public DateTime? DateEcheance { get; set; }
        public string? Notes { get; set; }
        public string? Periode { get; set; }
        public string? Statut { get; set; }
        /// <summary>
        /// Unlike DeclarationTVASupabase, the amount due here is a settable field, so nothing keeps
        /// it equal to collected minus deductible.
        /// </summary>
        public double TvaAPayer { get; set; }
        public double TvaCollectee { get; set; }
        public double TvaDeductible { get; set; }
        public string? Type { get; set; }
    }

    public class EcheanceFiscale
    {
        public string? Id { get; set; } = "";
        public DateTime? DateCreation { get; set; }
        public DateTime? DateEcheance { get; set; }
        public double Montant { get; set; }
        public string? Notes { get; set; }
        public string? Statut { get; set; }
        public string? Titre { get; set; }
        public string? Type { get; set; }
    }

    public class Tache
    {
        public string? Id { get; set; } = "";
        public DateTime? DateCreation { get; set; }
        public DateTime? DateFin { get; set; }
        public DateTime? Deadline { get; set; }
        public string? Notes { get; set; }
        public string? Priorite { get; set; }
        public string? Statut { get; set; }
        public string? Titre { get; set; }
        public string? ClientId { get; set; }
        /// <summary>
        /// In Tache, DossierId is declared non-nullable while ClientId may be null.
        /// </summary>
        public string DossierId { get; set; }
    }

    public class DocumentEntity
    {
        public string? Categorie { get; set; }
        public DateTime? DateAjout { get; set; }
        /// <summary>
        /// The file content is held inline as bytes, and Taille is kept as a separate string.
        /// </summary>
        public byte[]? Fichier { get; set; }
        public string Id { get; set; } = "";
        public string? Nom { get; set; }
        public string? Note { get; set; }
        public string? Taille { get; set; }
    }

    public class PieceManquante
    {
        public string? Id { get; set; } = "";
        public DateTime? DateCreation { get; set; }
        public string? Statut { get; set; }
        public string? Titre { get; set; }
        public string? DossierId { get; set; }
    }
}
