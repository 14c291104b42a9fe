/*
 * Manages the files attached to one dossier at a time: each file is an object in the fichiers
 * storage bucket plus a row in fichiers_dossier holding its name, size, MIME type and storage
 * path. ChargerAsync replaces the shared Fichiers list with one dossier's rows, and uploading
 * writes the object, then the row, then reloads that list. Deleting acts on both the row and the
 * object, while renaming touches only the row. Opening a file downloads it once into a temporary
 * folder of its own and remembers the path in an in-memory cache, which deletion clears.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services;

/// Fichiers attachés à un dossier : chargement, envoi, suppression, renommage et ouverture locale.
public sealed partial class FichierDossierStore : ObservableObject
{
    public static FichierDossierStore Shared { get; } = new();

    public ObservableCollection<FichierDossier> Fichiers { get; } = new();
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool isUploading;
    [ObservableProperty] private string? errorMessage;

    private readonly SupabaseClient _client = SupabaseClient.Shared;
    /// <summary>
    /// Entries live only in memory, and each use checks that the file still exists on disk.
    /// </summary>
    private readonly Dictionary<string, string> _cacheLocal = new(); // fichierId → chemin local
    private const string Bucket = "fichiers";

    private FichierDossierStore() { }

    public async Task ChargerAsync(string dossierId)
    {
        IsLoading = true; ErrorMessage = null;
        try
        {
            var rows = await _client.SelectAsync<FichierDossier>("fichiers_dossier", "*",
                new Dictionary<string, string> { ["dossier_id"] = dossierId },
                order: "created_at.desc");
            // The list is cleared only after the fetch has succeeded, so a failed load keeps the
            // previous files.
            Fichiers.Clear();
            foreach (var f in rows) Fichiers.Add(f);
        }
        catch (Exception ex) { ErrorMessage = "Erreur de chargement : " + ex.Message; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// The cabinet comes from the caller, and the whole file is read into memory before it is sent.
    /// </summary>
    public async Task<bool> UploadAsync(string cabinetId, string dossierId, string cheminLocal)
    {
        IsUploading = true; ErrorMessage = null;
        try
        {
            var nom = Path.GetFileName(cheminLocal);
            var octets = await File.ReadAllBytesAsync(cheminLocal);
            var mime = TypeMime(nom);
            // A new GUID in the path keeps two uploads with the same name apart, while the row
            // keeps the plain name for display.
            var chemin = $"{cabinetId}/{dossierId}/{Guid.NewGuid()}_{nom}";

            // The file is uploaded to storage before its metadata row is written. If the insert
            // then throws, the object is removed again, so none stays with no row pointing to it.
            if (!await _client.UploadFileAsync(Bucket, chemin, octets, mime))
            {
                ErrorMessage = "Échec de l'envoi du fichier";
                return false;
            }

            try
            {
                await _client.InsertAsync<FichierDossier>("fichiers_dossier", new
                {
                    dossier_id = dossierId,
                    cabinet_id = cabinetId,
                    nom,
                    storage_path = chemin,
                    taille_octets = octets.Length,
                    type_mime = mime
                });
            }
            catch
            {
                await _client.DeleteFileAsync(Bucket, chemin);
                throw;
            }

            // The list is reloaded rather than appended to, so it shows the server's newest-first
            // order.
            await ChargerAsync(dossierId);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur upload : " + ex.Message; return false; }
        finally { IsUploading = false; }
    }

    public async Task<bool> SupprimerAsync(FichierDossier fichier)
    {
        try
        {
            // The row is removed first, then the stored object, so a failed row delete leaves the
            // file whole and openable. The in-memory list and the cache are updated only if both
            // calls succeed.
            await _client.DeleteAsync("fichiers_dossier", "id", fichier.Id);
            await _client.DeleteFileAsync(Bucket, fichier.StoragePath);
            Fichiers.Remove(fichier);
            _cacheLocal.Remove(fichier.Id);
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur suppression : " + ex.Message; return false; }
    }

    public async Task<bool> RenommerAsync(FichierDossier fichier, string nouveauNom)
    {
        try
        {
            // Only the row's name changes: the stored object keeps its path, and a cached local
            // copy keeps its old file name.
            await _client.UpdateAsync("fichiers_dossier", "id", fichier.Id, new { nom = nouveauNom });
            fichier.Nom = nouveauNom;
            return true;
        }
        catch (Exception ex) { ErrorMessage = "Erreur renommage : " + ex.Message; return false; }
    }

    /// Télécharge (cache disque) puis retourne le chemin local.
    public async Task<string?> TelechargerLocalementAsync(FichierDossier fichier)
    {
        if (_cacheLocal.TryGetValue(fichier.Id, out var cache) && File.Exists(cache)) return cache;

        try
        {
            var octets = await _client.DownloadFileAsync(Bucket, fichier.StoragePath);
            // Each file id gets its own folder, so two files that share a name never overwrite
            // each other.
            var dossierTemp = Path.Combine(Path.GetTempPath(), "LanmeZa", fichier.Id);
            Directory.CreateDirectory(dossierTemp);
            var racine = Path.GetFullPath(dossierTemp) + Path.DirectorySeparatorChar;
            // GetFileName drops any folder part of the stored name, and the check below rejects a
            // path that leaves the folder or names no file. Example: a name of .. resolves to the
            // folder's parent and fails the prefix test, while an empty or null name resolves to
            // the folder itself and fails the length test.
            var chemin = Path.GetFullPath(Path.Combine(racine, Path.GetFileName(fichier.Nom ?? string.Empty)));
            if (!chemin.StartsWith(racine, StringComparison.OrdinalIgnoreCase) || chemin.Length == racine.Length)
            {
                ErrorMessage = "Impossible d'ouvrir : nom de fichier invalide";
                return null;
            }
            // Any existing file at that path is overwritten.
            await File.WriteAllBytesAsync(chemin, octets);
            _cacheLocal[fichier.Id] = chemin;
            return chemin;
        }
        catch (Exception ex) { ErrorMessage = "Impossible d'ouvrir : " + ex.Message; return null; }
    }

    /// <summary>
    /// Matches on the lowercased extension without its dot, so Scan.PDF maps to application/pdf; an
    /// unknown or missing extension falls back to application/octet-stream.
    /// </summary>
    private static string TypeMime(string nom) => Path.GetExtension(nom).TrimStart('.').ToLowerInvariant() switch
    {
        "pdf" => "application/pdf",
        "jpg" or "jpeg" => "image/jpeg",
        "png" => "image/png",
        "heic" => "image/heic",
        "xls" => "application/vnd.ms-excel",
        "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "doc" => "application/msword",
        "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        _ => "application/octet-stream"
    };
}
