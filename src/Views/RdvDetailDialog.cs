/*
 * Shows a modal popup for one appointment whose content switches between a read-only detail view,
 * an edit form and a reschedule form, all inside one ContentDialog. ShowAsync builds the dialog
 * and edit controls once, and the local Refresh function redraws the content and button labels for
 * the current mode. The button handlers cancel the dialog's own close, so saving or cancelling
 * returns to the detail view. A captured flag records any save or deletion and is returned only
 * after the dialog closes and any pending deletion finishes.
 */
namespace LanmeZa.Views;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanmeZa.Models;
using LanmeZa.Services;
using static LanmeZa.Services.ThemePalette;

/// <summary>
/// Popup détail d'un RDV.
/// Vue Détail (champs lecture seule) + mode Modifier + mode Reprogrammer, tous
/// enregistrés via <see cref="RdvStore"/>. Retourne true si la liste
/// doit être rechargée (modification / reprogrammation).
/// </summary>
public static class RdvDetailDialog
{
    private enum Mode { Detail, Modifier, Reprogrammer }

    public static async Task<bool> ShowAsync(FrameworkElement contexte, RendezVous rdv)
    {
        var store = RdvStore.Shared;
        var mode = Mode.Detail;
        // Captured by the button handlers and the detail view's callbacks; it stays false if the
        // user only looks or cancels.
        bool modifie = false;
        // A deletion hides this dialog before its confirmation: ShowAsync waits for it below.
        Task suppression = Task.CompletedTask;

        var contenu = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog
        {
            XamlRoot = contexte.XamlRoot,
            Title = $"{rdv.NomAffiche} — RDV Vélia du {rdv.Date} à {rdv.Heure}",
            Content = new ScrollViewer { Content = contenu, MaxHeight = 460, Width = 400 },
            CloseButtonText = "Fermer"
        };

        // Champs d'édition (mode Modifier)
        var nomBox = new TextBox { Header = "Nom du client", Text = rdv.NomClient ?? "" };
        // These boxes are built once and kept across mode changes, and Annuler does not reset
        // them, so unsaved text reappears when the form is reopened.
        var telBox = new TextBox { Header = "Téléphone", Text = rdv.Telephone ?? "" };
        // Shared by the Modifier and Reprogrammer forms, so an hour typed in one form shows up in
        // the other.
        var heureBox = new TextBox { Header = "Heure (ex: 14:30)", Text = rdv.Heure };
        var statutBox = new ComboBox { Header = "Statut", HorizontalAlignment = HorizontalAlignment.Stretch };
        var statuts = new[] { ("planifie", "Planifié"), ("confirme", "Confirmé"), ("annule", "Annulé"), ("termine", "Terminé") };
        foreach (var s in statuts) statutBox.Items.Add(s.Item2);
        // FindIndex gives -1 for a null or unknown status, and Math.Max turns that into 0,
        // "Planifié"; for example, "confirme" selects index 1.
        statutBox.SelectedIndex = Math.Max(0, Array.FindIndex(statuts, s => s.Item1 == rdv.Statut));
        // Reprogrammer : nouvelle date
        var datePicker = new CalendarDatePicker { Header = "Nouvelle date", Date = rdv.DateJour ?? DateTime.Today };

        // Rebuilds the visible content for the current mode. In Detail mode, empty primary and
        // secondary texts hide those two buttons and leave only Fermer.
        void Refresh()
        {
            switch (mode)
            {
                case Mode.Detail:
                    // The three callbacks let the detail view set the change flag, switch mode and
                    // redraw, and hand over the task of a deletion in progress.
                    contenu.Content = VueDetail(contexte, rdv, store, dialog, () => modifie = true, nm => { mode = nm; Refresh(); }, t => suppression = t);
                    dialog.PrimaryButtonText = "";
                    dialog.SecondaryButtonText = "";
                    dialog.CloseButtonText = "Fermer";
                    break;
                case Mode.Modifier:
                    contenu.Content = Empiler(nomBox, telBox, heureBox, statutBox);
                    dialog.PrimaryButtonText = "Enregistrer";
                    dialog.SecondaryButtonText = "Annuler";
                    dialog.DefaultButton = ContentDialogButton.Primary;
                    break;
                case Mode.Reprogrammer:
                    contenu.Content = Empiler(datePicker, heureBox);
                    dialog.PrimaryButtonText = "Reprogrammer";
                    dialog.SecondaryButtonText = "Annuler";
                    dialog.DefaultButton = ContentDialogButton.Primary;
                    break;
            }
        }

        dialog.PrimaryButtonClick += async (d, args) =>
        {
            // The deferral makes the dialog wait for the awaited store call. Cancel keeps the
            // dialog open, so after saving it goes back to the detail view instead of closing.
            var deferral = args.GetDeferral();
            args.Cancel = true;
            if (mode == Mode.Modifier)
            {
                // A blank field is sent as null, and the status index is clamped to 0 in the same
                // way as when the form was filled.
                await store.ModifierAsync(rdv.Id,
                    statut: statuts[Math.Max(0, statutBox.SelectedIndex)].Item1,
                    nomClient: string.IsNullOrWhiteSpace(nomBox.Text) ? null : nomBox.Text,
                    telephone: string.IsNullOrWhiteSpace(telBox.Text) ? null : telBox.Text,
                    heure: string.IsNullOrWhiteSpace(heureBox.Text) ? null : heureBox.Text);
                modifie = true;
            }
            else if (mode == Mode.Reprogrammer)
            {
                // If no date is picked, today is used. The hour text is passed as typed, even when
                // empty.
                var jour = datePicker.Date?.DateTime ?? DateTime.Today;
                await store.ReprogrammerAsync(rdv.Id, jour, heureBox.Text);
                modifie = true;
            }
            mode = Mode.Detail; Refresh();
            deferral.Complete();
        };
        // Annuler does not close the dialog; it only returns to the detail view.
        dialog.SecondaryButtonClick += (d, args) => { args.Cancel = true; mode = Mode.Detail; Refresh(); };

        Refresh();
        // ShowAsync also returns when the dialog is hidden for the delete confirmation. Awaiting
        // the deletion task keeps the result from being read before that confirmation is answered.
        await dialog.ShowAsync();
        await suppression;
        // Read after the dialog has closed and a deletion has run, so any change flagged while it
        // was open, including the deletion, is reported.
        return modifie;
    }

    // Empile des éléments en pleine largeur (édition compacte pour le popup).
    private static StackPanel Empiler(params UIElement[] elements)
    {
        var p = new StackPanel { Spacing = 12 };
        foreach (var e in elements) p.Children.Add(e);
        return p;
    }

    private static StackPanel VueDetail(FrameworkElement contexte, RendezVous rdv, RdvStore store,
        ContentDialog dialog, Action marquerModifie, Action<Mode> changerMode, Action<Task> suppressionEnCours)
    {
        var col = new StackPanel { Spacing = 10 };
        col.Children.Add(LigneRdv(contexte, "\uE77B", "Client", rdv.NomAffiche));
        col.Children.Add(LigneRdv(contexte, "\uE717", "Téléphone", rdv.Telephone ?? "—"));
        col.Children.Add(LigneRdv(contexte, "\uE823", "Heure", rdv.Heure));
        col.Children.Add(LigneRdv(contexte, "\uE787", "Date", rdv.Date));
        col.Children.Add(LigneRdv(contexte, "\uE946", "Statut", rdv.Statut ?? "—"));

        // 3 actions égales
        var boutons = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        // Three star columns of weight 1 split the width equally among the buttons.
        for (int i = 0; i < 3; i++) boutons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var btnModifier = new Button { Content = "Modifier", HorizontalAlignment = HorizontalAlignment.Stretch };
        btnModifier.Click += (_, _) => changerMode(Mode.Modifier);
        Grid.SetColumn(btnModifier, 0);

        var btnReprog = new Button { Content = "Reprogrammer", HorizontalAlignment = HorizontalAlignment.Stretch };
        btnReprog.Click += (_, _) => changerMode(Mode.Reprogrammer);
        Grid.SetColumn(btnReprog, 1);

        var btnSupprimer = new Button { Content = "Supprimer", HorizontalAlignment = HorizontalAlignment.Stretch, Foreground = TortadorUI.Brush("#FF3B30") };
        btnSupprimer.Click += async (_, _) =>
        {
            // Handed to ShowAsync before Hide lets it return, so that it waits for the deletion.
            var fin = new TaskCompletionSource();
            suppressionEnCours(fin.Task);
            var confirm = new ContentDialog
            {
                XamlRoot = contexte.XamlRoot,
                Title = "Supprimer ce RDV ?",
                Content = "Le rendez-vous sera supprimé définitivement.",
                PrimaryButtonText = "Supprimer",
                CloseButtonText = "Annuler",
                DefaultButton = ContentDialogButton.Close
            };
            // WinUI shows only one ContentDialog at a time, so this popup is hidden before the
            // confirmation opens. The hide ends the outer ShowAsync call.
            dialog.Hide();
            if (await confirm.ShowAsync() == ContentDialogResult.Primary)
            {
                await store.SupprimerAsync(rdv.Id);
                marquerModifie();
            }
            // Completed whether the user confirms or cancels, so ShowAsync stops waiting in both
            // cases.
            fin.SetResult();
        };
        Grid.SetColumn(btnSupprimer, 2);

        boutons.Children.Add(btnModifier);
        boutons.Children.Add(btnReprog);
        boutons.Children.Add(btnSupprimer);
        col.Children.Add(boutons);
        return col;
    }

    /// <summary>
    /// Builds one rounded info tile: an icon in an auto-width column, then a small label above a
    /// selectable value. Label and background colours follow the theme of the given element.
    /// </summary>
    private static Border LigneRdv(FrameworkElement contexte, string glyph, string label, string valeur)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = new FontIcon { Glyph = glyph, FontSize = 13, Foreground = TortadorUI.Brush(TortadorUI.TealHex), Width = 20, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 0);
        var col = new StackPanel { Spacing = 1 };
        col.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = TortadorUI.Brush(TextSecondary(contexte)) });
        col.Children.Add(new TextBlock { Text = valeur, FontSize = 13, FontWeight = FontWeights.SemiBold, IsTextSelectionEnabled = true });
        Grid.SetColumn(col, 1);
        grid.Children.Add(icon);
        grid.Children.Add(col);
        return new Border
        {
            Padding = new Thickness(10), CornerRadius = new CornerRadius(8),
            Background = TortadorUI.Brush(SelectedItemBackground(contexte)),
            Child = grid
        };
    }
}
