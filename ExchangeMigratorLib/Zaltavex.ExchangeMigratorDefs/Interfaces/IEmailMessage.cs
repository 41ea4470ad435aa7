using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A mail message of the source.</summary>
    public interface IEmailMessage : IItem
    {
        bool IsRead { get; }
        List<string> ImapFlags { get; }
        /// <summary>
        /// Loads the message properties.
        /// </summary>
        void InitProperties();
    }
}
