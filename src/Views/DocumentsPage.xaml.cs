/*
 * Shows the shared document list as a filterable page: on load it builds one toggle chip per
 * category, loads documents from the store if none are held yet, then renders. Category chips and
 * the search box both feed Refresh, which filters by category and name and switches between the
 * list and an empty panel. Clicks navigate to the add or detail pages.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class DocumentsPage : Page
{
    private readonly DocumentStore _store = DocumentStore.Shared;
    private string _categorieSelectionnee = "Tous";

    public DocumentsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        BuildCategoryChips();
        // Loading only when the shared list is empty keeps a return to this page from reloading
        // documents.
        if (_store.Documents.Count == 0) await _store.ChargerAsync();
        Refresh();
    }

    private void BuildCategoryChips()
    {
        CategoriesPanel.Children.Clear();
        foreach (var cat in DocumentStore.Categories)
        {
            var chip = new ToggleButton
            {
                Content = cat,
                IsChecked = cat == _categorieSelectionnee,
                Tag = cat
            };
            chip.Click += (_, _) =>
            {
                _categorieSelectionnee = cat;
                // Chips are rebuilt so only the selected category stays checked, even when an
                // already selected chip is clicked again.
                BuildCategoryChips();
                Refresh();
            };
            CategoriesPanel.Children.Add(chip);
        }
    }

    private void Refresh()
    {
        var recherche = RechercheBox.Text.Trim();
        var filtres = _store.Documents
            .Where(d => _categorieSelectionnee == "Tous" || d.Categorie == _categorieSelectionnee)
            .Where(d => recherche.Length == 0 || d.Nom.Contains(recherche, StringComparison.OrdinalIgnoreCase))
            .ToList();

        DocumentsList.ItemsSource = filtres;
        EmptyPanel.Visibility = filtres.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DocumentsList.Visibility = filtres.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnRechercheChanged(object sender, TextChangedEventArgs e)
        => Refresh();

    private void OnAjouterClick(object sender, RoutedEventArgs e)
        => Frame.Navigate(typeof(DocumentAjoutPage));

    private void OnDocumentClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is DocumentSupabase document)
            Frame.Navigate(typeof(DocumentDetailPage), document);
    }
}
