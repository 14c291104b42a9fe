/*
 * Generates a billing document's PDF with DevisPdfService and checks its drawn text. TexteDuPdf
 * opens the file in import mode and joins each page's raw content streams, decoded as Latin-1.
 * Text is therefore found only as it is written in the streams, with no layout.
 */
using System.Text;
using LanmeZa.Models;
using LanmeZa.Services;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace LanmeZa.Tests;

public class DevisPdfTests
{
    /// <summary>The drawn text of every page, read back from the PDF's content streams.</summary>
    internal static string TexteDuPdf(string chemin)
    {
        using var pdf = PdfReader.Open(chemin, PdfDocumentOpenMode.Import);
        var texte = new StringBuilder();
        // Only content elements that reference a stream dictionary are read, and any other kind of
        // element is skipped.
        foreach (var page in pdf.Pages)
            foreach (var element in page.Contents.Elements)
                if (element is PdfSharpCore.Pdf.Advanced.PdfReference { Value: PdfDictionary flux })
                    texte.Append(Encoding.Latin1.GetString(flux.Stream.UnfilteredValue));
        return texte.ToString();
    }

    [Fact]
    public void Le_pdf_porte_le_numero_les_lignes_et_les_totaux()
    {
        var doc = new DocumentFacturationSupabase
        {
            Numero = "F-2026-042",
            Type = "Facture",
            ClientNom = "Durand SARL",
            DateCreation = "2026-12-01T10:00:00Z",
            Lignes =
            {
                new LigneDocument { Description = "Tenue comptable", Quantite = 3, PrixUnitaire = 150, Tva = 20 },
                new LigneDocument { Description = "Conseil", Quantite = 1, PrixUnitaire = 100, Tva = 5.5 },
            },
        };

        var chemin = DevisPdfService.Generer(doc);

        Assert.StartsWith("%PDF", File.ReadAllText(chemin));
        var texte = TexteDuPdf(chemin);
        Assert.Contains("F-2026-042", texte);
        Assert.Contains("Tenue comptable", texte);
        Assert.Contains("Durand SARL", texte);
        // The rate as entered, not rounded to 6.
        Assert.Contains("(5.5)", texte);
        // HT 450 + 100, TVA 90 + 5.50, TTC 645.50.
        Assert.Contains("Total HT : 550.00", texte);
        // VAT is summed line by line at each line's own rate, not as one rate applied to the
        // total.
        Assert.Contains("TVA : 95.50", texte);
        Assert.Contains("Total TTC : 645.50", texte);
    }
}
