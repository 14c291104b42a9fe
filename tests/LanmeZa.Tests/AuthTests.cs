/*
 * Exercises sign-in, session restore and sign-out on the shared AuthManager, whose state carries
 * from one test to the next, so each test first signs out or signs in through Banc.
 * Banc.AbonnementActif sets the firm's active flag on the server, and that flag decides whether a
 * sign-in or a restored session is kept. One test shortens the server's token lifetime to force a
 * refresh, then restores it in finally so later tests get hour-long tokens.
 */
using LanmeZa.Services;
using Xunit;

namespace LanmeZa.Tests;

public class AuthTests
{
    private readonly AuthManager _auth = AuthManager.Shared;

    [Fact]
    public async Task Un_mauvais_mot_de_passe_donne_le_message_du_programme()
    {
        await _auth.DeconnecterAsync();
        await _auth.ConnecterAsync(Banc.GerantEmail, "mauvais");

        // The server says "Invalid login credentials": the program shows its own text for it.
        Assert.Equal("Mot de passe incorrect", _auth.ErrorMessage);
        Assert.False(_auth.EstConnecte);
    }

    [Fact]
    public async Task Un_cabinet_sans_abonnement_actif_bloque_la_connexion()
    {
        await _auth.DeconnecterAsync();
        // The credentials are valid, so only the inactive firm refuses the session, and no user id
        // or token may remain on the client.
        Banc.AbonnementActif(false);

        await _auth.ConnecterAsync(Banc.GerantEmail, Banc.GerantMotDePasse);

        Assert.Equal(AuthManager.MessageAbonnementInactif, _auth.ErrorMessage);
        Assert.True(_auth.AbonnementBloque);
        Assert.False(_auth.EstConnecte);
        Assert.Null(_auth.UtilisateurId);
        Assert.Null(SupabaseClient.Shared.JetonCourant);
    }

    [Fact]
    public async Task La_connexion_charge_profil_cabinet_et_limites_de_la_formule()
    {
        await _auth.DeconnecterAsync();
        Banc.AbonnementActif(true);

        await _auth.ConnecterAsync(Banc.GerantEmail, Banc.GerantMotDePasse);

        Assert.True(_auth.EstConnecte);
        Assert.Null(_auth.ErrorMessage);
        Assert.Equal(("Camille", "Martin", "gerant"), (_auth.Prenom, _auth.Nom, _auth.Role));
        Assert.Equal(Banc.CabinetId, _auth.CabinetId);
        Assert.Equal("Cabinet Martin & Associés", _auth.NomCabinet);
        // The plan's limits are loaded at sign-in: 4 members and 5 dossiers, which other tests
        // read back from AuthManager.
        Assert.Equal(("essentiel", 4, 5), (_auth.PlanId, _auth.MaxComptables, _auth.MaxDossiers));
    }

    [Fact]
    public async Task La_session_se_restaure_au_demarrage_et_la_deconnexion_l_oublie()
    {
        await Banc.ConnecterGerantAsync();

        // A new start: the session kept on disk at sign-in is exchanged for a fresh one.
        await _auth.VerifierSessionAsync();
        Assert.True(_auth.IsSessionReady);
        Assert.True(_auth.EstConnecte);
        Assert.Equal(Banc.GerantId, _auth.UtilisateurId);

        await _auth.DeconnecterAsync();
        Assert.False(_auth.EstConnecte);
        Assert.Null(_auth.CabinetId);

        // Sign-out forgets the stored session, so a restart has nothing to restore.
        await _auth.VerifierSessionAsync();
        Assert.False(_auth.EstConnecte);
    }

    [Fact]
    public async Task Un_jeton_expire_est_renouvele_et_la_nouvelle_session_gardee()
    {
        Banc.Serveur.DureeJeton = TimeSpan.FromSeconds(1);
        try
        {
            await _auth.DeconnecterAsync();
            await Banc.ConnecterGerantAsync();
            var premier = SupabaseClient.Shared.JetonCourant;
            // 1.5 seconds outlives the one-second token, so the next store call must renew it
            // before it can succeed.
            await Task.Delay(1500);

            await ClientStore.Shared.ChargerAsync();
            Assert.Null(ClientStore.Shared.ErrorMessage);
            Assert.NotEqual(premier, SupabaseClient.Shared.JetonCourant);

            // A new start exchanges the refresh token on disk; the server takes only the newest.
            await _auth.VerifierSessionAsync();
            Assert.True(_auth.EstConnecte);
        }
        finally { Banc.Serveur.DureeJeton = TimeSpan.FromHours(1); }
    }

    [Fact]
    public async Task Une_session_restauree_sur_un_cabinet_inactif_est_fermee()
    {
        await Banc.ConnecterGerantAsync();
        // The flag is turned off after sign-in, so only the restore's own check can catch it.
        Banc.AbonnementActif(false);

        await _auth.VerifierSessionAsync();

        Assert.False(_auth.EstConnecte);
        Assert.True(_auth.AbonnementBloque);
        Assert.Equal(AuthManager.MessageAbonnementInactif, _auth.ErrorMessage);
    }
}
