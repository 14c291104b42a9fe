/*
 * Keeps the current cabinet's quotes, invoices and other billing documents in one shared
 * observable list and writes each change to the devis and lignes_devis tables. ChargerAsync fills
 * the list and turns stored type and status codes into the display labels that the totals,
 * GenererNumero and the rest of the store compare against. Creating, duplicating and converting
 * each insert a devis row, then write its lines, then put the document at the head of the list.
 * Saving a document and saving its lines are separate calls. Exceptions from the client are caught
 * and reported through ErrorMessage instead of being thrown, and CopierLignesAsync also reads
 * ErrorMessage to detect a failed line copy.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services;

/// Store de facturation : charger, créer, enregistrer, supprimer.
public sealed partial class FacturationStore : ObservableObject
{
    /// <summary>
    /// One instance serves the whole app, and the private constructor leaves Shared as the only way
    /// in from outside the class, so every view sees the same Documents list.
    /// </summary>
    public static FacturationStore Shared { get; } = new();

    public ObservableCollection<DocumentFacturationSupabase> Documents { get; } = new();
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;

    private readonly SupabaseClient _client = SupabaseClient.Shared;

    /// <summary>
    /// Compares against display labels, so it only counts documents after ChargerAsync has mapped
    /// the stored codes; it sums TotalTTC of paid invoices.
    /// </summary>
    public double TotalEncaisse =>
        Documents.Where(d => d.Type == "Facture" && d.Statut == "Payé").Sum(d => d.TotalTTC);
    /// <summary>
    /// Unpaid means sent or late, so draft invoices count in neither total.
    /// </summary>
    public double TotalEnAttente =>
        Documents.Where(d => d.Type == "Facture" && (d.Statut == "Envoyé" || d.Statut == "En retard"))
                 .Sum(d => d.TotalTTC);

    private FacturationStore() { }

    public async Task ChargerAsync()
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        // Without a cabinet the call returns before touching IsLoading, ErrorMessage or the list,
        // so whatever was loaded before stays.
        if (string.IsNullOrEmpty(cabinetId)) return;

        IsLoading = true; ErrorMessage = null;
        try
        {
            // Rows come newest first, the same order that CreerAsync and the copy methods keep by
            // inserting at index 0.
            var docs = await _client.SelectAsync<DocumentFacturationSupabase>(
                "devis",
                "id,numero,type,statut,date_creation,date_echeance,client_nom,client_email,client_adresse,notes,dossier_id,montant_ht,montant_ttc",
                new Dictionary<string, string> { ["cabinet_id"] = cabinetId },
                order: "date_creation.desc");

            // Type and status become display labels here, and every other member compares against
            // those labels; EnregistrerAsync turns the status back with ToDbStatut.
            foreach (var d in docs) { d.Type = DevisMapping.FromDbType(d.Type); d.Statut = DevisMapping.FromDbStatut(d.Statut); }

            // The list is cleared only after the fetch has succeeded, so a failed reload leaves
            // the previous documents in place.
            Documents.Clear();
            foreach (var d in docs) Documents.Add(d);
        }
        catch (Exception ex) { ErrorMessage = "Erreur de chargement: " + ex.Message; }
        finally { IsLoading = false; }
    }

    public string GenererNumero(string type)
    {
        // Any type other than Facture or Devis gets the prefix A.
        var prefix = type == "Facture" ? "F" : type == "Devis" ? "D" : "A";
        // The year is the local calendar year at the moment the number is generated.
        var year = DateTime.Now.Year;
        // The sequence follows the highest number of this type in the loaded list, whatever its
        // year, so a deleted document never hands its number on to a new one; the result depends
        // on ChargerAsync having run first. Example: with F-2025-004 the highest invoice loaded,
        // GenererNumero("Facture") in 2025 gives F-2025-005.
        var suivant = Documents.Where(d => d.Type == type)
            .Select(d => int.TryParse(d.Numero?[(d.Numero.LastIndexOf('-') + 1)..], out var n) ? n : 0)
            .DefaultIfEmpty(0).Max() + 1;
        // D3 pads the number to at least three digits: 7 gives 007, while 1000 stays 1000.
        return $"{prefix}-{year}-{suivant:D3}";
    }

    /// <summary>
    /// Creates an empty draft of the given display type under the number the caller supplies, which
    /// also fills objet. The draft is due 30 days after creation and both amounts start at zero.
    /// </summary>
    public async Task<DocumentFacturationSupabase?> CreerAsync(string type, string numero)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        // A missing cabinet returns null without setting ErrorMessage.
        if (string.IsNullOrEmpty(cabinetId)) return null;
        try
        {
            var docs = await _client.InsertAsync<DocumentFacturationSupabase>("devis", new
            {
                cabinet_id = cabinetId,
                numero,
                objet = numero,
                type = DevisMapping.ToDbType(type),
                statut = "brouillon",
                date_creation = DateTime.UtcNow.ToString("o"),
                date_echeance = DateTime.UtcNow.AddDays(30).ToString("o"),
                montant_ht = 0,
                montant_ttc = 0
            });

            var doc = docs.FirstOrDefault();
            // An insert that returns no row also gives null, with no message.
            if (doc is null) return null;

            // Ligne initiale vide
            await _client.InsertAsync<LigneDocument>("lignes_devis",
                new { devis_id = doc.Id, ordre = 0 });

            // The labels come from the argument rather than being mapped back from the returned
            // row, and the draft goes first to match the newest-first order.
            doc.Type = type;
            doc.Statut = "Brouillon";
            Documents.Insert(0, doc);
            return doc;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Erreur de création: " + ex.Message;
            return null;
        }
    }

    public async Task<bool> EnregistrerAsync(DocumentFacturationSupabase doc)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        try
        {
            // The update is filtered by both id and cabinet_id, so it only reaches a document of
            // the current cabinet. It sends MontantHt and MontantTtc as they stand on the document
            // and leaves the lines alone; EnregistrerLignesAsync saves those.
            await _client.UpdateAsync("devis",
                new Dictionary<string, string> { ["id"] = doc.Id, ["cabinet_id"] = cabinetId },
                new
                {
                    statut = DevisMapping.ToDbStatut(doc.Statut),
                    date_echeance = doc.DateEcheance,
                    client_nom = doc.ClientNom,
                    client_email = doc.ClientEmail,
                    client_adresse = doc.ClientAdresse,
                    notes = doc.Notes,
                    dossier_id = doc.DossierId,
                    montant_ht = doc.MontantHt,
                    montant_ttc = doc.MontantTtc
                });
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Erreur d'enregistrement: " + ex.Message;
            return false;
        }
    }

    public async Task<List<LigneDocument>> ChargerLignesAsync(string devisId)
    {
        try
        {
            // Only the line content is selected, ordered by ordre. On failure an empty list comes
            // back, the same as for a document with no lines, so ErrorMessage is the only way a
            // caller can tell the two apart.
            return await _client.SelectAsync<LigneDocument>("lignes_devis",
                "description,quantite,prix_unitaire,tva",
                new Dictionary<string, string> { ["devis_id"] = devisId },
                order: "ordre");
        }
        catch (Exception ex)
        {
            ErrorMessage = "Erreur de chargement des lignes: " + ex.Message;
            return new List<LigneDocument>();
        }
    }

    public async Task<bool> EnregistrerLignesAsync(string devisId, List<LigneDocument> lignes)
    {
        try
        {
            // Replaces the lines as a whole: every stored line of the document is deleted, then
            // the list is written back in one insert with ordre set to each line's index, so
            // ChargerLignesAsync returns them in list order. An empty list only deletes, and the
            // method returns true.
            await _client.DeleteAsync("lignes_devis", "devis_id", devisId);
            if (lignes.Count == 0) return true;

            var rows = lignes.Select((l, i) => new
            {
                devis_id = devisId,
                description = l.Description,
                quantite = l.Quantite,
                prix_unitaire = l.PrixUnitaire,
                tva = l.Tva,
                ordre = i
            }).ToList();

            await _client.InsertAsync<LigneDocument>("lignes_devis", rows);
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Erreur d'enregistrement des lignes: " + ex.Message;
            return false;
        }
    }

    public async Task<bool> SupprimerAsync(string id)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        try
        {
            // Lines are deleted before the document row. The local list loses the document only
            // once both deletes have succeeded, and an id that is absent from the list is ignored.
            await _client.DeleteAsync("lignes_devis", "devis_id", id);
            await _client.DeleteAsync("devis",
                new Dictionary<string, string> { ["id"] = id, ["cabinet_id"] = cabinetId });
            var doc = Documents.FirstOrDefault(d => d.Id == id);
            if (doc is not null) Documents.Remove(doc);
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Erreur de suppression: " + ex.Message;
            return false;
        }
    }

    public async Task<DocumentFacturationSupabase?> ConvertirEnFactureAsync(DocumentFacturationSupabase source)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) return null;
        // The invoice number is taken from the loaded list before anything is written. The new row
        // is a draft invoice that carries the source's client, notes, dossier and totals and links
        // back through document_origine_id; the source itself is left unchanged.
        var numero = GenererNumero("Facture");
        try
        {
            var docs = await _client.InsertAsync<DocumentFacturationSupabase>("devis", new
            {
                cabinet_id = cabinetId,
                numero,
                objet = numero,
                type = "facture",
                statut = "brouillon",
                date_creation = DateTime.UtcNow.ToString("o"),
                date_echeance = DateTime.UtcNow.AddDays(30).ToString("o"),
                client_nom = source.ClientNom,
                client_email = source.ClientEmail,
                client_adresse = source.ClientAdresse,
                notes = source.Notes,
                dossier_id = source.DossierId,
                montant_ht = source.TotalHT,
                montant_ttc = source.TotalTTC,
                document_origine_id = source.Id
            });
            var doc = docs.FirstOrDefault();
            if (doc is null) return null;

            // Copie les lignes (réutilise celles de la source, sinon recharge)
            var lignesSource = await CopierLignesAsync(source, doc.Id);
            // A failed line copy has already removed the new invoice, and its message stays in
            // ErrorMessage.
            if (lignesSource is null) return null;

            doc.Type = "Facture";
            doc.Statut = "Brouillon";
            doc.Lignes = lignesSource;
            Documents.Insert(0, doc);
            return doc;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Erreur: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Copies the source's lines onto a new invoice or copy. Lines that could not be read or
    /// written leave it without them: it is removed, and null returned with the lines' own message.
    /// </summary>
    private async Task<List<LigneDocument>?> CopierLignesAsync(DocumentFacturationSupabase source, string docId)
    {
        // Cleared first so that the check below sees only messages raised during this copy.
        ErrorMessage = null;
        // Lines held on the source are reused as they are; only when it holds none are they read
        // from the table.
        var lignesSource = source.Lignes.Count > 0 ? source.Lignes : await ChargerLignesAsync(source.Id);
        // A source without lines writes nothing, and the copy ends up with no lines.
        if (lignesSource.Count > 0) await EnregistrerLignesAsync(docId, lignesSource);
        if (ErrorMessage == null) return lignesSource;
        await SupprimerAsync(docId);
        return null;
    }

    public async Task<DocumentFacturationSupabase?> DupliquerAsync(DocumentFacturationSupabase source)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) return null;
        // Follows the same path as ConvertirEnFactureAsync, but the copy keeps the source's type,
        // gets the next number of that type and has no origin link.
        var numero = GenererNumero(source.Type);
        try
        {
            var docs = await _client.InsertAsync<DocumentFacturationSupabase>("devis", new
            {
                cabinet_id = cabinetId,
                numero,
                objet = numero,
                type = DevisMapping.ToDbType(source.Type),
                statut = "brouillon",
                date_creation = DateTime.UtcNow.ToString("o"),
                date_echeance = DateTime.UtcNow.AddDays(30).ToString("o"),
                client_nom = source.ClientNom,
                client_email = source.ClientEmail,
                client_adresse = source.ClientAdresse,
                notes = source.Notes,
                dossier_id = source.DossierId,
                montant_ht = source.TotalHT,
                montant_ttc = source.TotalTTC
            });
            var doc = docs.FirstOrDefault();
            if (doc is null) return null;

            var lignesSource = await CopierLignesAsync(source, doc.Id);
            if (lignesSource is null) return null;

            doc.Type = source.Type;
            doc.Statut = "Brouillon";
            doc.Lignes = lignesSource;
            Documents.Insert(0, doc);
            return doc;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Erreur: " + ex.Message;
            return null;
        }
    }
}
