// The account object ("ZaltaVexServer.AccountObject") over the /rpc/ channel of ZaltaVexCom.
using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.Enums;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Groupware;
using Zaltavex.ExchangeMigratorLib.ZaltaVex;

namespace Zaltavex.ExchangeMigratorLib.Com
{
    /// <summary>
    /// Creates users, mailing lists, groups (also public-folder groups), resources and static routes, updates users,
    /// and reads or writes group members. Failures are reported to the status callback.
    /// </summary>
    public class ZaltaVexAccount : ZaltaVexCom
    {
        /// <summary>
        /// Receives every failure message; the constructor replaces a null callback with an empty
        /// delegate, so Report can invoke it without a null check.
        /// </summary>
        private readonly Action<Statistics.StatusType, string> m_statusCallback;

        public ZaltaVexAccount(LoginCredentials credentials, Action<Statistics.StatusType, string> statusCallback) : base(credentials)
        {
            m_statusCallback = statusCallback ?? delegate { };
            // These lower-case names go into the base class's read-only set for this object, in
            // the same way the domain object adds d_name. U_Type is still written explicitly by
            // Create through SetProperty.
            foreach (var name in new[] { "u_type", "u_alias", "u_mailbox", "u_aliaslist", "u_password", "u_backup", "u_accountvalid", "m_listfile_contents", "g_listfile_contents" })
            {
                m_readOnlyProperties.Add(name);
            }
            CreateComConnection("ZaltaVexServer.AccountObject");
        }

        /// <summary>
        /// Item type of a resource's S_Type: 0 room, 1 equipment, 2 other resource.
        /// </summary>
        public static MigratedItemType STypeToItemType(string sType)
        {
            // A null S_Type becomes an empty string, and padding is trimmed before matching. For
            // example " 1 " gives EquipmentResource, while null or "7" gives Unknown.
            // CreateResource writes the reverse mapping, and any type other than room or equipment
            // is written as "2".
            switch ((sType ?? "").Trim())
            {
                case "0": return MigratedItemType.RoomResource;
                case "1": return MigratedItemType.EquipmentResource;
                case "2": return MigratedItemType.Resource;
                default: return MigratedItemType.Unknown;
            }
        }

        /// <summary>
        /// Selects the account by address for the calls that follow. Create treats a successful
        /// Open as meaning the account already exists.
        /// </summary>
        public bool Open(string address)
        {
            return BoolResult(MethodInvoker("Open", address));
        }

        /// <summary>
        /// Reads from whichever account the last successful Open or New selected, so call Open
        /// first.
        /// </summary>
        public string GetProperty(string name)
        {
            return MethodInvoker("GetProperty", name);
        }

        public bool CreateAccount(MigratedUser user)
        {
            return Create(user, AccountType.User, set =>
            {
                SetUserProperties(ref set, user);
                var domain = "@" + user.TargetDomain;
                var aliases = new[] { user.TargetAddress }.Concat(user.Aliases.Where(a => a != null && a.EndsWith(domain, StringComparison.OrdinalIgnoreCase)));
                SetProperty(ref set, "U_AliasList", string.Join(";", aliases.Distinct(StringComparer.OrdinalIgnoreCase)));
            });
        }

        public bool CreateMailingList(MigratedMailingList mailingList)
        {
            // A mailing list's alias list holds only its target address.
            return Create(mailingList, AccountType.MailingList, set => SetProperty(ref set, "U_AliasList", mailingList.TargetAddress));
        }

        /// <summary>
        /// Creates a group; a public-folder group shares its groupware, optionally with its members only.
        /// </summary>
        public bool CreateGroup(MigratedItem group, string description, bool groupwareShared, bool groupwareMembers)
        {
            return Create(group, AccountType.Group, set =>
            {
                // An empty item name falls back to the target username. An empty item description
                // falls back to the description argument.
                SetProperty(ref set, "G_Name", string.IsNullOrEmpty(group.Name) ? group.TargetUsername : group.Name);
                SetProperty(ref set, "G_Description", string.IsNullOrEmpty(group.Description) ? description : group.Description);
                // Both groupware switches are written as "1" or "0".
                SetProperty(ref set, "G_GroupwareShared", groupwareShared ? "1" : "0");
                SetProperty(ref set, "G_GroupwareMembers", groupwareMembers ? "1" : "0");
            });
        }

        public bool CreateResource(MigratedResource resource)
        {
            return Create(resource, AccountType.Resource, set =>
            {
                // Rooms become "0" and equipment "1"; every other resource type becomes "2".
                var sType = resource.Type == MigratedItemType.RoomResource ? "0" : resource.Type == MigratedItemType.EquipmentResource ? "1" : "2";
                SetProperty(ref set, "S_Type", sType);
                SetProperty(ref set, "S_Name", string.IsNullOrEmpty(resource.Name) ? resource.TargetUsername : resource.Name);
            });
        }

        public bool CreateStaticRoute(MigratedStaticRoute route)
        {
            return Create(route, AccountType.StaticRoute, set =>
            {
                // A null SaveTo is written as an empty string rather than being skipped.
                SetProperty(ref set, "R_SaveTo", route.SaveTo ?? "");
                SetProperty(ref set, "R_Name", string.IsNullOrEmpty(route.Name) ? route.TargetUsername : route.Name);
            });
        }

        /// <summary>
        /// Writes the user's name, comment, password, authentication and remote address, and the source's properties.
        /// </summary>
        public bool UpdateUserAccount(MigratedUser user)
        {
            // A null user also lands here; the message then shows an empty address, because
            // concatenating null with ?. yields "".
            if (user == null || !Open(user.TargetAddress))
            {
                Report("Unable to open account " + user?.TargetAddress + " for update");
                return false;
            }
            // The case-insensitive set collects property names written by SetProperty. User
            // properties go in first, then the same set is handed to SaveTheOtherProperties.
            // Unlike CreateAccount, U_AliasList is not written here.
            var set = new HashSet<string>(new CompareStringInsensitive());
            SetUserProperties(ref set, user);
            SaveTheOtherProperties(ref set, user.Properties);
            return Save(user.TargetAddress);
        }

        public List<string> GetGroupMemberList(string address)
        {
            // If Open fails, an empty list is returned without a report, so the result looks the
            // same as a group with no members.
            if (!Open(address))
            {
                return new List<string>();
            }
            // Lines are split on CRLF or LF and empty lines are dropped. For example
            // "a@x\r\nb@x\n\n" gives [a@x, b@x].
            return new List<string>((MethodInvoker("GetMemberList") ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
        }

        public bool SetGroupMemberList(string address, List<string> members)
        {
            if (!Open(address))
            {
                Report("Unable to open " + address + " to set its members");
                return false;
            }
            // A null list is sent as an empty string. Members are joined with CRLF, which is a
            // separator GetGroupMemberList splits on.
            if (BoolResult(MethodInvoker("SetMemberList", string.Join("\r\n", members ?? new List<string>()))))
            {
                return true;
            }
            Report("Unable to set members of " + address + ": " + ErrorText());
            return false;
        }

        private void SetUserProperties(ref HashSet<string> set, MigratedUser user)
        {
            // U_Name is always written, with null as "". Comment, password and auth mode value are
            // written only when non-empty.
            SetProperty(ref set, "U_Name", user.Name ?? "");
            if (!string.IsNullOrEmpty(user.Description))
            {
                SetProperty(ref set, "U_Comment", user.Description);
            }
            if (!string.IsNullOrEmpty(user.Password))
            {
                SetProperty(ref set, "U_Password", user.Password);
            }
            SetProperty(ref set, "U_AuthMode", user.AuthMode.ToString());
            if (!string.IsNullOrEmpty(user.AuthModeValue))
            {
                SetProperty(ref set, "U_AuthModeValue", user.AuthModeValue);
            }
            // The remote address is written, together with U_UseRemoteAddress "1", only when the
            // flag is set and the address is non-empty.
            if (user.CreateRemoteAddress && !string.IsNullOrEmpty(user.RemoteAddress))
            {
                SetProperty(ref set, "U_UseRemoteAddress", "1");
                SetProperty(ref set, "U_RemoteAddress", user.RemoteAddress);
            }
            AutoResponderConfig responder = user.AutoResponder;
            if (responder != null)
            {
                // Only MODE_AUTO_REPLY gives "1"; every other mode gives "0". From and To are
                // written as year/month/day and 24-hour hours:minutes, or as "" when unset.
                SetProperty(ref set, "U_Respond", responder.Mode == AutoResponderConfig.ResponderMode.MODE_AUTO_REPLY ? "1" : "0");
                SetProperty(ref set, "U_RespondPeriod", responder.RespondPeriod.ToString());
                SetProperty(ref set, "U_RespondBetweenFrom", responder.From?.ToString("yyyy/MM/dd HH:mm") ?? "");
                SetProperty(ref set, "U_RespondBetweenTo", responder.To?.ToString("yyyy/MM/dd HH:mm") ?? "");
                SetProperty(ref set, "U_RespondSubject", responder.Subject ?? "");
                SetProperty(ref set, "U_RespondMessage", responder.Message ?? "");
                // Forward recipients are joined with ";" only when Forward is set; otherwise "" is
                // written.
                SetProperty(ref set, "U_RespondForward", responder.Forward ? string.Join(";", responder.ForwardRecipients) : "");
            }
        }

        /// <summary>
        /// Creates the account of the item's target address with its type, the properties the setter writes and the
        /// source's properties; an account that exists already (a later run) is kept as it is.
        /// </summary>
        private bool Create(MigratedItem item, AccountType type, Action<HashSet<string>> setProperties)
        {
            // Steps: a null item fails silently, a missing connection is reported, an existing
            // account returns true untouched, and otherwise the account is created with New. Then
            // U_Type, the type-specific properties, the source properties and Save follow in that
            // order.
            if (item == null)
            {
                return false;
            }
            if (!IsConnected)
            {
                Report("No connection to the ZaltaVex server");
                return false;
            }
            // An account found by Open is neither rewritten nor saved, so a later run leaves it as
            // it is.
            if (Open(item.TargetAddress))
            {
                return true;
            }
            if (!BoolResult(MethodInvoker("New", item.TargetAddress)))
            {
                Report("Unable to create " + item.TargetAddress + ": " + ErrorText());
                return false;
            }
            var set = new HashSet<string>(new CompareStringInsensitive());
            // U_Type is written first and the type-specific setter next, so both are in the set
            // before SaveTheOtherProperties sees the source properties.
            SetProperty(ref set, "U_Type", ((int)type).ToString());
            setProperties(set);
            SaveTheOtherProperties(ref set, item.Properties);
            return Save(item.TargetAddress);
        }

        private bool Save(string address)
        {
            // A failed Save is reported with the server's error text, and false is returned.
            if (BoolResult(MethodInvoker("Save")))
            {
                return true;
            }
            Report("Unable to save " + address + ": " + ErrorText());
            return false;
        }

        private string ErrorText()
        {
            // GetLastError must run before LastErrorMessage is read, so that the message reflects
            // the last failed call.
            GetLastError();
            return LastErrorMessage;
        }

        private void Report(string message)
        {
            // Every message from this class is reported with the Failed status.
            m_statusCallback(Statistics.StatusType.Failed, message);
        }
    }
}
