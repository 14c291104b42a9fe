/*
 * Tests the shared messaging store for the signed-in manager. Incoming messages are inserted
 * directly on the server as the accountant colleague through Banc. The first test follows the
 * conversation list, unread counts, reading, sending and a message that arrives over the live
 * connection while its conversation is open. The second shortens the server's token lifetime to
 * show that, after a forced drop, the connection rejoins by itself using the renewed token. Both
 * tests stop the live connection and clear the open conversation, leaving the shared store idle.
 */
using LanmeZa.Services;
using Xunit;

namespace LanmeZa.Tests;

public class MessagesTests
{
    private readonly MessagesStore _store = MessagesStore.Shared;

    [Fact]
    public async Task Conversations_lecture_envoi_et_message_recu_en_direct()
    {
        await Banc.ConnecterGerantAsync();
        // The two messages are inserted in order, so the second becomes the conversation's last
        // message.
        foreach (var texte in new[] { "Bonjour Camille", "Le bilan Blanc est prêt" })
            await Banc.InsererEnTantQueAsync(Banc.ComptableEmail, Banc.ComptableMotDePasse, "messages",
                new { cabinet_id = Banc.CabinetId, expediteur_id = Banc.ComptableId, destinataire_id = Banc.GerantId, contenu = texte });

        await _store.ChargerConversationsAsync();
        var conversation = Assert.Single(_store.Conversations, c => c.Id == Banc.ComptableId);
        Assert.Equal(("Julien Petit", "Le bilan Blanc est prêt"), (conversation.Contact, conversation.DernierMessage));
        // The check is "at least two" because the messages these tests insert are never deleted
        // and may already be on the server.
        Assert.True(conversation.NonLus >= 2);
        // A colleague never written to stays reachable beside the exchanges.
        Assert.Equal("Nouvelle conversation", Assert.Single(_store.Conversations, c => c.Id == Banc.StagiaireId).DernierMessage);

        // Opening the conversation marks what was received as read.
        _store.ConversationOuverte = Banc.ComptableId;
        // The open conversation is set before the load and stays set, so messages that arrive live
        // for this contact are added to Messages.
        await _store.ChargerMessagesAsync(Banc.ComptableId);
        Assert.Contains(_store.Messages, m => m.Contenu == "Bonjour Camille" && !m.EstDeMoi);
        await _store.ChargerConversationsAsync();
        Assert.Equal(0, _store.Conversations.Single(c => c.Id == Banc.ComptableId).NonLus);

        await _store.EnvoyerAsync(Banc.ComptableId, "Merci Julien");
        Assert.Contains(_store.Messages, m => m.Contenu == "Merci Julien" && m.EstDeMoi);

        // Live: the colleague's next message reaches the open conversation without a reload.
        var connecte = false;
        // The |= keeps the flag true once a connection has been reported, even if a later state is
        // false.
        _store.EtatTempsReel += etat => connecte |= etat;
        await _store.DemarrerTempsReelAsync();
        Assert.True(await Banc.AttendreAsync(() => connecte));
        // Connexion is raised once the join is sent; leave the server the moment to take it.
        await Task.Delay(300);
        await Banc.InsererEnTantQueAsync(Banc.ComptableEmail, Banc.ComptableMotDePasse, "messages",
            new { cabinet_id = Banc.CabinetId, expediteur_id = Banc.ComptableId, destinataire_id = Banc.GerantId, contenu = "En direct" });
        Assert.True(await Banc.AttendreAsync(() => _store.Messages.Any(m => m.Contenu == "En direct")));

        await _store.ArreterTempsReelAsync();
        _store.ConversationOuverte = null;
    }

    [Fact]
    public async Task Apres_une_coupure_le_temps_reel_rejoint_avec_le_jeton_renouvele()
    {
        // With a one-second token lifetime, the first token expires during the test. The finally
        // block restores one hour even if an assertion fails.
        Banc.Serveur.DureeJeton = TimeSpan.FromSeconds(1);
        try
        {
            await AuthManager.Shared.DeconnecterAsync();
            await Banc.ConnecterGerantAsync();
            var connexions = 0;
            // Only transitions to connected are counted. One connection is expected after the
            // start, and a second after the forced drop.
            _store.EtatTempsReel += etat => { if (etat) connexions++; };
            await _store.DemarrerTempsReelAsync();
            Assert.True(await Banc.AttendreAsync(() => connexions == 1));

            // The first token expires; the next visit of the page renews it and hands it on.
            await Task.Delay(1500);
            Banc.Serveur.DureeJeton = TimeSpan.FromHours(1);
            await _store.ChargerConversationsAsync();
            await _store.DemarrerTempsReelAsync();

            // The connection drops and comes back on its own (after 2 s).
            Banc.Serveur.CouperTempsReel();
            Assert.True(await Banc.AttendreAsync(() => connexions == 2));
            // The same settling pause as in the first test, so that the server has taken the join
            // before the message is inserted.
            await Task.Delay(300);
            _store.ConversationOuverte = Banc.ComptableId;
            await _store.ChargerMessagesAsync(Banc.ComptableId);
            await Banc.InsererEnTantQueAsync(Banc.ComptableEmail, Banc.ComptableMotDePasse, "messages",
                new { cabinet_id = Banc.CabinetId, expediteur_id = Banc.ComptableId, destinataire_id = Banc.GerantId, contenu = "Après la coupure" });
            Assert.True(await Banc.AttendreAsync(() => _store.Messages.Any(m => m.Contenu == "Après la coupure")));
        }
        finally
        {
            Banc.Serveur.DureeJeton = TimeSpan.FromHours(1);
            // Stopping the live connection and clearing the open conversation keeps the shared
            // store from carrying this state into other tests.
            await _store.ArreterTempsReelAsync();
            _store.ConversationOuverte = null;
        }
    }
}
