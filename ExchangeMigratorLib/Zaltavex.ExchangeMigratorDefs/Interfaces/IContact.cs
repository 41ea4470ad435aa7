using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A contact given as vCard that also carries its extended properties.</summary>
    public interface IContact : IVersitItem
    {
        ExtendedPropertyCollection ExtendedProperties { get; }
    }
}
