/*
 * Integration tests of the shared invoicing store, run against the test server after signing in as
 * the manager through Banc. The first test walks one quote through its whole life: creation,
 * saving, reload, conversion to an invoice, duplication and deletion. The second saves documents
 * with chosen statuses and checks how the collected and pending totals move. The store is a single
 * shared instance, so each test reloads it before reading and deletes every document it creates.
 */
using LanmeZa.Models;
using LanmeZa.Services;
using Xunit;

namespace LanmeZa.Tests;

public class FacturationTests
{
    private readonly FacturationStore _store = FacturationStore.Shared;

    /// <summary>
    /// Expected totals are 3 × 150 = 450 excl. tax, plus 20% = 540, and 1 × 100 plus 5.5% = 105.5,
    /// so the quote totals 645.5 incl. tax, as checked after the reload.
    /// </summary>
    private static List<LigneDocument> Lignes() => new()
    {
        new LigneDocument { Description = "Tenue comptable", Quantite = 3, PrixUnitaire = 150, Tva = 20 },
        new LigneDocument { Description = "Conseil", Quantite = 1, PrixUnitaire = 100, Tva = 5.5 },
    };

    [Fact]
    public async Task Un_devis_se_cree_s_enregistre_se_convertit_se_duplique_et_se_supprime()
    {
        await Banc.ConnecterGerantAsync();
        await _store.ChargerAsync();
        var numero = _store.GenererNumero("Devis");
        Assert.Matches(@"^D-\d{4}-\d{3}$", numero);

        var devis = await _store.CreerAsync("Devis", numero);
        Assert.NotNull(devis);
        Assert.Equal(("Devis", "Brouillon"), (devis!.Type, devis.Statut));
        // A new document already holds exactly one line, so the lines saved below replace that
        // line instead of adding to it.
        Assert.Single(await _store.ChargerLignesAsync(devis.Id));

        // As the detail page saves: the amounts from the lines, then the lines.
        devis.Lignes = Lignes();
        devis.Statut = "Accepté";
        devis.ClientNom = "Durand SARL";
        devis.MontantHt = devis.Lignes.Sum(l => l.TotalHT);
        devis.MontantTtc = devis.Lignes.Sum(l => l.TotalTTC);
        Assert.True(await _store.EnregistrerAsync(devis));
        Assert.True(await _store.EnregistrerLignesAsync(devis.Id, devis.Lignes));

        await _store.ChargerAsync();
        var relu = _store.Documents.Single(d => d.Id == devis.Id);
        Assert.Equal(("Devis", "Accepté", 645.5), (relu.Type, relu.Statut, relu.TotalTTC));
        Assert.Equal(new[] { "Tenue comptable", "Conseil" }, (await _store.ChargerLignesAsync(devis.Id)).Select(l => l.Description));

        // Conversion makes a separate draft invoice numbered "F-", links it to the quote through
        // DocumentOrigineId and copies both lines.
        var facture = await _store.ConvertirEnFactureAsync(relu);
        Assert.Equal(("Facture", "Brouillon"), (facture!.Type, facture.Statut));
        Assert.StartsWith("F-", facture.Numero);
        Assert.Equal(relu.Id, facture.DocumentOrigineId);
        Assert.Equal(2, (await _store.ChargerLignesAsync(facture.Id)).Count);

        var copie = await _store.DupliquerAsync(relu);
        Assert.Equal(("Devis", "Durand SARL"), (copie!.Type, copie.ClientNom));
        Assert.NotEqual(relu.Numero, copie.Numero);

        // Deleting a document also removes its lines, which the empty line list after each
        // deletion confirms.
        foreach (var id in new[] { devis.Id, facture.Id, copie.Id })
        {
            Assert.True(await _store.SupprimerAsync(id));
            Assert.Empty(await _store.ChargerLignesAsync(id));
        }
        await _store.ChargerAsync();
        Assert.DoesNotContain(_store.Documents, d => d.Id == devis.Id || d.Id == facture.Id || d.Id == copie.Id);
    }

    [Fact]
    public async Task Les_totaux_encaisse_et_en_attente_suivent_les_statuts_des_factures()
    {
        await Banc.ConnecterGerantAsync();
        await _store.ChargerAsync();
        // Other tests and runs leave invoices in the shared store, so the totals are recorded
        // first and only the change is checked, to six decimal places.
        var (encaisse, enAttente) = (_store.TotalEncaisse, _store.TotalEnAttente);

        var payee = (await _store.CreerAsync("Facture", _store.GenererNumero("Facture")))!;
        var envoyee = (await _store.CreerAsync("Facture", _store.GenererNumero("Facture")))!;
        var devis = (await _store.CreerAsync("Devis", _store.GenererNumero("Devis")))!;
        // The excl.-tax amount is the incl.-tax amount divided by 1.2, for example 120 / 1.2 =
        // 100. The quote is marked "Payé" with 1000 so that it would show up in the collected
        // total if quotes were counted.
        foreach (var (doc, statut, ttc) in new[] { (payee, "Payé", 120.0), (envoyee, "En retard", 60.0), (devis, "Payé", 1000.0) })
        {
            doc.Statut = statut;
            doc.MontantHt = ttc / 1.2;
            doc.MontantTtc = ttc;
            Assert.True(await _store.EnregistrerAsync(doc));
        }

        // "En retard" is saved as sent and read back as "Envoyé", still pending; a quote never
        // counts.
        await _store.ChargerAsync();
        Assert.Equal("Envoyé", _store.Documents.Single(d => d.Id == envoyee.Id).Statut);
        // Only the paid invoice adds to the collected total (+120). The quote's 1000 does not.
        Assert.Equal(encaisse + 120, _store.TotalEncaisse, 6);
        Assert.Equal(enAttente + 60, _store.TotalEnAttente, 6);

        // A deleted invoice's number is not handed to the next one while a later one holds it.
        Assert.True(await _store.SupprimerAsync(payee.Id));
        Assert.NotEqual(envoyee.Numero, _store.GenererNumero("Facture"));

        // Clean-up only: the paid invoice was already deleted above.
        foreach (var doc in new[] { envoyee, devis }) await _store.SupprimerAsync(doc.Id);
    }
}
