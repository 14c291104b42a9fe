/*
 * Form page for creating or editing one TVA declaration. OnNavigatedTo reads the navigation
 * parameter: a DeclarationTVASupabase fills every field and shows the delete button, while
 * anything else starts a blank form with today's dates. The Loaded handler then fills the client
 * list and selects the declaration's client, so it relies on _existing having been set first.
 * Amount boxes recompute the amount due on each edit, and saving sends the fields to TvaStore as
 * an update or an insert before returning to the previous page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Globalization;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class DeclarationTvaFormPage : Page
{
    /// <summary>
    /// Null means a new declaration; when set, save updates this Id and delete removes it.
    /// </summary>
    private DeclarationTVASupabase? _existing;
    private readonly TvaStore _store = TvaStore.Shared;
    private readonly ClientStore _clientStore = ClientStore.Shared;

    public DeclarationTvaFormPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The shared client list is fetched only when it is empty, so a list already loaded
        // elsewhere is reused.
        if (_clientStore.Clients.Count == 0)
            await _clientStore.ChargerAsync();

        ClientBox.ItemsSource = _clientStore.Clients;

        // The selection uses the instance found by Id in the list just bound to the ComboBox.
        if (_existing?.ClientId != null)
        {
            foreach (var c in _clientStore.Clients)
            {
                if (c.Id == _existing.ClientId)
                {
                    ClientBox.SelectedItem = c;
                    break;
                }
            }
        }
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _existing = e.Parameter as DeclarationTVASupabase;
        if (_existing is not null)
        {
            TitleText.Text = "Modifier la déclaration";
            PeriodeBox.Text = _existing.Periode ?? "";
            TypeBox.SelectedItem = _existing.Type;
            StatutBox.SelectedItem = _existing.Statut;
            // Written with invariant culture, so decimals use a dot, which LireMontant reads back
            // unchanged.
            TvaCollecteeBox.Text = _existing.TvaCollectee.ToString(CultureInfo.InvariantCulture);
            TvaDeductibleBox.Text = _existing.TvaDeductible.ToString(CultureInfo.InvariantCulture);
            NotesBox.Text = _existing.Notes ?? "";

            // Dates are stored as text; any that fails to parse leaves its picker at its current
            // value.
            if (DateTime.TryParse(_existing.DateDebut, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var dd))
                DateDebutPicker.Date = dd;
            if (DateTime.TryParse(_existing.DateFin, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var df))
                DateFinPicker.Date = df;
            if (DateTime.TryParse(_existing.DateEcheance, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var de))
                DateEcheancePicker.Date = de;

            SupprimerButton.Visibility = Visibility.Visible;
        }
        else
        {
            TitleText.Text = "Nouvelle déclaration TVA";
            DateDebutPicker.Date = DateTime.Now;
            DateFinPicker.Date = DateTime.Now;
            DateEcheancePicker.Date = DateTime.Now;
        }
        // Runs in both branches, so the total shows the loaded amounts or 0.00 for empty boxes.
        UpdateTvaAPayer();
    }

    private void OnMontantChanged(object sender, TextChangedEventArgs e) => UpdateTvaAPayer();

    /// <summary>
    /// Accepts comma or dot decimals and spaces between thousands; text that does not parse
    /// counts as 0, so "1 200,50" minus "200,5" shows 1000.00 and a negative result means a credit.
    /// </summary>
    private static double LireMontant(string texte) =>
        double.TryParse(texte.Replace(",", ".").Replace(" ", ""),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var montant) ? montant : 0;

    private void UpdateTvaAPayer()
    {
        var collectee = LireMontant(TvaCollecteeBox.Text);
        var deductible = LireMontant(TvaDeductibleBox.Text);
        // For example, 1500 collected and 300 deductible gives "TVA à payer : 1200.00 €".
        TvaAPayerText.Text = $"TVA à payer : {(collectee - deductible).ToString("F2", CultureInfo.InvariantCulture)} €";
    }

    private async void OnEnregistrerClick(object sender, RoutedEventArgs e)
    {
        var periode = PeriodeBox.Text;
        // A blank period or no chosen client returns without saving or any message.
        if (string.IsNullOrWhiteSpace(periode)) return;
        if (ClientBox.SelectedItem is not Models.ClientSupabase client) return;
        // With nothing selected, the type and status fall back to these labels.
        var type = (TypeBox.SelectedItem as string) ?? "Trimestrielle (CA3)";
        var statut = (StatutBox.SelectedItem as string) ?? "À déposer";

        // A picker cleared of its date saves the current time instead.
        var debut    = DateDebutPicker.Date?.DateTime    ?? DateTime.Now;
        var fin      = DateFinPicker.Date?.DateTime      ?? DateTime.Now;
        var echeance = DateEcheancePicker.Date?.DateTime ?? DateTime.Now;

        var tvaCollectee = LireMontant(TvaCollecteeBox.Text);
        var tvaDeductible = LireMontant(TvaDeductibleBox.Text);

        // Disabled while the store call runs, so a second click cannot save the declaration twice.
        var bouton = (Button)sender;
        bouton.IsEnabled = false;
        bool ok;
        // Editing keeps the existing Id; otherwise the store creates a new record.
        if (_existing is not null)
            ok = await _store.ModifierAsync(_existing.Id, periode, type,
                debut, fin, echeance, tvaCollectee, tvaDeductible, statut,
                client.Id, NotesBox.Text);
        else
            ok = await _store.AjouterAsync(periode, type,
                debut, fin, echeance, tvaCollectee, tvaDeductible, statut,
                client.Id, NotesBox.Text);

        // On failure the button is enabled again and the page stays open so the user can retry.
        if (ok) Frame.GoBack();
        else bouton.IsEnabled = true;
    }

    private async void OnSupprimerClick(object sender, RoutedEventArgs e)
    {
        if (_existing is null) return;
        // The page closes only when the store reports the deletion succeeded.
        if (await _store.SupprimerAsync(_existing.Id)) Frame.GoBack();
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();
}
