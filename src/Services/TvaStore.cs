/*
 * Keeps the firm's VAT declarations in an observable collection shared through the single Shared
 * instance. ChargerAsync asks the table for every column plus the related client row, newest due
 * date first, and replaces the collection's contents only once the fetch succeeds. Adding and
 * editing go through one writer that sends the row and then reloads. Deletion sends the delete and
 * removes the matching item locally. A missing firm id stops each call with "Cabinet introuvable",
 * and errors are caught into ErrorMessage rather than thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services;

/// <summary>Déclarations de TVA (table declarations_tva) du cabinet, avec leur client.</summary>
public sealed partial class TvaStore : ObservableObject
{
    public static TvaStore Shared { get; } = new();

    public ObservableCollection<DeclarationTVASupabase> Declarations { get; } = new();
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;

    private readonly SupabaseClient _client = SupabaseClient.Shared;

    private TvaStore() { }

    public async Task ChargerAsync()
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return; }

        IsLoading = true; ErrorMessage = null;
        try
        {
            // In this select string, client:clients(*) asks for the linked clients row as a nested
            // object named client, which is where each declaration's client name comes from.
            var liste = await _client.SelectAsync<DeclarationTVASupabase>("declarations_tva", "*,client:clients(*)",
                new Dictionary<string, string> { ["cabinet_id"] = cabinetId }, order: "date_echeance.desc");
            // Cleared only after the await, so a failed fetch leaves the old declarations in
            // place.
            Declarations.Clear();
            foreach (var d in liste) Declarations.Add(d);
        }
        catch (Exception ex) { ErrorMessage = "Erreur de chargement: " + ex.Message; }
        finally { IsLoading = false; }
    }

    public Task<bool> AjouterAsync(string periode, string type, DateTime debut, DateTime fin, DateTime echeance,
        double tvaCollectee, double tvaDeductible, string statut, string clientId, string? notes)
        => EcrireAsync(null, periode, type, debut, fin, echeance, tvaCollectee, tvaDeductible, statut, clientId, notes);

    public Task<bool> ModifierAsync(string id, string periode, string type, DateTime debut, DateTime fin, DateTime echeance,
        double tvaCollectee, double tvaDeductible, string statut, string clientId, string? notes)
        => EcrireAsync(id, periode, type, debut, fin, echeance, tvaCollectee, tvaDeductible, statut, clientId, notes);

    /// <summary>
    /// Inserts when id is null, else updates that row of the firm; the reload brings each
    /// declaration back with its embedded client.
    /// </summary>
    private async Task<bool> EcrireAsync(string? id, string periode, string type, DateTime debut, DateTime fin, DateTime echeance,
        double tvaCollectee, double tvaDeductible, string statut, string clientId, string? notes)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        // The dates go out as given. The "o" format adds an offset only for a Local or Utc
        // DateTime, so an Unspecified value is sent without one; this differs from the task
        // deadline in TacheStore, which is converted to UTC first.
        var champs = new
        {
            cabinet_id = cabinetId,
            client_id = clientId,
            periode,
            type,
            date_debut = debut.ToString("o"),
            date_fin = fin.ToString("o"),
            date_echeance = echeance.ToString("o"),
            tva_collectee = tvaCollectee,
            tva_deductible = tvaDeductible,
            statut,
            notes
        };
        try
        {
            if (id == null) await _client.InsertAsync<DeclarationTVASupabase>("declarations_tva", champs);
            else await _client.UpdateAsync("declarations_tva", new Dictionary<string, string> { ["id"] = id, ["cabinet_id"] = cabinetId }, champs);
            // The reload catches its own errors, so true means the write succeeded even if the
            // list could not be refreshed.
            await ChargerAsync();
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur d'enregistrement: " + ex.Message; return false; }
    }

    public async Task<bool> SupprimerAsync(string id)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        try
        {
            await _client.DeleteAsync("declarations_tva", new Dictionary<string, string> { ["id"] = id, ["cabinet_id"] = cabinetId });
            // The local removal runs only after the remote delete returned; an item not found by
            // Id is simply skipped.
            var declaration = Declarations.FirstOrDefault(d => d.Id == id);
            if (declaration != null) Declarations.Remove(declaration);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur de suppression: " + ex.Message; return false; }
    }
}
