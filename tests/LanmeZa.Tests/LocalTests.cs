/*
 * Tests stores that keep their data as files under the signed-in firm's folder,
 * StockageLocal.RacineCabinet(cabinetId). These cover bank accounts with their transactions,
 * documents with their content, and user preferences. Each test acts through the shared store,
 * then checks both the lists in memory and the JSON or content files written to disk. The second
 * test signs another firm in on the same machine to confirm that each firm's files hold only its
 * own data. The tests remove what they add.
 */
using LanmeZa.Services;
using Xunit;

namespace LanmeZa.Tests;

/// <summary>Bank, documents and preferences, kept on disk in the test's data folder.</summary>
public class LocalTests
{
    [Fact]
    public async Task Un_compte_suit_ses_transactions_et_se_supprime_avec_elles()
    {
        await Banc.ConnecterGerantAsync();
        // A client is created so that the account can be linked to it by Id. The account then
        // displays both parts of that client's name.
        await ClientStore.Shared.AjouterAsync("Banque", "Basile", "", "", "", "En cours", "", "");
        var client = ClientStore.Shared.Clients.First(c => c.Nom == "Banque");
        var store = BanqueStore.Shared;

        // The store's ErrorMessage is given as the failure text, so a refused add reports the
        // store's own reason.
        Assert.True(await store.AjouterCompteAsync("Crédit Exemple", "000123", "FR76 0000", "CEXXFRPP", 200, client.Id), store.ErrorMessage);
        var compte = store.Comptes.Single(c => c.Numero == "000123");
        Assert.Equal("Basile Banque", compte.ClientAffiche);

        Assert.True(await store.AjouterTransactionAsync(compte.Id, "Loyer", 50, isDebit: true, new DateTime(2026, 12, 1), pointee: false));
        Assert.True(await store.AjouterTransactionAsync(compte.Id, "Honoraires", 30, isDebit: false, new DateTime(2026, 12, 2), pointee: false));
        // The opening balance of 200, minus the 50 debit, plus the 30 credit, gives 180, shown
        // with two decimals and a euro sign.
        Assert.Equal("180.00 €", compte.SoldeFormate);
        // Transactions are listed newest date first: Honoraires, dated 2 December, comes before
        // Loyer, dated 1 December.
        Assert.Equal(new[] { "Honoraires", "Loyer" }, store.Transactions.Select(t => t.Libelle));

        var loyer = store.Transactions.Single(t => t.Libelle == "Loyer");
        Assert.True(await store.TogglePointeeAsync(loyer.Id, true));

        // The files hold the stored fields only, not the display brushes or texts.
        var fichier = Path.Combine(StockageLocal.RacineCabinet(Banc.CabinetId), "transactions.json");
        // The file is indented JSON with lower-case keys, hence the exact "\"pointee\": true" text
        // with its space.
        var json = await File.ReadAllTextAsync(fichier);
        Assert.Contains("\"pointee\": true", json);
        Assert.DoesNotContain("MontantBrush", json);
        Assert.DoesNotContain("SoldeBrush", await File.ReadAllTextAsync(Path.Combine(StockageLocal.RacineCabinet(Banc.CabinetId), "comptes_bancaires.json")));

        // Reloading from disk must still give 180, so the balance survives the round trip through
        // the file.
        await store.ChargerComptesAsync();
        Assert.Equal(180, store.Comptes.Single(c => c.Id == compte.Id).Solde);

        Assert.True(await store.SupprimerCompteAsync(compte.Id));
        // Deleting the account also removes its transactions from the transactions file.
        Assert.DoesNotContain(compte.Id, await File.ReadAllTextAsync(fichier));
    }

    [Fact]
    public async Task Un_autre_cabinet_connecte_ensuite_ne_garde_que_ses_transactions()
    {
        await Banc.ConnecterGerantAsync();
        var store = BanqueStore.Shared;
        await store.ChargerComptesAsync();
        // The account is added with no client (empty id).
        Assert.True(await store.AjouterCompteAsync("Banque Martin", "000456", "", "", 0, ""));
        var compteMartin = store.Comptes.Single(c => c.Numero == "000456");
        Assert.True(await store.AjouterTransactionAsync(compteMartin.Id, "Virement Martin", 10, isDebit: false, new DateTime(2026, 12, 3), pointee: false));

        // The other firm signs in on the same machine.
        await AuthManager.Shared.DeconnecterAsync();
        // The other firm is switched to active on the test server, so that its manager can sign
        // in.
        Banc.Serveur.DefinirChamp("cabinets", Banc.AutreCabinetId, "actif", true);
        await AuthManager.Shared.ConnecterAsync(Banc.AutreGerantEmail, Banc.AutreGerantMotDePasse);
        Assert.Equal(Banc.AutreCabinetId, AuthManager.Shared.CabinetId);
        await store.ChargerComptesAsync();
        Assert.True(await store.AjouterCompteAsync("Banque Durand", "000789", "", "", 0, ""));
        // After reloading under the other firm, only the account just added is visible, which
        // Single enforces.
        var compteDurand = store.Comptes.Single();
        Assert.True(await store.AjouterTransactionAsync(compteDurand.Id, "Virement Durand", 20, isDebit: false, new DateTime(2026, 12, 4), pointee: false));

        var fichierDurand = Path.Combine(StockageLocal.RacineCabinet(Banc.AutreCabinetId), "transactions.json");
        Assert.DoesNotContain("Virement Martin", await File.ReadAllTextAsync(fichierDurand));

        Assert.True(await store.SupprimerCompteAsync(compteDurand.Id));
        // The store works on the signed-in firm, so the first firm must sign in again before its
        // account can be deleted.
        await Banc.ConnecterGerantAsync();
        await store.ChargerComptesAsync();
        Assert.True(await store.SupprimerCompteAsync(compteMartin.Id));
    }

    [Fact]
    public async Task Un_document_s_ajoute_avec_son_fichier_se_telecharge_et_se_supprime()
    {
        await Banc.ConnecterGerantAsync();
        var store = DocumentStore.Shared;
        // The content is 20 ASCII bytes, which the store displays as the size "20 o".
        var contenu = "procedure de cloture"u8.ToArray();

        Assert.True(await store.AjouterAsync("Clôture.txt", "Procédures", "annuelle", contenu, "text/plain"));
        // The newly added document is placed first in the list.
        var doc = store.Documents[0];
        Assert.Equal(("Clôture.txt", "Procédures", "20 o"), (doc.Nom, doc.Categorie, doc.Taille));

        await store.ChargerAsync();
        doc = store.Documents.Single(d => d.Id == doc.Id);
        Assert.Equal(contenu, await store.TelechargerAsync(doc));

        Assert.True(await store.SupprimerAsync(doc));
        // Deleting the document also deletes its stored file, so reading that path gives null.
        Assert.Null(await StockageLocal.LireFichierAsync(Banc.CabinetId, doc.StoragePath));
        await store.ChargerAsync();
        Assert.DoesNotContain(store.Documents, d => d.Id == doc.Id);
    }

    [Fact]
    public async Task Les_preferences_enregistrees_se_rechargent()
    {
        SettingsStore.Current.Theme = "Sombre";
        SettingsStore.Current.Accent = "Violet";
        SettingsStore.Current.RappelJours = 7;
        SettingsStore.Current.DossierVueMode = "liste";
        await SettingsStore.SaveAsync();

        // Reset returns the preferences in memory to their defaults (theme "Système"). The values
        // checked after LoadAsync can therefore only have come from the saved file.
        SettingsStore.Reset();
        Assert.Equal("Système", SettingsStore.Current.Theme);
        await SettingsStore.LoadAsync();

        Assert.Equal(("Sombre", "Violet", 7, "liste"),
            (SettingsStore.Current.Theme, SettingsStore.Current.Accent, SettingsStore.Current.RappelJours, SettingsStore.Current.DossierVueMode));
    }
}
