/*
 * Plain data holders for a staff member and a message, with no JSON mapping or logic. The avatar
 * and the attachment are stored as raw bytes.
 */
namespace LanmeZa.Models
{
    public class Employee
    {
        public byte[]? Avatar { get; set; }
        public DateTime? DateArrivee { get; set; }
        public string? Email { get; set; }
        public string Id { get; set; } = "";
        public string? Identifiant { get; set; }
        public string? Nom { get; set; }
        public string? Poste { get; set; }
        public string? Prenom { get; set; }
        public string? Role { get; set; }
        public string? Telephone { get; set; }
    }
    
    public class MessageEntity
    {
        public DateTime? DateEnvoi { get; set; }
        public string? Destinataire { get; set; }
        public string? Expediteur { get; set; }
        public string Id { get; set; } = "";
        /// <summary>
        /// Read flag, which is false by default on a new instance.
        /// </summary>
        public bool Lu { get; set; }
        public byte[]? PieceJointe { get; set; }
        public string? Texte { get; set; }
    }
}
