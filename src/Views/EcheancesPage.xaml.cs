/*
 * Shows the échéances from the shared store, loading them on first display if the list is empty,
 * and switches between the list and an empty message. Add and edit buttons open the form page with
 * null for a new item or the matching échéance.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class EcheancesPage : Page
{
    private readonly EcheanceStore _store = EcheanceStore.Shared;

    public EcheancesPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        EcheancesItems.ItemsSource = _store.Echeances;
        // Loads only when the shared list is empty, so existing items are reused; Refresh runs
        // after the await to count loaded data.
        if (_store.Echeances.Count == 0) await _store.ChargerAsync();
        Refresh();
    }

    private void Refresh()
    {
        int count = _store.Echeances.Count;
        // For example, 1 gives "1 échéance" and 3 gives "3 échéances".
        SubtitleText.Text = count > 0 ? $"{count} échéance{(count > 1 ? "s" : "")}" : "Aucune échéance";
        EmptyText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListScroll.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnAjouterClick(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(EcheanceFormPage), null);
    }

    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the échéance Id; with no string Tag or no match, nothing
        // happens.
        if (sender is Button btn && btn.Tag is string id)
        {
            var echeance = _store.Echeances.FirstOrDefault(x => x.Id == id);
            if (echeance != null)
                Frame.Navigate(typeof(EcheanceFormPage), echeance);
        }
    }
}
