/*
 * Holds the signed-in cabinet's clients, read through SupabaseClient from the clients table with
 * cabinet_id as filter, and keeps that collection in step with each insert, update and delete
 * without reloading. Every call first needs AuthManager.Shared.CabinetId. Update and delete match
 * on both id and cabinet_id. ChargerAsync catches errors into ErrorMessage, while AjouterAsync,
 * ModifierAsync and SupprimerAsync let exceptions from the service reach the caller and change
 * memory only after the remote call returns. BanqueStore looks up clients here to link accounts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services
{
    /// <summary>
    /// Magasin des clients du cabinet, chargé depuis Supabase
    /// (comme `ClientStore` sur iOS).
    /// </summary>
    public sealed partial class ClientStore : ObservableObject
    {
        /// <summary>
        /// One shared instance, so BanqueStore and the pages all read the same Clients collection.
        /// </summary>
        public static ClientStore Shared { get; } = new();

        public ObservableCollection<ClientSupabase> Clients { get; } = new();

        [ObservableProperty] private bool isLoading;
        [ObservableProperty] private string errorMessage;

        private readonly SupabaseClient _client = SupabaseClient.Shared;

        private ClientStore() { }

        public async Task ChargerAsync()
        {
            var cabinetId = AuthManager.Shared.CabinetId;
            if (string.IsNullOrEmpty(cabinetId))
            {
                ErrorMessage = "Cabinet introuvable";
                // Clearing the list keeps a previous cabinet's clients from staying on screen.
                Clients.Clear();
                return;
            }

            IsLoading = true;
            ErrorMessage = null;

            try
            {
                var resultat = await _client.SelectAsync<ClientSupabase>(
                    "clients",
                    "*",
                    new Dictionary<string, string> { ["cabinet_id"] = cabinetId },
                    "nom");

                Clients.Clear();
                foreach (var client in resultat)
                    Clients.Add(client);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Erreur de chargement: " + ex.Message;
                // The list is emptied on failure rather than left holding an older result.
                Clients.Clear();
            }
            finally
            {
                IsLoading = false;
            }
        }

        public async Task AjouterAsync(
            string nom,
            string prenom,
            string email,
            string telephone,
            string entreprise,
            string statut,
            string responsable,
            string notes)
        {
            var cabinetId = AuthManager.Shared.CabinetId;
            // Unlike the other methods, a missing cabinet here returns silently without setting
            // ErrorMessage.
            if (string.IsNullOrEmpty(cabinetId))
                return;

            // cabinet_id is added to the row so that the new client belongs to the signed-in
            // cabinet.
            object payload = new
            {
                nom,
                prenom,
                email,
                telephone,
                entreprise,
                statut,
                responsable,
                notes,
                cabinet_id = cabinetId
            };

            var inseres = await _client.InsertAsync<ClientSupabase>("clients", payload);

            // On insère en mémoire (comme `dataManager.addClient` sur iOS) plutôt
            // que de recharger tout et de perdre la sélection dans l'interface.
            var nouveau = inseres.FirstOrDefault();
            // If the service returns no row, memory is left unchanged.
            if (nouveau != null)
            {
                Clients.Add(nouveau);
                // Re-trie le cabinet par nom.
                var tries = Clients.OrderBy(c => c.Nom, StringComparer.OrdinalIgnoreCase).ToList();
                Clients.Clear();
                foreach (var c in tries) Clients.Add(c);
            }
        }

        public async Task ModifierAsync(ClientSupabase client)
        {
            var cabinetId = AuthManager.Shared.CabinetId;
            if (string.IsNullOrEmpty(cabinetId))
            {
                ErrorMessage = "Cabinet introuvable";
                return;
            }

            var update = new
            {
                nom = client.Nom,
                prenom = client.Prenom,
                email = client.Email,
                telephone = client.Telephone,
                entreprise = client.Entreprise,
                statut = client.Statut,
                responsable = client.Responsable,
                notes = client.Notes
            };

            await _client.UpdateAsync(
                "clients",
                new Dictionary<string, string>
                {
                    ["id"] = client.Id,
                    ["cabinet_id"] = cabinetId
                },
                update);

            // Met à jour l'élément dans la collection locale (sans rechargement).
            var index = Clients.ToList().FindIndex(c => c.Id == client.Id);
            // Assigning by index replaces the element and raises a replace notification. The
            // object passed in becomes the stored one. When no match exists, only the server row
            // changes.
            if (index >= 0) Clients[index] = client;
        }

        public async Task SupprimerAsync(ClientSupabase client)
        {
            var cabinetId = AuthManager.Shared.CabinetId;
            if (string.IsNullOrEmpty(cabinetId))
            {
                ErrorMessage = "Cabinet introuvable";
                return;
            }

            await _client.DeleteAsync(
                "clients",
                new Dictionary<string, string>
                {
                    ["id"] = client.Id,
                    ["cabinet_id"] = cabinetId
                });

            // The match is made by Id, since the object passed in may be a different instance from
            // the one in the collection.
            var existant = Clients.FirstOrDefault(c => c.Id == client.Id);
            if (existant != null)
                Clients.Remove(existant);
        }
    }
}
