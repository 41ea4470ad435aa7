// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A contact given as vCard that also carries its extended properties.</summary>
    public interface IContact : IVersitItem
    {
        ExtendedPropertyCollection ExtendedProperties { get; }
    }
}
