/*
 * Reads user, resource, mail-enabled group and domain entries from an LDAP directory and turns
 * them into migration items. GetUserAccounts and GetDistributionGroups build LDAP filters through
 * GetUsers and GetGroups, which stream entries lazily from GetEntries; each entry's attributes are
 * read through the ReadProperty helpers, which return an empty string on any failure. GetDomains
 * uses GetAllDomains and ParseDomain to turn domain distinguished names into dotted names. Every
 * search binds with the URL, credentials and authentication flags given to the constructor, and
 * several attribute names come from MigratorSettings. VerifyConnection is static and tests a bind
 * without an instance.
 */
using System;
using System.DirectoryServices;
using System.Collections;
using System.Collections.Generic;
using Zaltavex.ZaltavexUtils.Log;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.Enums;
using Zaltavex.ExchangeMigratorDefs;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Exceptions;

namespace Zaltavex.ExchangeMigratorLib.DirectoryService
{
	public class LdapAccess
	{
		/// <summary>
		/// Values of msExchRecipientDisplayType handled by GetUserAccounts: the two user values
		/// become MigratedUser, the room and equipment values become MigratedResource, and any
		/// other value is skipped.
		/// </summary>
		private const long RecipientMailboxUser = 0;
		private const long RecipientConferenceRoomMailbox = 7;
		private const long RecipientEquipmentMailbox = 8;
		private const long RecipientAclableMailboxUser = 1073741824;

		/// <summary>
		/// Bind parameters reused for every DirectoryEntry that GetAllDomains and GetEntries
		/// create.
		/// </summary>
		private readonly string m_url;
		private readonly string m_username;
		private readonly string m_password;
		private readonly AuthenticationTypes m_types;

		Logger.Helper m_log = new Logger.Helper("ActiveDirectory");
		public LdapAccess(string url, string username, string password, AuthenticationTypes types)
		{
			m_url = url;
			m_username = username;
			m_password = password;
			m_types = types;
		}

		/// <summary>
		/// Returns one item per distinct mail address among matching user objects, skipping entries
		/// without the configured mail attribute and entries of unhandled recipient types; an empty
		/// query selects every user with that attribute.
		/// </summary>
		public List<MigratedItem> GetUserAccounts(string query)
		{
			List<string> resultRegistry = new List<string>();
			m_log.WriteLog(LogLevel.NORMAL, "Getting user accounts for domain: "+query);
			List<MigratedItem> items = new List<MigratedItem>();
			// A stored LDAP location, when set, takes precedence over the configured one as the
			// authentication provider written into each user's AuthModeValue.
			string authProvider = string.IsNullOrEmpty(MigratorSettings.Instance.LdapStoredLocation) ? MigratorSettings.Instance.LdapLocation : MigratorSettings.Instance.LdapStoredLocation;
			foreach (DirectoryEntry entry in GetUsers(query))
			{
				var props = entry.Properties;
				if (props == null || !props.Contains(MigratorSettings.Instance.LdapMailProperty))
				{
					m_log.WriteLog(LogLevel.DEV,
						"User " + entry.Name + " has no " + MigratorSettings.Instance.LdapMailProperty + " property set");
					continue;
				}
				string email = ReadProperty(props, MigratorSettings.Instance.LdapMailProperty);
				// Deduplication is by an exact, case-sensitive match on the mail value, so the
				// first entry returned for an address wins.
				if (resultRegistry.Contains(email))
				{
					m_log.WriteLog(LogLevel.IMPORTANT,
						"Active directory returned one object (" + email +") multiple times");
					continue;
				}
				string description = ReadProperty(props, "description");
				string name = ReadProperty(props, MigratorSettings.Instance.LdapNameProperty) ;
				string username = ReadProperty(props, "userPrincipalName");
				string ssid = ReadSSIDProperty(props, "objectSid");
				string accountProperty = ReadProperty(props, "msExchRecipientDisplayType");
				string ldapAccount = null;
				if (MigratorSettings.Instance.IsLdapAccountProperty)
				{
					ldapAccount = ReadProperty(props, MigratorSettings.Instance.LdapAccountProperty);
				}
				// With no msExchRecipientDisplayType value, the entry is treated as an ACL-able
				// mailbox user.
				long accountType = RecipientAclableMailboxUser;
				
				if (!string.IsNullOrEmpty(accountProperty))
				{
					// If parsing fails, TryParse sets accountType to 0, so an unparsable value
					// falls into the RecipientMailboxUser case.
					long.TryParse(accountProperty, out accountType);
				}
				m_log.WriteLog(LogLevel.NORMAL, string.Format("Entry {0} type: {1}", entry.Name, accountType));
				MigratedItem item = null;
				switch (accountType)
				{
					case RecipientMailboxUser:
					case RecipientAclableMailboxUser:
						MigratedUser user = new MigratedUser(ssid, username, ldapAccount, new List<string>() { email }, name, description, new Dictionary<string, string>());
						user.AuthModeValue = authProvider + ";" + user.SourceUsername + "@" + user.SourceDomain;
						user.AuthMode = string.IsNullOrEmpty(user.AuthModeValue) ? 0 : 2;
						item = user;
						break;
					case RecipientConferenceRoomMailbox:
						item = new MigratedResource(ssid, username, ldapAccount, email, MigratedItemType.RoomResource, new Dictionary<string, string>());
						break;
					case RecipientEquipmentMailbox:
						item = new MigratedResource(ssid, username, ldapAccount, email, MigratedItemType.EquipmentResource, new Dictionary<string, string>());
						break;
					default:
						m_log.WriteLog(LogLevel.VERBOSE, string.Format("Skipping entry {0} with unkonwn type: {1}", entry.Name, accountType));
						break;
				}

				// Only addresses of added items are registered, so an address first seen on a
				// skipped entry can still be added later.
				if (item != null)
				{
					items.Add(item);
					resultRegistry.Add(email);
				}
			}
			return items;
		}

		/// <summary>
		/// Returns one mailing list per distinct mail address among group entries that carry the
		/// configured mail attribute; the filter is built as in GetUserAccounts.
		/// </summary>
		public List<MigratedMailingList> GetDistributionGroups(string query)
		{
			List<string> resultRegistry = new List<string>();
			var results = new List<MigratedMailingList>();
			foreach (DirectoryEntry entry in GetGroups(query))
			{
				{
					// Entries whose schema class is not exactly "group" are skipped, even when a
					// custom query matched them.
					if (!entry.SchemaClassName.Equals("group"))
					{
						continue;
					}

					var props = entry.Properties;
					if (props == null)
					{
						continue;
					}

					if (!props.Contains(MigratorSettings.Instance.LdapMailProperty))
					{
						continue;
					}
					string email = ReadProperty(props, MigratorSettings.Instance.LdapMailProperty);
					string username = ReadProperty(props, "userPrincipalName");
					string ssid = ReadSSIDProperty(props, "objectSid");
					if (!resultRegistry.Contains(email))
					{
						results.Add(new MigratedMailingList(ssid, email, username, null, new Dictionary<string, string>()));
						resultRegistry.Add(email);
					}
					else
					{
						m_log.WriteLog(LogLevel.IMPORTANT,
							string.Format("Active directory returned one object ({0}) multiple times", email));
					}
				}
			}
			return results;
		}

		/// <summary>
		/// Builds one MigratedDomain per domain name from GetAllDomains, with an empty second
		/// argument; a failed search yields an empty list.
		/// </summary>
		public List<MigratedDomain> GetDomains()
		{
			m_log.WriteLog(LogLevel.DEV, "Getting list of domains");
			var results = new List<MigratedDomain>();
			foreach (string entry in GetAllDomains())
			{
				m_log.WriteLog(LogLevel.VERBOSE, "Domain " +  entry + " found");
				results.Add(new MigratedDomain(entry, "", new Dictionary<string, string>()));
			}

			return results;
		}

		/// <summary>
		/// Reports whether a bind and search succeed with the given parameters; on failure it
		/// returns false and puts the exception message in reason, and it never throws.
		/// </summary>
		public static bool VerifyConnection(string url, string username, string password, AuthenticationTypes flags, out string reason)
		{
			bool success = true;
			reason = string.Empty;
			try
			{
				DirectoryEntry entry = new DirectoryEntry(url, username, password, flags);
				using (DirectorySearcher search = new DirectorySearcher(entry))
				{
					search.Filter = "(objectClass=user)";
					// The search forces the actual bind; creating the DirectoryEntry alone does
					// not contact the server.
					search.FindOne();
				}
			}
			catch (Exception e)
			{
				success = false;
				reason = e.Message;
			}

			return success;
		}

		/// <summary>
		/// Lazy iterator over dotted domain names; a failed search is only logged and yields
		/// nothing, and entries without a distinguishedName are skipped.
		/// </summary>
		private IEnumerable GetAllDomains()
		{
			DirectoryEntry entry = new DirectoryEntry(m_url, m_username, m_password, m_types);
			using (var dirSearcher = new DirectorySearcher(entry) { Filter = "(objectCategory=Domain)" })
			{
				m_log.WriteLog(LogLevel.NORMAL, "Getting all domains for: "+m_url + "-"+ m_username);
				SearchResultCollection results = null;
				try
				{
					results = dirSearcher.FindAll();
				}
				catch (Exception e)
				{
					m_log.WriteLog(LogLevel.IMPORTANT, "Getting all domains failed: " + e.Message);
				}
				if (results != null)
				{
					foreach (SearchResult result in results)
					{
						PropertyCollection props = result.GetDirectoryEntry().Properties;
						if (props == null)
						{
							continue;
						}

						string domainDc = ReadProperty(props, "distinguishedName");
						if(!string.IsNullOrEmpty(domainDc))
						{
							yield return ParseDomain(domainDc);
						}
					}
				}
			}
		}

		/// <summary>
		/// Joins the comma-separated parts with dots after removing "DC=", e.g.
		/// "DC=sub,DC=corp,DC=local" becomes "sub.corp.local".
		/// </summary>
		private string ParseDomain(string domainDc)
		{
			string domain = string.Empty;
			string[] parts = domainDc.Split(new char[] {','});
			int i = 0;
			foreach (var part in parts)
			{
				var dot = i < parts.Length - 1 ? "." : "";
				domain += part.Replace("DC=", "") + dot;
				i++;
			}
			
			return domain;
		}
		/// <summary>
		/// A non-empty query must be a parenthesised LDAP filter; "(department=Sales)" becomes
		/// "(&amp;(objectClass=user)(department=Sales))".
		/// </summary>
		private IEnumerable GetUsers(string query)
		{
			return GetEntries(string.IsNullOrEmpty(query)
				? "(&(objectClass=user)(" + MigratorSettings.Instance.LdapMailProperty + "=*))"
				: "(&(objectClass=user)" + query + ")");
		}

		private IEnumerable GetGroups(string query)
		{
			return GetEntries(string.IsNullOrEmpty(query)
				? "(&(objectClass=group)(" + MigratorSettings.Instance.LdapMailProperty + "=*))"
				: "(&(objectClass=group)" + query + ")");
		}

		/// <summary>
		/// Lazy iterator: nothing runs until the caller enumerates, so a failed search surfaces as
		/// ExchangeMigratorException at the first step of the caller's foreach, and the searcher is
		/// disposed only when enumeration ends or the enumerator is disposed.
		/// </summary>
		private IEnumerable GetEntries(string query)
		{
			m_log.WriteLog(LogLevel.NORMAL, "Executing LDAP query: " + query);
			using (var dirSearcher = new DirectorySearcher(new DirectoryEntry(m_url, m_username, m_password, m_types)))
			{
				dirSearcher.Filter = query;
				dirSearcher.SearchScope = SearchScope.Subtree;
				// A non-zero page size makes the search paged, so result sets larger than the
				// server's per-query limit are still returned in full.
				dirSearcher.PageSize = 1000;
				SearchResultCollection results = null;
				try
				{
					results = dirSearcher.FindAll();
				}
				catch (Exception e)
				{
					throw new ExchangeMigratorException("Loading accounts failed " + e.Message);
				}
				foreach (SearchResult searchResult in results)
				{
					var dirObject = searchResult.GetDirectoryEntry();
					m_log.WriteLog(LogLevel.VERBOSE, "yield entry with e-mail "+dirObject.Properties[MigratorSettings.Instance.LdapMailProperty].Value?.ToString());
					yield return dirObject;
				}
			}
			// Logged only after the caller has enumerated every result.
			m_log.WriteLog(LogLevel.DEV, "entries loaded");
		}

		/// <summary>
		/// Applies func to the property's values when present; a missing property or any exception
		/// from func yields an empty string, and exceptions are logged rather than thrown.
		/// </summary>
		private string ReadProperty(PropertyCollection collection, string property, Func<PropertyValueCollection, string> func)
		{
			string value = string.Empty;
			try
			{
				if (collection.Contains(property))
				{
					value = func(collection[property]);
				}
			}
			catch (Exception e)
			{
				m_log.WriteLog(LogLevel.IMPORTANT, string.Format("Unable to read property, {0}", e.Message));
			}
			return value;
		}

		/// <summary>
		/// Converts the binary objectSid value into its string form; if the value isn't a byte
		/// array or can't be parsed, the surrounding ReadProperty returns an empty string.
		/// </summary>
		private string ReadSSIDProperty(PropertyCollection collection, string property)
		{
			return ReadProperty(collection, property, values =>
			{
				var sid = new System.Security.Principal.SecurityIdentifier(values.Value as byte[], 0);
				return sid.ToString();
			});
		}

		/// <summary>
		/// Reads a property as the string form of its Value.
		/// </summary>
		private string ReadProperty(PropertyCollection collection, string property)
		{
			return ReadProperty(collection, property, values => values.Value.ToString());
		}
	}
}
