namespace Zaltavex.ExchangeMigratorJournal.Database
{
    /// <summary>An object selected for a query on the source: by its source id, or else by its login (name or address).</summary>
    public class SelectedItem
    {
        private readonly string m_login;

        public SelectedItem(string id, string login)
        {
            Id = id;
            m_login = login;
        }

        public string Id { get; }

        public bool IsId()
        {
            return !string.IsNullOrEmpty(Id);
        }

        /// <summary>The login without a domain part.</summary>
        public string Login()
        {
            // A null login gives null; only the part before the first '@' is kept, so
            // "name@domain" gives "name".
            int at = m_login == null ? -1 : m_login.IndexOf('@');
            return at < 0 ? m_login : m_login.Substring(0, at);
        }
    }
}
