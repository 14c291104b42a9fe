/*
 * Checks the admin service's account calls against the test server on the manager's session. A
 * throwaway account is created under a unique address, and each change is confirmed by a separate
 * password sign-in through Banc.JetonAsync, which returns null when refused.
 */
using LanmeZa.Services;
using Xunit;

namespace LanmeZa.Tests;

/// <summary>The `smart-action` calls of the employee sheet.</summary>
public class AdminTests
{
    [Fact]
    public async Task Mot_de_passe_reinitialise_compte_supprime_et_erreur_de_la_fonction()
    {
        await Banc.ConnecterGerantAsync();
        // A new Guid per run keeps the address unique, so runs on the same server never collide
        // with an account left earlier.
        var email = $"admin.{Guid.NewGuid():N}@cabinet.example";
        var id = await SupabaseAdminService.CreateUserAsync(email, "Initial-1");

        await SupabaseAdminService.ResetPasswordAsync(id, "Nouveau-2");
        Assert.Null(await Banc.JetonAsync(email, "Initial-1"));
        Assert.NotNull(await Banc.JetonAsync(email, "Nouveau-2"));

        await SupabaseAdminService.DeleteUserAsync(id);
        Assert.Null(await Banc.JetonAsync(email, "Nouveau-2"));

        // The function's own {"error": …} body becomes the exception's message.
        var erreur = await Assert.ThrowsAsync<InvalidOperationException>(() => SupabaseAdminService.DeleteUserAsync(id));
        Assert.Equal("Utilisateur introuvable", erreur.Message);
    }
}
