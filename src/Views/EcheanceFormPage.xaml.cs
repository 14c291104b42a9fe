/*
 * A page that creates a fiscal deadline, or edits the existing record passed as the navigation
 * parameter. OnNavigatedTo loads clients if needed and fills the form. OnEnregistrerClick reads
 * the fields, falling back to defaults where nothing is chosen, then calls the store's modify or
 * add method depending on the mode. OnSupprimerClick deletes the record. Both go back only when
 * the store reports success.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class EcheanceFormPage : Page
{
    private readonly EcheanceStore _store = EcheanceStore.Shared;
    private readonly ClientStore _clientStore = ClientStore.Shared;
    /// <summary>
    /// Null means creation mode. It is reset from the parameter on every navigation.
    /// </summary>
    private EcheanceFiscaleSupabase? _existing;

    public EcheanceFormPage()
    {
        this.InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        _existing = e.Parameter as EcheanceFiscaleSupabase;

        if (_clientStore.Clients.Count == 0)
            await _clientStore.ChargerAsync();
        ClientBox.ItemsSource = _clientStore.Clients;
        // The client is matched by Id. If no loaded client matches, nothing is selected and saving
        // stores no client.
        if (_existing?.ClientId is not null)
            ClientBox.SelectedItem = _clientStore.Clients.FirstOrDefault(c => c.Id == _existing.ClientId);

        if (_existing is not null)
        {
            TitleText.Text = "Modifier l'échéance";
            TitreBox.Text = _existing.Titre ?? "";
            // Any type outside the listed choices falls back to "IS". For example, a null type
            // shows "IS".
            TypeBox.SelectedItem = _existing.Type is "IS" or "CFE" or "CVAE" or "Liasse fiscale" or "TVA annuelle" or "Autre" ? _existing.Type : "IS";
            // Any status outside the four listed choices shows as "À déposer".
            StatutBox.SelectedItem = _existing.Statut is "À déposer" or "Déposée" or "Payée" or "En retard" ? _existing.Statut : "À déposer";
            MontantBox.Text = _existing.Montant?.ToString(CultureInfo.InvariantCulture) ?? "";
            NotesBox.Text = _existing.Notes ?? "";
            // A missing or unparsable date leaves the picker's current value unchanged.
            if (DateTime.TryParse(_existing.DateEcheance, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d))
                DateEcheancePicker.Date = d;
            // The delete button is made visible only in edit mode.
            SupprimerButton.Visibility = Visibility.Visible;
        }
        else
        {
            TitleText.Text = "Nouvelle échéance fiscale";
            DateEcheancePicker.Date = DateTime.Now;
        }
    }

    private async void OnEnregistrerClick(object sender, RoutedEventArgs e)
    {
        var titre = TitreBox.Text;
        // A blank or whitespace-only title stops the save silently, and nothing is sent to the
        // store.
        if (string.IsNullOrWhiteSpace(titre)) return;

        var type = (TypeBox.SelectedItem as string) ?? "IS";
        var clientId = (ClientBox.SelectedItem as ClientSupabase)?.Id;
        var statut = (StatutBox.SelectedItem as string) ?? "À déposer";
        // A picker with no date saves the current local time.
        var date = DateEcheancePicker.Date?.DateTime ?? DateTime.Now;
        // Text that does not parse saves as no amount; invariant culture matches the display
        // above, e.g. 1234.5. Float takes no thousands separator, so "1234,5" is not read as 12345.
        double? montant = double.TryParse(MontantBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : null;

        bool ok;
        if (_existing is not null)
            ok = await _store.ModifierAsync(_existing.Id, titre, type, statut, date, montant, clientId, NotesBox.Text);
        else
            ok = await _store.AjouterAsync(titre, type, statut, date, montant, clientId, NotesBox.Text);

        // On failure the page stays open, so the user's input is kept.
        if (ok) Frame.GoBack();
    }

    private async void OnSupprimerClick(object sender, RoutedEventArgs e)
    {
        // Delete has no record to act on in creation mode.
        if (_existing is null) return;
        if (await _store.SupprimerAsync(_existing.Id))
            Frame.GoBack();
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();
}
