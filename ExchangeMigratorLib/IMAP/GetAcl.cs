/*
 * Parses the server's reply to an IMAP GETACL request into folder permissions keyed by identifier.
 * GetCommand builds the request for one folder. ProcessCommandResult takes a reply line, strips
 * the "* ACL" prefix for that same folder name, and splits the rest into identifier and rights
 * pairs. Identifiers built on "authuser", or a bracketed group, become Anonymous or Default keys;
 * identifiers with a domain are kept as they are; repeated keys are merged into one
 * ImapFolderPermission in Result.
 */
namespace Zaltavex.ExchangeMigratorLib.IMAP
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;
	using ImapX.Parsing;

	using Zaltavex.ZaltavexUtils.Log;
	using Zaltavex.ExchangeMigratorDefs.Interfaces;

	internal class GetAcl : CommandProcessor
	{
		/// <summary>
		/// Each match is one pair: group 1 is the identifier and group 2 is the rights string, each
		/// optionally in double quotes and separated by spaces; the lazy +? makes each match stop
		/// after a single pair.
		/// </summary>
		private static Regex m_aclRegex = new Regex("(?:\"{0,1}([^\" ]*)\"{0,1}\\ +\"{0,1}([^\" ]+)\"{0,1}\\ *)+?");

        private readonly string m_folderName;
		private readonly string m_owner;
		private readonly string m_domain;

		private ZaltavexUtils.Log.Logger.Helper m_log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("GetAcl");

		public Dictionary<String, IFolderPermission> Result { get; private set; } = new Dictionary<string, IFolderPermission>();

		public GetAcl(string folderName, string folderOwner)
		{
			this.m_folderName = folderName;
			this.m_owner = folderOwner;
			// The domain is the text after the first '@'; with no '@', or one at index 0, it stays
			// empty. It is compared with "authuser@<domain>" identifiers to tell the owner's own
			// domain from other domains.
			int position = this.m_owner.IndexOf('@');
			this.m_domain = position > 0 ? this.m_owner.Substring(position + 1) : string.Empty;
		}

		public override void ProcessCommandResult(string data)
		{
			this.m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.INFO, "Processing data " + data);
			string prefix = "* ACL \"" + this.m_folderName + "\" ";
			// Lines for other folders or other responses are ignored, so every untagged line can
			// be fed to this method.
			if (!data.Contains(prefix))
			{
				return;
			}
			data = data.Remove(0, prefix.Length);
			var matches = m_aclRegex.Matches(data);
			foreach (Match match in matches)
			{
				if (!match.Success || match.Groups.Count != 3)
				{
                    m_log.WriteLog(LogLevel.INFO, data + " doesn't match regular expression");
					return;
				}

				string userAcl = match.Groups[1].Value;
				string[] userParts = userAcl.Split('@');
				// Mapping: plain "authuser" becomes "Anonymous", "authuser@<owner domain>" becomes
				// "Default", and "authuser@d" becomes "Default@d".
				if (userParts[0].Equals("authuser"))
				{
					if (userParts.Length > 1)
					{
						if (userParts[1].Equals(m_domain))
						{
							m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.INFO, "Recognized default access policy (per-domain " + m_domain + ")");
							userAcl = "Default";
						}
						else
						{
							m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.INFO, "Recognized default access policy (per-domain " + userParts[1] + " (other))");
							userAcl = "Default@" + userParts[1];
						}
					}
					else
					{
						m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.INFO, "Recognized anonymous access policy (per-server)");
						userAcl = "Anonymous";
					}
				}
				else
				{
					if (userParts.Length < 2)
					{
						// A bare bracketed name such as "[g]" is taken as a per-domain group and
						// keyed "Default@[g]" with its brackets kept; any other identifier without
						// '@' is logged and skipped.
						if (userAcl.StartsWith("[") && userAcl.EndsWith("]") && userParts.Length == 1)
						{
							// per-domain group
							m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.INFO, "Recognized default access policy (per-domain " + userParts[0] + " (other))");
							userAcl = "Default@" + userParts[0];
						}
						else
						{
							m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.ERROR, "Cannot split " + userAcl + " to user, domain parts. Skipping ACL");
							continue;
						}
					}
				}

				string aclString = match.Groups[2].Value;
				// A repeated identifier has its rights added to the existing entry rather than
				// replacing it.
				if (this.Result.ContainsKey(userAcl))
				{
					this.m_log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.INFO, "Merging ACL " + aclString + " for " + userAcl + ".");
					(this.Result[userAcl] as ImapFolderPermission).AddPermissions(aclString);
				}
				else
				{
					this.Result.Add(userAcl, new ImapFolderPermission(aclString, this.m_owner, userAcl));
				}
			}
		}

		public string GetCommand()
		{
			// The folder name is quoted exactly as in the prefix that ProcessCommandResult
			// expects, so the reply for this folder is recognised.
			return "GETACL \"" + this.m_folderName + "\"";
		}
	}
}
