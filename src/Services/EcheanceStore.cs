/*
 * Singleton that holds the signed-in firm's tax deadlines in an observable collection that pages
 * can bind to. ChargerAsync replaces the list with the server's rows, sorted by due date. Adding
 * and editing both go through EcrireAsync, which writes and then reloads. Deleting removes the
 * item locally instead. Each operation reads the firm from AuthManager and stops with "Cabinet
 * introuvable" when there is none. Failures land in ErrorMessage rather than being thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services;

/// <summary>Échéances fiscales (table echeances_fiscales) du cabinet connecté.</summary>
public sealed partial class EcheanceStore : ObservableObject
{
    public static EcheanceStore Shared { get; } = new();

    public ObservableCollection<EcheanceFiscaleSupabase> Echeances { get; } = new();
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;

    private readonly SupabaseClient _client = SupabaseClient.Shared;

    private EcheanceStore() { }

    public async Task ChargerAsync()
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        // Unlike the write methods, which return false, loading just sets the message and leaves
        // the list untouched.
        if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return; }

        IsLoading = true; ErrorMessage = null;
        try
        {
            var liste = await _client.SelectAsync<EcheanceFiscaleSupabase>("echeances_fiscales", "*",
                new Dictionary<string, string> { ["cabinet_id"] = cabinetId }, order: "date_echeance.asc");
            // Cleared only after the fetch succeeds, so a failed request keeps the previous list
            // on screen.
            Echeances.Clear();
            foreach (var e in liste) Echeances.Add(e);
        }
        catch (Exception ex) { ErrorMessage = "Erreur de chargement: " + ex.Message; }
        finally { IsLoading = false; }
    }

    public Task<bool> AjouterAsync(string titre, string type, string statut, DateTime date, double? montant, string? clientId, string? notes)
        => EcrireAsync(null, titre, type, statut, date, montant, clientId, notes);

    public Task<bool> ModifierAsync(string id, string titre, string type, string statut, DateTime date, double? montant, string? clientId, string? notes)
        => EcrireAsync(id, titre, type, statut, date, montant, clientId, notes);

    /// <summary>Inserts when id is null, else updates that row of the firm; then reloads.</summary>
    private async Task<bool> EcrireAsync(string? id, string titre, string type, string statut, DateTime date, double? montant, string? clientId, string? notes)
    {
        var cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        // Property names are the column names, and cabinet_id is always sent, so an update
        // rewrites it with the same firm.
        var champs = new
        {
            cabinet_id = cabinetId,
            titre,
            type,
            statut,
            date_echeance = date.ToString("o"),
            montant,
            client_id = clientId,
            notes
        };
        try
        {
            // The update filter pairs id with cabinet_id, so an id from another firm matches no
            // row.
            if (id == null) await _client.InsertAsync<EcheanceFiscaleSupabase>("echeances_fiscales", champs);
            else await _client.UpdateAsync("echeances_fiscales", new Dictionary<string, string> { ["id"] = id, ["cabinet_id"] = cabinetId }, champs);
            // Reloading brings the stored row back and puts it in its place in the date order;
            // ChargerAsync handles its own errors, so the method still returns true.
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
            await _client.DeleteAsync("echeances_fiscales", new Dictionary<string, string> { ["id"] = id, ["cabinet_id"] = cabinetId });
            // No reload after a delete; an id absent from the list is simply ignored.
            var echeance = Echeances.FirstOrDefault(e => e.Id == id);
            if (echeance != null) Echeances.Remove(echeance);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur de suppression: " + ex.Message; return false; }
    }
}
