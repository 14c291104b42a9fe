// Stand-in for QuestPDF (not served here): the few members that LanmeZa's DevisPdfService calls,
// laid out by a small box model (columns, rows, alignment, padding, text, rules) on one A4 page
// and drawn into a real PDF file through PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    public enum Unit { Point, Millimetre, Centimetre, Inch }

    /// <summary>Page size in points.</summary>
    public sealed record PageSize(float Width, float Height);

    /// <summary>A slot that receives exactly one piece of content.</summary>
    public interface IContainer { }

    public interface IDocumentContainer { }

    public sealed class TextStyle
    {
        internal float Taille { get; init; } = 12;
        internal bool Gras { get; init; }
        internal string Couleur { get; init; } = "#000000";
    }

    internal static class Unites
    {
        public static float EnPoints(float valeur, Unit unite) => unite switch
        {
            Unit.Millimetre => valeur * 72f / 25.4f,
            Unit.Centimetre => valeur * 72f / 2.54f,
            Unit.Inch => valeur * 72f,
            _ => valeur,
        };
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.4f, 842f);
    }

    public static class Colors
    {
        public static class Grey
        {
            public const string Darken1 = "#757575";
        }
    }
}

namespace QuestPDF.Fluent
{
    /// <summary>Base of the box model: measured for a width, then drawn at a place.</summary>
    internal abstract class Element
    {
        public abstract double Hauteur(Mise mise, double largeur);
        public virtual double LargeurNaturelle(Mise mise, double largeurMax) => largeurMax;
        public abstract void Dessiner(Mise mise, double x, double y, double largeur);
    }

    /// <summary>Drawing surface and the page's default text style.</summary>
    internal sealed class Mise
    {
        public required XGraphics Graphique { get; init; }
        public required TextStyle StyleParDefaut { get; init; }
    }

    internal sealed class Conteneur : Element, IContainer
    {
        public Element? Contenu { get; private set; }

        public T Remplir<T>(T element) where T : Element
        {
            // A second content replaces the first without complaint in this stub, whereas QuestPDF
            // throws when one container is given more than one child.
            Contenu = element;
            return element;
        }

        public Conteneur Envelopper(Func<Conteneur, Element> enveloppe)
        {
            var interieur = new Conteneur();
            Remplir(enveloppe(interieur));
            return interieur;
        }

        public override double Hauteur(Mise mise, double largeur) => Contenu?.Hauteur(mise, largeur) ?? 0;
        public override double LargeurNaturelle(Mise mise, double largeurMax) => Contenu?.LargeurNaturelle(mise, largeurMax) ?? 0;
        public override void Dessiner(Mise mise, double x, double y, double largeur) => Contenu?.Dessiner(mise, x, y, largeur);
    }

    internal sealed class Alignement(Conteneur enfant, double position) : Element
    {
        public override double Hauteur(Mise mise, double largeur) => enfant.Hauteur(mise, enfant.LargeurNaturelle(mise, largeur));
        public override double LargeurNaturelle(Mise mise, double largeurMax) => enfant.LargeurNaturelle(mise, largeurMax);

        public override void Dessiner(Mise mise, double x, double y, double largeur)
        {
            var l = enfant.LargeurNaturelle(mise, largeur);
            enfant.Dessiner(mise, x + (largeur - l) * position, y, l);
        }
    }

    internal sealed class MargeHaute(Conteneur enfant, double marge) : Element
    {
        public override double Hauteur(Mise mise, double largeur) => marge + enfant.Hauteur(mise, largeur);
        public override double LargeurNaturelle(Mise mise, double largeurMax) => enfant.LargeurNaturelle(mise, largeurMax);
        public override void Dessiner(Mise mise, double x, double y, double largeur) => enfant.Dessiner(mise, x, y + marge, largeur);
    }

    internal sealed class Filet(double epaisseur) : Element
    {
        public override double Hauteur(Mise mise, double largeur) => epaisseur;

        public override void Dessiner(Mise mise, double x, double y, double largeur)
            => mise.Graphique.DrawLine(new XPen(XColors.Black, epaisseur), x, y + epaisseur / 2, x + largeur, y + epaisseur / 2);
    }

    public sealed class ColumnDescriptor
    {
        internal readonly List<Conteneur> Elements = new();
        internal double Espacement;

        public void Spacing(float valeur) => Espacement = valeur;

        public IContainer Item()
        {
            var item = new Conteneur();
            Elements.Add(item);
            return item;
        }
    }

    internal sealed class Colonne(ColumnDescriptor descripteur) : Element
    {
        private IEnumerable<Conteneur> Visibles => descripteur.Elements.Where(e => e.Contenu != null);

        public override double Hauteur(Mise mise, double largeur)
        {
            var hauteurs = Visibles.Select(e => e.Hauteur(mise, largeur)).ToList();
            return hauteurs.Sum() + Math.Max(0, hauteurs.Count - 1) * descripteur.Espacement;
        }

        public override double LargeurNaturelle(Mise mise, double largeurMax)
            => Visibles.Select(e => e.LargeurNaturelle(mise, largeurMax)).DefaultIfEmpty(0).Max();

        public override void Dessiner(Mise mise, double x, double y, double largeur)
        {
            foreach (var e in Visibles)
            {
                e.Dessiner(mise, x, y, largeur);
                y += e.Hauteur(mise, largeur) + descripteur.Espacement;
            }
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly List<(float Poids, Conteneur Contenu)> Elements = new();

        public IContainer RelativeItem(float size = 1)
        {
            var item = new Conteneur();
            Elements.Add((size, item));
            return item;
        }
    }

    internal sealed class Ligne(RowDescriptor descripteur) : Element
    {
        private IEnumerable<(double X, double Largeur, Conteneur Contenu)> Cases(double largeur)
        {
            var total = descripteur.Elements.Sum(e => e.Poids);
            double x = 0;
            foreach (var (poids, contenu) in descripteur.Elements)
            {
                var l = total > 0 ? largeur * poids / total : 0;
                yield return (x, l, contenu);
                x += l;
            }
        }

        public override double Hauteur(Mise mise, double largeur)
            => Cases(largeur).Select(c => c.Contenu.Hauteur(mise, c.Largeur)).DefaultIfEmpty(0).Max();

        public override void Dessiner(Mise mise, double x, double y, double largeur)
        {
            foreach (var c in Cases(largeur))
                c.Contenu.Dessiner(mise, x + c.X, y, c.Largeur);
        }
    }

    public sealed class TextBlockDescriptor
    {
        internal float? Taille;
        internal bool? Gras;
        internal string? Couleur;

        public TextBlockDescriptor FontSize(float valeur) { Taille = valeur; return this; }
        public TextBlockDescriptor Bold() { Gras = true; return this; }
        /// <summary>PDF base fonts have no semi-bold weight: it is drawn bold.</summary>
        public TextBlockDescriptor SemiBold() { Gras = true; return this; }
        public TextBlockDescriptor FontColor(string couleur) { Couleur = couleur; return this; }
    }

    /// <summary>Text wrapped on word boundaries to the width it is given.</summary>
    internal sealed class Texte(string contenu, TextBlockDescriptor style) : Element
    {
        private static readonly string Famille = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";

        private XFont Police(Mise mise) => new(Famille,
            style.Taille ?? mise.StyleParDefaut.Taille,
            style.Gras ?? mise.StyleParDefaut.Gras ? XFontStyle.Bold : XFontStyle.Regular,
            new XPdfFontOptions(PdfFontEncoding.WinAnsi));

        private List<string> Lignes(Mise mise, double largeur)
        {
            var police = Police(mise);
            var lignes = new List<string>();
            foreach (var paragraphe in contenu.Replace("\r", "").Split('\n'))
            {
                var courante = "";
                foreach (var mot in paragraphe.Split(' '))
                {
                    var essai = courante.Length == 0 ? mot : courante + " " + mot;
                    if (courante.Length > 0 && mise.Graphique.MeasureString(essai, police).Width > largeur)
                    {
                        lignes.Add(courante);
                        courante = mot;
                    }
                    else courante = essai;
                }
                lignes.Add(courante);
            }
            return lignes;
        }

        private double Interligne(Mise mise) => Police(mise).GetHeight();

        public override double Hauteur(Mise mise, double largeur) => Lignes(mise, largeur).Count * Interligne(mise);

        public override double LargeurNaturelle(Mise mise, double largeurMax)
            => Math.Min(largeurMax, Lignes(mise, largeurMax).Max(l => mise.Graphique.MeasureString(l, Police(mise)).Width));

        public override void Dessiner(Mise mise, double x, double y, double largeur)
        {
            var police = Police(mise);
            var couleur = XColor.FromArgb(Convert.ToInt32((style.Couleur ?? mise.StyleParDefaut.Couleur).TrimStart('#'), 16));
            var pinceau = new XSolidBrush(XColor.FromArgb(255, couleur.R, couleur.G, couleur.B));
            foreach (var ligne in Lignes(mise, largeur))
            {
                mise.Graphique.DrawString(ligne, police, pinceau, new XRect(x, y, largeur, Interligne(mise)), XStringFormats.TopLeft);
                y += Interligne(mise);
            }
        }
    }

    public static class ContainerExtensions
    {
        private static Conteneur C(IContainer c) => (Conteneur)c;

        public static void Column(this IContainer c, Action<ColumnDescriptor> contenu)
        {
            var descripteur = new ColumnDescriptor();
            contenu(descripteur);
            C(c).Remplir(new Colonne(descripteur));
        }

        public static void Row(this IContainer c, Action<RowDescriptor> contenu)
        {
            var descripteur = new RowDescriptor();
            contenu(descripteur);
            C(c).Remplir(new Ligne(descripteur));
        }

        public static TextBlockDescriptor Text(this IContainer c, string? texte)
        {
            var style = new TextBlockDescriptor();
            C(c).Remplir(new Texte(texte ?? "", style));
            return style;
        }

        public static IContainer AlignRight(this IContainer c) => C(c).Envelopper(i => new Alignement(i, 1));
        public static IContainer AlignCenter(this IContainer c) => C(c).Envelopper(i => new Alignement(i, 0.5));
        public static IContainer PaddingTop(this IContainer c, float valeur, Unit unite = Unit.Point)
            => C(c).Envelopper(i => new MargeHaute(i, Unites.EnPoints(valeur, unite)));
        public static void LineHorizontal(this IContainer c, float epaisseur) => C(c).Remplir(new Filet(epaisseur));
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float valeur)
            => new() { Taille = valeur, Gras = style.Gras, Couleur = style.Couleur };
    }

    public sealed class PageDescriptor
    {
        internal PageSize Taille = Helpers.PageSizes.A4;
        internal float Marge;
        internal TextStyle Style = new();
        internal readonly Conteneur Entete = new();
        internal readonly Conteneur Corps = new();

        public void Size(PageSize taille) => Taille = taille;
        public void Margin(float valeur, Unit unite = Unit.Point) => Marge = Unites.EnPoints(valeur, unite);
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
        public IContainer Header() => Entete;
        public IContainer Content() => Corps;
    }

    internal sealed class ConteneurDocument : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new();
    }

    public static class DocumentContainerExtensions
    {
        public static void Page(this IDocumentContainer document, Action<PageDescriptor> contenu)
        {
            var page = new PageDescriptor();
            contenu(page);
            ((ConteneurDocument)document).Pages.Add(page);
        }
    }

    public sealed class Document
    {
        private readonly ConteneurDocument _contenu = new();

        private Document() { }

        public static Document Create(Action<IDocumentContainer> contenu)
        {
            var document = new Document();
            contenu(document._contenu);
            return document;
        }

        /// <summary>Each page is drawn on one sheet: header first, content right below it.</summary>
        public void GeneratePdf(string chemin)
        {
            using var pdf = new PdfDocument();
            foreach (var description in _contenu.Pages)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(description.Taille.Width);
                page.Height = XUnit.FromPoint(description.Taille.Height);
                using var graphique = XGraphics.FromPdfPage(page);
                var mise = new Mise { Graphique = graphique, StyleParDefaut = description.Style };
                var largeur = description.Taille.Width - 2 * description.Marge;
                double y = description.Marge;
                description.Entete.Dessiner(mise, description.Marge, y, largeur);
                y += description.Entete.Hauteur(mise, largeur);
                // Content taller than the page is drawn past its bottom edge here, whereas
                // QuestPDF continues it on new pages and repeats the header on each of them.
                description.Corps.Dessiner(mise, description.Marge, y, largeur);
            }
            pdf.Save(chemin);
        }
    }
}
