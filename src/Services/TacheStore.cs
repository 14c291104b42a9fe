/*
 * Holds the connected firm's calendar tasks in one observable collection owned by the single
 * Shared instance, so every page sees the same list. ChargerAsync fetches the firm's rows ordered
 * by deadline and replaces the collection's contents. Adding and editing share one writer that
 * sends the row and then reloads. Deletion removes the row remotely and then drops only that item
 * locally. Each operation first needs AuthManager's firm id and stops with "Cabinet introuvable"
 * when it is missing or empty; failures are caught into ErrorMessage and never thrown to the
 * caller.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services;

/// <summary>Tâches et événements du calendrier (table taches), du cabinet connecté.</summary>
public sealed partial class TacheStore : ObservableObject
{
    public static TacheStore Shared { get; } = new();

    public ObservableCollection<TacheSupabase> Taches { get; } = new();
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;

    private readonly SupabaseClient _client = SupabaseClient.Shared;

    private TacheStore() { }

    public async Task ChargerAsync()
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return; }

        // Only loading toggles IsLoading; clearing ErrorMessage here also wipes an error left by
        // an earlier write.
        IsLoading = true; ErrorMessage = null;
        try
        {
            var liste = await _client.SelectAsync<TacheSupabase>("taches", "*",
                new Dictionary<string, string> { ["cabinet_id"] = cabinetId }, order: "deadline.asc");
            // The collection is cleared only after the fetch has returned, so a failed load keeps
            // the previous tasks visible.
            Taches.Clear();
            foreach (var t in liste) Taches.Add(t);
        }
        catch (Exception ex) { ErrorMessage = "Erreur de chargement: " + ex.Message; }
        finally { IsLoading = false; }
    }

    public Task<bool> AjouterAsync(string titre, string? notes, DateTime deadline, string priorite, string statut, string? clientId)
        => EcrireAsync(null, titre, notes, deadline, priorite, statut, clientId);

    public Task<bool> ModifierAsync(string id, string titre, string? notes, DateTime deadline, string priorite, string statut, string? clientId)
        => EcrireAsync(id, titre, notes, deadline, priorite, statut, clientId);

    /// <summary>
    /// Inserts when id is null, else updates that row of the firm (id and cabinet_id together);
    /// the list is then reloaded in deadline order.
    /// </summary>
    private async Task<bool> EcrireAsync(string? id, string titre, string? notes, DateTime deadline, string priorite, string statut, string? clientId)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        // The pickers give local clock time; the pages read the column back as UTC, so it is
        // written as UTC.
        var champs = new
        {
            cabinet_id = cabinetId,
            titre,
            notes,
            deadline = deadline.ToUniversalTime().ToString("o"),
            priorite,
            statut,
            client_id = clientId
        };
        try
        {
            if (id == null) await _client.InsertAsync<TacheSupabase>("taches", champs);
            else await _client.UpdateAsync("taches", new Dictionary<string, string> { ["id"] = id, ["cabinet_id"] = cabinetId }, champs);
            // ChargerAsync catches its own errors, so a write that reached the server still
            // returns true when the reload fails, with the load error left in ErrorMessage.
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
            await _client.DeleteAsync("taches", new Dictionary<string, string> { ["id"] = id, ["cabinet_id"] = cabinetId });
            // There is no reload here: the item is found by Id and removed, and if it is not in
            // the collection the remote delete still counts as success.
            var tache = Taches.FirstOrDefault(t => t.Id == id);
            if (tache != null) Taches.Remove(tache);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur de suppression: " + ex.Message; return false; }
    }
}
