namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A groupware item the source hands over as vCard/iCalendar text.</summary>
    public interface IVersitItem : IItem
    {
        string GetVersit();
        /// <summary>
        /// True when the item must not be migrated; statusMsg then says why.
        /// </summary>
        bool SkipItem(out string statusMsg);
    }
}
