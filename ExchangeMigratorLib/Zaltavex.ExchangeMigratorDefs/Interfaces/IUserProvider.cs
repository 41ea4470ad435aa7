using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>The directory side of an IMAP source (Kerio, ZaltaVex): group members and user vCards.</summary>
    public interface IUserProvider
    {
        /// <summary>
        /// Returns the members of the group identified by its source SID.
        /// </summary>
        List<string> ExpandGroup(string sourceSid);
        string GetUserVCard(string userDomainName, string companyContactId, string userId);
    }
}
