// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A change of an item in a folder.</summary>
    public interface IItemChange : IChange
    {
        IItem Item { get; }
    }
}
