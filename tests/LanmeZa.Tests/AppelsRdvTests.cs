/*
 * Seeds clients, a dossier, calls and appointments straight into server tables through the shared
 * SupabaseClient, then reads them back through the shared AppelStore and RdvStore singletons. A
 * call load without an id covers the whole firm. A load with a client id keeps only that client's
 * calls and records the id in PerimetreClientId, which later reloads keep. The appointment test
 * checks day filtering and time order, and reloads after each change to confirm it reached the
 * server.
 */
using LanmeZa.Services;
using Xunit;

namespace LanmeZa.Tests;

/// <summary>
/// Calls and appointments: both are written by the firm's telephone assistant, so the tests put
/// them on the server first, then go through the stores as the pages do.
/// </summary>
public class AppelsRdvTests
{
    private static readonly SupabaseClient Client = SupabaseClient.Shared;

    [Fact]
    public async Task Les_appels_du_cabinet_ou_d_un_client_avec_urgence_dossier_et_suppression()
    {
        await Banc.ConnecterGerantAsync();
        // Two clients are needed so that a scoped load can be seen to drop the other client's
        // call.
        var a = (await Client.InsertAsync<Models.ClientSupabase>("clients", new { cabinet_id = Banc.CabinetId, nom = "Appel", prenom = "Alice" }))[0];
        var b = (await Client.InsertAsync<Models.ClientSupabase>("clients", new { cabinet_id = Banc.CabinetId, nom = "Appel", prenom = "Bruno" }))[0];
        var dossier = (await Client.InsertAsync<Models.DossierSupabase>("dossiers", new { cabinet_id = Banc.CabinetId, client_id = a.Id, titre = "Succession" }))[0];
        var appel = (await Client.InsertAsync<Models.AppelSupabase>("appels", new
        {
            cabinet_id = Banc.CabinetId, client_id = a.Id, date_appel = "2026-12-10T09:15:00Z", duree = 185,
            resume_ia = "Demande de rendez-vous", transcription = "agent: Bonjour\nuser: Bonjour"
        }))[0];
        // This call belongs to the second client, so it appears only in the unscoped load.
        await Client.InsertAsync<Models.AppelSupabase>("appels", new { cabinet_id = Banc.CabinetId, client_id = b.Id, date_appel = "2026-12-11T10:00:00Z" });

        var store = AppelStore.Shared;
        await store.ChargerAsync();
        Assert.Null(store.PerimetreClientId);
        Assert.Contains(store.Appels, x => x.ClientId == b.Id);

        await store.ChargerAsync(a.Id);
        var charge = Assert.Single(store.Appels);
        // 185 seconds reads as 3 min 05: whole minutes, then the remaining seconds padded to two
        // digits.
        Assert.Equal((a.Id, "Alice Appel", "3 min 05"), (store.PerimetreClientId, charge.Client?.NomComplet, charge.DureeTexte));

        await store.ToggleUrgentAsync(appel.Id, true);
        // The flag is checked on the object loaded before the toggle, so the store must update its
        // in-memory item as well as the row.
        Assert.True(charge.EstUrgent);

        // Linking reloads the list to embed the dossier, and stays on this client's calls.
        await store.LierDossierAsync(appel.Id, dossier.Id);
        Assert.Equal(a.Id, store.PerimetreClientId);
        // The item is fetched again because the reload replaces the list, and the urgency set
        // earlier must survive that reload.
        charge = Assert.Single(store.Appels);
        Assert.Equal(("Succession", true), (charge.Dossier?.Titre, charge.EstUrgent));

        await store.SupprimerAsync(appel.Id);
        Assert.Empty(store.Appels);
        await store.ChargerAsync(a.Id);
        Assert.Empty(store.Appels);
    }

    [Fact]
    public async Task Les_rendez_vous_du_jour_dans_l_ordre_modifies_reprogrammes_supprimes()
    {
        await Banc.ConnecterGerantAsync();
        // The appointments are inserted out of order, so the day view has to sort them by time.
        foreach (var heure in new[] { "14:00", "09:30" })
            await Client.InsertAsync<Models.RendezVous>("rendez_vous", new { cabinet_id = Banc.CabinetId, date = "2026-12-21", heure, nom_client = "Client " + heure, statut = "confirme" });

        var store = RdvStore.Shared;
        await store.ChargerAsync(Banc.CabinetId);
        var jour = new DateTime(2026, 12, 21);
        Assert.Equal(new[] { "09:30", "14:00" }, store.RdvsPourJour(jour).Select(r => r.Heure));

        var rdv = store.RdvsPourJour(jour)[0];
        Assert.True(await store.ModifierAsync(rdv.Id, nomClient: "Mme Duval", statut: "annule"));
        Assert.True(await store.ReprogrammerAsync(rdv.Id, new DateTime(2026, 12, 22), "16:45"));
        await store.ChargerAsync(Banc.CabinetId);
        var relu = store.Rdvs.Single(r => r.Id == rdv.Id);
        Assert.Equal(("2026-12-22", "16:45", "Mme Duval", "annule"), (relu.Date, relu.Heure, relu.NomClient, relu.Statut));
        // Once one appointment is rescheduled away, the original day holds only the other one.
        Assert.Single(store.RdvsPourJour(jour));

        Assert.True(await store.SupprimerAsync(rdv.Id));
        await store.ChargerAsync(Banc.CabinetId);
        Assert.DoesNotContain(store.Rdvs, r => r.Id == rdv.Id);
    }
}
