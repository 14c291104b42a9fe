/*
 * Checks clients, dossiers and a dossier's stored files through the shared ClientStore,
 * DossierStore and FichierDossierStore, signed in as the manager. The client test checks the
 * store's name order and that edits and deletes survive a reload. The dossier test first clears
 * the firm's dossiers, then fills up to the plan's limit read from AuthManager and expects the
 * next add to fail. The file test writes a file into the temporary data folder, uploads it, and
 * compares the bytes read straight from storage and through the store's local copy.
 */
using System.Globalization;
using LanmeZa.Services;
using Xunit;

namespace LanmeZa.Tests;

/// <summary>Clients, dossiers and a dossier's files, through the stores as their pages call them.</summary>
public class ClientsDossiersTests
{
    private readonly ClientStore _clients = ClientStore.Shared;
    private readonly DossierStore _dossiers = DossierStore.Shared;

    [Fact]
    public async Task Un_client_s_ajoute_dans_l_ordre_des_noms_se_modifie_et_se_supprime()
    {
        await Banc.ConnecterGerantAsync();
        await _clients.ChargerAsync();
        await _clients.AjouterAsync("Zola", "Émile", "", "", "", "En cours", "", "");
        // A lower-case name is added after an upper-case one, so the list must sort without regard
        // to case.
        await _clients.AjouterAsync("abel", "Anne", "a@x.example", "", "Abel SA", "Urgent", "Camille", "");

        var noms = _clients.Clients.Select(c => c.Nom).ToList();
        Assert.Equal(noms.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), noms);

        var abel = _clients.Clients.First(c => c.Nom == "abel");
        abel.Statut = "Terminé";
        // The edited Client object itself is sent back, and the reload confirms the status was
        // saved rather than only changed in memory.
        await _clients.ModifierAsync(abel);
        await _clients.ChargerAsync();
        Assert.Equal("Terminé", _clients.Clients.First(c => c.Id == abel.Id).Statut);

        await _clients.SupprimerAsync(abel);
        await _clients.ChargerAsync();
        Assert.DoesNotContain(_clients.Clients, c => c.Id == abel.Id);
    }

    [Fact]
    public async Task Les_dossiers_viennent_avec_leur_client_et_respectent_la_limite_de_la_formule()
    {
        await Banc.ConnecterGerantAsync();
        await _clients.AjouterAsync("Blanc", "Hugo", "", "", "", "En cours", "", "");
        var client = _clients.Clients.First(c => c.Nom == "Blanc");
        await _dossiers.ChargerAsync(Banc.CabinetId);
        // Removing every dossier makes the single-item checks and the count toward the limit
        // independent of earlier runs.
        foreach (var d in _dossiers.Dossiers.ToList()) await _dossiers.SupprimerAsync(d.Id);

        Assert.True(await _dossiers.AjouterAsync("Bilan 2026", client.Id, "bilan", "En cours", "Camille", new DateTime(2027, 3, 31), new List<string> { "Relevés" }, "note"));
        var dossier = Assert.Single(_dossiers.Dossiers);
        Assert.Equal(("Hugo Blanc", "note"), (dossier.Client?.NomComplet, dossier.Notes));
        Assert.Equal(new[] { "Relevés" }, dossier.PiecesManquantes);
        var echeance = dossier.Echeance;

        // Missing pieces: the detail page sends the dossier back with its own due date.
        Assert.True(await _dossiers.ModifierAsync(dossier.Id, dossier.Titre!, dossier.ClientId, dossier.Description, "Urgent", dossier.Responsable,
            DateTime.Parse(echeance!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal), new List<string> { "Relevés", "Factures" }, dossier.Notes));
        dossier = Assert.Single(_dossiers.Dossiers);
        Assert.Equal(("Urgent", "note"), (dossier.Statut, dossier.Notes));
        Assert.Equal(new[] { "Relevés", "Factures" }, dossier.PiecesManquantes);
        // The due date, read back as UTC and sent again, must be stored as the same instant and
        // not shifted by the zone offset.
        Assert.Equal(DateTime.Parse(echeance!), DateTime.Parse(dossier.Echeance!));

        // The form's edit saves the client chosen in its box.
        await _clients.AjouterAsync("Noir", "Zoé", "", "", "", "En cours", "", "");
        var autre = _clients.Clients.First(c => c.Nom == "Noir");
        Assert.True(await _dossiers.ModifierAsync(dossier.Id, "Bilan 2026", autre.Id, "bilan", "Urgent", "Camille", null, new List<string>(), "note"));
        // The client name comes from the returned row, so it follows the new client id.
        Assert.Equal("Zoé Noir", Assert.Single(_dossiers.Dossiers).Client?.NomComplet);

        // With the plan's 5 dossiers, this loop fills from the one dossier present up to 5, so the
        // sixth add must fail.
        while (_dossiers.Dossiers.Count < AuthManager.Shared.MaxDossiers)
            Assert.True(await _dossiers.AjouterAsync($"Dossier {_dossiers.Dossiers.Count}", client.Id, null, "En cours", null, null, new List<string>(), null));
        Assert.False(await _dossiers.AjouterAsync("De trop", client.Id, null, "En cours", null, null, new List<string>(), null));
        Assert.StartsWith("Limite de la formule atteinte : 5 dossier(s) maximum.", _dossiers.ErrorMessage);

        Assert.True(await _dossiers.SupprimerAsync(dossier.Id));
        Assert.DoesNotContain(_dossiers.Dossiers, d => d.Id == dossier.Id);
    }

    [Fact]
    public async Task Un_fichier_de_dossier_s_envoie_s_ouvre_se_renomme_et_se_supprime()
    {
        await Banc.ConnecterGerantAsync();
        var store = FichierDossierStore.Shared;
        // A new dossier id limits the file list to this test's upload.
        var dossierId = Guid.NewGuid().ToString();
        var local = Path.Combine(Banc.DossierDonnees, "releve.pdf");
        // 1536 bytes, which the store shows as 1536 / 1024 = 1.5 Ko.
        var octets = Enumerable.Range(0, 1536).Select(i => (byte)i).ToArray();
        await File.WriteAllBytesAsync(local, octets);

        Assert.True(await store.UploadAsync(Banc.CabinetId, dossierId, local), store.ErrorMessage);
        var fichier = Assert.Single(store.Fichiers);
        // Size and type are read back under the names they were written with.
        Assert.Equal(("1.5 Ko", "application/pdf"), (fichier.TailleFormatee.Replace(',', '.'), fichier.TypeMime));
        Assert.Equal(octets, await SupabaseClient.Shared.DownloadFileAsync("fichiers", fichier.StoragePath));

        var ouvert = await store.TelechargerLocalementAsync(fichier);
        Assert.Equal(octets, await File.ReadAllBytesAsync(ouvert!));

        Assert.True(await store.RenommerAsync(fichier, "releve-decembre.pdf"));
        await store.ChargerAsync(dossierId);
        Assert.Equal("releve-decembre.pdf", Assert.Single(store.Fichiers).Nom);

        Assert.True(await store.SupprimerAsync(store.Fichiers[0]));
        await store.ChargerAsync(dossierId);
        Assert.Empty(store.Fichiers);
        // Deleting the file also removes the storage object, so a direct download now throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => SupabaseClient.Shared.DownloadFileAsync("fichiers", fichier.StoragePath));
    }
}
