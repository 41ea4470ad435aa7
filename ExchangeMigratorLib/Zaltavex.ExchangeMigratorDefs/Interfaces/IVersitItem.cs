// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A groupware item the source hands over as vCard/iCalendar text.</summary>
    public interface IVersitItem : IItem
    {
        string GetVersit();
        bool SkipItem(out string statusMsg);
    }
}
