/*
 * Shows one bank account from the shared store: its header, its transactions filtered by
 * reconciled state, and badges with its numbers and reconciled balance. OnNavigatedTo takes the
 * account from the navigation parameter, awaits the store's transaction load, then builds the
 * filter chips and calls Refresh. Refresh rebinds the list and rebuilds the badges, so any change
 * to the filter or to a reconciled flag goes through it. The store's Transactions list is shared
 * by filtering, the balance and the checkbox handler.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;
using System;
using System.Linq;

namespace LanmeZa.Views;

public sealed partial class CompteDetailPage : Page
{
    private readonly BanqueStore _store = BanqueStore.Shared;
    private CompteBancaireSupabase? _compte;
    /// <summary>
    /// Null shows every transaction, true only reconciled ones, false only unreconciled ones.
    /// </summary>
    private bool? _filtrePointees;

    public CompteDetailPage()
    {
        this.InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        _compte = e.Parameter as CompteBancaireSupabase;
        // With any other parameter the page keeps its empty controls and loads nothing.
        if (_compte is null) return;

        BanqueText.Text = _compte.BanqueAffichee;
        ClientText.Text = _compte.ClientAffiche;
        SoldeText.Text = _compte.SoldeFormate;
        SoldeText.Foreground = _compte.SoldeBrush;

        // Awaited so the chips and list are built only after the store holds this account's
        // transactions.
        await _store.ChargerTransactionsAsync(_compte.Id);
        BuildFiltres();
        Refresh();
    }

    private void BuildFiltres()
    {
        // Each chip's selected look is set when it is created, so all three are rebuilt after
        // every filter change.
        FiltresPanel.Children.Clear();
        FiltresPanel.Children.Add(TortadorUI.Chip(this, "Toutes", _filtrePointees is null, TortadorUI.TealHex,
            () => { _filtrePointees = null; BuildFiltres(); Refresh(); }));
        // Clicking the active chip clears the filter: with true set, clicking this one sets null
        // and shows everything.
        FiltresPanel.Children.Add(TortadorUI.Chip(this, "✓ Pointées", _filtrePointees == true, "#33C759",
            () => { _filtrePointees = _filtrePointees == true ? null : true; BuildFiltres(); Refresh(); }));
        FiltresPanel.Children.Add(TortadorUI.Chip(this, "Non pointées", _filtrePointees == false, "#FF9500",
            () => { _filtrePointees = _filtrePointees == false ? null : false; BuildFiltres(); Refresh(); }));
    }

    private void Refresh()
    {
        var filtered = _store.Transactions
            .Where(t => !_filtrePointees.HasValue || t.Pointee == _filtrePointees.Value)
            .ToList();

        TransactionsList.ItemsSource = filtered;
        // The empty message and the list are shown as exact opposites, never both.
        EmptyPanel.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TransactionsList.Visibility = filtered.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        BuildBadges();
    }

    private void BuildBadges()
    {
        if (_compte is null) return;

        // Summed over all loaded transactions, not the filtered ones: a reconciled credit of 100
        // and a reconciled debit of 30 give 70.
        var soldePointe = _store.Transactions
            .Where(t => t.Pointee)
            .Sum(t => t.IsDebit ? -t.Montant : t.Montant);

        BadgesPanel.Children.Clear();
        BadgesPanel.Children.Add(Badge("N° Compte", string.IsNullOrEmpty(_compte.Numero) ? "—" : _compte.Numero));
        BadgesPanel.Children.Add(Badge("IBAN", string.IsNullOrEmpty(_compte.Iban) ? "—" : _compte.Iban));
        BadgesPanel.Children.Add(Badge("BIC", string.IsNullOrEmpty(_compte.Bic) ? "—" : _compte.Bic));
        // Invariant culture keeps a dot as decimal separator, giving "70.00 €" whatever the system
        // locale.
        BadgesPanel.Children.Add(Badge("Solde pointé", $"{soldePointe.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} €"));
    }

    private Border Badge(string label, string valeur)
    {
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(this)),
        });
        stack.Children.Add(new TextBlock
        {
            Text = valeur,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });

        return new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(8),
            Background = TortadorUI.Brush(ThemePalette.CardBackground(this)),
            Child = stack,
        };
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        Frame.GoBack();
    }

    private void OnAjouterTransactionClick(object sender, RoutedEventArgs e)
    {
        if (_compte != null)
        {
            // The form receives the same account object this page was given.
            Frame.Navigate(typeof(TransactionFormPage), _compte);
        }
    }

    private async void OnSupprimerClick(object sender, RoutedEventArgs e)
    {
        if (_compte is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Supprimer ce compte ?",
            Content = $"« {_compte.BanqueAffichee} » et ses transactions seront supprimés définitivement.",
            PrimaryButtonText = "Supprimer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };
        // Close is the default button, so only an explicit click on Supprimer goes on to delete.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // BanquePage lists the store's accounts, so the deleted one is gone when it shows again.
        if (await _store.SupprimerCompteAsync(_compte.Id)) Frame.GoBack();
    }

    private async void OnTogglePointee(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox chk) return;
        // The checkbox's Tag must carry the transaction id; without it the click is ignored.
        if (chk.Tag is not string txId) return;
        // Nothing to write when the store already holds this state, as when the box is put back
        // below.
        if (_store.Transactions.FirstOrDefault(t => t.Id == txId)?.Pointee == (chk.IsChecked == true)) return;

        var success = await _store.TogglePointeeAsync(txId, chk.IsChecked == true);
        if (success)
        {
            // Refresh both reapplies the filter, which may drop the row just toggled, and
            // recomputes the reconciled balance.
            Refresh();
        }
        // Not saved: the box goes back to the state the store kept, with the reconciled balance.
        else chk.IsChecked = !chk.IsChecked;
    }
}
