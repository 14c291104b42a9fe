using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using LanmeZa.Models;

namespace LanmeZa.Services;

/// <summary>
/// Store global de la messagerie interne (onglet Messages) : conversations, messages, temps
/// réel. Partagé entre toutes les fenêtres — on peut quitter l'onglet sans perdre l'état
/// (et l'inscription au temps réel).
/// </summary>
public sealed partial class MessagesStore : ObservableObject
{
    public static MessagesStore Shared { get; } = new();

    [ObservableProperty] private bool isLoadingConversations;
    [ObservableProperty] private bool isLoadingMessages;
    [ObservableProperty] private string? errorMessage;

    private RealtimeClient? _tempsReel;
    private DispatcherQueue? _file;
    private bool _rechargementEnCours;

    /// <summary>Collègue dont on affiche la conversation (null si aucune) — le temps réel
    /// ne met à jour en direct que les messages de cette conversation.</summary>
    public string? ConversationOuverte { get; set; }

    /// <summary>État de la connexion temps réel.</summary>
    public event Action<bool>? EtatTempsReel;

    /// <summary>La connexion temps réel est ouverte, pour la page qui revient sans événement.</summary>
    public bool TempsReelConnecte => _tempsReel?.EstConnecte == true;

    public ObservableCollection<Conversation> Conversations { get; } = new();
    public ObservableCollection<ChatMessageRecord> Messages { get; } = new();

    private readonly SupabaseClient _client = SupabaseClient.Shared;
    private Dictionary<string, (string Nom, string Prenom)> _profilesById = new();

    private MessagesStore() { }

    /// <summary>Applique chaque message du cabinet qui me concerne (envoyé ou reçu)
    /// parvenu en temps réel.</summary>
    private void SurChangement(string type, JsonElement ligne)
    {
        ChatMessageRecord? message;
        try { message = JsonSerializer.Deserialize<ChatMessageRecord>(ligne.GetRawText()); }
        catch (JsonException) { return; }
        if (message == null) return;

        string me = AuthManager.Shared.UtilisateurId;
        string cabinetId = AuthManager.Shared.CabinetId;
        if (message.CabinetId != cabinetId) return;
        if (message.ExpediteurId != me && message.DestinataireId != me) return;

        Marshaller(() => Appliquer(type, message));
    }

    /// <summary>Le WebSocket tourne sur une tâche de fond sans contexte : on remonte tout
    /// sur le dispatcher avant de toucher l'UI.</summary>
    private void Marshaller(Action action)
    {
        // Copied to a local so the null check and the enqueue see the same dispatcher even if
        // Attacher runs meanwhile. Before Attacher is called, the action runs inline on the
        // calling thread.
        var file = _file;
        if (file == null) { action(); return; }
        file.TryEnqueue(() => action());
    }

    /// <summary>Conserve le dispatcher pour remonter les événements temps réel.</summary>
    public void Attacher(DispatcherQueue file) { _file = file; }

    /// <summary>Démarre le temps réel des messages (idempotent).</summary>
    public async Task DemarrerTempsReelAsync()
    {
        string? jeton = _client.JetonCourant;
        if (string.IsNullOrEmpty(jeton)) return;
        // A second call with a live client only pushes the new token instead of opening another
        // socket, so the Changement handler is never subscribed twice.
        if (_tempsReel != null) { await _tempsReel.MettreAJourJetonAsync(jeton); return; }
        var client = new RealtimeClient(_client.CleAnon, "messages");
        client.Changement += SurChangement;
        client.Connexion += etat => Marshaller(() => EtatTempsReel?.Invoke(etat));
        // Assigned before the await so a concurrent call during connection takes the token-refresh
        // path above.
        _tempsReel = client;
        await client.DemarrerAsync(jeton);
    }

    /// <summary>Coupe la connexion temps réel (déconnexion).</summary>
    public async Task ArreterTempsReelAsync()
    {
        if (_tempsReel == null) return;
        await _tempsReel.ArreterAsync();
        _tempsReel = null;
    }

    /// <summary>Applique un message parvenu en temps réel : mise à jour légère de la
    /// conversation ouverte (sans recharger toute la liste), puis rechargement des
    /// conversations.</summary>
    private void Appliquer(string type, ChatMessageRecord message)
    {
        string me = AuthManager.Shared.UtilisateurId;
        // The contact is whichever side is not me; SurChangement has already dropped messages
        // where neither side is me.
        string contactId = message.ExpediteurId == me ? message.DestinataireId! : message.ExpediteurId!;
        if (contactId == ConversationOuverte)
        {
            var existant = Messages.FirstOrDefault(m => m.Id == message.Id);
            switch (type)
            {
                case "INSERT":
                    // The insert is skipped when the id is already shown, for example after
                    // EnvoyerAsync has reloaded the conversation before the realtime echo arrives.
                    if (existant == null)
                    {
                        // EstDeMoi is not part of the row, so it is set here just as
                        // ChargerMessagesAsync sets it.
                        message.EstDeMoi = message.ExpediteurId == me;
                        Messages.Add(message);
                    }
                    break;
                case "UPDATE":
                    // Only the read flag is carried over from an update; content changes to a
                    // message already shown are not reflected.
                    if (existant != null) existant.Lu = message.Lu;
                    break;
                case "DELETE":
                    if (existant != null) Messages.Remove(existant);
                    break;
            }
        }
        // Rafraîchit les conversations. Si un rechargement est déjà en cours, on le laisse
        // tranquille — il relira de toute façon la base à jour.
        if (_rechargementEnCours) return;
        // The flag is set here on the dispatcher and cleared in RechargerConversationsAsync's
        // finally block, so a burst of events starts at most one reload at a time.
        _rechargementEnCours = true;
        _ = RechargerConversationsAsync();
    }

    private async Task RechargerConversationsAsync()
    {
        try { await ChargerConversationsAsync(); }
        finally { _rechargementEnCours = false; }
    }

    /// <summary>Dérive les conversations (collègues avec qui on a échangé, dernier message,
    /// non-lus), triées du plus récent.</summary>
    public async Task ChargerConversationsAsync()
    {
        string myId = AuthManager.Shared.UtilisateurId;
        string cabinetId = AuthManager.Shared.CabinetId;
        if (string.IsNullOrEmpty(myId) || string.IsNullOrEmpty(cabinetId)) return;
        IsLoadingConversations = true; ErrorMessage = null;

        try
        {
            var users = await _client.SelectAsync<UserProfileRow>("utilisateurs", "id,cabinet_id,nom,prenom", new Dictionary<string, string> { ["cabinet_id"] = cabinetId });
            // ToDictionary throws on a duplicate id, and the catch below would then turn that into
            // ErrorMessage.
            _profilesById = users.ToDictionary(u => u.Id, u => (u.Nom ?? "", u.Prenom ?? ""));

            var tousLesMessages = await _client.SelectAsync<ChatMessageRecord>("messages", "*",
                filters: new Dictionary<string, string> { ["cabinet_id"] = cabinetId },
                order: "created_at.desc");

            var parInterlocuteur = new Dictionary<string, List<ChatMessageRecord>>();
            foreach (var message in tousLesMessages)
            {
                // Rows missing either party cannot be attributed to a contact and are skipped.
                if (message.ExpediteurId == null || message.DestinataireId == null) continue;
                string contactId = message.ExpediteurId == myId ? message.DestinataireId! : message.ExpediteurId!;
                if (!parInterlocuteur.TryGetValue(contactId, out var liste))
                {
                    liste = new List<ChatMessageRecord>();
                    parInterlocuteur[contactId] = liste;
                }
                liste.Add(message);
            }

            var construites = new List<Conversation>();
            foreach (var (contactId, messages) in parInterlocuteur)
            {
                // Contacts with no profile in this cabinet are dropped, so their messages never
                // show in the list.
                if (!_profilesById.TryGetValue(contactId, out var profil)) continue;
                // The query order is descending, so each list is re-sorted ascending here;
                // LastOrDefault then gives the newest message.
                var tries = messages.OrderBy(m => m.CreatedAtDate).ToList();
                var dernier = tries.LastOrDefault();
                // Only messages sent to me that are explicitly false count; a null Lu does not
                // count as unread.
                int nonLus = tries.Count(m => m.DestinataireId == myId && m.Lu == false);
                construites.Add(new Conversation
                {
                    Id = contactId,
                    Contact = FullName(profil.Prenom, profil.Nom),
                    DernierMessage = dernier?.Contenu ?? "Nouvelle conversation",
                    DateDernierMessage = dernier?.CreatedAtDate ?? DateTime.MinValue,
                    NonLus = nonLus,
                });
            }

            // Every colleague I have not exchanged with yet is listed too, so a first message can
            // be started.
            construites.AddRange(users.Where(u => u.Id != myId && !parInterlocuteur.ContainsKey(u.Id)).Select(u => new Conversation
            {
                Id = u.Id,
                Contact = FullName(u.Prenom, u.Nom),
                DernierMessage = "Nouvelle conversation",
                DateDernierMessage = DateTime.MinValue,
                NonLus = 0,
            }));

            // Newest first; conversations with no date (MinValue) fall to the end and are ordered
            // by name, ignoring case.
            var triees = construites
                .OrderByDescending(c => c.DateDernierMessage)
                .ThenBy(c => c.Contact, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The collection is cleared and refilled in place so bindings keep the same instance.
            Conversations.Clear();
            foreach (var conversation in triees) Conversations.Add(conversation);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoadingConversations = false; }
    }

    /// <summary>Messages d'une conversation (les deux sens), du plus ancien au plus récent,
    /// puis marque les messages reçus comme lus.</summary>
    public async Task ChargerMessagesAsync(string collegueId)
    {
        string myId = AuthManager.Shared.UtilisateurId;
        if (string.IsNullOrEmpty(myId)) return;
        IsLoadingMessages = true;

        try
        {
            // All of the cabinet's messages are fetched and the two-way filter is applied on the
            // client.
            string cabinetId = AuthManager.Shared.CabinetId ?? "";
            var tout = await _client.SelectAsync<ChatMessageRecord>("messages", "*",
                filters: new Dictionary<string, string> { ["cabinet_id"] = cabinetId },
                order: "created_at.asc");
            var echanges = tout
                .Where(m => (m.ExpediteurId == myId && m.DestinataireId == collegueId)
                         || (m.ExpediteurId == collegueId && m.DestinataireId == myId))
                .ToList();

            Messages.Clear();
            foreach (var m in echanges)
            {
                m.EstDeMoi = m.ExpediteurId == myId;
                Messages.Add(m);
            }
            // Marking as read runs after the list is shown, and its failures are swallowed inside
            // MarquerCommeLuAsync.
            await MarquerCommeLuAsync(collegueId);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoadingMessages = false; }
    }

    public async Task EnvoyerAsync(string collegueId, string contenu)
    {
        string myId = AuthManager.Shared.UtilisateurId;
        string cabinetId = AuthManager.Shared.CabinetId;
        // Whitespace-only content is dropped silently, without setting ErrorMessage.
        if (string.IsNullOrEmpty(myId) || string.IsNullOrEmpty(cabinetId) || string.IsNullOrWhiteSpace(contenu)) return;

        try
        {
            await _client.InsertAsync<ChatMessageRecord>("messages", new
            {
                cabinet_id = cabinetId,
                expediteur_id = myId,
                destinataire_id = collegueId,
                contenu,
            });
            // The whole conversation is reloaded after sending rather than appending the inserted
            // row.
            await ChargerMessagesAsync(collegueId);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    private async Task MarquerCommeLuAsync(string collegueId)
    {
        string myId = AuthManager.Shared.UtilisateurId;
        if (string.IsNullOrEmpty(myId)) return;
        try
        {
            // Only messages from this colleague addressed to me are matched, so my own sent
            // messages keep their read state.
            await _client.UpdateAsync("messages",
                new Dictionary<string, string> { ["destinataire_id"] = myId, ["expediteur_id"] = collegueId },
                new { lu = true });
        }
        catch { }
    }

    private static string FullName(string? prenom, string? nom)
    {
        // For example, prenom " Anne " and nom null give "Anne"; when both are empty the result is
        // "Utilisateur".
        string p = (prenom ?? "").Trim(), n = (nom ?? "").Trim();
        string combine = (p + " " + n).Trim();
        return combine.Length > 0 ? combine : "Utilisateur";
    }

    /// <summary>Minimal /rest/v1/utilisateurs projection used to resolve the other side of
    /// the conversation.</summary>
    private sealed class UserProfileRow
    {
        public string Id { get; set; } = "";
        public string CabinetId { get; set; } = "";
        public string? Nom { get; set; }
        public string? Prenom { get; set; }
    }
}
