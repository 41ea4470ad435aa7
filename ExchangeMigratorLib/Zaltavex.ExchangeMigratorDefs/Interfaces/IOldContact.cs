// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A contact of an old Exchange (no vCard), given as an EAS body.</summary>
    public interface IOldContact : IItem
    {
        string GetEasBody();
    }
}
