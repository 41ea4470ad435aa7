namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    /// <summary>
    /// Where and how to log in to a ZaltaVex server (IMAP, HTTP and the groupware superuser).
    /// </summary>
    public class LoginCredentials
    {
        /// <summary>
        /// Plain settable values with no checks; ports stay 0 and strings null until assigned.
        /// </summary>
        public string Hostname { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int HttpPort { get; set; }
        public bool HttpUseTls { get; set; }
        public int ImapPort { get; set; }
        public bool ImapUseTls { get; set; }
        public bool ImapTrustCertificate { get; set; }
        public string GwUser { get; set; }
        public string GwPass { get; set; }
    }
}
