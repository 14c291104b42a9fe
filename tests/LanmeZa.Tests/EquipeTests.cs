/*
 * Tests the shared EquipeStore: editing a member's sheet, adding and removing a weekly schedule
 * and an absence, and adding members up to the plan's limit. The sheet test edits the seeded
 * accountant, then restores the original name, role and active state, because later tests read
 * that account. The add test removes members left by earlier runs and fills up to MaxComptables.
 * It then expects the next add to fail, signs in as a new member, and signs the manager back in to
 * clean up.
 */
using LanmeZa.Services;
using Xunit;

namespace LanmeZa.Tests;

/// <summary>The team page, the employee sheet and the add-employee page, through EquipeStore.</summary>
public class EquipeTests
{
    private readonly EquipeStore _store = EquipeStore.Shared;

    [Fact]
    public async Task La_fiche_employe_modifie_nom_role_et_etat_actif()
    {
        await Banc.ConnecterGerantAsync();
        await _store.ChargerAsync(Banc.CabinetId);
        Assert.Contains(_store.Employes, u => u.Id == Banc.ComptableId && u.Role == "comptable");

        Assert.True(await _store.ModifierAsync(Banc.ComptableId, "Petit-Roy", "Julien", "gerant", false));
        var modifie = Assert.Single(_store.Employes, u => u.Id == Banc.ComptableId);
        // Actif is a nullable bool, hence the cast for the tuple comparison.
        Assert.Equal(("Petit-Roy", "gerant", (bool?)false), (modifie.Nom, modifie.Role, modifie.Actif));

        // This puts the seeded account back. A failure before this line leaves the account changed
        // for later tests.
        Assert.True(await _store.ModifierAsync(Banc.ComptableId, "Petit", "Julien", "comptable", true));
    }

    [Fact]
    public async Task Un_horaire_et_une_absence_s_ajoutent_puis_se_suppriment()
    {
        await Banc.ConnecterGerantAsync();
        await _store.ChargerPlanningAsync(Banc.ComptableId);

        Assert.True(await _store.AjouterHoraireAsync(Banc.CabinetId, Banc.ComptableId, 2, "08:30", "12:00", "13:00", "17:30"));
        var horaire = Assert.Single(_store.Horaires);
        // Day 2 shows as Mardi, and the hours shown are the morning start and the afternoon end.
        Assert.Equal(("Mardi", "08:30", "17:30"), (horaire.NomJour, horaire.HeureDebut, horaire.HeureFin));

        // The absence type is sent in lower case and shown as RTT.
        Assert.True(await _store.AjouterCongeAsync(Banc.CabinetId, Banc.ComptableId, "rtt", "2026-12-24", "2026-12-24"));
        var conge = Assert.Single(_store.Conges);
        // approuve is not sent: the table's default makes the absence pending.
        Assert.Equal(("RTT", "En attente"), (conge.TypeAffiche, conge.StatutAffiche));

        Assert.True(await _store.SupprimerHoraireAsync(horaire.Id));
        Assert.True(await _store.SupprimerCongeAsync(conge.Id));
        Assert.Empty(_store.Horaires);
        Assert.Empty(_store.Conges);
    }

    [Fact]
    public async Task Un_employe_s_ajoute_dans_la_limite_de_la_formule_et_peut_se_connecter()
    {
        await Banc.ConnecterGerantAsync();
        await _store.ChargerAsync(Banc.CabinetId);
        // The seeded plan allows 4 members; remove any member an earlier run of this test added.
        foreach (var u in _store.Employes.Where(u => u.Email!.StartsWith("nouvel")).ToList())
            await _store.SupprimerEmployeAsync(u.Id);
        var avant = _store.Employes.Count;
        Assert.True(avant < AuthManager.Shared.MaxComptables);

        // Counting from the current total keeps the loop correct whatever members the seed holds.
        for (var i = avant; i < AuthManager.Shared.MaxComptables; i++)
            Assert.True(await _store.AjouterEmployeAsync("Nouvel", $"Employé{i}", $"nouvel{i}.{Guid.NewGuid():N}@cabinet.example", "comptable", "Bienvenue-1"),
                _store.ErrorMessage);
        Assert.Equal(AuthManager.Shared.MaxComptables, _store.Employes.Count);

        Assert.False(await _store.AjouterEmployeAsync("De", "Trop", "de.trop@cabinet.example", "comptable", "Bienvenue-1"));
        Assert.StartsWith("Limite de la formule atteinte : 4 membre(s)", _store.ErrorMessage);

        // The new account signs in with the password it was given, into the same firm.
        var nouveau = _store.Employes.First(u => u.Email!.StartsWith("nouvel"));
        await AuthManager.Shared.DeconnecterAsync();
        await AuthManager.Shared.ConnecterAsync(nouveau.Email!, "Bienvenue-1");
        Assert.True(AuthManager.Shared.EstConnecte, AuthManager.Shared.ErrorMessage);
        Assert.Equal(Banc.CabinetId, AuthManager.Shared.CabinetId);

        // The manager signs back in so that the clean-up and later tests run on the manager's
        // session.
        await Banc.ConnecterGerantAsync();
        await _store.ChargerAsync(Banc.CabinetId);
        foreach (var u in _store.Employes.Where(u => u.Email!.StartsWith("nouvel")).ToList())
            await _store.SupprimerEmployeAsync(u.Id);
    }
}
