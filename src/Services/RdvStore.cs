/*
 * Keeps a shared in-memory list of one cabinet's appointments, filled by ChargerAsync and
 * refreshed every 30 seconds by the loop that DemarrerPolling starts. ChargerAsync records the
 * cabinet id that ModifierAsync and SupprimerAsync filter on, so those two refuse with an error
 * until a load has been attempted. Edits and deletions go to the "rendez_vous" table, filtered by
 * id and cabinet, and are then applied to the local collection. RdvsChanges fires after each
 * successful load, edit or delete. RdvsPourJour and ADesRdv only read the local collection and
 * never query the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services;

/// <summary>
/// Store global des rendez-vous du cabinet.
/// Rafraîchit périodiquement (interrogation toutes les 30 s) pour que l'agenda reste à jour.
/// </summary>
public sealed partial class RdvStore : ObservableObject
{
    public static RdvStore Shared { get; } = new();

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;

    private CancellationTokenSource? _polling;

    public event EventHandler? RdvsChanges;

    public ObservableCollection<RendezVous> Rdvs { get; } = new();

    private readonly SupabaseClient _client = SupabaseClient.Shared;

    /// <summary>
    /// Set at the start of every ChargerAsync call, even when the query then fails. While it is
    /// still empty, ModifierAsync and SupprimerAsync return false.
    /// </summary>
    private string _cabinetIdCourant = "";

    private RdvStore() { }

    public async Task ChargerAsync(string cabinetId)
    {
        _cabinetIdCourant = cabinetId;
        IsLoading = true; ErrorMessage = null;
        try
        {
            var lignes = await _client.SelectAsync<RendezVous>(
                "rendez_vous",
                columns: "id,date,heure,nom_client,telephone,statut,utilisateur_id",
                new Dictionary<string, string> { ["cabinet_id"] = cabinetId });
            // Clearing only happens after the query has succeeded, so a failed load keeps the
            // previous list and sets ErrorMessage instead.
            Rdvs.Clear();
            // The collection is updated on the thread the caller resumes on; polling stays on the
            // thread that started it, the page's.
            foreach (var r in lignes) Rdvs.Add(r);
            RdvsChanges?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }

    public void DemarrerPolling(string cabinetId)
    {
        // Cancels any previous loop so only one poller runs at a time; the local cts is captured
        // so a later restart cannot confuse the loops. The loop is not moved to the thread pool:
        // its awaits come back to the caller's (UI) context, where the bound collection may change.
        ArreterPolling();
        var cts = new CancellationTokenSource();
        _polling = cts;
        _ = BoucleAsync();

        async Task BoucleAsync()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // The first reload comes only after 30 seconds, so the caller must run
                    // ChargerAsync itself for an immediate list. Cancelling during the delay
                    // throws TaskCanceledException, which ends the loop; other exceptions are
                    // ignored and polling continues.
                    await Task.Delay(TimeSpan.FromSeconds(30), cts.Token);
                    // Catches a cancellation that arrives just as the delay completes, before
                    // another load is started.
                    if (cts.IsCancellationRequested) break;
                    await ChargerAsync(cabinetId);
                }
                catch (TaskCanceledException) { break; }
                catch { }
            }
        }
    }

    /// <summary>
    /// The running loop stops at its next check or during its delay, but a ChargerAsync already in
    /// flight still completes and updates Rdvs.
    /// </summary>
    public void ArreterPolling() { _polling?.Cancel(); _polling = null; }

    public async Task<bool> ModifierAsync(string id, string? date = null, string? heure = null,
        string? nomClient = null, string? telephone = null, string? statut = null)
    {
        if (string.IsNullOrEmpty(_cabinetIdCourant)) { ErrorMessage = "Cabinet introuvable"; return false; }
        var body = new Dictionary<string, object?>();
        if (date != null) body["date"] = date;
        if (heure != null) body["heure"] = heure;
        if (nomClient != null) body["nom_client"] = nomClient;
        if (telephone != null) body["telephone"] = telephone;
        if (statut != null) body["statut"] = statut;
        // With no field given there is nothing to send, so the method reports success without a
        // request and without raising RdvsChanges.
        if (body.Count == 0) return true;
        try
        {
            await _client.UpdateAsync("rendez_vous", new Dictionary<string, string>
            {
                ["id"] = id,
                ["cabinet_id"] = _cabinetIdCourant,
            }, body);
            // Met à jour localement
            var existing = Rdvs.FirstOrDefault(r => r.Id == id);
            // Only the fields passed in are patched locally. If the id is not in Rdvs, the server
            // update still stands and the event still fires.
            if (existing != null)
            {
                if (date != null) existing.Date = date;
                if (heure != null) existing.Heure = heure;
                if (nomClient != null) existing.NomClient = nomClient;
                if (telephone != null) existing.Telephone = telephone;
                if (statut != null) existing.Statut = statut;
            }
            RdvsChanges?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex) { ErrorMessage = ex.Message; return false; }
    }

    public async Task<bool> SupprimerAsync(string id)
    {
        if (string.IsNullOrEmpty(_cabinetIdCourant)) { ErrorMessage = "Cabinet introuvable"; return false; }
        try
        {
            await _client.DeleteAsync("rendez_vous", new Dictionary<string, string>
            {
                ["id"] = id,
                ["cabinet_id"] = _cabinetIdCourant,
            });
            var rdv = Rdvs.FirstOrDefault(r => r.Id == id);
            if (rdv != null) Rdvs.Remove(rdv);
            RdvsChanges?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex) { ErrorMessage = ex.Message; return false; }
    }

    /// <summary>
    /// The date is formatted with the invariant culture so that it matches the "yyyy-MM-dd" key
    /// that RdvsPourJour compares against.
    /// </summary>
    public Task<bool> ReprogrammerAsync(string id, DateTime nouvelleDate, string nouvelleHeure) =>
        ModifierAsync(id, date: nouvelleDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), heure: nouvelleHeure);

    public List<RendezVous> RdvsPourJour(DateTime jour)
    {
        var cle = jour.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Hours are compared as ordinal strings, so "09:30" sorts before "14:00". The order is
        // chronological only when all hours share the same zero-padded format.
        return Rdvs.Where(r => r.Date == cle)
            .OrderBy(r => r.Heure, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Builds the full sorted list for the day just to test whether it has any entries.
    /// </summary>
    public bool ADesRdv(DateTime jour) => RdvsPourJour(jour).Count > 0;
}
