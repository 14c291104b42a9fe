/*
 * Form page that creates a bank account for a chosen client through the shared stores. On load it
 * fills the client picker, fetching clients first only when the shared list is empty. Saving
 * parses the balance, passes the fields and the client's Id to the bank store, and goes back only
 * when that call reports success.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Globalization;
using System.Linq;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class CompteFormPage : Page
{
    private readonly BanqueStore _store = BanqueStore.Shared;
    private readonly ClientStore _clientStore = ClientStore.Shared;

    public CompteFormPage()
    {
        this.InitializeComponent();
        this.Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_clientStore.Clients.Count == 0)
            await _clientStore.ChargerAsync();

        ClientBox.ItemsSource = _clientStore.Clients;
    }

    private async void OnEnregistrerClick(object sender, RoutedEventArgs e)
    {
        // Without a selected client, bank name or number, the click does nothing and shows no
        // message.
        if (ClientBox.SelectedItem is not Models.ClientSupabase client) return;
        if (string.IsNullOrWhiteSpace(BanqueBox.Text) || string.IsNullOrWhiteSpace(NumeroBox.Text)) return;

        // A comma becomes a dot so "12,5" reads as 12.5 under the invariant culture, and spaces
        // between thousands go ("1 200,50"); empty or unparsable text saves 0.
        double solde = double.TryParse(SoldeBox.Text.Replace(",", ".").Replace(" ", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var val)
            ? val : 0;

        var ok = await _store.AjouterCompteAsync(
            BanqueBox.Text, NumeroBox.Text, IbanBox.Text, BicBox.Text, solde, client.Id);

        if (ok) Frame.GoBack();
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();
}
