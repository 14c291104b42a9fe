/*
 * One transcript segment, with start and end times as doubles and an optional speaker and text.
 */
namespace LanmeZa.Models
{
    public class TranscriptionLigne
    {
        public string Id { get; set; } = "";
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public string? Locuteur { get; set; }
        public string? Texte { get; set; }
    }
}
