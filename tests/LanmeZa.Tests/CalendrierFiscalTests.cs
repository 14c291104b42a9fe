/*
 * Runs create, edit and delete for tasks, tax deadlines and VAT returns through the shared
 * TacheStore, EcheanceStore and TvaStore, on the manager's session. Each add or edit returns a
 * bool and leaves the store's list updated. After edits and deletes, the tests reload with
 * ChargerAsync to confirm the server row. The task tests also check that a deadline given as local
 * clock time comes back as the same instant when read the way the pages read it, which matters
 * because the bench runs in a non-UTC zone.
 */
using System.Globalization;
using LanmeZa.Services;
using Xunit;

namespace LanmeZa.Tests;

/// <summary>Tasks, tax deadlines and VAT returns, through the stores as their forms call them.</summary>
public class CalendrierFiscalTests
{
    [Fact]
    public async Task Une_tache_s_ajoute_se_modifie_et_se_supprime()
    {
        await Banc.ConnecterGerantAsync();
        var store = TacheStore.Shared;
        var echeance = new DateTime(2026, 12, 20, 14, 30, 0);

        Assert.True(await store.AjouterAsync("Relance TVA", "appeler", echeance, "Haute", "À faire", null));
        var tache = Assert.Single(store.Taches, t => t.Titre == "Relance TVA");
        // The stored deadline is text. Parsed as UTC and then shifted to local time, it must equal
        // the local time that was sent, so a lost or doubled offset shows here.
        Assert.Equal(echeance, CommeLesPages(tache.Deadline!));

        Assert.True(await store.ModifierAsync(tache.Id, "Relance TVA", "fait", echeance, "Haute", "Terminée", null));
        await store.ChargerAsync();
        Assert.Equal("Terminée", Assert.Single(store.Taches, t => t.Id == tache.Id).Statut);

        Assert.True(await store.SupprimerAsync(tache.Id));
        await store.ChargerAsync();
        Assert.DoesNotContain(store.Taches, t => t.Id == tache.Id);
    }

    /// <summary>As TachesPage, TacheFormPage and EstEnRetard read a deadline: UTC, then local time.</summary>
    private static DateTime CommeLesPages(string deadline)
        => DateTime.Parse(deadline, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToLocalTime();

    [Fact]
    public async Task Une_tache_passee_de_30_minutes_est_en_retard()
    {
        await Banc.ConnecterGerantAsync();
        var store = TacheStore.Shared;

        // As the form's pickers give it (DateTimeOffset.DateTime): local clock time, no kind.
        var ilYA30Minutes = DateTimeOffset.Now.AddMinutes(-30).DateTime;
        // The time is thirty minutes past on the local clock. Read as UTC in a zone ahead of UTC,
        // it would land in the future and the task would not be late.
        Assert.True(await store.AjouterAsync("Appel Roux", null, ilYA30Minutes, "Normale", "À faire", null));
        var tache = Assert.Single(store.Taches, t => t.Titre == "Appel Roux");
        Assert.True(tache.EstEnRetard);
        // The task is deleted at the end so that the next run's single match by title still finds
        // exactly one task.
        Assert.True(await store.SupprimerAsync(tache.Id));
    }

    [Fact]
    public async Task Une_echeance_fiscale_s_ajoute_se_modifie_et_se_supprime()
    {
        await Banc.ConnecterGerantAsync();
        var store = EcheanceStore.Shared;

        Assert.True(await store.AjouterAsync("CFE 2026", "CFE", "À déposer", new DateTime(2026, 12, 15), 1250.5, null, ""));
        var echeance = Assert.Single(store.Echeances, e => e.Titre == "CFE 2026");
        Assert.Equal(1250.5, echeance.Montant);

        // Passing null for the amount clears it, as the null Montant checked below shows.
        Assert.True(await store.ModifierAsync(echeance.Id, "CFE 2026", "CFE", "Payée", new DateTime(2026, 12, 15), null, null, "réglée"));
        var modifiee = Assert.Single(store.Echeances, e => e.Id == echeance.Id);
        Assert.Equal(("Payée", (double?)null, "réglée"), (modifiee.Statut, modifiee.Montant, modifiee.Notes));

        Assert.True(await store.SupprimerAsync(echeance.Id));
        await store.ChargerAsync();
        Assert.DoesNotContain(store.Echeances, e => e.Id == echeance.Id);
    }

    [Fact]
    public async Task Une_declaration_de_tva_revient_avec_son_client_et_son_montant_du()
    {
        await Banc.ConnecterGerantAsync();
        await ClientStore.Shared.AjouterAsync("Roux", "Inès", "", "", "Roux SAS", "En cours", "", "");
        var client = ClientStore.Shared.Clients.First(c => c.Nom == "Roux");
        var store = TvaStore.Shared;
        var jour = new DateTime(2026, 10, 1);

        Assert.True(await store.AjouterAsync("T3 2026", "Trimestrielle (CA3)", jour, jour.AddMonths(3), jour.AddMonths(4),
            1200, 450, "À déposer", client.Id, ""));
        var declaration = Assert.Single(store.Declarations, d => d.Periode == "T3 2026");
        Assert.Equal("Inès Roux", declaration.Client?.NomComplet);
        // 1200 minus 450 gives 750, shown with two decimals and the euro sign.
        Assert.Equal("750.00 €", declaration.TvaAPayerFormatee);

        Assert.True(await store.ModifierAsync(declaration.Id, "T3 2026", "Trimestrielle (CA3)", jour, jour.AddMonths(3), jour.AddMonths(4),
            1200, 1500, "Déposée", client.Id, ""));
        var modifiee = Assert.Single(store.Declarations, d => d.Id == declaration.Id);
        // After the edit, 1200 minus 1500 gives -300, so the amount due can be negative.
        Assert.Equal(-300, modifiee.TvaAPayer);
        // The client is still embedded in the row after the edit reloads it.
        Assert.Equal("Inès Roux", modifiee.Client?.NomComplet);

        Assert.True(await store.SupprimerAsync(declaration.Id));
        await store.ChargerAsync();
        Assert.DoesNotContain(store.Declarations, d => d.Id == declaration.Id);
    }
}
