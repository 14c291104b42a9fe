/*
 * Extension methods that give each SidebarItem its label, glyph, colour, section and per-role
 * visibility, while AllItems and SectionOrder supply the iteration order. Every switch ends in a
 * default arm. As a result, a new enum member without its own cases gets an empty label and
 * section and a fallback glyph and colour, and EstAutorise refuses it.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanmeZa.Models
{
    public static class SidebarItemInfo
    {
        /// <summary>
        /// Enum.GetValues returns values in ascending numeric order, which here is the declaration
        /// order.
        /// </summary>
        public static readonly IReadOnlyList<SidebarItem> AllItems =
            Enum.GetValues<SidebarItem>();

        /// <summary>
        /// Section returns names spelled exactly like these, accents included, so the two lists
        /// must change together.
        /// </summary>
        public static readonly IReadOnlyList<string> SectionOrder = new[]
        {
            "PRINCIPAL", "COMPTABILITÉ", "CABINET", "SYSTÈME"
        };

        /// <summary>
        /// Display names are in French; Taches is labelled "Calendrier" and Cabinet "Organisation
        /// cabinet".
        /// </summary>
        public static string Label(this SidebarItem item) => item switch
        {
            SidebarItem.Dashboard   => "Tableau de bord",
            SidebarItem.Clients     => "Clients",
            SidebarItem.Dossiers    => "Dossiers",
            SidebarItem.Appels      => "Appels",
            SidebarItem.Messages    => "Messages",
            SidebarItem.Echeances   => "Échéances fiscales",
            SidebarItem.Taches      => "Calendrier",
            SidebarItem.Facturation => "Facturation",
            SidebarItem.Banque      => "Banque",
            SidebarItem.Tva         => "TVA / Fiscal",
            SidebarItem.Documents   => "Documents",
            SidebarItem.Reporting   => "Reporting",
            SidebarItem.Cabinet     => "Organisation cabinet",
            SidebarItem.Parametres  => "Paramètres",
            _                       => "",
        };

        /// <summary>
        /// Some items share a glyph: Echeances with Taches, and Facturation with Documents.
        /// Unlisted values get the default glyph.
        /// </summary>
        public static string Glyph(this SidebarItem item) => item switch
        {
            SidebarItem.Dashboard   => "\uE80A",
            SidebarItem.Clients     => "\uE716",
            SidebarItem.Dossiers    => "\uE8B7",
            SidebarItem.Appels      => "\uE717",
            SidebarItem.Messages    => "\uE8BD",
            SidebarItem.Echeances   => "\uE787",
            SidebarItem.Taches      => "\uE787",
            SidebarItem.Facturation => "\uE8A5",
            SidebarItem.Banque      => "\uE825",
            SidebarItem.Tva         => "\uE94C",
            SidebarItem.Documents   => "\uE8A5",
            SidebarItem.Reporting   => "\uE9D2",
            SidebarItem.Cabinet     => "\uE821",
            SidebarItem.Parametres  => "\uE713",
            _                       => "\uE700",
        };

        /// <summary>
        /// Colours use the same "#RRGGBB" form as the other models.
        /// </summary>
        public static string ColorHex(this SidebarItem item) => item switch
        {
            SidebarItem.Dashboard   => "#1AA3A6",
            SidebarItem.Clients     => "#4A90D9",
            SidebarItem.Dossiers    => "#FF9500",
            SidebarItem.Appels      => "#34C759",
            SidebarItem.Echeances   => "#FF3B30",
            SidebarItem.Taches      => "#1AA3A6",
            SidebarItem.Facturation => "#7C6FF0",
            SidebarItem.Banque      => "#2FB6A8",
            SidebarItem.Tva         => "#E0A72E",
            SidebarItem.Messages    => "#E056A0",
            SidebarItem.Documents   => "#9A9CA3",
            SidebarItem.Reporting   => "#4A90D9",
            SidebarItem.Cabinet     => "#E0A072",
            SidebarItem.Parametres  => "#9A9CA3",
            _                       => "#9A9CA3",
        };

        /// <summary>
        /// Splits the fourteen items four, five, four and one across the sections, in
        /// SectionOrder's order. Messages falls under CABINET even though it is declared among the
        /// first items.
        /// </summary>
        public static string Section(this SidebarItem item) => item switch
        {
            SidebarItem.Dashboard or SidebarItem.Clients or SidebarItem.Dossiers or SidebarItem.Appels  => "PRINCIPAL",
            SidebarItem.Echeances or SidebarItem.Taches or SidebarItem.Facturation or SidebarItem.Banque or SidebarItem.Tva => "COMPTABILITÉ",
            SidebarItem.Messages or SidebarItem.Documents or SidebarItem.Reporting or SidebarItem.Cabinet => "CABINET",
            SidebarItem.Parametres  => "SYSTÈME",
            _                       => "",
        };

        /// <summary>
        /// The role match is exact and case-sensitive through Contains, so a null or unknown role
        /// still sees Dashboard, Messages, Documents and Parametres. For example, "comptable" gets
        /// Facturation but not Cabinet, "rh" gets Clients and Cabinet but not Banque, and "gerant"
        /// gets all fourteen.
        /// </summary>
        public static bool EstAutorise(this SidebarItem item, string role) => item switch
        {
            SidebarItem.Dashboard or SidebarItem.Messages or SidebarItem.Documents => true,
            SidebarItem.Clients or SidebarItem.Dossiers or SidebarItem.Appels or SidebarItem.Echeances or SidebarItem.Taches =>
                new[] { "gerant", "comptable", "rh" }.Contains(role),
            SidebarItem.Facturation or SidebarItem.Banque or SidebarItem.Tva or SidebarItem.Reporting =>
                new[] { "gerant", "comptable" }.Contains(role),
            SidebarItem.Cabinet =>
                new[] { "gerant", "rh" }.Contains(role),
            SidebarItem.Parametres  => true,
            _                       => false,
        };
    }
}
