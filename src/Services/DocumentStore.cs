/*
 * Keeps the current cabinet's documents in an observable list and mirrors that list to local
 * storage under the "documents" collection. Loading replaces the list from storage with the newest
 * first. Adding and deleting change the in-memory list first and then rewrite the whole stored
 * list. File bytes are stored separately through StockageLocal and referenced by StoragePath.
 * Every operation needs AuthManager.Shared.CabinetId, and failures are reported through
 * ErrorMessage instead of being thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services;

public sealed partial class DocumentStore : ObservableObject
{
    private const string Collection = "documents";

    public ObservableCollection<DocumentSupabase> Documents { get; } = new();

    /// <summary>
    /// The toolkit generates the bindable IsLoading and ErrorMessage properties from these fields.
    /// </summary>
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;

    /// <summary>
    /// A single shared instance; the private constructor stops other code from creating more.
    /// </summary>
    public static DocumentStore Shared { get; } = new();

    public static readonly string[] Categories = { "Tous", "Procédures", "RH", "Modèles", "Réglementaire", "Divers" };

    private DocumentStore() { }

    public async Task ChargerAsync()
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        // Without a cabinet the method returns silently and leaves the list and ErrorMessage
        // unchanged.
        if (string.IsNullOrEmpty(cabinetId)) { return; }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var liste = await StockageLocal.LireAsync<DocumentSupabase>(cabinetId, Collection);
            Documents.Clear();
            // DateAjout is an ISO "o" string, so sorting the text descending gives newest first. A
            // null date counts as "" and sorts last.
            foreach (var d in liste.OrderByDescending(d => d.DateAjout ?? ""))
                Documents.Add(d);
        }
        catch (Exception e) { ErrorMessage = "Erreur de chargement: " + e.Message; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Overwrites the stored collection with the whole in-memory list. If it fails, the change
    /// already made in memory stays, and memory and storage differ.
    /// </summary>
    private async Task<bool> EnregistrerAsync()
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        try { await StockageLocal.EcrireAsync(cabinetId, Collection, Documents.ToList()); return true; }
        catch (Exception e) { ErrorMessage = "Erreur d'enregistrement: " + e.Message; return false; }
    }

    public async Task<bool> AjouterAsync(string nom, string categorie, string note, byte[] fichier, string contentType)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        // A blank name is rejected with false and no ErrorMessage.
        if (string.IsNullOrEmpty(cabinetId) || string.IsNullOrWhiteSpace(nom)) return false;
        try
        {
            // An empty byte array saves no file, so StoragePath and Taille stay null.
            var path = fichier.Length > 0 ? await StockageLocal.EnregistrerFichierAsync(cabinetId, nom, fichier) : null;
            // Inserting at index 0 keeps the newest-first order without a reload.
            Documents.Insert(0, new DocumentSupabase
            {
                Id = Guid.NewGuid().ToString(),
                CabinetId = cabinetId,
                Nom = nom,
                Categorie = categorie,
                Note = note,
                Taille = fichier.Length > 0 ? FormaterTaille(fichier.Length) : null,
                StoragePath = path,
                DateAjout = DateTime.UtcNow.ToString("o")
            });
            // The result is that of the save; if it fails, the new entry still stays in Documents.
            return await EnregistrerAsync();
        }
        catch (Exception e) { ErrorMessage = "Erreur d'ajout: " + e.Message; return false; }
    }

    public async Task<byte[]?> TelechargerAsync(DocumentSupabase doc)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        // Returns null when there is no cabinet or the document has no stored file.
        if (string.IsNullOrEmpty(cabinetId) || string.IsNullOrEmpty(doc.StoragePath)) return null;
        try { return await StockageLocal.LireFichierAsync(cabinetId, doc.StoragePath); }
        catch (Exception e) { ErrorMessage = "Erreur de lecture du fichier: " + e.Message; return null; }
    }

    public async Task<bool> SupprimerAsync(DocumentSupabase doc)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) return false;
        try
        {
            // The file is removed before the entry, and then the shortened list is saved.
            StockageLocal.SupprimerFichier(cabinetId, doc.StoragePath);
            Documents.Remove(doc);
            return await EnregistrerAsync();
        }
        catch (Exception e) { ErrorMessage = "Erreur de suppression: " + e.Message; return false; }
    }

    /// <summary>
    /// Uses 1024-based units: 500 gives "500 o", 2048 gives "2.0 Ko" and 3145728 gives "3.0 Mo".
    /// The decimal separator follows the current culture.
    /// </summary>
    private static string FormaterTaille(int bytes)
    {
        if (bytes < 1024) return $"{bytes} o";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} Ko";
        return $"{bytes / (1024.0 * 1024):F1} Mo";
    }
}
