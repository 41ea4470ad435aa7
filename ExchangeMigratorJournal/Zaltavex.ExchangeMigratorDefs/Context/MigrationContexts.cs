// GroupwareContext and MigrationContext live in the journal assembly because they carry EWS types.
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorDefs.Context
{
    /// <summary>
    /// Target paths and the source Exchange version an item needs when it is saved into ZaltaVex groupware.
    /// </summary>
    public class GroupwareContext
    {
        /// <summary>
        /// Values are taken at construction; a later change to MigratorSettings is not seen by an
        /// existing context.
        /// </summary>
        public GroupwareContext(string mailPath, string retrievedMailPath, ExchangeVersion exchangeVersion)
        {
            MailPath = mailPath;
            RetrievedMailPath = retrievedMailPath;
            ExchangeVersion = exchangeVersion;
        }

        public string MailPath { get; }
        public string RetrievedMailPath { get; }
        public ExchangeVersion ExchangeVersion { get; }
    }
}

namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    using Zaltavex.ExchangeMigratorDefs.Context;

    /// <summary>
    /// The target credentials and groupware context an item is saved with.
    /// </summary>
    public class MigrationContext
    {
        /// <summary>
        /// Both parts are set once here and cannot be replaced; neither is checked for null.
        /// </summary>
        public MigrationContext(LoginCredentials credentials, GroupwareContext groupwareContext)
        {
            Credentials = credentials;
            GroupwareContext = groupwareContext;
        }

        public LoginCredentials Credentials { get; }
        public GroupwareContext GroupwareContext { get; }
    }
}
