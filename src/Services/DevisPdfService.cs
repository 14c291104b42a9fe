/*
 * Renders a billing document as an A4 PDF with QuestPDF and saves it to the system temp folder.
 * The page has a header with the document type, number and issue date, then a recipient block, a
 * five-column table of lines, a block of totals and optional notes. All numbers are formatted with
 * the invariant culture, so decimals always use a dot whatever the machine's locale. The caller
 * gets back the path of the written file.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using LanmeZa.Models;

namespace LanmeZa.Services;

public static class DevisPdfService
{
    /// <summary>
    /// Returns the full path of the generated PDF. The file name comes only from doc.Numero, so two
    /// documents with the same number map to the same path.
    /// </summary>
    public static string Generer(DocumentFacturationSupabase doc)
    {
        // With the invariant culture, 1234.5 formatted with "F2" gives "1234.50", never "1234,50".
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(2, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(11));

                // Two equal relative items split the header: the left one holds the title and the
                // document type, the right one the right-aligned number and issue date.
                page.Header().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text("Vélia").FontSize(18).Bold();
                        col.Item().Text(doc.Type).FontColor(Colors.Grey.Darken1);
                    });
                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        col.Item().AlignRight().Text(doc.Numero).FontSize(14).SemiBold();
                        col.Item().AlignRight().Text("Émis le " + doc.DateCreationFormatee);
                    });
                });

                page.Content().Column(col =>
                {
                    col.Spacing(12);

                    col.Item().Text("Destinataire").FontSize(9).FontColor(Colors.Grey.Darken1);
                    // A missing or empty client name prints a placeholder, so the recipient block
                    // always has a bold first line.
                    col.Item().Text(string.IsNullOrEmpty(doc.ClientNom) ? "Sans client" : doc.ClientNom).SemiBold();
                    if (!string.IsNullOrEmpty(doc.ClientAdresse)) col.Item().Text(doc.ClientAdresse);
                    if (!string.IsNullOrEmpty(doc.ClientEmail)) col.Item().Text(doc.ClientEmail).FontColor(Colors.Grey.Darken1);

                    // The weights 3:1:1:1:1 give the description 3/7 of the width and each other
                    // column 1/7. The rows inside the loop use the same weights, so the columns
                    // line up under these headings.
                    col.Item().PaddingTop(10).Row(row =>
                    {
                        row.RelativeItem(3).Text("Description").SemiBold();
                        row.RelativeItem(1).AlignCenter().Text("Qté").SemiBold();
                        row.RelativeItem(1).AlignRight().Text("P.U. HT").SemiBold();
                        row.RelativeItem(1).AlignCenter().Text("TVA %").SemiBold();
                        row.RelativeItem(1).AlignRight().Text("Total HT").SemiBold();
                    });
                    col.Item().LineHorizontal(0.5f);

                    foreach (var l in doc.Lignes)
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem(3).Text(l.Description);
                            // Quantity always shows two decimals: 3 prints "3.00" and 1.5 prints
                            // "1.50".
                            row.RelativeItem(1).AlignCenter().Text(l.Quantite.ToString("F2", culture));
                            row.RelativeItem(1).AlignRight().Text(EuroFormat(l.PrixUnitaire, culture));
                            // VAT rate as entered: 20 shows "20", 5.5 shows "5.5".
                            row.RelativeItem(1).AlignCenter().Text(l.Tva.ToString("0.##", culture));
                            // The line total is printed from l.TotalHT as stored and is not
                            // recomputed here from quantity and unit price.
                            row.RelativeItem(1).AlignRight().Text(EuroFormat(l.TotalHT, culture));
                        });
                    }

                    // The totals are read from doc rather than summed from the lines, so the PDF
                    // shows whatever the model holds.
                    col.Item().PaddingTop(10).AlignRight().Column(totCol =>
                    {
                        totCol.Item().AlignRight().Text("Total HT : " + EuroFormat(doc.TotalHT, culture));
                        totCol.Item().AlignRight().Text("TVA : " + EuroFormat(doc.TotalTVA, culture));
                        totCol.Item().AlignRight().Text("Total TTC : " + EuroFormat(doc.TotalTTC, culture)).FontSize(13).Bold();
                    });

                    // The Notes heading and text are left out entirely when Notes is null or
                    // empty.
                    if (!string.IsNullOrEmpty(doc.Notes))
                    {
                        col.Item().PaddingTop(10).Text("Notes").FontSize(9).FontColor(Colors.Grey.Darken1);
                        col.Item().Text(doc.Notes);
                    }
                });
            });
        });

        var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), doc.Numero + ".pdf");
        document.GeneratePdf(tempPath);
        return tempPath;
    }

    /// <summary>
    /// Two decimals with no thousands separator, then a space and the euro sign: 1234.5 becomes
    /// "1234.50 €".
    /// </summary>
    static string EuroFormat(double v, System.Globalization.CultureInfo culture) => v.ToString("F2", culture) + " €";
}
