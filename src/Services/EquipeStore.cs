/*
 * Singleton for the team screen. It holds the firm's members, plus the weekly hours and absences
 * of one employee, in observable collections. ChargerAsync records the firm id that the member
 * writes use. Until it has run, adding, editing or removing a member fails with "Cabinet
 * introuvable". ChargerPlanningAsync records which employee is displayed, and deletions from the
 * planning reload that employee. Every write catches its exception into ErrorMessage and returns
 * false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services;

/// <summary>
/// L'équipe du cabinet (table utilisateurs), et le planning (horaires) et les absences (conges)
/// de l'employé affiché.
/// </summary>
public sealed partial class EquipeStore : ObservableObject
{
    public static EquipeStore Shared { get; } = new();

    public ObservableCollection<Utilisateur> Employes { get; } = new();
    public ObservableCollection<HoraireSupabase> Horaires { get; } = new();
    public ObservableCollection<CongeSupabase> Conges { get; } = new();
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;

    private readonly SupabaseClient _client = SupabaseClient.Shared;
    /// <summary>
    /// Set only by ChargerAsync; the member operations read it rather than AuthManager.
    /// </summary>
    private string? _cabinetId;
    /// <summary>Employé dont Horaires et Conges sont chargés.</summary>
    private string? _utilisateurId;

    private EquipeStore() { }

    public async Task ChargerAsync(string cabinetId)
    {
        // Recorded before the request, so it is kept even when the load fails.
        _cabinetId = cabinetId;
        IsLoading = true; ErrorMessage = null;
        try
        {
            var liste = await _client.SelectAsync<Utilisateur>("utilisateurs", "*",
                new Dictionary<string, string> { ["cabinet_id"] = cabinetId }, order: "nom");
            Employes.Clear();
            foreach (var u in liste) Employes.Add(u);
        }
        catch (Exception ex) { ErrorMessage = "Erreur de chargement: " + ex.Message; }
        finally { IsLoading = false; }
    }

    public async Task ChargerPlanningAsync(string utilisateurId)
    {
        // Switching employee happens here, so any call to this method changes which planning later
        // deletions refresh.
        _utilisateurId = utilisateurId;
        ErrorMessage = null;
        try
        {
            var filtre = new Dictionary<string, string> { ["utilisateur_id"] = utilisateurId };
            var horaires = await _client.SelectAsync<HoraireSupabase>("horaires", "*", filtre, order: "jour_semaine");
            // Both requests run before either collection is touched, so a failure in one leaves
            // both lists as they were.
            var conges = await _client.SelectAsync<CongeSupabase>("conges", "*", filtre, order: "date_debut.desc");
            Horaires.Clear();
            foreach (var h in horaires) Horaires.Add(h);
            Conges.Clear();
            foreach (var c in conges) Conges.Add(c);
        }
        catch (Exception ex) { ErrorMessage = "Erreur de chargement du planning: " + ex.Message; }
    }

    /// <summary>
    /// Creates the sign-in account through the `smart-action` function, then the firm's row. The
    /// plan's MaxComptables bounds the team as MaxDossiers bounds the dossiers: zero or no plan
    /// means no limit, and the count is the loaded team.
    /// </summary>
    public async Task<bool> AjouterEmployeAsync(string prenom, string nom, string email, string role, string motDePasse)
    {
        var auth = AuthManager.Shared;
        if (string.IsNullOrEmpty(_cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        // The limit applies only with a plan and a positive MaxComptables; for example, with
        // MaxComptables 3 and three members loaded the addition is refused, while 0 means no
        // limit.
        if (!string.IsNullOrEmpty(auth.PlanId) && auth.MaxComptables > 0 && Employes.Count >= auth.MaxComptables)
        {
            ErrorMessage = $"Limite de la formule atteinte : {auth.MaxComptables} membre(s) maximum. Passez à une formule supérieure sur site-editeur.example.";
            return false;
        }
        try
        {
            // The returned account id becomes the row's id. An exception from either step is
            // reported, and nothing here undoes the account when the insert that follows fails.
            var id = await SupabaseAdminService.CreateUserAsync(email, motDePasse);
            await _client.InsertAsync<Utilisateur>("utilisateurs", new
            {
                id,
                cabinet_id = _cabinetId,
                nom,
                prenom,
                role,
                email,
                actif = true
            });
            // Reloads the whole team rather than appending, so the list keeps its order by name.
            await ChargerAsync(_cabinetId);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur d'ajout: " + ex.Message; return false; }
    }

    public async Task<bool> ModifierAsync(string id, string nom, string prenom, string? role, bool actif)
    {
        if (string.IsNullOrEmpty(_cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        try
        {
            // Filtered on both id and the remembered firm, so only a member of that firm is
            // changed.
            await _client.UpdateAsync("utilisateurs", new Dictionary<string, string> { ["id"] = id, ["cabinet_id"] = _cabinetId },
                new { nom, prenom, role, actif });
            await ChargerAsync(_cabinetId);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur d'enregistrement: " + ex.Message; return false; }
    }

    public async Task<bool> SupprimerEmployeAsync(string id)
    {
        if (string.IsNullOrEmpty(_cabinetId)) { ErrorMessage = "Cabinet introuvable"; return false; }
        try
        {
            await _client.DeleteAsync("utilisateurs", new Dictionary<string, string> { ["id"] = id, ["cabinet_id"] = _cabinetId });
            // Removed locally instead of reloading; an id not in the list is ignored.
            var employe = Employes.FirstOrDefault(u => u.Id == id);
            if (employe != null) Employes.Remove(employe);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur de suppression: " + ex.Message; return false; }
    }

    /// <summary>
    /// The firm comes from the caller here, not from the remembered _cabinetId.
    /// </summary>
    public async Task<bool> AjouterHoraireAsync(string cabinetId, string utilisateurId, int jourSemaine,
        string heureDebut, string heureFinMatin, string heureDebutAprem, string heureFin)
    {
        try
        {
            await _client.InsertAsync<HoraireSupabase>("horaires", new
            {
                cabinet_id = cabinetId,
                utilisateur_id = utilisateurId,
                jour_semaine = jourSemaine,
                heure_debut = heureDebut,
                heure_fin_matin = heureFinMatin,
                heure_debut_aprem = heureDebutAprem,
                heure_fin = heureFin
            });
            // Reloads the planning of the employee just given, which also makes that employee the
            // displayed one.
            await ChargerPlanningAsync(utilisateurId);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur d'ajout de l'horaire: " + ex.Message; return false; }
    }

    public Task<bool> SupprimerHoraireAsync(string id) => SupprimerDuPlanningAsync("horaires", id);

    public async Task<bool> AjouterCongeAsync(string cabinetId, string utilisateurId, string type, string dateDebut, string dateFin)
    {
        try
        {
            await _client.InsertAsync<CongeSupabase>("conges", new
            {
                cabinet_id = cabinetId,
                utilisateur_id = utilisateurId,
                type,
                date_debut = dateDebut,
                date_fin = dateFin
            });
            // Same reload as for hours, so the absences come back in the server's order, newest
            // start first.
            await ChargerPlanningAsync(utilisateurId);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur d'ajout de l'absence: " + ex.Message; return false; }
    }

    public Task<bool> SupprimerCongeAsync(string id) => SupprimerDuPlanningAsync("conges", id);

    private async Task<bool> SupprimerDuPlanningAsync(string table, string id)
    {
        try
        {
            // Uses the single-column overload, so the row is matched on its id alone.
            await _client.DeleteAsync(table, "id", id);
            // With no employee displayed yet, the delete succeeds and nothing is reloaded.
            if (_utilisateurId != null) await ChargerPlanningAsync(_utilisateurId);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur de suppression: " + ex.Message; return false; }
    }
}
