/*
 * Shows one document received as the navigation parameter, then lets the user save its downloaded
 * bytes through a save picker, or delete it after confirmation and go back. Every button handler
 * reads the document set in OnNavigatedTo and does nothing while it is null. Download and delete
 * both go through the shared DocumentStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;
using WinRT.Interop;
using LanmeZa.Models;
using LanmeZa.Services;

namespace LanmeZa.Views;

public sealed partial class DocumentDetailPage : Page
{
    /// <summary>
    /// Set only by OnNavigatedTo; stays null when the parameter is not a DocumentSupabase.
    /// </summary>
    private DocumentSupabase? _doc;
    private readonly DocumentStore _store = DocumentStore.Shared;

    public DocumentDetailPage()
    {
        this.InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _doc = e.Parameter as DocumentSupabase;
        if (_doc is null)
            return;

        NomText.Text       = _doc.Nom;
        CategorieText.Text = _doc.Categorie;
        TailleText.Text    = _doc.Taille;
        DateText.Text      = _doc.DateAjoutFormatee;
        // A null note shows as an empty text block.
        NoteText.Text      = _doc.Note ?? "";
    }

    private async void OnTelechargerClick(object sender, RoutedEventArgs e)
    {
        if (_doc is null) return;

        LoadingRing.IsActive = true;
        try
        {
            var data = await _store.TelechargerAsync(_doc);
            // A null download ends the handler without a message; finally still stops the ring.
            if (data is null) return;

            var hwnd  = WindowNative.GetWindowHandle(App.MainAppWindow);
            var picker = new FileSavePicker();
            // A desktop WinUI picker must be tied to the window handle before it is shown.
            InitializeWithWindow.Initialize(picker, hwnd);
            picker.SuggestedFileName = _doc.Nom;
            picker.FileTypeChoices.Add("Fichier", new List<string>
            {
                Path.GetExtension(_doc.Nom) is { Length: > 0 } ext ? ext : "."
            });

            var file = await picker.PickSaveFileAsync();
            if (file is not null)
                await File.WriteAllBytesAsync(file.Path, data);
        }
        catch (Exception ex)
        {
            // A read-only or locked file: said, rather than left to end the program.
            await new ContentDialog { XamlRoot = XamlRoot, Title = "Enregistrement impossible", Content = ex.Message, CloseButtonText = "OK" }.ShowAsync();
        }
        finally
        {
            LoadingRing.IsActive = false;
        }
    }

    private async void OnSupprimerClick(object sender, RoutedEventArgs e)
    {
        if (_doc is null) return;

        var dialog = new ContentDialog
        {
            XamlRoot        = this.XamlRoot,
            Title           = "Supprimer ce document ?",
            Content         = $"« {_doc.Nom} » sera supprimé définitivement.",
            PrimaryButtonText   = "Supprimer",
            CloseButtonText     = "Annuler",
            DefaultButton       = ContentDialogButton.Close
        };

        var result = await dialog.ShowAsync();
        // Close is the default button, so only an explicit press of the primary button deletes.
        if (result != ContentDialogResult.Primary) return;

        var ok = await _store.SupprimerAsync(_doc);
        // On failure the page stays open without a message.
        if (ok)
            Frame.GoBack();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
        => Frame.GoBack();
}
