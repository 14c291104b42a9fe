using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services
{
    // État des appels : liste des appels + filtres.
    // Dossier lié remonte via SELECT dossier:dossiers(id,titre,statut).
    public sealed partial class AppelStore : ObservableObject
    {
        /// <summary>
        /// A single shared instance, so every view binds to the same collection and scope.
        /// </summary>
        public static AppelStore Shared { get; } = new();

        /// <summary>
        /// This collection is get-only and refilled in place, so bound views keep the same
        /// reference across reloads.
        /// </summary>
        public ObservableCollection<AppelSupabase> Appels { get; } = new();

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string? errorMessage;

        // Périmètre courant : null = tous les clients (flux global) ; valeur =
        // généalogie d'un client. Sert à ne pas recharger à chaque passage d'onglet.
        public string? PerimetreClientId { get; private set; }
        public bool ChargementFait { get; private set; }

        private readonly SupabaseClient _client = SupabaseClient.Shared;

        private AppelStore() { }

        // Chargement scopé par cabinet, tri date desc.
        // Quand clientId est fourni, ne garde que les appels de cette généalogie.
        public async Task ChargerAsync(string? clientId = null)
        {
            var cabinetId = AuthManager.Shared.CabinetId;
            // Without a cabinet the method returns early. It leaves the current list, the scope
            // and IsLoading untouched.
            if (string.IsNullOrEmpty(cabinetId)) { ErrorMessage = "Cabinet introuvable"; return; }

            IsLoading = true;
            ErrorMessage = null;
            try
            {
                var filtres = new Dictionary<string, string> { ["cabinet_id"] = cabinetId };
                // Adding client_id narrows the result to one client. With no clientId, only the
                // cabinet filter applies.
                if (!string.IsNullOrEmpty(clientId)) filtres["client_id"] = clientId;
                var liste = await _client.SelectAsync<AppelSupabase>(
                    "appels",
                    columns: "*,client:clients(*),dossier:dossiers(id,titre,statut)",
                    filters: filtres,
                    order: "date_appel.desc");
                // Clearing happens only after the fetch succeeds, so a failed request leaves the
                // previous list on screen.
                Appels.Clear();
                foreach (var a in liste) Appels.Add(a);
                // Scope and ChargementFait are updated only on success. An empty clientId is
                // stored as null, meaning the global feed.
                PerimetreClientId = string.IsNullOrEmpty(clientId) ? null : clientId;
                ChargementFait = true;
            }
            catch (Exception ex) { ErrorMessage = "Erreur de chargement: " + ex.Message; }
            finally { IsLoading = false; }
        }

        // DELETE par id, puis retrait de la liste locale.
        public async Task SupprimerAsync(string id)
        {
            try
            {
                // The local item is removed only after the server delete returns. If the delete
                // fails, the list is unchanged and only ErrorMessage is set.
                await _client.DeleteAsync("appels", "id", id);
                var appel = Appels.FirstOrDefault(a => a.Id == id);
                if (appel != null) Appels.Remove(appel);
            }
            catch (Exception ex) { ErrorMessage = "Erreur de suppression: " + ex.Message; }
        }

        // PATCH is_urgent + update_local_timestamp.
        public async Task ToggleUrgentAsync(string id, bool urgent)
        {
            try
            {
                // The timestamp is sent as an ISO 8601 round-trip string in UTC alongside the
                // flag.
                await _client.UpdateAsync("appels", "id", id, new { is_urgent = urgent, update_local_timestamp = DateTime.UtcNow.ToString("o") });
                var appel = Appels.FirstOrDefault(a => a.Id == id);
                // The local flag is updated only after the server accepts the change. An id
                // missing from the loaded list is updated remotely only.
                if (appel != null) appel.IsUrgent = urgent;
            }
            catch (Exception ex) { ErrorMessage = "Erreur: " + ex.Message; }
        }

        // PATCH dossier_id sur l'appel.
        public async Task LierDossierAsync(string appelId, string dossierId)
        {
            try
            {
                await _client.UpdateAsync("appels", "id", appelId, new { dossier_id = dossierId, update_local_timestamp = DateTime.UtcNow.ToString("o") });
                // Recharge pour compléter le dossier embarqué, dans le même périmètre.
                await ChargerAsync(PerimetreClientId);
            }
            catch (Exception ex) { ErrorMessage = "Erreur: " + ex.Message; }
        }
    }
}
