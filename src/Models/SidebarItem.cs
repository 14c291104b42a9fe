namespace LanmeZa.Models
{
    /// <summary>
    /// Navigation entries. Declaration order is the order that SidebarItemInfo.AllItems returns.
    /// </summary>
    public enum SidebarItem
    {
        Dashboard,
        Clients,
        Dossiers,
        Appels,
        Messages,
        Echeances,
        Taches,
        Facturation,
        Banque,
        Tva,
        Documents,
        Reporting,
        Cabinet,
        Parametres,
    }
}
