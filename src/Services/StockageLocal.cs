/*
 * Stores each collection for one cabinet as a JSON list in its own file, plus loose files in a
 * documents subfolder, all under one folder per cabinet id. Collections go through LireAsync and
 * EcrireAsync, which share one semaphore so that a read never sees a half-replaced file from this
 * process. Attached files are saved under generated names, and the relative path that is returned
 * is what LireFichierAsync and SupprimerFichier take back. These file calls do not take the
 * semaphore.
 */
using System.Text.Json;

namespace LanmeZa.Services;

/// <summary>
/// Persistance 100 % locale (hors-ligne) dans %LOCALAPPDATA%\Tortador\{cabinetId}\.
/// Chaque collection est un fichier JSON, écrit de façon atomique (fichier temporaire
/// puis remplacement) et protégé par un verrou en cours de processus.
/// </summary>
public static class StockageLocal
{
    /// <summary>
    /// Guards only callers within this process; other processes are not kept out.
    /// </summary>
    private static readonly SemaphoreSlim Verrou = new(1, 1);
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Only the stored fields: display properties (brushes, formatted texts) are computed.
        IgnoreReadOnlyProperties = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// For example, collection "clients" maps to clients.json inside the cabinet's folder.
    /// </summary>
    private static string CheminCollection(string cabinetId, string collection)
    {
        var dossier = RacineCabinet(cabinetId);
        return Path.Combine(dossier, collection + ".json");
    }

    public static string RacineCabinet(string cabinetId)
    {
        var donneesLocales = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var racine = Path.Combine(donneesLocales, "Tortador", cabinetId);
        // Called on every path lookup, so the folder exists before any read or write; it does
        // nothing if the folder is already there.
        Directory.CreateDirectory(racine);
        return racine;
    }

    public static async Task<List<T>> LireAsync<T>(string cabinetId, string collection)
    {
        var chemin = CheminCollection(cabinetId, collection);
        // Checked before taking the lock: a collection never written yet reads as an empty list.
        if (!File.Exists(chemin)) return new List<T>();

        await Verrou.WaitAsync();
        try
        {
            await using var flux = File.OpenRead(chemin);
            var donnees = await JsonSerializer.DeserializeAsync<List<T>>(flux, Options);
            return donnees ?? new List<T>();
        }
        catch (JsonException)
        {
            // A corrupt or truncated file reads as empty; input/output errors are not caught and
            // reach the caller.
            return new List<T>();
        }
        finally
        {
            Verrou.Release();
        }
    }

    public static async Task EcrireAsync<T>(string cabinetId, string collection, IReadOnlyList<T> elements)
    {
        var chemin = CheminCollection(cabinetId, collection);
        var temporaire = chemin + ".tmp";

        await Verrou.WaitAsync();
        try
        {
            // The file stream is closed before the move, which could not replace the target while
            // the temporary file was still open.
            await using (var flux = File.Create(temporaire))
                await JsonSerializer.SerializeAsync(flux, elements, Options);
            // Until this move the previous file stays whole, so a failed serialization leaves the
            // last good data in place.
            File.Move(temporaire, chemin, overwrite: true);
        }
        finally
        {
            Verrou.Release();
        }
    }

    /// <summary>Enregistre un fichier (contenu en octets) dans le dossier du cabinet et
    /// retourne son chemin relatif (utilisé comme référence locale du document).</summary>
    public static async Task<string> EnregistrerFichierAsync(string cabinetId, string nomFichier, byte[] contenu)
    {
        var extension = Path.GetExtension(nomFichier);
        // A random name keeps the original extension and avoids collisions between files that
        // share a display name.
        var nomInterne = Guid.NewGuid().ToString("N") + extension;
        var dossier = DossierFichiers(cabinetId);
        await File.WriteAllBytesAsync(Path.Combine(dossier, nomInterne), contenu);
        // The returned path is relative, so it stays valid if the local data folder moves; the two
        // methods below join it back onto RacineCabinet.
        return Path.Combine("documents", nomInterne);
    }

    /// <summary>Lit un fichier à partir de son chemin relatif.</summary>
    public static async Task<byte[]?> LireFichierAsync(string cabinetId, string cheminRelatif)
    {
        // An empty reference means no stored file, so this returns null, the same as a missing
        // file.
        if (string.IsNullOrEmpty(cheminRelatif)) return null;
        var racine = RacineCabinet(cabinetId);
        var complet = Path.Combine(racine, cheminRelatif);
        return File.Exists(complet) ? await File.ReadAllBytesAsync(complet) : null;
    }

    public static void SupprimerFichier(string cabinetId, string cheminRelatif)
    {
        // Empty references and missing files are ignored, so deleting twice does nothing.
        if (string.IsNullOrEmpty(cheminRelatif)) return;
        var racine = RacineCabinet(cabinetId);
        var complet = Path.Combine(racine, cheminRelatif);
        if (File.Exists(complet)) File.Delete(complet);
    }

    private static string DossierFichiers(string cabinetId)
    {
        var dossier = Path.Combine(RacineCabinet(cabinetId), "documents");
        Directory.CreateDirectory(dossier);
        return dossier;
    }
}
