/*
 * Opens the Windows share sheet for a billing document and its PDF, tied to the main window's
 * handle. PartagerDevis gets the window's DataTransferManager through the COM interop interface
 * and subscribes a one-shot DataRequested handler before showing the sheet. The handler hands the
 * request to RemplirDemandeAsync, which fills in the title, the message text and the file.
 */
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using WinRT;
using WinRT.Interop;
using Windows.Storage;
using LanmeZa.Models;

namespace LanmeZa.Services;

/// <summary>
/// Partage natif (feuille Windows DataTransferManager), épinglée à la fenêtre
/// principale — DataTransferManager exige un HWND.
/// </summary>
public static class ShareService
{
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    private interface IDataTransferManagerInterop
    {
        nint GetForWindow([System.Runtime.InteropServices.In] nint appWindow, [System.Runtime.InteropServices.In] ref Guid riid);
        void ShowShareUIForWindow(nint appWindow);
    }

    /// <summary>
    /// Interface id passed by reference to GetForWindow so that the returned pointer can be wrapped
    /// as a DataTransferManager.
    /// </summary>
    private static readonly Guid DtmIid = new("a5caee9b-8708-49d1-8d36-67d25a8da00c");

    public static void PartagerDevis(DocumentFacturationSupabase doc, string pdfPath)
    {
        // Without a main window there is no handle, so no sheet opens.
        if (App.MainAppWindow is null) return;
        var hwnd = WindowNative.GetWindowHandle(App.MainAppWindow);

        var interop = DataTransferManager.As<IDataTransferManagerInterop>();
        var iid = DtmIid;
        var dtm = MarshalInterface<DataTransferManager>.FromAbi(interop.GetForWindow(hwnd, ref iid));
        TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? gestionnaire = null;
        gestionnaire = (sender, args) =>
        {
            // Unsubscribing on the first request keeps later shares on the same window from also
            // firing this document's handler.
            sender.DataRequested -= gestionnaire;
            // The deferral keeps the request open while the file is looked up asynchronously;
            // without it the sheet would read the data before it is filled.
            var deferral = args.Request.GetDeferral();
            _ = RemplirDemandeAsync(args, doc, pdfPath, deferral);
        };
        dtm.DataRequested += gestionnaire;
        interop.ShowShareUIForWindow(hwnd);
    }

    private static async Task RemplirDemandeAsync(DataRequestedEventArgs args, DocumentFacturationSupabase doc, string pdfPath, DataRequestDeferral deferral)
    {
        try
        {
            var requete = args.Request;
            requete.Data.Properties.Title = $"{doc.Type} {doc.Numero}";
            requete.Data.SetText($"Bonjour,\n\nVeuillez trouver ci-joint le {doc.Type.ToLowerInvariant()} {doc.Numero}.\n\nCordialement.");
            var fichier = await StorageFile.GetFileFromPathAsync(pdfPath);
            requete.Data.SetStorageItems(new[] { fichier });
        }
        finally
        {
            // Completed even when the PDF cannot be opened, so the sheet is never left waiting.
            deferral.Complete();
        }
    }
}
