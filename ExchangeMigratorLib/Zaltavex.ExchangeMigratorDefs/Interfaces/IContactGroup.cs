using System;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A distribution list (contact group) of the source.</summary>
    public interface IContactGroup : IItem
    {
        GroupMemberCollection Members { get; }
        /// <summary>
        /// Null when the source gives no modification time.
        /// </summary>
        DateTime? LastModifiedTime { get; }
        Sensitivity Sensitivity { get; }
    }
}
