/*
 * Holds the cabinet's dossiers, read from the "dossiers" table through the shared SupabaseClient
 * with each related client row embedded. The cabinet id comes from SetCabinetId or the last
 * ChargerAsync call, and every write is filtered by it. Adding, updating and deleting each reload
 * the full list afterwards, so the collection shows the server's data and order. Failures are
 * caught into ErrorMessage, and write methods return false.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services;

public sealed partial class DossierStore : ObservableObject
{
    public ObservableCollection<DossierSupabase> Dossiers { get; } = new();

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;

    /// <summary>
    /// Set by SetCabinetId or ChargerAsync. Writes refuse to run while it is empty.
    /// </summary>
    private string? _cabinetId;
    private readonly SupabaseClient _client = SupabaseClient.Shared;

    public static DossierStore Shared { get; } = new();

    private DossierStore() { }

    public void SetCabinetId(string id) { _cabinetId = id; }

    public async Task ChargerAsync(string? cabinetId = null)
    {
        // An explicit argument wins and is stored for later calls. With neither value, the method
        // returns without loading or setting an error.
        var cab = cabinetId ?? _cabinetId;
        if (string.IsNullOrEmpty(cab))
        {
            return;
        }
        _cabinetId = cab;

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // The select string embeds the client record, the filter limits rows to this cabinet,
            // and the list is ordered by updated_at, newest first.
            var liste = await _client.SelectAsync<DossierSupabase>(
                "dossiers",
                "*,client:clients(*)",
                new Dictionary<string, string> { ["cabinet_id"] = cab },
                "updated_at.desc");

            Dossiers.Clear();
            foreach (var d in liste) Dossiers.Add(d);
        }
        catch (Exception e) { ErrorMessage = "Erreur de chargement: " + e.Message; }
        finally { IsLoading = false; }
    }

    public async Task<bool> AjouterAsync(string titre, string? clientId, string? description, string statut, string? responsable, DateTime? echeance, List<string> piecesManquantes, string? notes)
    {
        // With no cabinet, this returns false without setting ErrorMessage, unlike the update and
        // delete methods.
        if (string.IsNullOrEmpty(_cabinetId)) { return false; }
        var auth = AuthManager.Shared;
        // The plan limit applies only when a PlanId is set, and it counts the dossiers loaded in
        // memory. For example, with MaxDossiers 5 and five loaded, a sixth is refused.
        if (!string.IsNullOrEmpty(auth.PlanId) && Dossiers.Count >= auth.MaxDossiers)
        {
            ErrorMessage = $"Limite de la formule atteinte : {auth.MaxDossiers} dossier(s) maximum. Passez à une formule supérieure sur site-editeur.example.";
            return false;
        }
        // The property names are sent as column names. The due date uses the round-trip ISO
        // format, and an empty list of missing documents is sent as null.
        var payload = new
        {
            cabinet_id = _cabinetId,
            client_id = clientId,
            titre,
            description,
            statut,
            responsable,
            echeance = echeance?.ToString("o"),
            pieces_manquantes = piecesManquantes.Count > 0 ? piecesManquantes : null,
            notes
        };

        try
        {
            // The inserted row that comes back is ignored; the reload below picks it up.
            await _client.InsertAsync<DossierSupabase>("dossiers", payload);
            await ChargerAsync();
            return true;
        }
        catch (Exception e) { ErrorMessage = "Erreur d'ajout: " + e.Message; return false; }
    }

    public async Task<bool> ModifierAsync(string id, string titre, string? clientId, string? description, string statut, string? responsable, DateTime? echeance, List<string>? piecesManquantes, string? notes)
    {
        if (string.IsNullOrEmpty(_cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        // A null or empty list of missing documents is sent as null. updated_at is set here to the
        // current UTC time, so the edited dossier sorts first after the reload.
        var payload = new
        {
            client_id = clientId,
            titre,
            description,
            statut,
            responsable,
            echeance = echeance?.ToString("o"),
            pieces_manquantes = piecesManquantes is { Count: 0 } ? null : piecesManquantes,
            notes,
            updated_at = DateTime.UtcNow.ToString("o")
        };

        try
        {
            // Filtering on both id and cabinet_id limits the update to a dossier of the current
            // cabinet.
            await _client.UpdateAsync("dossiers", new Dictionary<string, string>
            {
                ["id"] = id,
                ["cabinet_id"] = _cabinetId
            }, payload);
            await ChargerAsync();
            return true;
        }
        catch (Exception e) { ErrorMessage = "Erreur de modification: " + e.Message; return false; }
    }

    public async Task<bool> SupprimerAsync(string id)
    {
        if (string.IsNullOrEmpty(_cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        try
        {
            // The delete uses the same id and cabinet filter, and the list is reloaded afterwards.
            await _client.DeleteAsync("dossiers", new Dictionary<string, string>
            {
                ["id"] = id,
                ["cabinet_id"] = _cabinetId
            });
            await ChargerAsync();
            return true;
        }
        catch (Exception e) { ErrorMessage = "Erreur de suppression: " + e.Message; return false; }
    }
}
