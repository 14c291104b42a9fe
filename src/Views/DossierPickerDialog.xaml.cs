/*
 * A dialog for choosing one dossier from the shared dossier store, filtered live by search text.
 * ChoisirAsync fills the store if it is empty, opens the dialog with a starting search, and
 * returns the clicked item. Closing without a click returns null. Each text change re-runs
 * Rafraichir over name, title and client full name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class DossierPickerDialog : ContentDialog
{
    public DossierSupabase? Selection { get; private set; }

    public DossierPickerDialog(string rechercheInitiale)
    {
        InitializeComponent();
        RechercheBox.Text = rechercheInitiale ?? "";
        Rafraichir();
    }

    private void Rafraichir()
    {
        // The query is trimmed and lowercased so that matching ignores case. An empty query shows
        // every dossier.
        var q = RechercheBox.Text?.Trim().ToLowerInvariant() ?? "";
        IEnumerable<DossierSupabase> src = DossierStore.Shared.Dossiers;
        if (!string.IsNullOrEmpty(q))
            src = src.Where(d => (d.Nom ?? "").ToLowerInvariant().Contains(q)
                              || (d.Titre ?? "").ToLowerInvariant().Contains(q)
                              || (d.Client?.NomComplet ?? "").ToLowerInvariant().Contains(q));
        var list = src.ToList();
        DossiersList.ItemsSource = list;
        // The no-results message appears only when the filtered list is empty.
        AucunResultatText.Visibility = list.Count == 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private void OnRechercheChanged(object sender, TextChangedEventArgs e) => Rafraichir();

    private void OnDossierClick(object sender, ItemClickEventArgs e)
    {
        // Hide completes the pending ShowAsync, so ChoisirAsync then returns this value.
        Selection = e.ClickedItem as DossierSupabase;
        Hide();
    }

    public static async Task<DossierSupabase?> ChoisirAsync(Microsoft.UI.Xaml.XamlRoot root, string rechercheInitiale)
    {
        // The store loads only when empty, so an already loaded list is reused as it is, without
        // refresh.
        if (DossierStore.Shared.Dossiers.Count == 0)
            await DossierStore.Shared.ChargerAsync();
        var dialog = new DossierPickerDialog(rechercheInitiale) { XamlRoot = root };
        await dialog.ShowAsync();
        return dialog.Selection;
    }
}
