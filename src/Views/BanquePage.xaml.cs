/*
 * Shows the bank accounts held by the shared BanqueStore in a list, loading them when the page
 * appears only if the store has none yet. The search box filters on account number, bank or
 * displayed client, and clicking an item or the add button navigates to other pages.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Linq;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>Liste des comptes bancaires.</summary>
public sealed partial class BanquePage : Page
{
    /// <summary>
    /// Uses BanqueStore.Shared instead of a new store, so OnLoaded sees whatever accounts that
    /// instance already holds.
    /// </summary>
    private readonly BanqueStore _store = BanqueStore.Shared;

    public BanquePage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ComptesList.ItemsSource = _store.Comptes;
        // Loads only when the collection is empty; the title count is read after the await, so it
        // reflects the loaded accounts.
        if (_store.Comptes.Count == 0) await _store.ChargerComptesAsync();
        TitleText.Text = $"Banque ({_store.Comptes.Count})";
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text.Trim();
        // An empty or whitespace query restores the store's own collection; otherwise the matches
        // are copied into a List, so accounts added later appear only when the text changes. Null
        // Numero or Banque count as empty text, and " 12 " is trimmed to "12" before the
        // case-insensitive match.
        ComptesList.ItemsSource = string.IsNullOrEmpty(query)
            ? _store.Comptes
            : _store.Comptes.Where(c =>
                (c.Numero ?? "").Contains(query, System.StringComparison.OrdinalIgnoreCase)
                || (c.Banque ?? "").Contains(query, System.StringComparison.OrdinalIgnoreCase)
                || c.ClientAffiche.Contains(query, System.StringComparison.OrdinalIgnoreCase)
            ).ToList();
    }

    private void OnCompteClick(object sender, ItemClickEventArgs e)
    {
        // Only CompteBancaireSupabase items navigate, and the clicked account becomes the
        // navigation parameter.
        if (e.ClickedItem is CompteBancaireSupabase compte)
            Frame.Navigate(typeof(CompteDetailPage), compte);
    }

    /// <summary>
    /// Navigates with no parameter, unlike OnCompteClick.
    /// </summary>
    private void OnAjouterClick(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(CompteFormPage));
}
