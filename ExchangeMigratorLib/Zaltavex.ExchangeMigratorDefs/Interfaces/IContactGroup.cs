// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
using System;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A distribution list (contact group) of the source.</summary>
    public interface IContactGroup : IItem
    {
        GroupMemberCollection Members { get; }
        DateTime? LastModifiedTime { get; }
        Sensitivity Sensitivity { get; }
    }
}
