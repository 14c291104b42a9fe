/*
 * Collects a new transaction for the bank account passed as the navigation parameter and hands it
 * to the shared store, going back to the previous page only when the store reports success.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class TransactionFormPage : Page
{
    private readonly BanqueStore _store = BanqueStore.Shared;
    private CompteBancaireSupabase? _compte;

    public TransactionFormPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Any other parameter type leaves _compte null, so saving then does nothing.
        _compte = e.Parameter as CompteBancaireSupabase;
        DatePicker.Date = DateTime.Now;
    }

    private async void OnEnregistrerClick(object sender, RoutedEventArgs e)
    {
        if (_compte is null || string.IsNullOrWhiteSpace(LibelleBox.Text))
            return;
        // Commas become dots before the invariant-culture parse, so "12,50" gives 12.5; unparsable
        // input returns without feedback.
        if (!double.TryParse(MontantBox.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var montant))
            return;
        var date = DatePicker.Date?.DateTime ?? DateTime.Now;
        var debit = DebitRadio.IsChecked == true;
        var ok = await _store.AjouterTransactionAsync(_compte.Id, LibelleBox.Text, montant, debit, date, PointeeBox.IsChecked == true);
        if (ok)
            Frame.GoBack();
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();
}
