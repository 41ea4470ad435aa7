// The server object ("ZaltaVexServer.APIObject") over the /rpc/ channel of ZaltaVexCom.
using System;
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Groupware;

namespace Zaltavex.ExchangeMigratorLib.Com
{
    /// <summary>
    /// Server-wide properties (C_*), the domain list and mail folder ACLs of a ZaltaVex server.
    /// </summary>
    public class ZaltaVexApi : ZaltaVexCom
    {
        public ZaltaVexApi(LoginCredentials credentials) : base(credentials)
        {
            CreateComConnection("ZaltaVexServer.APIObject");
        }

        /// <summary>
        /// Value of a server property, or null when the server can't be reached.
        /// </summary>
        public string GetProperty(string name)
        {
            return MethodInvoker("GetProperty", name);
        }

        public bool SetProperty(string name, string value)
        {
            // Each call starts with an empty set of written names, so nothing from an earlier call
            // is carried into it.
            var alreadySet = new HashSet<string>();
            return SetProperty(ref alreadySet, name, value);
        }

        public List<string> GetDomainList()
        {
            // A null reply gives an empty list. Empty entries are dropped, so "d1;;d2;" gives d1
            // and d2.
            return new List<string>((MethodInvoker("GetDomainList") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Grants IMAP rights on the owner's mail folder to a user and records them in the owner's ACL file.
        /// </summary>
        public bool SetAcl(string folder, string user, string ownerAddress, string aclFile, string imapRights)
        {
            return BoolResult(MethodInvoker("SetFolderAcl", folder, user, ownerAddress, aclFile, imapRights));
        }
    }
}
