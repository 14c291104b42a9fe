/*
 * Converts document types and statuses between display labels and stored codes, with exact,
 * case-sensitive matching and a default for unmatched values.
 */
namespace LanmeZa.Services;

public static class DevisMapping
{
    /// <summary>
    /// Anything unmatched, "Facture" included, is stored as "facture".
    /// </summary>
    public static string ToDbType(string type) => type switch
    {
        "Devis" => "devis",
        "Avoir" => "avoir",
        _ => "facture"
    };

    /// <summary>
    /// Unknown codes read back as "Devis".
    /// </summary>
    public static string FromDbType(string dbType) => dbType switch
    {
        "facture" => "Facture",
        "avoir" => "Avoir",
        _ => "Devis"
    };

    /// <summary>
    /// Lossy: "En retard" and "Annulé" come back from FromDbStatut as "Envoyé" and "Refusé".
    /// </summary>
    public static string ToDbStatut(string statut) => statut switch
    {
        "Envoyé" => "envoye",
        "En retard" => "envoye",
        "Payé" => "paye",
        "Accepté" => "accepte",
        "Refusé" => "refuse",
        "Annulé" => "refuse",
        _ => "brouillon"
    };

    public static string FromDbStatut(string dbStatut) => dbStatut switch
    {
        "envoye" => "Envoyé",
        "paye" => "Payé",
        "accepte" => "Accepté",
        "refuse" => "Refusé",
        _ => "Brouillon"
    };
}
