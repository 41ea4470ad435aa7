// The domain object ("ZaltaVexServer.DomainObject") over the /rpc/ channel of ZaltaVexCom.
using System;
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Groupware;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;

namespace Zaltavex.ExchangeMigratorLib.Com
{
    /// <summary>
    /// Creates and opens a domain and reads its properties and accounts.
    /// </summary>
    public class ZaltaVexDomain : ZaltaVexCom
    {
        public ZaltaVexDomain(LoginCredentials credentials) : base(credentials)
        {
            CreateComConnection("ZaltaVexServer.DomainObject");
            m_readOnlyProperties.Add("d_name");
        }

        /// <summary>
        /// Creates the domain with the source's domain properties; a domain that exists already (a later run) is kept.
        /// </summary>
        public bool CreateDomain(MigratedDomain domain)
        {
            // Fails without a report on a null domain, an empty name or no connection.
            if (domain == null || string.IsNullOrEmpty(domain.Name) || !IsConnected)
            {
                return false;
            }
            // An existing domain opens, so true is returned and none of its properties are
            // rewritten.
            if (Open(domain.Name))
            {
                return true;
            }
            if (!BoolResult(MethodInvoker("New", domain.Name)))
            {
                return false;
            }
            var alreadySet = new HashSet<string>(new CompareStringInsensitive());
            if (!string.IsNullOrEmpty(domain.Description))
            {
                SetProperty(ref alreadySet, "D_Description", domain.Description);
            }
            // Null source properties are treated as none.
            SaveTheOtherProperties(ref alreadySet, domain.Properties ?? new Dictionary<string, string>());
            return BoolResult(MethodInvoker("Save"));
        }

        public bool Open(string domain)
        {
            return BoolResult(MethodInvoker("Open", domain));
        }

        /// <summary>
        /// Values of the opened domain's properties ("name1;name2").
        /// </summary>
        public Dictionary<string, string> GetProperties(string names)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Result keys ignore case, and a null reply becomes an empty string. Example:
            // "d_backup" gives one entry keyed d_backup.
            foreach (var name in names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                result[name] = MethodInvoker("GetProperty", name) ?? string.Empty;
            }
            return result;
        }

        /// <summary>
        /// The given properties ("name1;name2") of every account of the opened domain of the type the property names
        /// belong to (m_: mailing list, g_: group, s_: resource, r_: static route, else user), keyed by address.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetAccountsProperties(string names)
        {
            // Names with the u_ prefix don't decide the type; the first name with any other prefix
            // does. Example: "u_type;g_name" queries groups and "u_name;u_type" queries users. A
            // name of two characters or fewer has no prefix and ends the scan as User.
            var type = AccountType.User;
            foreach (var name in names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var prefix = name.Length > 2 ? name.Substring(0, 2).ToLowerInvariant() : "";
                if (prefix != "u_")
                {
                    type = prefix == "m_" ? AccountType.MailingList : prefix == "g_" ? AccountType.Group : prefix == "s_" ? AccountType.Resource : prefix == "r_" ? AccountType.StaticRoute : AccountType.User;
                    break;
                }
            }
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Rows are CRLF-separated. The first row holds the column names, and each later row
            // holds one account with its columns joined by '&'.
            var rows = (MethodInvoker("GetAccountsProperties", ((int)type).ToString(), names) ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (rows.Length == 0)
            {
                return result;
            }
            var headers = rows[0].Split('&');
            for (var i = 1; i < rows.Length; i++)
            {
                var values = rows[i].Split('&');
                var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Column 0 is the account key, so properties start at column 1. A short row lacks
                // its last properties, and extra columns are ignored. Example: header "k&g_name"
                // with row "k1&Sales%20Team" gives k1 with g_name "Sales Team".
                for (var j = 1; j < headers.Length && j < values.Length; j++)
                {
                    properties[headers[j]] = Uri.UnescapeDataString(values[j]);
                }
                // Keys and values are percent-decoded, but header names are not. A repeated key
                // replaces the earlier row.
                result[Uri.UnescapeDataString(values[0])] = properties;
            }
            return result;
        }

        public int GetTotalAccounts(AccountType type)
        {
            // A null or non-numeric reply counts as 0.
            return int.TryParse(MethodInvoker("GetAccountCount", ((int)type).ToString()), out var count) ? count : 0;
        }

        /// <summary>
        /// Local parts of the opened domain's accounts.
        /// </summary>
        public List<string> GetAccountList()
        {
            // A null reply gives an empty list.
            return new List<string>((MethodInvoker("GetAccountList") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
