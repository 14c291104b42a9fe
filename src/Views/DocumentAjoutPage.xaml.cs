/*
 * Page for attaching a document: the user picks any file, names it and picks a category, then
 * saving reads the whole file and hands its bytes and MIME type to DocumentStore. _fichierChoisi
 * links the two handlers, and saving does nothing until a file is chosen and the name is not
 * blank.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanmeZa.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LanmeZa.Views;

public sealed partial class DocumentAjoutPage : Page
{
    private StorageFile? _fichierChoisi;
    private readonly DocumentStore _store = DocumentStore.Shared;

    public DocumentAjoutPage()
    {
        InitializeComponent();
        // "Tous" is the list's filter, not a category of its own.
        CategorieBox.ItemsSource = DocumentStore.Categories.Skip(1).ToList();
    }

    private async void OnChoisirFichierClick(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        // A desktop WinUI picker must be tied to the main window's handle before it can be shown.
        var hwnd = WindowNative.GetWindowHandle(App.MainAppWindow);
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.FileTypeFilter.Add("*");
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;

        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        _fichierChoisi = file;
        FichierText.Text = file.Name;
        // The file name is filled in only when the name box is blank, so a typed name is kept.
        if (string.IsNullOrWhiteSpace(NomBox.Text))
            NomBox.Text = file.Name;
    }

    private async void OnEnregistrerClick(object sender, RoutedEventArgs e)
    {
        if (_fichierChoisi is null || string.IsNullOrWhiteSpace(NomBox.Text)) return;

        LoadingRing.IsActive = true;
        EnregistrerButton.IsEnabled = false;
        try
        {
            // The whole file is loaded into memory before upload.
            var bytes = await System.IO.File.ReadAllBytesAsync(_fichierChoisi.Path);
            var mime = _fichierChoisi.ContentType ?? "application/octet-stream";
            // With no category chosen, the document is filed under "Divers".
            var categorie = (CategorieBox.SelectedItem as string) ?? "Divers";

            var ok = await _store.AjouterAsync(NomBox.Text, categorie, NoteBox.Text, bytes, mime);
            if (ok) Frame.GoBack();
        }
        catch (Exception ex)
        {
            // A file locked by another program or unreadable: said, and the page stays open.
            await new ContentDialog { XamlRoot = XamlRoot, Title = "Lecture du fichier impossible", Content = ex.Message, CloseButtonText = "OK" }.ShowAsync();
        }
        finally
        {
            // Runs after success, failure or an exception, so the spinner never stays on.
            LoadingRing.IsActive = false;
            EnregistrerButton.IsEnabled = true;
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Frame.GoBack();
}
